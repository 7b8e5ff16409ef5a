using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

internal sealed class LauncherErrorReportOptions
{
    internal required string BaseDirectory { get; init; }
    internal required string LocalApplicationDataDirectory { get; init; }
    internal required string LauncherVersion { get; init; }
    internal long? LauncherBuild { get; init; }
    internal required string UploadUrl { get; init; }
    internal required string ApiKey { get; init; }
    internal required string ZipPassword { get; init; }
    internal string VersionLabel => LauncherBuild is { } build
        ? $"{LauncherVersion}, Build: {build}"
        : LauncherVersion;
    /// <summary>
    /// Defaults: a 60 second debounce per burst, a 15 minute cooldown after a successful upload, 14
    /// days of retention and at most 10 archives.
    /// </summary>
    internal TimeSpan BurstDebounce { get; init; } = TimeSpan.FromSeconds(60);
    internal TimeSpan SuccessfulUploadCooldown { get; init; } = TimeSpan.FromMinutes(15);
    internal TimeSpan Retention { get; init; } = TimeSpan.FromDays(14);
    internal int MaximumArchives { get; init; } = 10;
    internal bool EnableBackgroundWorker { get; init; } = true;

    internal static LauncherErrorReportOptions CreateDefault()
    {
        return new()
        {
            BaseDirectory = LauncherLogStorage.BaseDirectory,
            LocalApplicationDataDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            LauncherVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown",
            LauncherBuild = SetupSelfUpdateService.ReadCurrentBuild(),
            UploadUrl = "https://reports.example/upload-launcher-log.php",
            ApiKey = "YOUR_API_KEY",
            ZipPassword = "YOUR_ZIP_PASSWORD",
            // Unit tests instantiate the application class and therefore execute
            // LauncherRuntime.Initialize. Never let that detached real-time worker
            // begin a new upload after a test has completed.
            EnableBackgroundWorker = !RunsInsideTestHost()
        };
    }

    private static readonly string[] TestHostAssemblyMarkers =
    [
        "testhost",
        "vstest",
        "xunit",
        "nunit",
        "mstest",
        "ReSharper",
        "JetBrains",
        "dotnet-test"
    ];

    internal static bool RunsInsideTestHost()
    {
        string? assemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
        if (string.IsNullOrEmpty(assemblyName))
        {
            // Fail closed. A test host can temporarily resolve no entry assembly,
            // and the background worker must never upload on unknown hosts.
            return true;
        }

        foreach (string marker in TestHostAssemblyMarkers)
        {
            if (assemblyName.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}

internal sealed class SystemLauncherErrorReportClock : ILauncherErrorReportClock
{
    /// <summary>
    /// Singletons with private constructors; tests substitute the interfaces instead of these
    /// classes.
    /// </summary>
    internal static readonly SystemLauncherErrorReportClock Instance = new();
    private SystemLauncherErrorReportClock() { }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public DateTimeOffset LocalNow => DateTimeOffset.Now;
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        return Task.Delay(delay, cancellationToken);
    }
}

internal sealed class SystemLauncherErrorReportRandom : ILauncherErrorReportRandom
{
    internal static readonly SystemLauncherErrorReportRandom Instance = new();
    private SystemLauncherErrorReportRandom() { }

    /// <summary>
    /// Backed by the shared thread-safe generator, so this singleton may be called from any thread.
    /// </summary>
    public double NextDouble() => Random.Shared.NextDouble();
}
