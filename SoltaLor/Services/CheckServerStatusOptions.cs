/*
 * Bundles the settings for one server status check: whether to skip the initial delay, whether to
 * initialize the game once the status is known, and which origin the check is tagged with. Four
 * shared presets cover the usual callers.
 */
namespace SoltaLor.Services;

public sealed class CheckServerStatusOptions
{
    public static CheckServerStatusOptions Default { get; } = new()
    {
        SkipInitialDelay = true,
        Origin = ServerStatusCheckOrigin.ManualRetry,
    };

    /// <summary>
    /// Startup is the only preset that turns off InitializeGameAfterStatus. Every preset skips the
    /// initial delay.
    /// </summary>
    public static CheckServerStatusOptions Startup { get; } = new()
    {
        SkipInitialDelay = true,
        InitializeGameAfterStatus = false,
        Origin = ServerStatusCheckOrigin.Startup,
    };

    public static CheckServerStatusOptions NetworkRecovery { get; } = new()
    {
        SkipInitialDelay = true,
        Origin = ServerStatusCheckOrigin.NetworkRecovery,
    };

    public static CheckServerStatusOptions Periodic { get; } = new()
    {
        SkipInitialDelay = true,
        Origin = ServerStatusCheckOrigin.Periodic,
    };

    /// <summary>
    /// This defaults to false, so an instance built by hand waits unless it sets this. All four
    /// presets set it to true.
    /// </summary>
    public bool SkipInitialDelay { get; init; }

    public bool InitializeGameAfterStatus { get; init; } = true;

    public ServerStatusCheckOrigin Origin { get; init; } = ServerStatusCheckOrigin.ManualRetry;
}
