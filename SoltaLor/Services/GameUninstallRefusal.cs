using IniParser;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using System.Net.WebSockets;
using Microsoft.Win32;

namespace SoltaLor.Services;

/// <summary>
/// Reason an uninstall was refused; None allows the folder to be removed.
/// </summary>
public enum GameUninstallRefusal
{
    None,
    FolderMissing,
    NotAGameFolder,
    UnsafeFolder,
    DevelopmentFolder,
}
