/*
 * Remote request types start at 1, so a default zero value matches no named member.
 */
namespace SoltaLor.Services;

public enum LauncherRemoteRequestType
{
    Addons = 1,
    IntegrityReport = 2,
}
