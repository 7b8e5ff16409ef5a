/*
 * Declares seven versioned backup outcomes, ranging from Created and Reused to Failed.
 */
namespace SoltaLor.Services;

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
