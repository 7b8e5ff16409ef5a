/*
 * Names the causes of a failed launcher updater download, with None as the zero member.
 */
namespace SoltaLor.Services;

public enum LauncherUpdaterDownloadFailure
{
    None,
    MetadataIncomplete,
    Connection,
    Verification,
    Unexpected,
    SignatureRejected,
}
