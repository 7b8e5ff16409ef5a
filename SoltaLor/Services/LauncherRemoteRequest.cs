using System.Text.Json.Serialization;

namespace SoltaLor.Services;

/// <summary>
/// One request claimed from the launcher request API; the claim token proves the claim when the
/// result is uploaded or the failure is reported.
/// </summary>
public sealed class LauncherRemoteRequest
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("type")]
    public LauncherRemoteRequestType Type { get; set; }

    [JsonPropertyName("character_name")]
    public string CharacterName { get; set; } = string.Empty;

    [JsonPropertyName("requested_by")]
    public string RequestedBy { get; set; } = string.Empty;

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = string.Empty;

    [JsonPropertyName("claim_token")]
    public string ClaimToken { get; set; } = string.Empty;
}

/// <summary>
/// Outcome of executing a claimed request. A failure tells the server whether the request may be
/// offered again.
/// </summary>
public sealed class RemoteRequestExecutionResult
{
    private RemoteRequestExecutionResult(bool success, string? error, bool retryable)
    {
        Success = success;
        Error = error;
        Retryable = retryable;
    }

    public bool Success { get; }
    public string? Error { get; }
    public bool Retryable { get; }

    public static RemoteRequestExecutionResult Completed() => new(true, null, false);

    public static RemoteRequestExecutionResult Failed(string error, bool retryable) => new(false, error, retryable);
}
