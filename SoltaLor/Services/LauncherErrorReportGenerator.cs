using System;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

/// <summary>
/// Time source for error reports, taken as an interface so delays and timestamps can be replaced.
/// </summary>
internal interface ILauncherErrorReportClock
{
    DateTimeOffset UtcNow { get; }
    DateTimeOffset LocalNow { get; }
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}

/// <summary>
/// Random source for error reports, taken as an interface so its values can be fixed.
/// </summary>
internal interface ILauncherErrorReportRandom
{
    double NextDouble();
}
