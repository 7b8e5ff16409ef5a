using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;

namespace SoltaLor.Services;

/// <summary>
/// Category reported to support for a failed start; Other covers anything unmatched.
/// </summary>
internal enum GameStartSupportReason
{
    Other,
    MissingComponent,
    Crashed,
    ClosedByOtherProgram,
    ClosedBeforeWindow,
    BlockedByWindows,
}
