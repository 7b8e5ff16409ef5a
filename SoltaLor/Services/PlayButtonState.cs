/*
 * Declares twelve play button states; Ready is the zero member, so a default value reads as Ready.
 */
namespace SoltaLor.Services;

public enum PlayButtonState
{
    Ready,
    Disabled,
    Maintenance,
    ServerOffline,
    NoInternet,
    Updating,
    UpdateReady,
    InstallReady,
    Downloading,
    Installing,
    Error,
    Launching
}
