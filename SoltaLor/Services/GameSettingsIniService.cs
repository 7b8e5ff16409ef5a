/*
 * Reads and writes two on/off game options in the Game section of a GameSettings.ini file using
 * the IniParser library. ResolvePath finds the file from an interface save folder. Load returns
 * both options as true when the file, section or keys are absent. Save rewrites the file while
 * keeping the other sections and keys it read.
 */
using IniParser;
using IniParser.Model;

namespace SoltaLor.Services;

public static class GameSettingsIniService
{
    private const string GameSection = "Game";
    private const string MergeExtendEffectKey = "MergeExtendEffect";
    private const string ShowFarObjectsKey = "ShowFarObjects";

    /// <summary>
    /// Blank input uses the game's folder under Documents, and a relative path is rooted under
    /// Documents. A trailing " Backup" is then cut off, so "Saves Backup" resolves to
    /// Saves\GameSettings.ini under Documents.
    /// </summary>
    public static string ResolvePath(string interfaceSavePath)
    {
        string path = interfaceSavePath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Chronicles of Arcadia");
        }
        else if (!Path.IsPathRooted(path))
        {
            path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                path);
        }

        if (path.EndsWith(" Backup", StringComparison.OrdinalIgnoreCase))
        {
            path = path[..^" Backup".Length];
        }

        return Path.Combine(path, "GameSettings.ini");
    }

    public static GameSettingsSnapshot Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return GameSettingsSnapshot.Default;
        }

        var parser = new FileIniDataParser();
        // ReadBoolean accepts a null section and then returns each default.
        KeyDataCollection? section = parser.ReadFile(filePath)[GameSection];
        return new GameSettingsSnapshot(
            ReadBoolean(section, MergeExtendEffectKey, defaultValue: true),
            ReadBoolean(section, ShowFarObjectsKey, defaultValue: true));
    }

    public static void Save(string filePath, bool mergeExtendEffect, bool showFarObjects)
    {
        string? directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var parser = new FileIniDataParser();
        IniData data = File.Exists(filePath)
            ? parser.ReadFile(filePath)
            : new IniData();

        data.Sections.AddSection(GameSection);
        // Values are written as 1 or 0, the first forms ReadBoolean checks for.
        data[GameSection][MergeExtendEffectKey] = mergeExtendEffect ? "1" : "0";
        data[GameSection][ShowFarObjectsKey] = showFarObjects ? "1" : "0";
        parser.WriteFile(filePath, data);
    }

    /// <summary>
    /// Accepts "1" and "0" first, then true or false in any letter case through bool.TryParse. A
    /// blank value, or anything else such as "yes", gives the default.
    /// </summary>
    private static bool ReadBoolean(KeyDataCollection? section, string key, bool defaultValue)
    {
        string? value = section?[key]?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        if (value == "1")
        {
            return true;
        }

        if (value == "0")
        {
            return false;
        }

        return bool.TryParse(value, out bool booleanValue)
            ? booleanValue
            : defaultValue;
    }
}

public readonly struct GameSettingsSnapshot
{
    public static GameSettingsSnapshot Default { get; } = new(true, true);

    public GameSettingsSnapshot(bool mergeExtendEffect, bool showFarObjects)
    {
        MergeExtendEffect = mergeExtendEffect;
        ShowFarObjects = showFarObjects;
    }

    public bool MergeExtendEffect { get; }
    public bool ShowFarObjects { get; }
}
