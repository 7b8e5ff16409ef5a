// Stand-in for the launcher's web services: starts the HTTPS server and the CONNECT proxy and
// runs until stopped (Ctrl+C or SIGTERM).
// Usage: SoltaLor.WebServices --data <dir> --uploads <dir> --ca <pem path> [--https-port N] [--proxy-port N]
using SoltaLor.WebServices;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;

var standIn = await WebServicesStandIn.StartAsync(
    Option("data", "data"),
    Option("uploads", "uploads"),
    Option("ca", "stand-in-ca.pem"),
    int.Parse(Option("https-port", "0")),
    int.Parse(Option("proxy-port", "0")));

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.TrySetResult(); });
Console.WriteLine($"[WebServices] ready: HTTPS_PROXY={standIn.ProxyUrl}");
await stopped.Task;
await standIn.DisposeAsync();
