/*
 * Defines one asynchronous log upload call that takes a request and a cancellation token and
 * returns a result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

internal interface ILauncherLogUploadClient
{
    Task<LauncherLogUploadResult> UploadAsync(
        LauncherLogUploadRequest request,
        CancellationToken cancellationToken);
}
