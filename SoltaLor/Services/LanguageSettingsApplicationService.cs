using Avalonia.Threading;

#nullable enable

namespace SoltaLor.Services
{
    /// <summary>
    /// Immutable view of the game and launcher language settings.
    /// </summary>
    internal sealed record LanguageSettingsSnapshot(
        string GameLanguageCode,
        string LauncherLanguageCode,
        bool UseSameLanguageForLauncher,
        LanguageSettingsSourceStatus SourceStatus);

    /// <summary>
    /// Result of saving the language settings, including whether the launcher language changed.
    /// </summary>
    internal sealed record LanguageSaveResult(
        LanguageSaveStatus Status,
        string GameLanguageCode,
        string LauncherLanguageCode,
        bool LauncherLanguageChanged)
    {
        internal bool Succeeded => Status == LanguageSaveStatus.Success;
        /// <summary>
        /// Only read and write failures are shown to the user as errors; NotReady and InProgress
        /// are not.
        /// </summary>
        internal bool ShouldShowError => Status is LanguageSaveStatus.ReadFailed or LanguageSaveStatus.WriteFailed;

        /// <summary>
        /// Early-exit results carry fixed codes and never report a launcher language change.
        /// </summary>
        internal static LanguageSaveResult NotReady()
        {
            return new LanguageSaveResult(LanguageSaveStatus.NotReady, "eneu", "eneu", false);
        }

        internal static LanguageSaveResult InProgress()
        {
            return new LanguageSaveResult(LanguageSaveStatus.InProgress, "eneu", "eneu", false);
        }
    }

    /// <summary>
    /// Persists to INI files on disk through MelroTraIniService. It is a single shared instance
    /// because the constructor is private.
    /// </summary>
    internal sealed class MelroTraLanguageSettingsStore : ILanguageSettingsStore
    {
        internal static MelroTraLanguageSettingsStore Instance { get; } = new();

        private MelroTraLanguageSettingsStore()
        {
        }

        public bool Exists(string filePath)
        {
            return System.IO.File.Exists(filePath);
        }

        public IniParser.Model.IniData Read(string filePath)
        {
            return MelroTraIniService.ReadWithFallback(filePath, true);
        }

        public bool Write(string filePath, IniParser.Model.IniData data)
        {
            return MelroTraIniService.SafeWriteIni(filePath, data);
        }
    }

    /// <summary>
    /// Session-only store that never persists anything. Exists is always false and Read always
    /// returns null, so nothing is ever loaded from disk. Write always reports success, so saves
    /// succeed without touching any file.
    /// </summary>
    internal sealed class SessionLanguageSettingsStore : ILanguageSettingsStore
    {
        internal static SessionLanguageSettingsStore Instance { get; } = new();

        private SessionLanguageSettingsStore()
        {
        }

        public bool Exists(string filePath)
        {
            return false;
        }

        public IniParser.Model.IniData? Read(string filePath)
        {
            return null;
        }

        public bool Write(string filePath, IniParser.Model.IniData data)
        {
            return true;
        }
    }
}
