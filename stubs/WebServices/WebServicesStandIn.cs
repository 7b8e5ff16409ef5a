// Stand-in for the launcher's web services (launcher.example, the launcher-host.example mirrors,
// reports/telemetry hosts, api.curseforge.com, ...). Every request is answered from the data
// folder: <data>/<host>/<path> (query strings ignored). Every POST/PUT is first stored under
// <uploads>/<host>/<path>/<time>-<n>/ as it came (form fields, files, or the raw body), then
// answered from the same data file, which holds the reply the launcher checks for. The remote
// request API (launcher_request_api.php) hands out the request files of its data folder.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SoltaLor.WebServices;

public sealed class WebServicesStandIn : IAsyncDisposable
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();
    private static int _uploadCounter;

    private readonly WebApplication _app;
    private readonly ConnectProxy _proxy;

    private WebServicesStandIn(WebApplication app, ConnectProxy proxy, int httpsPort)
    {
        _app = app;
        _proxy = proxy;
        HttpsPort = httpsPort;
    }

    public int HttpsPort { get; }
    public int ProxyPort => _proxy.Port;
    public string ProxyUrl => $"http://127.0.0.1:{ProxyPort}";

    /// <summary>
    /// Starts HTTPS on a loopback port and the CONNECT proxy, and writes the CA to
    /// <paramref name="caPemPath"/>. Port 0 picks a free port.
    /// </summary>
    public static async Task<WebServicesStandIn> StartAsync(
        string dataDirectory,
        string uploadsDirectory,
        string caPemPath,
        int httpsPort = 0,
        int proxyPort = 0)
    {
        dataDirectory = Path.GetFullPath(dataDirectory);
        uploadsDirectory = Path.GetFullPath(uploadsDirectory);
        if (!Directory.Exists(dataDirectory))
        {
            throw new DirectoryNotFoundException($"Data folder not found: {dataDirectory}");
        }
        Directory.CreateDirectory(uploadsDirectory);

        // Every host the data folder serves gets its own name in the certificate; *.example
        // covers the other single-label hosts.
        var hosts = Directory.GetDirectories(dataDirectory).Select(Path.GetFileName).OfType<string>().ToList();
        var (ca, leaf) = StandInCertificates.Create(hosts.Append("*.example"));
        StandInCertificates.WritePem(ca, caPemPath);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = dataDirectory,
            Args = Array.Empty<string>()
        });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Limits.MaxRequestBodySize = null;
            kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(leaf));
        });
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(options =>
        {
            options.MultipartBodyLengthLimit = long.MaxValue;
        });

        var app = builder.Build();
        var requests = new RemoteRequestQueue(dataDirectory, uploadsDirectory);
        app.Run(context => HandleAsync(context, dataDirectory, uploadsDirectory, requests));
        await app.StartAsync();

        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var boundPort = new Uri(address).Port;
        var proxy = new ConnectProxy(proxyPort, boundPort);
        Console.WriteLine($"[WebServices] HTTPS on 127.0.0.1:{boundPort}, proxy on 127.0.0.1:{proxy.Port}, data {dataDirectory}, uploads {uploadsDirectory}, CA {caPemPath}");
        return new WebServicesStandIn(app, proxy, boundPort);
    }

    private static async Task HandleAsync(HttpContext context, string dataDirectory, string uploadsDirectory, RemoteRequestQueue requests)
    {
        var request = context.Request;
        var host = request.Host.Host.ToLowerInvariant();
        var path = request.Path.Value ?? "/";
        var dataFile = MapToFile(dataDirectory, host, path);
        Console.WriteLine($"[WebServices] {request.Method} https://{host}{path}{request.QueryString}");

        if (HttpMethods.IsPost(request.Method) || HttpMethods.IsPut(request.Method))
        {
            var stored = await StoreUploadAsync(request, uploadsDirectory, host, path);
            if (requests.Handles(host, path))
            {
                await requests.AnswerAsync(context, stored);
                return;
            }
        }
        else if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            return;
        }

        if (dataFile == null || !File.Exists(dataFile))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            await context.Response.WriteAsync($"Not in the stand-in's data folder: {host}{path}\n");
            return;
        }

        // A strong ETag from the file's length and time, as web servers give one, so a download
        // cut off on one mirror may go on from another.
        var info = new FileInfo(dataFile);
        var entityTag = new Microsoft.Net.Http.Headers.EntityTagHeaderValue($"\"{info.Length:x}-{info.LastWriteTimeUtc.Ticks:x}\"");
        await Results.File(dataFile, GetContentType(dataFile), entityTag: entityTag, enableRangeProcessing: true).ExecuteAsync(context);
    }

    internal static string? MapToFile(string root, string host, string path)
    {
        var hostDirectory = Path.GetFullPath(Path.Combine(root, host));
        var file = Path.GetFullPath(Path.Combine(hostDirectory, Uri.UnescapeDataString(path).TrimStart('/')));
        return file.StartsWith(hostDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? file : null;
    }

    private static string GetContentType(string file)
    {
        var extension = Path.GetExtension(file).ToLowerInvariant();
        if (extension == ".php" || extension.Length == 0)
        {
            // Scripts answer JSON or plain text; which one is told by the content.
            using var reader = new StreamReader(file);
            var first = reader.ReadToEnd().TrimStart();
            return first.StartsWith('{') || first.StartsWith('[')
                ? "application/json; charset=utf-8"
                : "text/plain; charset=utf-8";
        }
        if (extension == ".txt")
        {
            return "text/plain; charset=utf-8";
        }
        return ContentTypes.TryGetContentType(file, out var type) ? type : "application/octet-stream";
    }

    private static async Task<string> StoreUploadAsync(HttpRequest request, string uploadsDirectory, string host, string path)
    {
        var target = MapToFile(uploadsDirectory, host, path) ?? Path.Combine(uploadsDirectory, host, "_");
        var folder = Path.Combine(target, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _uploadCounter)}");
        Directory.CreateDirectory(folder);

        var head = new List<string> { $"{request.Method} https://{host}{path}{request.QueryString}" };
        head.AddRange(request.Headers.Select(header => $"{header.Key}: {header.Value}"));
        await File.WriteAllLinesAsync(Path.Combine(folder, "request.txt"), head);

        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            await File.WriteAllLinesAsync(
                Path.Combine(folder, "fields.txt"),
                form.SelectMany(field => field.Value.Select(value => $"{field.Key}={value}")));
            foreach (var file in form.Files)
            {
                var name = Path.GetFileName(string.IsNullOrWhiteSpace(file.FileName) ? file.Name : file.FileName);
                await using var output = File.Create(Path.Combine(folder, $"{file.Name}--{name}"));
                await file.CopyToAsync(output);
            }
            Console.WriteLine($"[WebServices] stored form ({form.Count} fields, {form.Files.Count} files) in {folder}");
        }
        else
        {
            var extension = request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true ? ".json" : ".bin";
            await using var output = File.Create(Path.Combine(folder, "body" + extension));
            await request.Body.CopyToAsync(output);
            Console.WriteLine($"[WebServices] stored body in {folder}");
        }
        return folder;
    }

    public async ValueTask DisposeAsync()
    {
        await _proxy.DisposeAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
