/*
 * Defines the fixed ranges, defaults and option keys for the game's graphics, sound and preset
 * settings, plus the localized text that the settings screen binds to. Most labels call
 * GetGameTranslation with a game key and a fallback. That fallback is either a launcher resource
 * string, a GetLauncherString lookup or a plain English literal, so every label resolves to some
 * text. The level-description properties switch on the current slider value each time they are
 * read. The view only sees a new description when a property change for that text is raised.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using Avalonia.Collections;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SoltaLor.Assets.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Styling;
using System.Text;
using IniParser.Parser;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Diagnostics;
using AvaloniaApplication = Avalonia.Application;
using System.Threading.Tasks;
using System.Text.Json;
using System.ComponentModel;
using System.IO.Pipes;
using IniParser;
using IniParser.Model;
using IniParser.Model.Configuration;
using Newtonsoft.Json;
using SoltaLor.Services;
using Avalonia.Threading;
using ICSharpCode.SharpZipLib.Zip;
using LoadingIndicators.Avalonia;
using Polly;

namespace SoltaLor.ViewModels;

public partial class SettingsViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Lower and upper bounds for the 0–100 percent sliders.
    /// </summary>
    private const double MinPercent = 0.0;
    private const double MaxPercent = 100.0;
    /// <summary>
    /// Render-resolution scaling starts at half size (50%) instead of MinPercent, so it never drops
    /// below 50.
    /// </summary>
    private const double MinResolutionScalePercent = 50.0;
    /// <summary>
    /// Static, so one task reference is shared by every SettingsViewModel instance rather than held
    /// per instance.
    /// </summary>
    private static Task? _gameTranslationsLoadTask;
    /// <summary>
    /// Sentinel resolution text compared by ResolutionDisplay and returned by ResolutionMaximized.
    /// </summary>
    private const string ResolutionMaximizedValue = "Maximized";

    private List<string> _displayModes;

    /// <summary>
    /// Bit mask with the eight bits 2, 3, 9, 10, 11, 12, 15 and 16 set, giving
    /// 4+8+512+1024+2048+4096+32768+65536 = 106000. ANDing a value with it keeps only those bits.
    /// For example, 7 (bits 0–2) &amp; mask = 4, and 7 &amp; ~mask = 3.
    /// </summary>
    private const int ShadowEntityPassMappedBits = (1 << 2) |
                                                   (1 << 3) |
                                                   (1 << 9) |
                                                   (1 << 10) |
                                                   (1 << 11) |
                                                   (1 << 12) |
                                                   (1 << 15) |
                                                   (1 << 16);
    private int _shadowEntityPassUnmappedBits;

    /// <summary>
    /// Both branches give the stored Resolution text. When it equals the maximized sentinel, that
    /// untranslated constant is what appears.
    /// </summary>
    public string ResolutionDisplay =>
        Resolution == ResolutionMaximized ? ResolutionMaximized : Resolution;
    /// <summary>
    /// Window-mode names for the display-mode list. Each uses the game's GSF_WINDOW_MODE_*
    /// translation and falls back to the launcher's own resource when the game has none.
    /// </summary>
    private string DisplayModeFullScreen =>
        GetGameTranslation("GSF_WINDOW_MODE_FULLSCREEN", SoltaLor.Assets.Resources.Resources.FullScreen);
    private string DisplayModeWindowMode =>
        GetGameTranslation("GSF_WINDOW_MODE_WINDOWED", SoltaLor.Assets.Resources.Resources.WindowMode);
    private string DisplayModeBorderlessWindow =>
        GetGameTranslation("GSF_WINDOW_MODE_BORDERLESS", SoltaLor.Assets.Resources.Resources.BorderlessWindow);
    /// <summary>
    /// Not passed through GetGameTranslation, so it reads "Maximized" under every language. A
    /// comparison against it therefore does not depend on the current culture.
    /// </summary>
    private string ResolutionMaximized => ResolutionMaximizedValue;
    private int _displayQuality;
    private bool _isApplyingGraphicPreset;
    /// <summary>
    /// Effect density runs from 1 to 5, and the default of 4 lies inside that range.
    /// </summary>
    internal const int MinEffectDensity = 1;
    internal const int MaxEffectDensity = 5;
    internal const int DefaultEffectDensity = 4;
    private string _interfaceSavePath;
    private bool _isConfigFileExist;
    private bool _hasUnsavedChanges;
    private bool _autoUpdateAddons;
    private bool _closeLauncherOnGameLaunch;
    private bool _autoUpdateGame;
    private string _minimizeToTrayText;
    private bool _minimizeToTray;
    private bool _startWithSystem;
    private bool _runAsAdministrator;
    private bool _showWindowOnStartup;
    private bool _isGeneratingIntegrityReport;
    private bool _autoGameUpdate;
    private bool _movementLog;
    private bool _chatLog;
    private bool _networkDiagnosticsEnabled;
    /// <summary>
    /// Default tiers and amounts used for terrain, ping volume (20%) and doodad distance when
    /// nothing else supplies a value.
    /// </summary>
    private const int DefaultTerrainDetailClass = 3;
    private const double DefaultPingVolumePercent = 20.0;
    private bool _backgroundAudio;
    private const int DefaultDoodadDistance = 800;
    /// <summary>
    /// Sky object detail runs 0–3 with default 1. These are the values SkyObjectDetailLevelText
    /// describes, with the Ultra text on the catch-all arm for 3.
    /// </summary>
    internal const int MinSkyObjectDetail = 0;
    internal const int MaxSkyObjectDetail = 3;
    internal const int DefaultSkyObjectDetail = 1;
    private int _terrainMinLod;
    /// <summary>
    /// Sky quality runs 0–4 with default 2, matching the five descriptions in SkyQualityLevelText.
    /// </summary>
    internal const int MinSkyQuality = 0;
    internal const int MaxSkyQuality = 4;
    internal const int DefaultSkyQuality = 2;
    /// <summary>
    /// Internal compile-time constant, so every use of it sees false.
    /// </summary>
    internal const bool DrawProceduralClouds = false;
    private bool _hideRandomCostumeEffect;
    private bool _hideSigils;
    private bool _hideLootEffects;
    private bool _hideSelfWeaponTrail;
    private bool _hideOtherPlayerWeaponTrail;
    private bool _hideNpcWeaponTrail;
    private bool _terrainSmoothing;
    private bool _boostFPS;
    private bool _hideOtherPlayerEffect;
    private int _paperdollDetail;
    /// <summary>
    /// Terrain shader detail is stored as 0 for off and 1 for on rather than as a bool.
    /// </summary>
    private const int TerrainShaderDetailDisabledValue = 0;
    private const int TerrainShaderDetailEnabledValue = 1;
    private const int DefaultSplatDetail = 3;
    private const int DefaultTextureDetail = 4;
    private bool _shadowDetailedQuality;
    private bool _shadowEntityLarge;
    /// <summary>
    /// Preset tiers and preset indexes use separate numbering. The standard preset is tier 4 but
    /// index 3, and high is tier 5 but index 4, so a tier cannot stand in for an index. Index 1 has
    /// no named constant, and index 5 (very high) shares its number with HighPresetTier.
    /// </summary>
    private const int StandardPresetTier = 4;
    private const int HighPresetTier = 5;
    private const int LowestPresetIndex = 0;
    private const int MediumPresetIndex = 2;
    private const int StandardPresetIndex = 3;
    private const int HighPresetIndex = 4;
    private const int VeryHighPresetIndex = 5;
    private const int UltraPresetIndex = 6;
    private bool _isCleanOldFilesButtonVisible;
    private bool _hasAddons;
    private bool _addonsEnabled;
    private Task _initializationTask;
    private int _closeConfirmationInProgress;
    private MainViewModel _mainViewModel;
    private object _previousView;
    private string _selectedGpu;
    private List<GpuInfo> _gpuInfoList;
    private List<string> _availableGpus;
    /// <summary>
    /// String identifiers for the two graphics APIs and the two engines. Compared as text, so case
    /// and spelling must match exactly.
    /// </summary>
    internal const string GraphicsApiDx9 = "DX9";
    internal const string GraphicsApiDx11 = "DX11";
    internal const string GraphicsEngineRune = "Rune";
    internal const string GraphicsEngineArcadia = "Arcadia";
    /// <summary>
    /// Water detail tops out at 1 under DX9 and at 3 under DX11. The default of 1 is valid for
    /// both, so it needs no change when the API switches.
    /// </summary>
    internal const int MinWaterDetails = 0;
    internal const int MaxWaterDetailsDx9 = 1;
    internal const int MaxWaterDetailsDx11 = 3;
    internal const int MaxWaterQualityKey = 2;
    internal const int DefaultWaterDetails = 1;
    /// <summary>
    /// Animation quality 1–4, view distance steps 0–10 (default 6) and far terrain quality 0–2
    /// (default 2, its maximum).
    /// </summary>
    internal const int MinAnimationQuality = 1;
    internal const int MaxAnimationQuality = 4;
    internal const int MinViewDistanceStep = 0;
    internal const int MaxViewDistanceStep = 10;
    internal const int DefaultViewDistanceStep = 6;
    internal const int MinFarTerrainQuality = 0;
    internal const int MaxFarTerrainQuality = 2;
    internal const int DefaultFarTerrainQuality = 2;
    /// <summary>
    /// Grass density defaults to its full 100 percent, flowers to only 3 percent.
    /// </summary>
    internal const double DefaultGrassDensityPercent = 100.0;
    internal const double DefaultFlowerDensityPercent = 3.0;
    internal const bool DefaultMotionBlur = true;
    /// <summary>
    /// Runtime grass type 0–2, defaulting to the top value 2.
    /// </summary>
    internal const int MinRuntimeGrassType = 0;
    internal const int MaxRuntimeGrassType = 2;
    internal const int DefaultRuntimeGrassType = 2;
    /// <summary>
    /// Shadow distance steps start at 1, not 0, and run up to 4 with default 3.
    /// </summary>
    internal const int MinShadowDistanceStep = 1;
    internal const int MaxShadowDistanceStep = 4;
    internal const int DefaultShadowDistanceStep = 3;
    /// <summary>
    /// Shadow quality allows 0–3, but one more level (4) under DX11. The default of 2 is valid for
    /// both.
    /// </summary>
    internal const int MinShadowQualityLevel = 0;
    internal const int MaxShadowQualityLevel = 3;
    internal const int MaxShadowQualityLevelDx11 = 4;
    internal const int DefaultShadowQualityLevel = 2;
    /// <summary>
    /// Meters per shadow distance step: 750 for the modern path and 1000 for the legacy one.
    /// </summary>
    internal const double ShadowStepMetersModern = 750.0;
    internal const double ShadowStepMetersLegacy = 1000.0;
    /// <summary>
    /// DirectX 11 anti-aliasing method codes, numbered 0 (off) through 5 (MSAA) in the order FXAA,
    /// CMAA, TAA, SSAA, MSAA.
    /// </summary>
    internal const int Dx11AaMethodOff = 0;
    internal const int Dx11AaMethodFxaa = 1;
    internal const int Dx11AaMethodCmaa = 2;
    internal const int Dx11AaMethodTaa = 3;
    internal const int Dx11AaMethodSsaa = 4;
    internal const int Dx11AaMethodMsaa = 5;
    internal const int DefaultAnisotropicFiltering = 4;
    private bool _persistGraphicsApi;
    private bool _persistGraphicsEngine;
    private bool _graphicsApiChosen;
    private bool _graphicsEngineChosen;
    private bool _legacyVisuals;
    private bool _advancedLighting;
    private bool _ambientOcclusion;
    /// <summary>
    /// Nullable (string, int) pairs that hold no value until assigned, so readers must check
    /// HasValue before using them.
    /// </summary>
    private (string, int)? _foundShadowDistance;
    private (string, int)? _foundShadowQuality;
    private int _dx9AaMethodWindowed;
    private int _dx9AaMethodFullscreen;
    /// <summary>
    /// Literal key text including its spaces; a lookup by this key must match it character for
    /// character.
    /// </summary>
    internal const string ToneGradeKey = "b128 tone and grade";
    /// <summary>
    /// Colour grading defaults to 100 percent and vibrance to 0 percent.
    /// </summary>
    internal const double DefaultColorGradePercent = 100.0;
    internal const double DefaultColorVibrancePercent = 0.0;
    private string _toneGradeValue;
    private int _toneGradeTier;
    private bool _colorScheme;
    private double _colorVibrance;
    /// <summary>
    /// Keyed by a (string, string) tuple, which compares by value. Two equal pairs therefore map to
    /// the same entry: the indexer overwrites it, while Add throws.
    /// </summary>
    private Dictionary<(string, string), string> _presetOnlyIniValues;
    /// <summary>
    /// Tab and launcher-option captions come straight from the launcher's resources, with no game
    /// translation step.
    /// </summary>
    public string GeneralTab => SoltaLor.Assets.Resources.Resources.LauncherGeneral;
    public string GraphicTab => SoltaLor.Assets.Resources.Resources.Video;
    public string AudioTab => SoltaLor.Assets.Resources.Resources.Audio;
    public string LauncherText => SoltaLor.Assets.Resources.Resources.Launcher;
    public string AddonsText => SoltaLor.Assets.Resources.Resources.Addons;
    public string SettingsText => SoltaLor.Assets.Resources.Resources.Settings;
    public string DebugText => SoltaLor.Assets.Resources.Resources.Debug;
    public string FileIntegrityReportText => SoltaLor.Assets.Resources.Resources.FileIntegrityReport;
    public string NetworkDiagnosticsText => SoltaLor.Assets.Resources.Resources.NetworkDiagnostics;
    public string CurrentVersionText => SoltaLor.Assets.Resources.Resources.CurrentVersion;
    public string MinimizeToTrayOptionText => SoltaLor.Assets.Resources.Resources.MinimizeToTray;
    public string StartWithSystemOptionText => SoltaLor.Assets.Resources.Resources.StartWithSystem;
    public string RunAsAdministratorOptionText => SoltaLor.Assets.Resources.Resources.RunAsAdministrator;
    public string ShowWindowOnStartupOptionText => SoltaLor.Assets.Resources.Resources.ShowWindowOnStartup;
    public string CloseLauncherOnGameLaunchText => SoltaLor.Assets.Resources.Resources.CloseLauncherOnGameLaunch;

    /// <summary>
    /// Shortcut button captions and tooltips. These use GetLauncherString so an English text
    /// appears even if the resource key is absent.
    /// </summary>
    public string CreateShortcutLabelText => GetLauncherString("SettingsCreateShortcutLabel", "Create shortcut:");

    public string DesktopShortcutText => GetLauncherString("SettingsDesktopShortcutButton", "Desktop");

    public string DesktopShortcutTooltipText =>
        GetLauncherString("SettingsDesktopShortcutTooltip",
            "Adds a Chronicles of Arcadia shortcut to your Desktop.");

    public string StartMenuShortcutText => GetLauncherString("SettingsStartMenuShortcutButton", "Start menu");

    public string StartMenuShortcutTooltipText =>
        GetLauncherString("SettingsStartMenuShortcutTooltip",
            "Adds Chronicles of Arcadia to your Start menu.");

    /// <summary>
    /// ResourceManager.GetString looks up the key for Resources.Culture; when that is null it uses
    /// the current UI culture, falling back through parent cultures to the neutral resources. It
    /// returns null only when no culture has the key, and then ?? returns the caller's fallback.
    /// Static, so any code can call it without an instance.
    /// </summary>
    internal static string GetLauncherString(string key, string fallback)
    {
        return SoltaLor.Assets.Resources.Resources.ResourceManager.GetString(
                   key, SoltaLor.Assets.Resources.Resources.Culture)
               ?? fallback;
    }
    public string AutoGameUpdateText => SoltaLor.Assets.Resources.Resources.AutoGameUpdate;
    public string AutoUpdateText => SoltaLor.Assets.Resources.Resources.AutoUpdate;
    public string MovementLogText => SoltaLor.Assets.Resources.Resources.MovementLog;
    public string ChatLogText => SoltaLor.Assets.Resources.Resources.ChatLog;
    public string CustomSettingsPathText => SoltaLor.Assets.Resources.Resources.CustomSettingsPath;
    public string BrowseText => SoltaLor.Assets.Resources.Resources.LauncherBrowse;
    public string SelectSettingsFolderText => SoltaLor.Assets.Resources.Resources.BrowseButton_Click_SelectCustomSettingsFolder;
    public string CreateBackupText => SoltaLor.Assets.Resources.Resources.CreateBackup;
    public string ResetSettingsText => SoltaLor.Assets.Resources.Resources.ResetSettings;
    public string OpenDirectoryText => SoltaLor.Assets.Resources.Resources.OpenDirectory;
    public string RestoreBackupText => SoltaLor.Assets.Resources.Resources.RestoreBackup;
    public string RestoreText => SoltaLor.Assets.Resources.Resources.Restore;
    public string SendClientReportText => SoltaLor.Assets.Resources.Resources.SendClientReportToSupport;
    public string SendNetworkInfoText => SoltaLor.Assets.Resources.Resources.SendNetworkInfo;
    public string ChangelogText => SoltaLor.Assets.Resources.Resources.Changelog;
    public string GenerationTimeNotificationText => SoltaLor.Assets.Resources.Resources.GeneratingTheReportMayTakeAFewMinutesPleaseBePatient;
    public string FilesScannedFormatText => SoltaLor.Assets.Resources.Resources.FilesScannedFormat;
    /// <summary>
    /// Fills both placeholders of the resource format with "0" for the initial display.
    /// string.Format throws FormatException if the resource text uses an index above {1}.
    /// </summary>
    public string FilesScannedText => string.Format(FilesScannedFormatText, "0", "0");
    public string NoneText => SoltaLor.Assets.Resources.Resources.LauncherNone;
    /// <summary>
    /// Same approach with a single "0" argument; a resource needing more than {0} would throw.
    /// </summary>
    public string ProgressPercentText => string.Format(SoltaLor.Assets.Resources.Resources.ProgressPercent, "0");
    public string ReportSentText => SoltaLor.Assets.Resources.Resources.TheIntegrityReportHasBeenSentToSupport;
    public string NetworkInfoSentText => SoltaLor.Assets.Resources.Resources.NetworkInformationHasBeenSentToSupport;
    public string CancelText => SoltaLor.Assets.Resources.Resources.LauncherCancel;
    /// <summary>
    /// Headings for the game-settings groups, taken from the game's own translation when available.
    /// </summary>
    public string CharacterDetailText =>
        GetGameTranslation("GSF_CHARACTER_DETAILS", SoltaLor.Assets.Resources.Resources.CharacterDetail);
    public string WaterEffectsText => SoltaLor.Assets.Resources.Resources.WaterEffects;
    public string ShadowsText =>
        GetGameTranslation("GSF_SHADOWS", SoltaLor.Assets.Resources.Resources.Shadows);
    public string WorldDetailText =>
        GetGameTranslation("GSF_WORLD_DETAILS", SoltaLor.Assets.Resources.Resources.WorldDetail);
    public string MiscellaneousText => SoltaLor.Assets.Resources.Resources.Miscellaneous;
    public string ResolutionText =>
        GetGameTranslation("GSF_SCREEN_RESOLUTION", SoltaLor.Assets.Resources.Resources.Resolution);
    public string DisplayModeText =>
        GetGameTranslation("GSF_WINDOW_MODE", SoltaLor.Assets.Resources.Resources.DisplayMode);

    /// <summary>
    /// Falls back to a literal English string, not a launcher resource.
    /// </summary>
    public string AntiAliasingText =>
        GetGameTranslation("GSF_ANTI_ALIASING", "Anti-Aliasing");
    /// <summary>
    /// Three-level chain: game key GSF_RENDER_RESOLUTION first, then the launcher resource
    /// GameSettingsRenderResolution, then "Render Resolution". The inner lookup runs even when the
    /// game translation exists, because the fallback is evaluated before the call.
    /// </summary>
    public string RenderResolutionText =>
        GetGameTranslation("GSF_RENDER_RESOLUTION", GetLauncherString("GameSettingsRenderResolution", "Render Resolution"));
    public string DetailLevelText => SoltaLor.Assets.Resources.Resources.DetailLevel;
    public string ShadowDetailsText =>
        GetGameTranslation("GSF_SHADOW_DETAILS", SoltaLor.Assets.Resources.Resources.ShadowDetails);
    public string TextureDetailsText =>
        GetGameTranslation("GSF_TEXTURE_DETAILS", SoltaLor.Assets.Resources.Resources.TextureDetails);
    public string TerrainDetailsText =>
        GetGameTranslation("GSF_TERRAIN_DETAILS", SoltaLor.Assets.Resources.Resources.TerrainDetails);

    public string TerrainShaderDetailsText =>
        GetGameTranslation("GSF_TERRAIN_SHADER", SoltaLor.Assets.Resources.Resources.TerrainGlow);
    /// <summary>
    /// English literal fallback; this label has no launcher resource.
    /// </summary>
    public string TerrainMinLodText =>
        GetGameTranslation("GSF_TERRAIN_MIN_LOD", "Terrain Level of Detail");
    public string OptimizePerformanceText =>
        GetGameTranslation("GSF_OPTIMIZE_PERFORMANCE", SoltaLor.Assets.Resources.Resources.OptimizePerformance);
    public string FullScreenBloomText =>
        GetGameTranslation("GSF_BLOOM", SoltaLor.Assets.Resources.Resources.FullScreenBloom);
    public string HideSelfEffectsText => SoltaLor.Assets.Resources.Resources.HideSelfEffects;
    public string HideEffectsOfOtherPlayersText => SoltaLor.Assets.Resources.Resources.HideEffectsOfOnOtherPlayers;
    public string HideEffectsOfMobsText => SoltaLor.Assets.Resources.Resources.HideEffectsOfOnMobs;
    public string HideTransformationEffectsText => SoltaLor.Assets.Resources.Resources.HideTransformationEffects;
    public string HideWeaponGlowText => SoltaLor.Assets.Resources.Resources.HideWeaponGlow;
    public string HideNormalPetsOfOtherPlayersText => SoltaLor.Assets.Resources.Resources.HideNormalPetsOfOtherPlayers;
    public string TerrainTextureDetailsText => SoltaLor.Assets.Resources.Resources.TerrainTexture;
    public string HideRandomCostumeEffectsText => SoltaLor.Assets.Resources.Resources.HideRandomCostumeEffects;
    public string HideSigilsText => SoltaLor.Assets.Resources.Resources.HideSigils;
    public string HideLootSparkleEffectsText => SoltaLor.Assets.Resources.Resources.HideLootSparkleEffects;
    public string CrashWarningText => SoltaLor.Assets.Resources.Resources.IfYouExperienceCrashesPleaseDisableThisOption;
    public string VideoSettingsAvailableText => SoltaLor.Assets.Resources.Resources.VideoSettingsWillBeAvailableAfterTheFirstGameLaunch;
    /// <summary>
    /// Volume labels are keyed to the game's own audio option names. The voice label uses the
    /// ambience key GSF_AMBIENCE, and the attack label uses GSF_ATTACK.
    /// </summary>
    public string AudioSettingsText =>
        GetGameTranslation("GSF_VOLUMES", SoltaLor.Assets.Resources.Resources.AudioSettings);
    public string MasterVolumeText =>
        GetGameTranslation("GSF_MASTER", SoltaLor.Assets.Resources.Resources.MasterVolume);
    public string MusicVolumeText =>
        GetGameTranslation("GSF_MUSIC", SoltaLor.Assets.Resources.Resources.MusicVolume);
    public string EffectsVolumeText =>
        GetGameTranslation("GSF_SOUND_EFFECTS", SoltaLor.Assets.Resources.Resources.EffectsVolume);
    public string VoiceVolumeText =>
        GetGameTranslation("GSF_AMBIENCE", SoltaLor.Assets.Resources.Resources.VoiceVolume);
    public string InterfaceFXVolumeText =>
        GetGameTranslation("GSF_INTERFACE", SoltaLor.Assets.Resources.Resources.InterfaceFXVolume);
    public string MusicLoopFrequencyText =>
        GetGameTranslation("GSF_MUSIC_FREQUENCY", SoltaLor.Assets.Resources.Resources.MusicLoopFrequency);
    public string SpecialEffectsVolumeText =>
        GetGameTranslation("GSF_SPECIAL_EFFECTS", SoltaLor.Assets.Resources.Resources.SpecialEffectsVolume);
    public string AttackSoundsVolumeText =>
        GetGameTranslation("GSF_ATTACK", SoltaLor.Assets.Resources.Resources.AttackSoundsVolume);
    public string ActionSoundsVolumeText =>
        GetGameTranslation("GSF_ACTION_EFFECTS", SoltaLor.Assets.Resources.Resources.ActionSoundsVolume);
    public string NpcDialogueVolumeText =>
        GetGameTranslation("GSF_NPC_DIALOGUES", SoltaLor.Assets.Resources.Resources.NpcDialogues);
    public string PingVolumeText =>
        GetGameTranslation("GSF_WORLD_PING", SoltaLor.Assets.Resources.Resources.PingVolume);
    /// <summary>
    /// Label with only an English literal fallback.
    /// </summary>
    public string WeatherVolumeText =>
        GetGameTranslation("GSF_WEATHER", "Weather");

    public string WeaponTrailText =>
        GetGameTranslation("GSF_WEAPON_TRAIL", "Weapon Attack Trail");
    public string NpcText => GetGameTranslation("GSF_NPC", "NPC");
    public string EffectDensityText => GetGameTranslation("GSF_EFFECT_DENSITY", "Effect Density");
    public string TerrainSmoothingText => GetGameTranslation("GSF_TERRAIN_SMOOTHING", "Terrain Smoothing");
    public string LootRarityColorText => GetGameTranslation("GSF_LOOT_GLOW_RARITY_COLOR", "Loot Rarity Colour");
    public string MotionBlurText => GetGameTranslation("GSF_MOTION_BLUR", "Motion Blur");
    public string MotionBlurStrengthText => GetGameTranslation("GSF_MOTION_BLUR_STRENGTH", "Motion Blur Strength");
    /// <summary>
    /// Uses the game's GSF_UNFOCUSED_MUTE key for the background-audio option and falls back to the
    /// launcher resource.
    /// </summary>
    public string BackgroundAudioText =>
        GetGameTranslation("GSF_UNFOCUSED_MUTE", SoltaLor.Assets.Resources.Resources.GameSoundsInBackground);

    public string FpsLimitText =>
        GetGameTranslation("GSF_MAX_FPS", SoltaLor.Assets.Resources.Resources.MaximumFps);
    /// <summary>
    /// Same three-level chain as RenderResolutionText: game key, then launcher resource, then
    /// English literal.
    /// </summary>
    public string GroundDetailDistanceText =>
        GetGameTranslation("GSF_GROUND_DETAIL_DISTANCE", GetLauncherString("GameSettingsGroundDetailDistance", "Ground Detail Distance"));
    public string OptionsText =>
        GetGameTranslation("GSF_OPTIONS", SoltaLor.Assets.Resources.Resources.Options);
    public string EnvironmentViewDistanceText =>
        GetGameTranslation("GSF_VIEW_DISTANCE_ENVIRONMENT", SoltaLor.Assets.Resources.Resources.Environment);
    public string WaterObjectInteractionText =>
        GetGameTranslation("GSF_WATER_OBJECT_INTERACTION", "Water object interaction");
    public string WaterRipplesText =>
        GetGameTranslation("GSF_WATER_RIPPLES", "Water ripples");
    public string WaterText =>
        GetGameTranslation("GSF_WATER", "Water");
    public string EnvironmentSettingsText =>
        GetGameTranslation("GSF_GENERAL", "General");
    public string SkyText =>
        GetGameTranslation("GSF_SKY", "Sky");
    public string WeatherSystemText =>
        GetGameTranslation("GSF_SKY_SYSTEM", "Weather System");
    public string WeatherEventsText =>
        GetGameTranslation("GSF_SKY_EVENTS", "Weather Events");
    /// <summary>
    /// Heading for the sky-object settings, resolved through the game key, then the launcher
    /// resource, then English.
    /// </summary>
    public string SkyObjectsText =>
        GetGameTranslation("GSF_SKY_OBJECTS", GetLauncherString("GameSettingsSkyObjects", "Sky Objects"));

    public string SkyObjectDetailText =>
        GetGameTranslation("GSF_SKY_OBJECT_DETAIL", GetLauncherString("GameSettingsSkyObjectDetail", "Sky Object Detail"));

    /// <summary>
    /// Chooses the description from _skyObjectDetail. Values 0, 1 and 2 have their own arms, and
    /// the discard arm covers 3 and any out-of-range value. For example, -1 or 7 both show the
    /// Ultra text.
    /// </summary>
    public string SkyObjectDetailLevelText => _skyObjectDetail switch
    {
        0 => GetGameTranslation("GSF_SKY_OBJECT_DETAIL_LEVEL_0",
                 GetLauncherString("GameSettingsSkyObjectDetailLevel0",
                     "Low: nearby planets and moons only.")),
        1 => GetGameTranslation("GSF_SKY_OBJECT_DETAIL_LEVEL_1",
                 GetLauncherString("GameSettingsSkyObjectDetailLevel1",
                     "Medium: adds distant planets, a denser star field and bright stars.")),
        2 => GetGameTranslation("GSF_SKY_OBJECT_DETAIL_LEVEL_2",
                 GetLauncherString("GameSettingsSkyObjectDetailLevel2",
                     "High: adds the Milky Way and a nebula at night.")),
        _ => GetGameTranslation("GSF_SKY_OBJECT_DETAIL_LEVEL_3",
                 GetLauncherString("GameSettingsSkyObjectDetailLevel3",
                     "Ultra: adds more nebulae, distant galaxies and star clusters at full density.")),
    };

    public string SkyQualityText =>
        GetGameTranslation("GSF_SKY_QUALITY", GetLauncherString("GameSettingsSkyQuality", "Sky Quality"));

    /// <summary>
    /// Switches on SkyQualityShown rather than a stored field. Levels 0–3 have explicit arms, and 4
    /// or any other value falls to the realistic-sky description.
    /// </summary>
    public string SkyQualityLevelText => SkyQualityShown switch
    {
        0 => GetGameTranslation("GSF_SKY_QUALITY_LEVEL_0",
            GetLauncherString("GameSettingsSkyQualityLevel0",
                "0: Plain sky: no planets, stars, meteors or auroras, classic clouds.")),
        1 => GetGameTranslation("GSF_SKY_QUALITY_LEVEL_1",
            GetLauncherString("GameSettingsSkyQualityLevel1",
                "1: Nearby planets and moons, meteors, comets and auroras.")),
        2 => GetGameTranslation("GSF_SKY_QUALITY_LEVEL_2",
            GetLauncherString("GameSettingsSkyQualityLevel2",
                "2: Adds distant planets, more stars, procedural clouds (cloud quality 8) and the sun and moon light effects.")),
        3 => GetGameTranslation("GSF_SKY_QUALITY_LEVEL_3",
            GetLauncherString("GameSettingsSkyQualityLevel3",
                "3: Adds the Milky Way, nebulae, galaxies and star clusters; cloud quality 16.")),
        _ => GetGameTranslation("GSF_SKY_QUALITY_LEVEL_4",
            GetLauncherString("GameSettingsSkyQualityLevel4",
                "4: Realistic sky: sunlight beams, realistic clouds and sunlight, highest cloud quality (24).")),
    };

    /// <summary>
    /// Note shown alongside sky quality explaining that DirectX 9 and Legacy Visuals only honour
    /// levels 0 and 1.
    /// </summary>
    public string SkyQualityLegacyLimitText =>
        GetGameTranslation("GSF_SKY_QUALITY_LEGACY_LIMIT",
            GetLauncherString("GameSettingsSkyQualityLegacyLimit",
                "With DirectX 9 or Legacy Visuals only levels 0 and 1 apply: sky objects (meteors, comets and auroras) off or on."));
    /// <summary>
    /// The slider value is 0-based but the shown text is numbered from 1. A TerrainTextureQuality
    /// of 0 shows "1: Lowest…", and 4 (or anything unmatched) shows "5: …". Edit the fallback
    /// numbers together with the arms.
    /// </summary>
    public string TerrainTextureQualityLevelText => TerrainTextureQuality switch
    {
        0 => GetGameTranslation("GSF_TERRAIN_DETAILS_LEVEL_0",
            GetLauncherString("GameSettingsTerrainDetailsLevel0",
                "1: Lowest ground texture detail.")),
        1 => GetGameTranslation("GSF_TERRAIN_DETAILS_LEVEL_1",
            GetLauncherString("GameSettingsTerrainDetailsLevel1",
                "2: Low ground texture detail.")),
        2 => GetGameTranslation("GSF_TERRAIN_DETAILS_LEVEL_2",
            GetLauncherString("GameSettingsTerrainDetailsLevel2",
                "3: Medium ground texture detail.")),
        3 => GetGameTranslation("GSF_TERRAIN_DETAILS_LEVEL_3",
            GetLauncherString("GameSettingsTerrainDetailsLevel3",
                "4: High ground texture detail.")),
        _ => GetGameTranslation("GSF_TERRAIN_DETAILS_LEVEL_4",
            GetLauncherString("GameSettingsTerrainDetailsLevel4",
                "5: High ground texture detail plus terrain surface highlights, smoothing (tessellation), ground surface depth and the advanced terrain material: tiling without visible repetition and subtle large-scale variation (DirectX 11).")),
    };

    /// <summary>
    /// Note that under DirectX 9 or Legacy Visuals the terrain slider stops at 4, in the same
    /// 1-based numbering as the level texts above.
    /// </summary>
    public string TerrainTextureQualityLegacyLimitText =>
        GetGameTranslation("GSF_TERRAIN_DETAILS_LEGACY_LIMIT",
            GetLauncherString("GameSettingsTerrainDetailsLegacyLimit",
                "With DirectX 9 or Legacy Visuals the slider ends at 4; steps 2 to 4 also turn on the terrain surface highlights."));

    /// <summary>
    /// Weather and wind-animation labels reuse the GSF_SKY_* game keys, with English fallbacks.
    /// </summary>
    public string WeatherSoundsText =>
        GetGameTranslation("GSF_SKY_SOUNDS", "Weather Sounds");

    public string LightningEffectsText =>
        GetGameTranslation("GSF_SKY_EFFECTS", "Lightning Effects");
    public string DoodadWindText =>
        GetGameTranslation("GSF_SKY_DOODAD_WIND_ANIMATION", "Doodad Wind Animations");
    public string TreeWindText =>
        GetGameTranslation("GSF_SKY_TREE_WIND_ANIMATION", "Tree Wind Animations");

    /// <summary>
    /// Rain and puddle option labels, each with an English fallback only.
    /// </summary>
    public string RainText =>
        GetGameTranslation("GSF_RAIN", "Rain");
    public string RainEnabledText =>
        GetGameTranslation("GSF_ENABLE_RAIN", "Enable Rain");
    public string RainIntensityText =>
        GetGameTranslation("GSF_RAIN_INTENSITY", "Rain Intensity");
    public string PuddlesEnabledText =>
        GetGameTranslation("GSF_ENABLE_PUDDLES", "Enable Puddles");
    public string PuddleDensityText =>
        GetGameTranslation("GSF_PUDDLE_DENSITY", "Puddle Density");

    /// <summary>
    /// Label for the far-objects option, with an English fallback.
    /// </summary>
    public string FarObjectsText =>
        GetGameTranslation("GSF_FAR_OBJECTS", "Far Objects");
    public string MergeExtendEffectsText =>
        GetGameTranslation("GSF_MERGE_EXTEND", "Merge hit effects");
    /// <summary>
    /// GSF_SHADOW_GAMMA falls back to "Brightness", so the label text differs from the key's
    /// wording.
    /// </summary>
    public string ShadowGammaText =>
        GetGameTranslation("GSF_SHADOW_GAMMA", "Brightness");
    /// <summary>
    /// Section headings that fall back to launcher resources rather than literals.
    /// </summary>
    public string AppearanceText =>
        GetGameTranslation("GSF_APPEARANCE", SoltaLor.Assets.Resources.Resources.Appearance);
    public string VisualsText =>
        GetGameTranslation("GSF_VISUALS", SoltaLor.Assets.Resources.Resources.Visuals);
    public string ScreenText =>
        GetGameTranslation("GSF_SCREEN", SoltaLor.Assets.Resources.Resources.Screen);

}
