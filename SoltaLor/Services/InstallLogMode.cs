/*
 * Declares three install log modes: Server, Local, or Both.
 */
using SoltaLor.ViewModels;

namespace SoltaLor.Services;

public enum InstallLogMode
{
    Server,
    Local,
    Both
}
