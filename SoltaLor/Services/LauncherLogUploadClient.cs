using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SoltaLor.Services;

/// <summary>
/// Sends one launcher error archive as a multipart POST, in the form of the launcher's other log
/// uploads. A refusal hands back the server's Retry-After, when it gives one.
/// </summary>
internal sealed class LauncherLogUploadClient : ILauncherLogUploadClient
{
    private readonly string _uploadUrl;
    private readonly string _apiKey;
    private readonly Func<HttpClient> _httpClientProvider;

    internal LauncherLogUploadClient(string uploadUrl, string apiKey, Func<HttpClient>? httpClientProvider = null)
    {
        _uploadUrl = uploadUrl ?? throw new ArgumentNullException(nameof(uploadUrl));
        _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
        // Defaults to the shared client of NetworkService; this class never disposes the client it
        // is given.
        _httpClientProvider = httpClientProvider ?? (() => NetworkService.Instance.HttpClient);
    }

    public async Task<LauncherLogUploadResult> UploadAsync(
        LauncherLogUploadRequest request,
        CancellationToken cancellationToken)
    {
        using var formData = new MultipartFormDataContent();
        // ReadWrite sharing lets other handles keep the archive open for reading and writing while
        // it is being sent.
        await using var fileStream = File.Open(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var fileContent = new StreamContent(fileStream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        formData.Add(fileContent, "file", request.MultipartFileName ?? Path.GetFileName(request.FilePath));
        formData.Add(new StringContent("launcher_log"), "file_type");
        formData.Add(new StringContent(request.LogDate), "log_date");
        formData.Add(new StringContent(request.Sha256), "sha256");
        formData.Add(new StringContent(request.LauncherVersion), "launcher_version");
        formData.Add(new StringContent(_apiKey), "api_key");
        if (!string.IsNullOrEmpty(request.LauncherInstanceId))
        {
            formData.Add(new StringContent(request.LauncherInstanceId), "instance_id");
        }

        if (!string.IsNullOrEmpty(request.DiagnosticMetadataJson))
        {
            formData.Add(new StringContent(request.DiagnosticMetadataJson), "diagnostic_metadata");
        }

        using var response = await _httpClientProvider()
            .PostAsync(_uploadUrl, formData, cancellationToken)
            .ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var code = ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Success needs both a 2xx status and one of the two confirmation phrases in the body; a
        // 200 without them is handled as a refusal.
        if (response.IsSuccessStatusCode &&
            (body.Contains("File uploaded successfully") || body.Contains("Log uploaded successfully")))
        {
            return LauncherLogUploadResult.Success(code);
        }

        Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Upload refused: {response.StatusCode}, {body.Length} characters.");
        return LauncherLogUploadResult.Failure(ReadRetryAfter(response), code);
    }

    /// <summary>
    /// A delta is used as given. A date becomes the delay from now, a date already past gives zero,
    /// and no header gives null so the caller applies its own backoff.
    /// </summary>
    private static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
        {
            return delta;
        }

        if (retryAfter?.Date is { } date)
        {
            var delay = date - DateTimeOffset.UtcNow;
            return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }

        return null;
    }
}
