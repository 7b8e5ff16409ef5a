using System.Threading.Channels;

namespace SoltaLor.Services;

internal readonly record struct ServerStatusCheckOutcome(
    bool WasExecuted,
    ServerStatusResult? Status,
    bool RequiresRetryCooldown)
{
    /// <summary>
    /// Skipped means no check ran, so there is no status and no cooldown.
    /// </summary>
    public static ServerStatusCheckOutcome Skipped => new(
        WasExecuted: false,
        Status: null,
        RequiresRetryCooldown: false);

    public static ServerStatusCheckOutcome Completed(ServerStatusResult status) => new(
        WasExecuted: true,
        Status: status,
        RequiresRetryCooldown: status != ServerStatusResult.Online);

    // A check that ended in a connection error has no status; the retry is still cooled down.
    public static ServerStatusCheckOutcome ConnectionError => new(
        WasExecuted: true,
        Status: null,
        RequiresRetryCooldown: true);
}
