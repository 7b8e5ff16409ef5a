/*
 * Declares two enums that name download content roots and download providers.
 */
namespace AlteRio.Downloads;

internal enum DownloadContentRoot
{
    Client,
    Patch,
    Launcher,
    LauncherBeta,
}

internal enum DownloadProvider
{
    AwsCloudFront,
    BunnyCdn,
    Origin,
    Custom,
    MediaFire,
}
