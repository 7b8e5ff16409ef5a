/*
 * Reads and writes the game and launcher language codes of an INI file through a store that can be
 * swapped, and checks codes against fixed tables. Load and Save run their work inside
 * MelroTraIniService.ExecuteSynchronized and never throw. A failure turns into a default snapshot,
 * or into a failed save result that still carries the codes it tried to save. A launcher started
 * from a folder without the game gets the session store. The static argument helpers carry both
 * codes as --name=value arguments. Game codes come from a shorter list than launcher codes, which
 * accept every key of the flag table.
 */
using IniParser.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SoltaLor.Services;

/// <summary>
/// Owns the launcher/game language keys in MelroTra.ini.
/// </summary>
internal sealed class LanguageSettingsService
{
    /// <summary>
    /// Fallback code returned by every normalizer, every lookup and every default snapshot below.
    /// </summary>
    internal const string DefaultLanguageCode = "eneu";
    internal const string GameLanguageArgument = "--game-language";
    internal const string LauncherLanguageArgument = "--launcher-language";
    private readonly string _filePath;
    private readonly ILanguageSettingsStore _store;

    /// <summary>
    /// Without a store argument, the file-backed singleton is used; ForCurrentLauncher passes the
    /// session store instead.
    /// </summary>
    internal LanguageSettingsService(string filePath, ILanguageSettingsStore? store = null)
    {
        _filePath = filePath;
        _store = store ?? MelroTraLanguageSettingsStore.Instance;
    }

    /// <summary>
    /// The store depends on the directory that holds the INI path. If LauncherRunContextService
    /// reports no game there, choices go to SessionLanguageSettingsStore; otherwise the default
    /// store is used. A null directory name is checked as an empty string.
    /// </summary>
    internal static LanguageSettingsService ForCurrentLauncher()
    {
        var filePath = MelroTraIniService.GetMelroTraIniPath();
        var baseDirectory = Path.GetDirectoryName(filePath) ?? string.Empty;
        return LauncherRunContextService.IsFolderWithoutGame(baseDirectory)
            ? new(filePath, SessionLanguageSettingsStore.Instance)
            : new(filePath);
    }

    /// <summary>
    /// True only when the session store was chosen by ForCurrentLauncher or passed in.
    /// </summary>
    internal bool KeepsLanguagesForSessionOnly => _store is SessionLanguageSettingsStore;

    /// <summary>
    /// Yields exactly two arguments, game first. Each code is normalized with its own rule, so game
    /// "it" and launcher "it" yield --game-language=eneu and --launcher-language=it.
    /// </summary>
    internal static IEnumerable<string> CreateSessionLanguageArguments(
        string? gameLanguageCode,
        string? launcherLanguageCode)
    {
        yield return GameLanguageArgument + "=" + NormalizeGameLanguageCode(gameLanguageCode);
        yield return LauncherLanguageArgument + "=" + NormalizeLauncherLanguageCode(launcherLanguageCode);
    }

    /// <summary>
    /// Matches the name plus '=' as a case-insensitive prefix and ignores the value. So
    /// "--GAME-LANGUAGE=xx" counts, while a bare "--game-language" does not.
    /// </summary>
    internal static bool IsSessionLanguageArgument(string? argument)
    {
        return TryGetArgumentValue(
            argument,
            GameLanguageArgument,
            out _) ||
            TryGetArgumentValue(
            argument,
            LauncherLanguageArgument,
            out _);
    }

    /// <summary>
    /// Scans every argument, and when a name repeats, the last value wins. Succeeds only when both
    /// are present and valid, the game value against the game list and the launcher value against
    /// the full table. Any miss resets both outputs to the default, so a valid game code is not
    /// kept on its own.
    /// </summary>
    internal static bool TryReadSessionLanguageArguments(
        IEnumerable<string>? arguments,
        out string gameLanguageCode,
        out string launcherLanguageCode)
    {
        string? gameArgument = null;
        string? launcherArgument = null;
        // A null sequence is treated as empty and ends in the default result.
        foreach (var argument in arguments ?? [])
        {
            if (TryGetArgumentValue(argument, GameLanguageArgument, out string value))
                gameArgument = value;
            else if (TryGetArgumentValue(argument, LauncherLanguageArgument, out value))
                launcherArgument = value;
        }

        if (gameArgument is { } gameValue
            && launcherArgument is { } launcherValue
            && TryNormalizeGameLanguageCode(gameValue, out gameLanguageCode)
            && TryNormalizeLanguageCode(launcherValue, out launcherLanguageCode))
        {
            return true;
        }

        // Also reached after a partial match, where a TryNormalize call already wrote an output;
        // both outputs are overwritten here.
        gameLanguageCode = DefaultLanguageCode;
        launcherLanguageCode = DefaultLanguageCode;
        return false;
    }

    private static bool TryGetArgumentValue(
        string? argument,
        string name,
        out string value)
    {
        string prefix = name + "=";
        if (argument is not null
            && argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            // The value is everything after the prefix: unvalidated, and possibly empty.
            value = argument[prefix.Length..];
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Errors from the lock or the store are logged and returned as an Unreadable default snapshot
    /// instead of being thrown.
    /// </summary>
    internal LanguageSettingsSnapshot Load()
    {
        try
        {
            return MelroTraIniService.ExecuteSynchronized(LoadCore);
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[LanguageSettingsService] Failed to read language settings: {exception.Message}");
            return CreateDefaultSnapshot(LanguageSettingsSourceStatus.Unreadable);
        }
    }

    /// <summary>
    /// A missing file and a null read get different statuses; only an exception from the store
    /// reaches Load's catch.
    /// </summary>
    private LanguageSettingsSnapshot LoadCore()
    {
        if (!_store.Exists(_filePath))
            return CreateDefaultSnapshot(LanguageSettingsSourceStatus.Missing);

        var data = _store.Read(_filePath);
        return data is not null
            ? CreateSnapshot(data, LanguageSettingsSourceStatus.Loaded)
            : CreateDefaultSnapshot(LanguageSettingsSourceStatus.Unreadable);
    }

    /// <summary>
    /// Codes are normalized before locking, so the failure result can still report them. When
    /// useSameLanguageForLauncher is set, the launcher argument is ignored.
    /// </summary>
    internal LanguageSaveResult Save(
        string? gameLanguageCode,
        string? launcherLanguageCode,
        bool useSameLanguageForLauncher)
    {
        string normalizedGameLanguageCode = NormalizeGameLanguageCode(gameLanguageCode);
        string normalizedLauncherLanguageCode = useSameLanguageForLauncher
            ? normalizedGameLanguageCode
            : NormalizeLauncherLanguageCode(launcherLanguageCode);

        try
        {
            // SaveCore reads, changes and writes inside one ExecuteSynchronized call. The catch
            // below only sees failures of that call itself, because SaveCore catches its own.
            return MelroTraIniService.ExecuteSynchronized(() =>
                SaveCore(
                    normalizedGameLanguageCode,
                    normalizedLauncherLanguageCode,
                    useSameLanguageForLauncher));
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[LanguageSettingsService] Failed to lock language settings for save: {exception.Message}");
            return new(
                LanguageSaveStatus.ReadFailed,
                normalizedGameLanguageCode,
                normalizedLauncherLanguageCode,
                false);
        }
    }

    /// <summary>
    /// Returns ReadFailed without writing when the file cannot be checked or read, WriteFailed when
    /// the store refuses the write or a later step throws, and Success otherwise. The final flag
    /// tells whether the launcher language differs from the one stored before. Example: a file with
    /// Language=de and no launcher key gives a previous launcher of de; saving fr with the
    /// same-language flag writes Language=fr and reports a change.
    /// </summary>
    private LanguageSaveResult SaveCore(
        string normalizedGameLanguageCode,
        string normalizedLauncherLanguageCode,
        bool useSameLanguageForLauncher)
    {
        try
        {
            IniData data;
            LanguageSettingsSnapshot previous;

            bool fileExists;
            try
            {
                fileExists = _store.Exists(_filePath);
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[LanguageSettingsService] Failed to inspect language settings: {exception.Message}");
                return new(
                    LanguageSaveStatus.ReadFailed,
                    normalizedGameLanguageCode,
                    normalizedLauncherLanguageCode,
                    false);
            }

            if (fileExists)
            {
                IniData? existingData;
                try
                {
                    existingData = _store.Read(_filePath);
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"[LanguageSettingsService] Failed to read existing language settings: {exception.Message}");
                    return new(
                        LanguageSaveStatus.ReadFailed,
                        normalizedGameLanguageCode,
                        normalizedLauncherLanguageCode,
                        false);
                }

                // An existing file the store cannot parse is left untouched, so its other settings
                // are not replaced by a fresh IniData.
                if (existingData is null)
                {
                    Console.WriteLine("[LanguageSettingsService] Existing MelroTra.ini is unreadable; refusing to overwrite it.");
                    return new(
                        LanguageSaveStatus.ReadFailed,
                        normalizedGameLanguageCode,
                        normalizedLauncherLanguageCode,
                        false);
                }

                data = existingData;
                previous = CreateSnapshot(data, LanguageSettingsSourceStatus.Loaded);
            }
            else
            {
                // A missing file starts from empty data, and its previous launcher language counts
                // as the default code.
                data = new();
                previous = CreateDefaultSnapshot(LanguageSettingsSourceStatus.Missing);
            }

            SetValue(data, "Locale", "Language", normalizedGameLanguageCode);
            // The Launcher section is created even when both of its keys end up removed.
            GetOrAddSection(data, "Launcher");

            // An explicit launcher code equal to the game code is stored like following the game:
            // the key is removed, so a later Load reports followsGameLanguage as true.
            if (useSameLanguageForLauncher || normalizedLauncherLanguageCode == normalizedGameLanguageCode)
            {
                RemoveValue(data, "Launcher", "LauncherLanguage");
                normalizedLauncherLanguageCode = normalizedGameLanguageCode;
            }
            else
            {
                SetValue(data, "Launcher", "LauncherLanguage", normalizedLauncherLanguageCode);
            }

            // KeepEnglishLauncher is dropped on every save, so after a save only LauncherLanguage
            // decides the launcher language in CreateSnapshot.
            RemoveValue(data, "Launcher", "KeepEnglishLauncher");

            if (!_store.Write(_filePath, data))
            {
                return new(
                    LanguageSaveStatus.WriteFailed,
                    normalizedGameLanguageCode,
                    normalizedLauncherLanguageCode,
                    false);
            }

            // An ordinal compare is enough because both codes are normalized lower-case values.
            return new(
                LanguageSaveStatus.Success,
                normalizedGameLanguageCode,
                normalizedLauncherLanguageCode,
                !string.Equals(
                    previous.LauncherLanguageCode,
                    normalizedLauncherLanguageCode,
                    StringComparison.Ordinal));
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[LanguageSettingsService] Failed to save language settings: {exception.Message}");
            return new(
                LanguageSaveStatus.WriteFailed,
                normalizedGameLanguageCode,
                normalizedLauncherLanguageCode,
                false);
        }
    }

    /// <summary>
    /// Accepts any key of FlagNames, including the launcher-only codes "it", "pt" and "kr".
    /// </summary>
    internal static string NormalizeLanguageCode(string? languageCode)
    {
        return TryNormalizeLanguageCode(languageCode, out string normalized) ? normalized : DefaultLanguageCode;
    }

    internal static bool TryNormalizeLanguageCode(string? languageCode, out string normalizedLanguageCode)
    {
        // Trimming and lower-casing turn " DE " into "de"; null and empty input both fail.
        string candidate = languageCode?.Trim().ToLowerInvariant() ?? string.Empty;
        if (FlagNames.ContainsKey(candidate))
        {
            normalizedLanguageCode = candidate;
            return true;
        }

        normalizedLanguageCode = DefaultLanguageCode;
        return false;
    }

    /// <summary>
    /// Normalizes an unambiguous game-language code implemented by the game client.
    /// </summary>
    internal static string NormalizeGameLanguageCode(string? languageCode)
    {
        return TryNormalizeGameLanguageCode(languageCode, out string normalized)
            ? normalized
            : DefaultLanguageCode;
    }

    /// <summary>
    /// Validates an unambiguous game-language code implemented by the game client.
    /// </summary>
    internal static bool TryNormalizeGameLanguageCode(string? languageCode, out string normalizedLanguageCode)
    {
        string candidate = languageCode?.Trim().ToLowerInvariant() ?? string.Empty;
        // Ten accepted game codes, each also a key of FlagNames, so GetFlagName and GetCultureCode
        // find every result.
        if (candidate is DefaultLanguageCode or "de" or "es" or "pl" or "ru" or "fr" or "tr" or "ae" or "cn" or "jp")
        {
            normalizedLanguageCode = candidate;
            return true;
        }

        normalizedLanguageCode = DefaultLanguageCode;
        return false;
    }

    /// <summary>
    /// Launcher resources only cover languages with dedicated launcher translations.
    /// An invalid value persists as English, matching the launcher's existing fallback.
    /// </summary>
    internal static string NormalizeLauncherLanguageCode(string? languageCode)
    {
        // Same check as NormalizeLanguageCode, so "it" passes here but not in
        // NormalizeGameLanguageCode.
        return NormalizeLanguageCode(languageCode);
    }

    internal static string GetFlagName(string languageCode)
    {
        // Normalizing first means the indexer always finds a key; unknown input gets the default
        // code's flag.
        string normalized = NormalizeLanguageCode(languageCode);
        return FlagNames[normalized];
    }

    internal static string GetCultureCode(string languageCode)
    {
        string normalized = NormalizeLanguageCode(languageCode);
        // Every FlagNames key also appears in CultureCodes, so the fallback branch is reached only
        // if the two tables come to differ.
        return CultureCodes.TryGetValue(normalized, out string? cultureCode)
            ? cultureCode
            : CultureCodes[DefaultLanguageCode];
    }

    /// <summary>
    /// Maps the culture's two-letter ISO name to a game code, such as "zh" to "cn" or "ar" to "ae".
    /// Unmapped languages such as "it" return false with the default.
    /// </summary>
    internal static bool TryGetSystemLanguageCode(CultureInfo culture, out string languageCode)
    {
        if (SystemLanguageCodes.TryGetValue(culture.TwoLetterISOLanguageName, out string? code))
        {
            languageCode = code;
            return true;
        }

        languageCode = DefaultLanguageCode;
        return false;
    }

    /// <summary>
    /// Same as TryGetSystemLanguageCode, plus "it", "pt" and "ko" mapped to launcher-only codes.
    /// </summary>
    internal static bool TryGetSystemLauncherLanguageCode(CultureInfo culture, out string languageCode)
    {
        if (LauncherSystemLanguageCodes.TryGetValue(culture.TwoLetterISOLanguageName, out string? code))
        {
            languageCode = code;
            return true;
        }

        languageCode = DefaultLanguageCode;
        return false;
    }

    /// <summary>
    /// Reads with the file-backed store under the same synchronization as Load, whatever store an
    /// instance uses. Returns the store's result, which may be null.
    /// </summary>
    internal static IniData? ReadMelroTraIni(string filePath)
    {
        return MelroTraIniService.ExecuteSynchronized(() => MelroTraLanguageSettingsStore.Instance.Read(filePath));
    }

    /// <summary>
    /// Section names match case-insensitively; returns null when the section is absent.
    /// </summary>
    internal static KeyDataCollection? GetSection(IniData data, string sectionName)
    {
        return FindSectionData(data, sectionName)?.Keys;
    }

    internal static string? GetValue(IniData data, string sectionName, string keyName)
    {
        KeyDataCollection? section = GetSection(data, sectionName);
        // Null both for a missing section and for a missing key.
        return section is null ? null : FindKeyData(section, keyName)?.Value;
    }

    /// <summary>
    /// An existing key, found case-insensitively, is updated in place and keeps its stored
    /// spelling. Only an absent key is added, under keyName.
    /// </summary>
    internal static void SetValue(IniData data, string sectionName, string keyName, string value)
    {
        KeyDataCollection section = GetOrAddSection(data, sectionName);
        KeyData? existing = FindKeyData(section, keyName);
        if (existing is not null)
        {
            existing.Value = value;
            return;
        }

        section[keyName] = value;
    }

    internal static bool RemoveValue(IniData data, string sectionName, string keyName)
    {
        KeyDataCollection? section = GetSection(data, sectionName);
        KeyData? existing = section is null ? null : FindKeyData(section, keyName);
        // Removes by the stored key name, so a key written as "language" is removed when asked for
        // "Language". Returns false when nothing was found or the removal did not happen.
        return existing is not null && section!.RemoveKey(existing.KeyName);
    }

    /// <summary>
    /// Explicit launcher values take precedence; otherwise the launcher follows the
    /// game language.
    /// </summary>
    private static LanguageSettingsSnapshot CreateSnapshot(
        IniData data,
        LanguageSettingsSourceStatus sourceStatus)
    {
        // A missing or invalid Language value becomes the default code.
        string gameLanguageCode = NormalizeGameLanguageCode(GetValue(data, "Locale", "Language"));

        string? launcherLanguage = GetValue(data, "Launcher", "LauncherLanguage");
        string launcherLanguageCode;
        bool followsGameLanguage;
        // A whitespace-only LauncherLanguage counts as absent. An invalid value normalizes to the
        // default code, not to the game language.
        if (!string.IsNullOrWhiteSpace(launcherLanguage))
        {
            launcherLanguageCode = NormalizeLauncherLanguageCode(launcherLanguage);
            followsGameLanguage = launcherLanguageCode == gameLanguageCode;
        }
        else
        {
            string? keepEnglish = GetValue(data, "Launcher", "KeepEnglishLauncher");
            if (keepEnglish is not null)
            {
                // Only the trimmed value "1" selects the default code; any other value, such as
                // "true", follows the game language.
                launcherLanguageCode = keepEnglish.Trim() == "1" ? DefaultLanguageCode : gameLanguageCode;
                followsGameLanguage = launcherLanguageCode == gameLanguageCode;
            }
            else
            {
                launcherLanguageCode = gameLanguageCode;
                followsGameLanguage = true;
            }
        }

        return new(gameLanguageCode, launcherLanguageCode, followsGameLanguage, sourceStatus);
    }

    private static LanguageSettingsSnapshot CreateDefaultSnapshot(LanguageSettingsSourceStatus sourceStatus)
    {
        // Both codes default, with the launcher following the game.
        return new(DefaultLanguageCode, DefaultLanguageCode, true, sourceStatus);
    }

    /// <summary>
    /// Linear case-insensitive scan, so "locale" in the file matches "Locale"; with duplicate
    /// sections the first one wins. FindKeyData below works the same way for keys.
    /// </summary>
    private static SectionData? FindSectionData(IniData data, string sectionName)
    {
        foreach (SectionData section in data.Sections)
        {
            if (string.Equals(section.SectionName, sectionName, StringComparison.OrdinalIgnoreCase))
                return section;
        }

        return null;
    }

    private static KeyData? FindKeyData(KeyDataCollection section, string keyName)
    {
        foreach (KeyData key in section)
        {
            if (string.Equals(key.KeyName, keyName, StringComparison.OrdinalIgnoreCase))
                return key;
        }

        return null;
    }

    /// <summary>
    /// The case-insensitive lookup first avoids a second section that differs only by case. After
    /// AddSection, the indexer returns the new section's key collection.
    /// </summary>
    private static KeyDataCollection GetOrAddSection(IniData data, string sectionName)
    {
        SectionData? section = FindSectionData(data, sectionName);
        if (section is not null)
            return section.Keys;

        data.Sections.AddSection(sectionName);
        return data[sectionName];
    }

    /// <summary>
    /// The keys of this table define every valid launcher code; the game list is a subset of them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FlagNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["eneu"] = "united-states",
            ["de"] = "germany",
            ["es"] = "spain",
            ["fr"] = "france",
            ["pl"] = "poland",
            ["tr"] = "turkey",
            ["ru"] = "russia",
            ["ae"] = "united-arab-emirates",
            ["cn"] = "china",
            ["it"] = "italy",
            ["pt"] = "portugal",
            ["kr"] = "south-korea",
            ["jp"] = "japan"
        };

    /// <summary>
    /// Holds the same keys as FlagNames, each mapped to a .NET culture name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CultureCodes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["eneu"] = "en-US",
            ["de"] = "de-DE",
            ["es"] = "es-ES",
            ["fr"] = "fr-FR",
            ["pl"] = "pl-PL",
            ["ae"] = "ar-AE",
            ["cn"] = "zh-CN",
            ["it"] = "it-IT",
            ["pt"] = "pt-PT",
            ["kr"] = "ko-KR",
            ["jp"] = "ja-JP",
            ["ru"] = "ru-RU",
            ["tr"] = "tr-TR"
        };

    /// <summary>
    /// Keys are CultureInfo.TwoLetterISOLanguageName values, and values are game codes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SystemLanguageCodes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "eneu",
            ["de"] = "de",
            ["es"] = "es",
            ["fr"] = "fr",
            ["pl"] = "pl",
            ["tr"] = "tr",
            ["ru"] = "ru",
            ["ar"] = "ae",
            ["zh"] = "cn",
            ["ja"] = "jp"
        };

    /// <summary>
    /// Copies every system mapping and adds three launcher-only ones. Static initializers run in
    /// declaration order, so SystemLanguageCodes is already built when this copy is made.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LauncherSystemLanguageCodes =
        new Dictionary<string, string>(SystemLanguageCodes, StringComparer.OrdinalIgnoreCase)
        {
            ["it"] = "it",
            ["pt"] = "pt",
            ["ko"] = "kr"
        };
}
