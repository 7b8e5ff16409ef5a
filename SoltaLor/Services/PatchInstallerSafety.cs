/*
 * Declares three enums for patch installer checks: an MD5 status, a Safe or Blocked verdict, and
 * the reasons a patch may need support.
 */
namespace SoltaLor.Services;

internal enum PatchInstallerMd5Status
{
    NotChecked,
    Missing,
    Match,
    Mismatch,
}

internal enum PatchSafetyStatus
{
    Safe,
    Blocked,
}

/// <summary>
/// Other is the zero member, so an unset reason reads as Other.
/// </summary>
internal enum PatchSupportReason
{
    Other,
    VersionFile,
    GameFilesRemoved,
    FileInUse,
    SecuritySoftware,
    Download,
    DiskSpace,
    RetryLimit,
    UpdateListChanged,
    TooFarBehind,
    InterruptedUpdate,
    InstallFailed,
    UpdateFileMissing,
    NoPermission,
    WindowsBlocked,
    InstallerStuck,
    UnknownGameVersion,
}
