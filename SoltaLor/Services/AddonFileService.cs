using System.Collections.Generic;
using System.Security.Cryptography;
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using System.Text.Json;
using System.Xml.Serialization;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SoltaLor.ViewModels;

namespace SoltaLor.Services;

public enum AddonAuthorRole
{
    None,
    Team,
    GameMaster,
}

public enum AddonsLayout
{
    List,
    Tiles,
}

public enum AddonToggleErrorKind
{
    None,
    NoAddonsFolder,
    DeleteDestinationFailed,
    RenameFailed,
    ConfigWriteFailed,
    UnexpectedError,
}

internal enum AddonFolderClassification
{
    Official,
    Custom,
    Unknown,
}

/// <summary>
/// Outcome of a single add-on update, separating a clean rollback (Restored) from one needing
/// manual recovery.
/// </summary>
internal enum AddonUpdateStatus
{
    Succeeded,
    Failed,
    Restored,
    RecoveryRequired,
    Skipped,
}

/// <summary>
/// Steps of an add-on replacement in order; a failure after OriginalBackedUp must roll back or
/// leave RecoveryRequired.
/// </summary>
internal enum AddonTransactionPhase
{
    Prepared,
    OriginalBackedUp,
    ReplacementInstalled,
    Committed,
    RolledBack,
    RecoveryRequired,
}

/// <summary>
/// Folder operations taken as an interface so add-on moves and deletes can be replaced.
/// </summary>
internal interface IAddonFolderOperations
{
    bool DirectoryExists(string path);
    void CreateDirectory(string path);
    void DeleteDirectory(string path);
    void MoveDirectory(string sourcePath, string destinationPath);
}
