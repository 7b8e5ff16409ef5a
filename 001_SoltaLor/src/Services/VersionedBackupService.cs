namespace SoltaLor.Services;

/// <summary>
/// Reason a versioned backup is being taken.
/// </summary>
internal enum VersionedBackupKind
{
    BeforeUpdate,
    FirstStart
}

/// <summary>
/// Covered, Empty and TooLarge mean no new backup was written.
/// </summary>
internal enum VersionedBackupOutcome
{
    Created,
    Reused,
    Covered,
    NoSource,
    Empty,
    TooLarge,
    Failed
}
