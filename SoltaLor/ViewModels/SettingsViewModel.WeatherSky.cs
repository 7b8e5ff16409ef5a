/*
 * Supplies the settings view with its bound label texts and setting values. Most labels pass a
 * game translation key to GetGameTranslation, together with a launcher resource string as its
 * second argument. Setting properties keep backing fields, bound or clamp what they receive, and
 * re-announce the derived properties that the view reads from them. Two composite controls map
 * onto several stored settings. A sky level is expanded through the SkyQualityLevels table, and a
 * terrain texture level is split into splat detail plus MoreTerrainDetail or TerrainShaderEnabled,
 * depending on IsModernVisuals. The *Shown properties cap those levels at what the current visuals
 * mode allows, and the Is*Enabled flags combine the weather switches with IsModernVisuals to
 * decide which weather controls are active. While _isLoading is set, null values for Resolution
 * and DisplayMode are dropped, and while _isInitializing is set a chosen preset is recorded but
 * not applied.
 */
using CommunityToolkit.Mvvm.Input;
using SoltaLor.Assets.Resources;
using SoltaLor.Controls;
using SoltaLor.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using IniParser.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Text;
using Avalonia.Threading;
using SoltaLor.Assets;

namespace SoltaLor.ViewModels;

public partial class SettingsViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// GpuText and EnvironmentText read the launcher resource directly; most of the other labels
    /// below go through GetGameTranslation with a game key and a launcher resource string.
    /// </summary>
    public string GpuText => SoltaLor.Assets.Resources.Resources.GpuSection;

    public string CurrentGpuText =>
        GetGameTranslation("GSF_GPU_CURRENT", SoltaLor.Assets.Resources.Resources.CurrentGpu);

    private string GpuWindowsDefaultText =>
        GetGameTranslation("GSF_GPU_WINDOWS_DEFAULT", SoltaLor.Assets.Resources.Resources.GpuWindowsDefault);

    public string PredefinedText =>
        GetGameTranslation("GSF_PREDEFINED", SoltaLor.Assets.Resources.Resources.Predefined);

    /// <summary>
    /// The preset names pass literal English words as the second argument instead of launcher
    /// resources.
    /// </summary>
    private string ManualPresetText => GetGameTranslation("GSF_MANUAL", "Manual");
    private string LowestPresetText => GetGameTranslation("GSF_LOWEST", "Lowest");
    private string LowPresetText => GetGameTranslation("GSF_LOW", "Low");
    private string MediumPresetText => GetGameTranslation("GSF_MEDIUM", "Medium");
    private string HighPresetText => GetGameTranslation("GSF_HIGH", "High");
    private string VeryHighPresetText => GetGameTranslation("GSF_VERY_HIGH", "Very High");
    private string UltraPresetText => GetGameTranslation("GSF_ULTRA", "Ultra");

    public string QualityText =>
        GetGameTranslation("GSF_QUALITY", SoltaLor.Assets.Resources.Resources.Quality);

    public string PerformanceText =>
        GetGameTranslation("GSF_PERFORMANCE", SoltaLor.Assets.Resources.Resources.Performance);

    public string AppearanceForPlayersText =>
        GetGameTranslation("GSF_PLAYERS_APPEARANCE", SoltaLor.Assets.Resources.Resources.AppearanceForPlayers);

    public string VisibilityOfObjectsText =>
        GetGameTranslation("GSF_OBJECT_VISIBILITY", SoltaLor.Assets.Resources.Resources.VisibilityOfObjects);

    public string EnvironmentText => SoltaLor.Assets.Resources.Resources.Environment;

    public string VolumesText => GetGameTranslation("GSF_VOLUMES", SoltaLor.Assets.Resources.Resources.Volumes);

    public string ViewDistanceText =>
        GetGameTranslation("GSF_VIEW_DISTANCE", SoltaLor.Assets.Resources.Resources.ViewDistance);

    public string VisualEffectsText =>
        GetGameTranslation("GSF_VISUAL_EFFECTS", SoltaLor.Assets.Resources.Resources.VisualEffects);

    public string ShadowDistanceText =>
        GetGameTranslation("GSF_SHADOW_DISTANCE", SoltaLor.Assets.Resources.Resources.DistanceLabel);

    /// <summary>
    /// Here the second argument is itself looked up with GetLauncherString, with a literal as that
    /// lookup's own second argument.
    /// </summary>
    public string ShadowQualityText =>
        GetGameTranslation("GSF_SHADOW_QUALITY", GetLauncherString("GameSettingsShadowQuality", "Shadow Quality"));

    public string ShadowDetailedQualityText =>
        GetGameTranslation("GSF_SHADOW_TYPE", SoltaLor.Assets.Resources.Resources.DetailedQuality);

    public string ShadowEntitiesText =>
        GetGameTranslation("GSF_SHADOW_ENTITIES", SoltaLor.Assets.Resources.Resources.Entities);

    public string ShadowEntityStaticText =>
        GetGameTranslation("GSF_SHADOW_ENTITIES_STATIC", SoltaLor.Assets.Resources.Resources.Static);

    public string ShadowEntityInteractableText =>
        GetGameTranslation("GSF_SHADOW_ENTITIES_INTERACTABLE", SoltaLor.Assets.Resources.Resources.Interactable);

    public string ShadowEntityBuildingsText =>
        GetGameTranslation("GSF_SHADOW_ENTITIES_BUILDINGS", SoltaLor.Assets.Resources.Resources.Buildings);

    public string ShadowEntityTreesText =>
        GetGameTranslation("GSF_SHADOW_ENTITIES_TREES", SoltaLor.Assets.Resources.Resources.Trees);

    public string ShadowEntityGrassAndFlowersText =>
        GetGameTranslation("GSF_SHADOW_ENTITIES_DOODADS", SoltaLor.Assets.Resources.Resources.GrassAndFlowers);

    public string ShadowEntityLightText =>
        GetGameTranslation("GSF_SHADOW_ENTITIES_LIGHT", SoltaLor.Assets.Resources.Resources.LauncherLight);

    public string ShadowEntityLargeText =>
        GetGameTranslation("GSF_SHADOW_ENTITIES_LARGE", SoltaLor.Assets.Resources.Resources.Large);

    public string ShadowEntityOtherText =>
        GetGameTranslation("GSF_SHADOW_ENTITIES_OTHER", SoltaLor.Assets.Resources.Resources.Other);

    public string SelfText => GetGameTranslation("GSF_SELF", SoltaLor.Assets.Resources.Resources.Self);

    public string OtherPlayersText =>
        GetGameTranslation("GSF_OTHER_PLAYERS", SoltaLor.Assets.Resources.Resources.OtherPlayers);

    public string LootGlowText =>
        GetGameTranslation("GSF_LOOT_GLOW", SoltaLor.Assets.Resources.Resources.LootGlow);

    public string TransformationsText =>
        GetGameTranslation("GSF_TRANSFORMATIONS", SoltaLor.Assets.Resources.Resources.Transformations);

    public string RandomCostumesText =>
        GetGameTranslation("GSF_RANDOM_COSTUME", SoltaLor.Assets.Resources.Resources.RandomCostumes);

    public string WeaponGlowText =>
        GetGameTranslation("GSF_WEAPON_GLOW", SoltaLor.Assets.Resources.Resources.WeaponGlowLabel);

    public string SigilsText =>
        GetGameTranslation("GSF_SIGILS", SoltaLor.Assets.Resources.Resources.SigilsLabel);

    public string PetsOfOtherPlayersText =>
        GetGameTranslation("GSF_PETS_OF_OTHER_PLAYERS", SoltaLor.Assets.Resources.Resources.PetsOfOtherPlayers);

    public string AudioSettingsAvailableText =>
        SoltaLor.Assets.Resources.Resources.AudioSettingsWillBeAvailableAfterTheFirstGameLaunch;

    public string DocumentsFolderWatermark => SoltaLor.Assets.Resources.Resources.EmptyDocumentsFolder;

    /// <summary>
    /// ResourceManager.GetString returns null when the name is not found for the culture or its
    /// fallbacks, and in that case the English sentence after ?? is used.
    /// </summary>
    public string InstallModeSettingsNoticeText =>
        SoltaLor.Assets.Resources.Resources.ResourceManager.GetString(
            "LauncherSettingsAfterInstallMessage",
            SoltaLor.Assets.Resources.Resources.Culture) ?? "Launcher settings can be changed after the game is installed.";

    /// <summary>
    /// Button and footer labels are plain launcher resources and are not routed through game
    /// translations.
    /// </summary>
    public string OkButtonText => SoltaLor.Assets.Resources.Resources.OK;
    public string CancelButtonText => SoltaLor.Assets.Resources.Resources.LauncherCancel;
    public string ApplyButtonText => SoltaLor.Assets.Resources.Resources.Apply;
    public string DefaultButtonText => SoltaLor.Assets.Resources.Resources.LauncherDefault;
    public string UnsavedChangesText => SoltaLor.Assets.Resources.Resources.UnsavedChanges;
    public string LauncherVersionLabelText => SoltaLor.Assets.Resources.Resources.LauncherVersionLabel;
    public string CleanOldFilesButtonText => SoltaLor.Assets.Resources.Resources.CleanDevFiles;

    public double ResolutionScaleValue
    {
        get => _resolutionScaleValue;
        set
        {
            // NormalizePercent bounds the input between MinResolutionScalePercent and 200, and
            // takes the current value as its last argument.
            var normalized = NormalizePercent(value, MinResolutionScalePercent, 200d, _resolutionScaleValue);
            if (_resolutionScaleValue == normalized)
                return;

            // The stored value is rounded to a whole percent with Math.Round's default to-even
            // rule, so 150.5 becomes 150 and 151.5 becomes 152. The equality test above compares
            // the unrounded value. A slider sending 100.4 while 100 is stored therefore passes
            // that test, stores 100 and notifies, which snaps the control back to the whole
            // number.
            _resolutionScaleValue = Math.Round(normalized);
            OnPropertyChanged();
        }
    }

    public string SelectedGraphicPreset
    {
        get => _selectedGraphicPreset;
        set
        {
            // Null, blank or repeated names are ignored, so rebinding the same preset never
            // reapplies it.
            if (string.IsNullOrWhiteSpace(value) || _selectedGraphicPreset == value)
                return;

            // GetGraphicPresetTier turns the name into an index into GraphicPresetQualityIds, and
            // _displayQuality is updated for every tier, including tier 0.
            var tier = GetGraphicPresetTier(value);
            _selectedGraphicPreset = value;
            _displayQuality = GraphicPresetQualityIds[tier];
            OnPropertyChanged();

            // Individual settings are overwritten only for tiers above 0, and never while
            // _isInitializing is set, so restoring a saved preset name leaves the loaded values as
            // they are.
            if (!_isInitializing && tier > 0)
                ApplyGraphicPreset(tier);
        }
    }

    /// <summary>
    /// A new array is built on each read, so the labels follow the current game translation. The
    /// order is the density order: the label at index i stands for density i + 1.
    /// </summary>
    private string[] EffectDensityLabels => new[]
    {
        GetGameTranslation("GSF_EFFECT_DENSITY_ESSENTIAL", "Essential"),
        GetGameTranslation("GSF_EFFECT_DENSITY_MINIMAL", "Minimal"),
        GetGameTranslation("GSF_EFFECT_DENSITY_MOST", "Most"),
        GetGameTranslation("GSF_EFFECT_DENSITY_DYNAMIC", "Dynamic"),
        GetGameTranslation("GSF_EFFECT_DENSITY_EVERYTHING", "Everything")
    };

    public int EffectDensity
    {
        get => _effectDensity;
        set
        {
            // The value is clamped before the comparison, so an out-of-range value that clamps to
            // the current density raises no notification.
            var normalized = Math.Clamp(value, MinEffectDensity, MaxEffectDensity);
            if (_effectDensity == normalized)
                return;

            _effectDensity = normalized;
            OnPropertyChanged();
            // SelectedEffectDensity is derived from _effectDensity, so the combo box text is
            // refreshed together with the number.
            OnPropertyChanged(nameof(SelectedEffectDensity));
        }
    }

    public string SelectedEffectDensity
    {
        // The density is mapped to its label by subtracting one; for example, density 3 reads
        // index 2, which is "Most" when untranslated.
        get => EffectDensityLabels[Math.Clamp(_effectDensity, MinEffectDensity, MaxEffectDensity) - 1];
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            // The text is looked up among freshly built labels using string equality, and any text
            // that is not one of them is ignored. For example, choosing "Dynamic" finds index 3
            // and sets EffectDensity to 4.
            var index = Array.IndexOf(EffectDensityLabels, value);
            if (index >= 0)
                EffectDensity = index + 1;
        }
    }

    private void InitializeEffectDensityOptions()
    {
        // The current labels are copied into the options list, and both the list and the selection
        // are re-announced, so the combo box receives new items and finds the selected label among
        // them.
        EffectDensityOptions = new List<string>(EffectDensityLabels);
        OnPropertyChanged(nameof(EffectDensityOptions));
        OnPropertyChanged(nameof(SelectedEffectDensity));
    }

    public string InterfaceSavePath
    {
        get => _interfaceSavePath;
        set
        {
            if (_interfaceSavePath == value)
                return;

            _interfaceSavePath = value;
            OnPropertyChanged();
            // The folder properties below all derive from InterfaceSavePath, so each of them is
            // re-announced after the path changes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCustomInterfaceSavePath)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InterfaceSaveFolderFullPath)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InterfaceSaveFolderName)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InterfaceSavePathDetail)));
        }
    }

    /// <summary>
    /// A null, empty or whitespace path means there is no custom folder, and the detail line then
    /// shows the documents watermark instead.
    /// </summary>
    public bool HasCustomInterfaceSavePath => !string.IsNullOrWhiteSpace(InterfaceSavePath);

    /// <summary>
    /// ResolvePath turns the stored setting into a path, and its directory is shown. When
    /// GetDirectoryName returns null, as it does for a root path, an empty string is used instead.
    /// </summary>
    public string InterfaceSaveFolderFullPath =>
        Path.GetDirectoryName(GameSettingsIniService.ResolvePath(InterfaceSavePath)) ?? string.Empty;

    public string InterfaceSaveFolderName
    {
        get
        {
            // Trailing separators are trimmed so that GetFileName returns the last folder; for
            // example, C:\Games\Saves\ gives Saves. When GetFileName yields an empty name, the
            // trimmed path itself is returned.
            var path = InterfaceSaveFolderFullPath.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            var name = Path.GetFileName(path);
            return string.IsNullOrEmpty(name) ? path : name;
        }
    }

    public string InterfaceSavePathDetail => HasCustomInterfaceSavePath
        ? InterfaceSaveFolderFullPath
        : DocumentsFolderWatermark;

    public bool IsConfigFileExist
    {
        get => _isConfigFileExist;
        set
        {
            if (_isConfigFileExist != value)
            {
                _isConfigFileExist = value;
                OnPropertyChanged();
            }
        }
    }


    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        set
        {
            // Unlike the other flags, this setter raises PropertyChanged on every assignment, even
            // when the value is unchanged.
            _hasUnsavedChanges = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The version is read from the running executable's file version resource on each access and
    /// is not cached.
    /// </summary>
    public string LauncherVersion =>
        FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion;

    /// <summary>
    /// The launcher option flags below share one pattern: the field is written and PropertyChanged
    /// is raised only when the value differs.
    /// </summary>
    public bool AutoUpdateAddons
    {
        get => _autoUpdateAddons;
        set
        {
            if (_autoUpdateAddons != value)
            {
                _autoUpdateAddons = value;
                OnPropertyChanged();
            }
        }
    }

    public bool CloseLauncherOnGameLaunch
    {
        get => _closeLauncherOnGameLaunch;
        set
        {
            if (_closeLauncherOnGameLaunch != value)
            {
                _closeLauncherOnGameLaunch = value;
                OnPropertyChanged();
            }
        }
    }

    public bool AutoUpdateGame
    {
        get => _autoUpdateGame;
        set
        {
            if (_autoUpdateGame != value)
            {
                _autoUpdateGame = value;
                OnPropertyChanged();
            }
        }
    }

    public string MinimizeToTrayText
    {
        get => _minimizeToTrayText;
        set
        {
            if (_minimizeToTrayText != value)
            {
                _minimizeToTrayText = value;
                OnPropertyChanged();
            }
        }
    }

    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set
        {
            if (_minimizeToTray != value)
            {
                _minimizeToTray = value;
                OnPropertyChanged();
                // The tray caption is recomputed after the flag changes, and it goes through
                // MinimizeToTrayText's setter, which raises its own notification.
                UpdateMinimizeToTrayText();
            }
        }
    }

    public bool StartWithSystem
    {
        get => _startWithSystem;
        set
        {
            if (_startWithSystem != value)
            {
                _startWithSystem = value;
                OnPropertyChanged();
            }
        }
    }

    public bool RunAsAdministrator
    {
        get => _runAsAdministrator;
        set
        {
            if (_runAsAdministrator != value)
            {
                _runAsAdministrator = value;
                OnPropertyChanged();
            }
        }
    }

    public bool ShowWindowOnStartup
    {
        get => _showWindowOnStartup;
        set
        {
            if (_showWindowOnStartup != value)
            {
                _showWindowOnStartup = value;
                OnPropertyChanged();
            }
        }
    }

    public bool IsGeneratingIntegrityReport
    {
        // While IntegrityReport exists, its IsBusy decides the result, and the backing field is
        // read only when IntegrityReport is null. The setter writes only the field, so a value set
        // here is not what the getter returns while a report object is present.
        get => IntegrityReport?.IsBusy ?? _isGeneratingIntegrityReport;
        set
        {
            if (_isGeneratingIntegrityReport != value)
            {
                _isGeneratingIntegrityReport = value;
                OnPropertyChanged();
            }
        }
    }

    private void UpdateMinimizeToTrayText()
    {
        MinimizeToTrayText = _minimizeToTray
            ? SoltaLor.Assets.Resources.Resources.MinimizeToTrayEnabled
            : SoltaLor.Assets.Resources.Resources.MinimizeToTrayDisabled;
    }

    public bool AutoGameUpdate
    {
        get => _autoGameUpdate;
        set
        {
            if (_autoGameUpdate != value)
            {
                _autoGameUpdate = value;
                OnPropertyChanged();
            }
        }
    }

    public bool MovementLog
    {
        get => _movementLog;
        set
        {
            if (_movementLog != value)
            {
                _movementLog = value;
                OnPropertyChanged();
            }
        }
    }

    public bool ChatLog
    {
        get => _chatLog;
        set
        {
            if (_chatLog != value)
            {
                _chatLog = value;
                OnPropertyChanged();
            }
        }
    }

    public bool NetworkDiagnosticsEnabled
    {
        get => _networkDiagnosticsEnabled;
        set
        {
            if (_networkDiagnosticsEnabled != value)
            {
                _networkDiagnosticsEnabled = value;
                OnPropertyChanged();
            }
        }
    }

    public string Resolution
    {
        get => _resolution;
        set
        {
            // While _isLoading is set, a null is dropped so that the loaded resolution survives a
            // binding that clears the selection.
            if (_isLoading && value == null)
                return;

            if (_resolution == value)
                return;

            _resolution = value;
            // EnsureResolutionIsSelectable runs before the notifications, so whatever it changes
            // is already in place when the view re-reads Resolution and ResolutionDisplay.
            EnsureResolutionIsSelectable(value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(ResolutionDisplay));
        }
    }

    public string DisplayMode
    {
        get => _displayMode;
        set
        {
            // This uses the same null guard as Resolution while loading.
            if (_isLoading && value == null)
                return;

            if (_displayMode != value)
            {
                _displayMode = value;
                OnPropertyChanged();
                // The DX9 anti-aliasing selectors are re-announced whenever the display mode
                // changes, so their bound controls re-read their state.
                OnPropertyChanged(nameof(SelectedDx9AntiAliasingIndex));
                OnPropertyChanged(nameof(SelectedDx9AntiAliasingMultiplierIndex));
                OnPropertyChanged(nameof(IsDx9AntiAliasingMultiplierEnabled));
            }
        }
    }

    public int TerrainDetailClass
    {
        get => _terrainDetailClass;
        set
        {
            // The raw value is compared before clamping to 0..3, so setting 7 while 3 is stored
            // still stores 3 and raises a notification.
            if (_terrainDetailClass != value)
            {
                _terrainDetailClass = Math.Clamp(value, 0, 3);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The volume setters have no equality check. Each assignment is normalized into
    /// MinPercent..MaxPercent, with the current value as the last argument, and always raises
    /// PropertyChanged.
    /// </summary>
    public double MasterVolume
    {
        get => _masterVolume;
        set { _masterVolume = NormalizePercent(value, MinPercent, MaxPercent, _masterVolume); OnPropertyChanged(); }
    }

    public double MusicVolume
    {
        get => _musicVolume;
        set { _musicVolume = NormalizePercent(value, MinPercent, MaxPercent, _musicVolume); OnPropertyChanged(); }
    }

    public double EffectsVolume
    {
        get => _effectsVolume;
        set { _effectsVolume = NormalizePercent(value, MinPercent, MaxPercent, _effectsVolume); OnPropertyChanged(); }
    }

    public double VoiceVolume
    {
        get => _voiceVolume;
        set { _voiceVolume = NormalizePercent(value, MinPercent, MaxPercent, _voiceVolume); OnPropertyChanged(); }
    }

    public double WeatherVolume
    {
        get => _weatherVolume;
        set { _weatherVolume = NormalizePercent(value, MinPercent, MaxPercent, _weatherVolume); OnPropertyChanged(); }
    }

    public double InterfaceSFXVolume
    {
        get => _interfaceSFXVolume;
        set { _interfaceSFXVolume = NormalizePercent(value, MinPercent, MaxPercent, _interfaceSFXVolume); OnPropertyChanged(); }
    }

    public int MusicFrequency
    {
        get => _musicFrequency;
        // This is an integer clamped to 0..100, not normalized like the volumes, and it notifies
        // on every set.
        set { _musicFrequency = Math.Clamp(value, 0, 100); OnPropertyChanged(); }
    }

    public double SpecialEffectsVolume
    {
        get => _specialEffectsVolume;
        set { _specialEffectsVolume = NormalizePercent(value, MinPercent, MaxPercent, _specialEffectsVolume); OnPropertyChanged(); }
    }

    public double AttackSoundsVolume
    {
        get => _attackSoundsVolume;
        set { _attackSoundsVolume = NormalizePercent(value, MinPercent, MaxPercent, _attackSoundsVolume); OnPropertyChanged(); }
    }

    public double ActionSoundsVolume
    {
        get => _actionSoundsVolume;
        set { _actionSoundsVolume = NormalizePercent(value, MinPercent, MaxPercent, _actionSoundsVolume); OnPropertyChanged(); }
    }

    public double NpcDialogueVolume
    {
        get => _npcDialogueVolume;
        set { _npcDialogueVolume = NormalizePercent(value, MinPercent, MaxPercent, _npcDialogueVolume); OnPropertyChanged(); }
    }

    public double PingVolume
    {
        get => _pingVolume;
        // The last argument to NormalizePercent here is DefaultPingVolumePercent, not the current
        // value as in the other volume setters.
        set { _pingVolume = NormalizePercent(value, MinPercent, MaxPercent, DefaultPingVolumePercent); OnPropertyChanged(); }
    }

    public bool BackgroundAudio
    {
        get => _backgroundAudio;
        set
        {
            if (_backgroundAudio != value)
            {
                _backgroundAudio = value;
                OnPropertyChanged();
            }
        }
    }

    public int FpsLimit
    {
        get => _fpsLimit;
        set
        {
            if (_fpsLimit != value)
            {
                // The raw value is compared before clamping to 30..360, so setting 500 stores 360
                // and setting 10 stores 30.
                _fpsLimit = Math.Clamp(value, 30, 360);
                OnPropertyChanged();
            }
        }
    }

    public int DoodadDistance
    {
        get => _doodadDistance;
        set
        {
            if (_doodadDistance != value)
            {
                // The value is clamped to 400..1200, and as in FpsLimit the comparison happens
                // before the clamp.
                _doodadDistance = Math.Clamp(value, 400, 1200);
                OnPropertyChanged();
            }
        }
    }

    public bool WaterObjectInteraction
    {
        get => _waterObjectInteraction;
        set
        {
            if (_waterObjectInteraction != value)
            {
                _waterObjectInteraction = value;
                OnPropertyChanged();
            }
        }
    }

    public bool WaterRipples
    {
        get => _waterRipples;
        set
        {
            if (_waterRipples != value)
            {
                _waterRipples = value;
                OnPropertyChanged();
            }
        }
    }

    public bool ColorLootEffectsByRarity
    {
        get => _colorLootEffectsByRarity;
        set
        {
            if (_colorLootEffectsByRarity != value)
            {
                _colorLootEffectsByRarity = value;
                OnPropertyChanged();
            }
        }
    }

    public bool MotionBlur
    {
        get => _motionBlur;
        set
        {
            if (_motionBlur != value)
            {
                _motionBlur = value;
                OnPropertyChanged();
            }
        }
    }

    public double MotionBlurStrength
    {
        get => _motionBlurStrength;
        set
        {
            // The value is normalized into 5..100. Because double.Epsilon is the smallest positive
            // double, the test below skips practically only identical values.
            var normalized = NormalizePercent(value, 5d, 100d, _motionBlurStrength);
            if (Math.Abs(_motionBlurStrength - normalized) <= double.Epsilon)
                return;

            _motionBlurStrength = normalized;
            OnPropertyChanged();
        }
    }

    public bool WeatherSystem
    {
        get => _weatherSystem;
        set
        {
            if (_weatherSystem != value)
            {
                _weatherSystem = value;
                OnPropertyChanged();
                // Every weather control's enabled flag depends on WeatherSystem, so all of them
                // are re-announced, including the godray and puddle flags that also depend on
                // IsModernVisuals.
                OnPropertyChanged(nameof(IsWeatherEventsEnabled));
                OnPropertyChanged(nameof(IsWeatherSoundsEnabled));
                OnPropertyChanged(nameof(IsLightningEffectsEnabled));
                OnPropertyChanged(nameof(IsWeatherSystemEnabled));
                OnPropertyChanged(nameof(IsGodraysEnabled));
                OnPropertyChanged(nameof(IsRainEnabled));
                OnPropertyChanged(nameof(IsPuddlesEnabled));
                OnPropertyChanged(nameof(IsPuddleDensityEnabled));
            }
        }
    }

    public bool WeatherEvents
    {
        get => _weatherEvents;
        set
        {
            if (_weatherEvents != value)
            {
                _weatherEvents = value;
                OnPropertyChanged();
                // Sounds and lightning need both WeatherSystem and WeatherEvents, so their enabled
                // flags are refreshed here as well.
                OnPropertyChanged(nameof(IsWeatherEventsEnabled));
                OnPropertyChanged(nameof(IsWeatherSoundsEnabled));
                OnPropertyChanged(nameof(IsLightningEffectsEnabled));
            }
        }
    }

    public bool WeatherSounds
    {
        get => _weatherSounds;
        set
        {
            if (_weatherSounds != value)
            {
                _weatherSounds = value;
                OnPropertyChanged();
            }
        }
    }

    public bool LightningEffects
    {
        get => _lightningEffects;
        set
        {
            if (_lightningEffects != value)
            {
                _lightningEffects = value;
                OnPropertyChanged();
            }
        }
    }

    public bool SkyObjects
    {
        get => _skyObjects;
        set
        {
            if (_skyObjects != value)
            {
                _skyObjects = value;
                OnPropertyChanged();
                // IsSkyObjectDetailEnabled also reads IsModernVisuals, so this refresh covers only
                // a change to the SkyObjects half of it.
                OnPropertyChanged(nameof(IsSkyObjectDetailEnabled));
            }
        }
    }

    public int SkyObjectDetail
    {
        get => _skyObjectDetail;
        set
        {
            // The value is clamped before the comparison, unlike FpsLimit, so a value that clamps
            // to the current detail raises nothing. SkyObjectDetailLevelText is re-announced
            // together with the detail.
            var normalized = Math.Clamp(value, MinSkyObjectDetail, MaxSkyObjectDetail);
            if (_skyObjectDetail != normalized)
            {
                _skyObjectDetail = normalized;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SkyObjectDetailLevelText));
            }
        }
    }

    /// <summary>
    /// The detail control is usable only when sky objects are on and modern visuals are active.
    /// </summary>
    public bool IsSkyObjectDetailEnabled => SkyObjects && IsModernVisuals;

    /// <summary>
    /// Sky levels as SkyQualityLevelText numbers them: Normal is the plain sky (0), Medium adds sky
    /// objects (1, the highest level DX9 and Legacy Visuals keep), Ultra is the realistic sky (4).
    /// </summary>
    private enum SkyQualityLevel
    {
        Normal = 0,
        Medium = 1,
        Ultra = 4
    }

    /// <summary>
    /// Terrain texture steps, zero-based: None is the lowest step, Medium the first one with the
    /// terrain surface highlights, VeryHigh the highest splat detail and Ultra that detail with
    /// MoreTerrainDetail (modern visuals only).
    /// </summary>
    private enum TerrainTextureQualityLevel
    {
        None = 0,
        Medium = 1,
        VeryHigh = 3,
        Ultra = 4
    }

    /// <summary>
    /// What each sky level turns on, indexed by level 0 to 4, following SkyQualityLevelText:
    /// objects from 1, procedural clouds with cloud quality 8 from 2, full detail and cloud quality
    /// 16 from 3, and the realistic sky with cloud quality 24 at 4.
    /// </summary>
    private static readonly (bool Realistic, bool Objects, int Detail, bool Clouds, int CloudQuality)[] SkyQualityLevels =
    {
        (false, false, 0, false, 0),
        (false, true, 0, false, 0),
        (false, true, 1, true, 8),
        (false, true, 3, true, 16),
        (true, true, 3, true, 24)
    };

    /// <summary>
    /// This picks the SkyQualityLevels row closest to a set of individual sky settings, using a
    /// weighted mismatch score. A differing realistic or objects flag costs 4 each and a differing
    /// clouds flag costs 2. The detail difference counts from level 1 up, and the cloud quality
    /// difference, integer-divided by 8, counts from level 2 up.
    /// </summary>
    internal static int NearestSkyQuality(bool realistic, bool objects, int detail, bool clouds, int cloudQuality)
    {
        var bestIndex = 0;
        var bestDistance = int.MaxValue;
        for (var i = 0; i <= 4; i++)
        {
            var level = SkyQualityLevels[i];
            var distance =
                (realistic != level.Realistic ? 4 : 0) +
                (objects != level.Objects ? 4 : 0) +
                (clouds != level.Clouds ? 2 : 0);
            // Example: objects on, clouds on, detail 3, cloud quality 12 and not realistic score
            // 6, 5, 2, 0 and 5 for levels 0 to 4. Level 3 scores 0 because its detail matches and
            // |12-16|/8 is 0, so level 3 is returned.
            if (i >= 1)
                distance += Math.Abs(detail - level.Detail);
            if (i >= 2)
                distance += Math.Abs(cloudQuality - level.CloudQuality) / 8;
            // Only a strictly smaller score replaces the best, so ties keep the earlier, lower
            // level.
            if (distance >= bestDistance)
                continue;

            bestIndex = i;
            bestDistance = distance;
        }

        return bestIndex;
    }

    public int SkyQuality
    {
        get => _skyQuality;
        set
        {
            // Levels 2 and 3 pass the clamp even though the enum names only 0, 1 and 4, and each
            // of them indexes its own row in SkyQualityLevels.
            var normalized = Math.Clamp(value, (int)SkyQualityLevel.Normal, (int)SkyQualityLevel.Ultra);
            var changed = _skyQuality != normalized;
            // The level is stored and its row is reapplied even when the level is unchanged, so
            // assigning the current level again resets the sub-settings below to that row's
            // values.
            _skyQuality = normalized;

            var level = SkyQualityLevels[normalized];
            var modernVisuals = IsModernVisuals;
            SkyObjects = level.Objects;
            SkyObjectDetail = level.Detail;
            // ProceduralClouds is switched off at every level, and the row's Clouds and
            // CloudQuality columns are not read here.
            ProceduralClouds = false;
            // Godrays and the preset-only sky detail are on only for the realistic row under
            // modern visuals. For example, setting 4 with legacy visuals turns on objects with
            // detail 3 but leaves both of them off.
            Godrays = modernVisuals && level.Realistic;
            SetPresetOnlyValue("visual effects", "sky detail", modernVisuals && level.Realistic);

            // SkyQuality itself is announced only on a real change, while the shown level and its
            // text are refreshed on every assignment.
            if (changed)
                OnPropertyChanged();

            OnPropertyChanged(nameof(SkyQualityShown));
            OnPropertyChanged(nameof(SkyQualityLevelText));
        }
    }

    /// <summary>
    /// This is the top of the sky slider: 4 with modern visuals, otherwise 1.
    /// </summary>
    public int SkyQualityMaximum
        => IsModernVisuals ? (int)SkyQualityLevel.Ultra : (int)SkyQualityLevel.Medium;

    public int SkyQualityShown
    {
        // The stored level is capped for display: a stored 4 shows as 1 without modern visuals,
        // and the stored 4 is kept.
        get => Math.Min(_skyQuality, SkyQualityMaximum);
        set
        {
            // The value is compared against the shown level, so with 4 stored under legacy
            // visuals, choosing 1 writes nothing and the stored 4 remains.
            var normalized = Math.Clamp(value, (int)SkyQualityLevel.Normal, SkyQualityMaximum);
            if (normalized != SkyQualityShown)
                SkyQuality = normalized;
        }
    }

    /// <summary>
    /// This is the top of the terrain slider: Ultra (4) with modern visuals, VeryHigh (3)
    /// otherwise.
    /// </summary>
    public int TerrainTextureQualityMaximum
        => IsModernVisuals ? (int)TerrainTextureQualityLevel.Ultra : (int)TerrainTextureQualityLevel.VeryHigh;

    public int TerrainTextureQuality
    {
        // Ultra is reported only when splat detail is at least 3, modern visuals are on and
        // MoreTerrainDetail is set; otherwise the level is the splat detail clamped to 0..3.
        get => SplatDetail >= (int)TerrainTextureQualityLevel.VeryHigh && IsModernVisuals && MoreTerrainDetail
            ? (int)TerrainTextureQualityLevel.Ultra
            : Math.Clamp(SplatDetail, (int)TerrainTextureQualityLevel.None, (int)TerrainTextureQualityLevel.VeryHigh);
        // No notification is raised here; only the properties this setter assigns are written.
        set
        {
            // The value is clamped to the mode's maximum and then split: splat detail takes at
            // most 3, and the fourth step lives in MoreTerrainDetail. With modern visuals, 4
            // stores splat detail 3 with MoreTerrainDetail true, and 2 stores splat detail 2 and
            // clears the flag. With legacy visuals, TerrainShaderEnabled is on from level 1 up and
            // off at level 0.
            var normalized = Math.Clamp(value, (int)TerrainTextureQualityLevel.None, TerrainTextureQualityMaximum);
            SplatDetail = Math.Min(normalized, (int)TerrainTextureQualityLevel.VeryHigh);
            if (IsModernVisuals)
            {
                MoreTerrainDetail = normalized == (int)TerrainTextureQualityLevel.Ultra;
            }
            else
            {
                TerrainShaderEnabled = normalized >= (int)TerrainTextureQualityLevel.Medium;
            }
        }
    }

    /// <summary>
    /// This is a one-based step for display, so levels 0..4 show as 1..5.
    /// </summary>
    public int TerrainTextureQualityStep => TerrainTextureQuality + 1;
    public int TerrainTextureQualityShown
    {
        get => TerrainTextureQuality;
        set
        {
            // The value is written only on a real change, so a view echoing the current level does
            // not re-run the split above and rewrite MoreTerrainDetail or TerrainShaderEnabled.
            if (value != TerrainTextureQuality)
                TerrainTextureQuality = value;
        }
    }

    /// <summary>
    /// Weather events need only the weather system, while sounds and lightning need both the system
    /// and events switched on.
    /// </summary>
    public bool IsWeatherEventsEnabled => WeatherSystem;
    public bool IsWeatherSoundsEnabled => WeatherSystem && WeatherEvents;
    public bool IsLightningEffectsEnabled => WeatherSystem && WeatherEvents;

    public bool DoodadWindAnimation
    {
        get => _doodadWindAnimation;
        set
        {
            if (_doodadWindAnimation != value)
            {
                _doodadWindAnimation = value;
                OnPropertyChanged();
            }
        }
    }

    public bool TreeWindAnimation
    {
        get => _treeWindAnimation;
        set
        {
            if (_treeWindAnimation != value)
            {
                _treeWindAnimation = value;
                OnPropertyChanged();
            }
        }
    }

    public bool RainEnabled
    {
        get => _rainEnabled;
        set
        {
            if (_rainEnabled != value)
            {
                _rainEnabled = value;
                OnPropertyChanged();
                // IsRainEnabled combines this switch with WeatherSystem, so it is refreshed from
                // both setters.
                OnPropertyChanged(nameof(IsRainEnabled));
            }
        }
    }

    public bool IsWeatherSystemEnabled => WeatherSystem;
    /// <summary>
    /// Godrays also require modern visuals, while rain needs the weather system and its own switch.
    /// </summary>
    public bool IsGodraysEnabled => WeatherSystem && IsModernVisuals;
    public bool IsRainEnabled => WeatherSystem && RainEnabled;

    public double RainIntensity
    {
        get => _rainIntensity;
        set
        {
            // The value is normalized into 10..100, with the same near-exact equality test as
            // MotionBlurStrength.
            var normalized = NormalizePercent(value, 10d, 100d, _rainIntensity);
            if (Math.Abs(_rainIntensity - normalized) <= double.Epsilon)
                return;

            _rainIntensity = normalized;
            OnPropertyChanged();
        }
    }

    public bool PuddlesEnabled
    {
        get => _puddlesEnabled;
        set
        {
            if (_puddlesEnabled != value)
            {
                _puddlesEnabled = value;
                OnPropertyChanged();
                // IsPuddlesEnabled does not read PuddlesEnabled but IsPuddleDensityEnabled does,
                // so both are refreshed.
                OnPropertyChanged(nameof(IsPuddlesEnabled));
                OnPropertyChanged(nameof(IsPuddleDensityEnabled));
            }
        }
    }

    /// <summary>
    /// Puddle controls need the weather system and modern visuals; density additionally needs
    /// puddles switched on.
    /// </summary>
    public bool IsPuddlesEnabled => WeatherSystem && IsModernVisuals;
    public bool IsPuddleDensityEnabled => IsPuddlesEnabled && PuddlesEnabled;

    public double PuddleDensity
    {
        get => _puddleDensity;
        set
        {
            // The value is normalized into 30..100, with the same near-exact equality test as
            // MotionBlurStrength.
            var normalized = NormalizePercent(value, 30d, 100d, _puddleDensity);
            if (Math.Abs(_puddleDensity - normalized) <= double.Epsilon)
                return;

            _puddleDensity = normalized;
            OnPropertyChanged();
        }
    }

    public bool ShowFarObjects
    {
        get => _showFarObjects;
        set
        {
            if (_showFarObjects != value)
            {
                _showFarObjects = value;
                OnPropertyChanged();
            }
        }
    }
}
