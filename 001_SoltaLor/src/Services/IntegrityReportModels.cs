namespace SoltaLor.Services;

/// <summary>
/// Idle is the default value, before any report run.
/// </summary>
public enum IntegrityReportPhase
{
    Idle,
    Running,
    Uploading,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// ChangedDuringScan marks a file that changed while it was read, so its hash is not kept.
/// </summary>
internal enum IntegrityFileScanStatus
{
    Hashed,
    Unreadable,
    ChangedDuringScan
}
