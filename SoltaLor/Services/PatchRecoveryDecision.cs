/*
 * Lists five patch recovery decisions, from waiting for a process to Blocked.
 */
namespace SoltaLor.Services;

internal enum PatchRecoveryDecision
{
    WaitForProcess,
    FinalizeCompleted,
    RetryExistingInstaller,
    DownloadAndRetry,
    Blocked,
}
