/*
 * Holds the settings view model's backing state and sets up its commands. It runs a single cached
 * asynchronous initialization and manages the renderer choice: graphics API, graphics engine and
 * legacy visuals. LoadRendererSettings reads the renderer choice from MelroTra.ini. SetGraphicsApi
 * and SetLegacyVisuals raise change notifications for every property derived from it and pull
 * water and shadow levels down to the new limits. SaveRendererSettings writes a key back only when
 * it is both persisted and chosen by the player, and MarkRendererSettingsSaved clears the chosen
 * flags afterwards. While _isInitializing is true, setters treat changes as loaded values rather
 * than player choices, so they are never marked for saving.
 */
using SoltaLor.Assets.Resources;
using SoltaLor.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SoltaLor.ViewModels
{
    public partial class SettingsViewModel : INotifyPropertyChanged, IDisposable
    {
        public ScaleTransform ScaleTransform { get; set; } = new ScaleTransform(0.8, 0.8);
        /// <summary>
        /// While true, changes to the graphics API and engine count as loaded values, so they never
        /// set the flags that make SaveRendererSettings write them.
        /// </summary>
        private bool _isInitializing = true;
        private bool _isLoading = true;
        /// <summary>
        /// -1 means no saved GPU. InitializeCoreAsync restores a GPU only when both the vendor and
        /// device ids are non-negative, and only after GPU discovery has filled _gpuInfoList.
        /// </summary>
        private int _pendingGpuVendorId = -1;
        private int _pendingGpuDeviceId = -1;
        private string _graphicsApi = "DX11";
        private bool _graphicsEngineArcadia = true;
        private int _waterDetails = DefaultWaterDetails;
        private bool _godrays = true;
        private bool _proceduralClouds = true;
        private int _animationQuality = 4;
        private int _viewDistanceStep = DefaultViewDistanceStep;
        private int _farTerrainQuality = DefaultFarTerrainQuality;
        private int _runtimeGrassType = DefaultRuntimeGrassType;
        private double _grassDensity = DefaultGrassDensityPercent;
        private double _flowerDensity = DefaultFlowerDensityPercent;
        private bool _terrainParallax = true;
        private int _shadowDistanceStep = DefaultShadowDistanceStep;
        private int _shadowQualityLevel = DefaultShadowQualityLevel;
        private int _dx11AaMethod = Dx11AaMethodCmaa;
        private int _dx11AaMultiplier = 1;
        private int _dx9AaMultiplierWindowed = 1;
        private int _dx9AaMultiplierFullscreen = 1;
        private int _anisotropicFiltering = DefaultAnisotropicFiltering;
        private bool _crowdedAreaOverride = true;
        private bool _hitFeedback = true;
        private bool _capePhysics = true;
        private bool _deathRagdolls = true;
        private double _colorGamma = DefaultColorGradePercent;
        private double _colorBrightness = DefaultColorGradePercent;
        private double _colorContrast = DefaultColorGradePercent;
        private double _colorSaturation = DefaultColorGradePercent;
        /// <summary>
        /// Starts out with the flag false and the four middle values at 100.
        /// </summary>
        private (bool, double, double, double, double, double) _loadedColorGrade = (false, 100, 100, 100, 100, 0);
        private string _resolution = "1920x1080";
        private string _displayMode = Resources.FullScreen;
        private double _resolutionScaleValue = 100;

        private string _selectedGraphicPreset = string.Empty;
        public List<string> GraphicPresetOptions { get; private set; } = new();

        private int _effectDensity = DefaultEffectDensity;
        public List<string> EffectDensityOptions { get; private set; } = new();

        private int _terrainDetailClass = DefaultTerrainDetailClass;
        private double _masterVolume = 25;
        private double _musicVolume = 20;
        private double _effectsVolume = 50;
        private double _voiceVolume = 50;
        private double _weatherVolume = 50;
        private double _interfaceSFXVolume = 50;
        private int _musicFrequency = 50;

        private double _specialEffectsVolume = 50;
        private double _attackSoundsVolume = 25;
        private double _actionSoundsVolume = 50;
        private double _npcDialogueVolume = 50;
        private double _pingVolume = DefaultPingVolumePercent;
        private int _fpsLimit = 360;
        private int _doodadDistance = DefaultDoodadDistance;
        private bool _bloom = true;
        private bool _waterObjectInteraction = true;
        private bool _waterRipples = true;
        private bool _colorLootEffectsByRarity = true;
        private bool _motionBlur = true;
        private double _motionBlurStrength = 65;
        private bool _weatherSystem = true;
        private bool _weatherEvents = true;
        private bool _skyObjects = true;
        private int _skyObjectDetail = DefaultSkyObjectDetail;
        private bool _weatherSounds = true;
        private bool _lightningEffects = true;
        private bool _doodadWindAnimation = true;
        private bool _treeWindAnimation = true;
        private bool _rainEnabled = true;
        private double _rainIntensity = 100;
        private bool _puddlesEnabled = true;
        private double _puddleDensity = 50;
        private bool _showFarObjects = true;
        private bool _mergeExtendEffects = true;
        private double _shadowGamma = 100;

        private int _skyQuality = DefaultSkyQuality;
        private bool _hideSelfPlayerEffect = true;
        private bool _hideMobsEffect = true;
        private bool _hideTransformationEffect = true;
        private bool _hideWeaponGlow = true;
        private bool _hidePets = true;
        private int _terrainShaderDetail = TerrainShaderDetailEnabledValue;
        private int _splatDetail = DefaultSplatDetail;
        private int _textureDetail = DefaultTextureDetail;
        private int _skyDetail = 1;
        private bool _shadowEntityStatic = true;
        private bool _shadowEntityInteractable = true;
        private bool _shadowEntityBuildings = true;
        private bool _shadowEntityTrees = true;
        private bool _shadowEntityGrassAndFlowers = true;
        private bool _shadowEntityLight = true;
        private bool _shadowEntityOther = true;

        /// <summary>
        /// Uses the folder of the running executable. GetDirectoryName returns null when there is
        /// no process path or the path is a root, and then the app domain base directory is used
        /// instead.
        /// </summary>
        internal string SettingsFileDirectory { get; set; } = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Gives bindings usable values right away: a single placeholder GPU entry, the maximized
        /// entry plus the default resolution, and option lists built before translations exist.
        /// InitializeAsync later replaces these with translated and detected values.
        /// </summary>
        public SettingsViewModel(MainViewModel mainViewModel, object previousView = null)
        {
            _mainViewModel = mainViewModel;
            _previousView = previousView;
            // Whether the settings screen runs in install mode depends on how the launcher was
            // started, as detected here.
            IsInstallModeSettings = IsInstallModeFor(LauncherRunContextService.DetectCurrent());
            _isInitializing = true;
            // This handler ties the view model to IntegrityReport until Dispose removes it again.
            IntegrityReport.PropertyChanged += IntegrityReport_PropertyChanged;
            DisplayModes = new List<string> { DisplayModeFullScreen, DisplayModeWindowMode, DisplayModeBorderlessWindow };
            InitializeGraphicPresetOptions();
            InitializeEffectDensityOptions();
            AvailableGpus = new List<string> { GpuWindowsDefaultText };
            SelectedGpu = GpuWindowsDefaultText;
            Resolutions = new List<string> { ResolutionMaximized, _resolution };
            CloseCommand = new AsyncRelayCommand(ExecuteCloseCommandAsync);
            ResetSettingsCommand = new RelayCommand(_ => SetDefaultValues(), null);
            CleanOldFilesCommand = new AsyncRelayCommand(CleanOldFilesAsync);
            GenerateIntegrityReportCommand = new AsyncRelayCommand(StartIntegrityReportAsync);
            CancelIntegrityReportCommand = new RelayCommand(_ => IntegrityReport.Cancel(), null);
        }

        /// <summary>
        /// Only IsBusy matters here: it is re-announced as IsGeneratingIntegrityReport so views
        /// bound to that property refresh. All other property changes are ignored.
        /// </summary>
        private void IntegrityReport_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IntegrityReport.IsBusy))
                OnPropertyChanged(nameof(IsGeneratingIntegrityReport));
        }

        /// <summary>
        /// The task is cached, so every caller awaits the same single run. Because
        /// InitializeCoreAsync catches all exceptions, even a failed run completes and is never
        /// retried.
        /// </summary>
        public Task InitializeAsync()
        {
            return _initializationTask ??= InitializeCoreAsync();
        }

        private async Task InitializeCoreAsync()
        {
            IsLoading = true;
            var totalWatch = System.Diagnostics.Stopwatch.StartNew();
            Console.WriteLine("[SETTINGS] Initialization started.");

            try
            {
                // Translations must be loaded first, because the option lists and labels built
                // below are looked up through GetGameTranslation.
                await EnsureGameTranslationsLoadedAsync();
                Console.WriteLine($"[SETTINGS] Game translations completed in {totalWatch.ElapsedMilliseconds}ms.");

                // These lists are rebuilt now that translations are loaded; the constructor's
                // versions carried only fallback text.
                InitializeGraphicPresetOptions();
                InitializeEffectDensityOptions();
                LoadSettings();
                InitializeAddonsState();
                Console.WriteLine($"[SETTINGS] Local settings completed in {totalWatch.ElapsedMilliseconds}ms.");

                DisplayModes = new List<string> { DisplayModeFullScreen, DisplayModeWindowMode, DisplayModeBorderlessWindow };
                OnPropertyChanged(nameof(DisplayModes));

                // GPU detection runs on the thread pool, and its result is assigned after the
                // await.
                var availableGpus = await Task.Run(DetectAvailableGpus);
                AvailableGpus = availableGpus;
                Console.WriteLine($"[SETTINGS] GPU discovery completed in {totalWatch.ElapsedMilliseconds}ms.");

                // The saved GPU is matched by vendor and device id together. If it is missing from
                // the detected names, the first detected entry is selected. This relies on at
                // least one detected entry, because an empty list throws and the catch below logs
                // the error.
                if (_pendingGpuVendorId >= 0 && _pendingGpuDeviceId >= 0 && _gpuInfoList != null)
                {
                    var savedGpu = _gpuInfoList.FirstOrDefault(gpu =>
                        gpu.VendorId == _pendingGpuVendorId &&
                        gpu.DeviceId == _pendingGpuDeviceId);
                    SelectedGpu = savedGpu is not null && AvailableGpus.Contains(savedGpu.Name)
                        ? savedGpu.Name
                        : AvailableGpus[0];
                }
                else
                {
                    SelectedGpu = AvailableGpus[0];
                }

                // Like GPU detection, resolution enumeration runs off the calling thread before
                // the resolution list is rebuilt.
                var availableResolutions = await Task.Run(ScreenResolution.GetAvailableResolutionStrings);
                InitializeResolutions(availableResolutions);
                // This call is not awaited, so initialization logs completion while the update
                // check is still running.
                CheckForUpdatesAsync();
                Console.WriteLine($"[SETTINGS] ViewModel initialization completed in {totalWatch.ElapsedMilliseconds}ms.");
            }
            catch (Exception ex)
            {
                // Any failure skips the remaining steps, such as resolution setup. It is only
                // logged, and the cached task still completes.
                Console.WriteLine("[SettingsViewModel] Settings initialization failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Unsubscribing breaks the link that lets IntegrityReport keep this view model reachable.
        /// </summary>
        public void Dispose()
        {
            if (IntegrityReport is not null)
                IntegrityReport.PropertyChanged -= IntegrityReport_PropertyChanged;
        }

        public Action<string, string>? ShowNotificationAction { get; set; }

        /// <summary>
        /// Removes development files from the executable's folder. Success shows a notification
        /// through ShowNotificationAction. Failure shows an error dialog with the localized
        /// message, the diagnostics and, when one exists, the cleanup backup folder.
        /// </summary>
        private async Task CleanOldFilesAsync()
        {
            // The fallback is AppContext.BaseDirectory when the process path yields no folder.
            var gameDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            try
            {
                await DevFilesCleanupService.CleanAsync(gameDir);
                ShowNotificationAction?.Invoke(
                    Resources.ResourceManager.GetString("SuccessTitle", Resources.Culture),
                    Resources.ResourceManager.GetString("DevelopmentFilesCleanedSuccessfully", Resources.Culture));
            }
            catch (Exception ex)
            {
                // A missing resource string becomes an empty message rather than null.
                var message = Resources.ResourceManager.GetString("DevCleanupFailedAccessDenied", Resources.Culture)
                              ?? string.Empty;
                var diagnostics = LocalizeAddonDiagnosticsHeader(ex);
                // Wraps the original exception as the inner one, keeping its stack, and adds the
                // game folder and diagnostics to the message.
                var opaque = new Exception("[DevFilesCleanup] Manual cleanup failed.\nGameDir: " + gameDir + "\nDetails:\n" + diagnostics, ex);
                var backupDir = Path.Combine(gameDir, "addons_cleanup_backup");
                // The backup path is passed only when that folder exists; otherwise the request
                // carries null.
                var hasBackup = Directory.Exists(backupDir) ? backupDir : null;
                // The last argument resolves the desktop main window when the dialog is shown, and
                // yields null when the app has no classic desktop lifetime.
                UserFacingErrorService.Default.ShowDialog(
                    new UserFacingErrorRequest(
                        "DevFilesCleanup_ManualFailed",
                        Resources.ErrorText,
                        message,
                        opaque,
                        "dev_files_cleanup",
                        "game_directory=" + gameDir + Environment.NewLine + diagnostics,
                        null,
                        false,
                        true,
                        null,
                        hasBackup,
                        null,
                        null,
                        null,
                        null),
                    () =>
                        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?
                            .MainWindow);
            }
        }

        /// <summary>
        /// The diagnostics text of a failed cleanup: a header in the launcher language, then the
        /// exception with its inner exceptions.
        /// </summary>
        private static string LocalizeAddonDiagnosticsHeader(Exception exception)
        {
            return GetLauncherString("AddonDiagnosticsHeader", "Diagnostics:") + Environment.NewLine + exception;
        }

        /// <summary>
        /// The handler is called with a title first and then a message, as CleanOldFilesAsync does
        /// on success.
        /// </summary>
        public void InitializeNotificationHandler(Action<string, string> showNotificationHandler)
        {
            ShowNotificationAction = showNotificationHandler;
        }

        // ===================== Graphics render =====================

        public IReadOnlyList<string> GraphicsApiOptions =>
        [
            GetGameTranslation("GSF_DIRECTX_9", "DirectX 9"),
            GetGameTranslation("GSF_DIRECTX_11", "DirectX 11"),
        ];

        /// <summary>
        /// The position in this list is used directly as the FarTerrainQuality value through
        /// SelectedFarTerrainQualityIndex, so the order here must match the stored values.
        /// </summary>
        public IReadOnlyList<string> FarTerrainQualityOptions =>
        [
            GetGameTranslation("GSF_FAR_TERRAIN_QUALITY_LEGACY", "Legacy"),
            GetGameTranslation("GSF_FAR_TERRAIN_QUALITY_TERRAIN", "Terrain"),
            GetGameTranslation("GSF_FAR_TERRAIN_QUALITY_FULL", "Full"),
        ];

        /// <summary>
        /// Rune is at index 0 and Arcadia at index 1, matching SelectedGraphicsEngineIndex.
        /// </summary>
        public IReadOnlyList<string> GraphicsEngineOptions =>
        [
            GetGameTranslation("GSF_GRAPHICS_ENGINE_RUNE", GraphicsEngineRune),
            GetGameTranslation("GSF_GRAPHICS_ENGINE_ARCADIA", GraphicsEngineArcadia),
        ];

        /// <summary>
        /// Like the other expression-bodied lists, this builds a new list and repeats every
        /// translation lookup on each read.
        /// </summary>
        public IReadOnlyList<string> Dx11AntiAliasingOptions =>
        [
            OffText,
            GetGameTranslation("GSF_ANTI_ALIASING_FXAA", "FXAA"),
            GetGameTranslation("GSF_ANTI_ALIASING_CMAA", "CMAA"),
            GetGameTranslation("GSF_ANTI_ALIASING_SSAA", "SSAA"),
            GetGameTranslation("GSF_ANTI_ALIASING_MSAA_METHOD", "MSAA"),
        ];

        public IReadOnlyList<string> Dx9AntiAliasingOptions =>
        [
            OffText,
            GetGameTranslation("GSF_ANTI_ALIASING_MSAA_METHOD", "MSAA"),
        ];

        /// <summary>
        /// The multiplier labels are fixed and never translated.
        /// </summary>
        public IReadOnlyList<string> AntiAliasingMultiplierOptions => ["1x", "2x", "4x", "8x"];

        /// <summary>
        /// Only the first entry, Off, is localized.
        /// </summary>
        public IReadOnlyList<string> AnisotropicFilteringOptions => [OffText, "2x", "4x", "8x", "16x"];

        /// <summary>
        /// Each label looks up the game translation on every read and falls back to the English
        /// text given here.
        /// </summary>
        public string RenderText => GetGameTranslation("GSF_RENDER", "Render");
        public string GraphicsApiText => GetGameTranslation("GSF_GRAPHICS_API", "Graphics API");
        public string GraphicsEngineText => GetGameTranslation("GSF_GRAPHICS_ENGINE", "Graphics Engine");
        public string StandardPresetText => GetGameTranslation("GSF_STANDARD", "Standard");
        public string WaterDetailsText => GetGameTranslation("GSF_WATER_DETAILS", "Water Details");

        /// <summary>
        /// This uses two fallbacks: the game translation first, then the launcher resource, then
        /// the built-in English sentence.
        /// </summary>
        public string WaterDetailsSwellText =>
            GetGameTranslation("GSF_WATER_DETAILS_LEVEL_3",
                GetLauncherString("GameSettingsWaterDetailsSwell", "3: Ocean swell - everything from 2, plus rolling sea waves, surf and tide on ocean shores"));

        public string AnimationQualityText => GetGameTranslation("GSF_ANIMATION_QUALITY", "Animation Quality");
        public string GodraysText => GetGameTranslation("GSF_SUNLIGHT_BEAMS", "Sunlight Beams");
        public string GrassDensityText => GetGameTranslation("GSF_GRASS_DENSITY", "Grass Density");
        public string FlowerDensityText => GetGameTranslation("GSF_FLOWER_DENSITY", "Flower Density");
        public string MoreTerrainDetailText => GetGameTranslation("GSF_MORE_TERRAIN_DETAIL", "More Terrain Detail");

        public string AdvancedLightingText => GetGameTranslation("GSF_ADVANCED_LIGHTING", "Advanced Lighting");
        public string FarTerrainQualityText => GetGameTranslation("GSF_FAR_TERRAIN_QUALITY", "Far Terrain Quality");

        public string AmbientOcclusionText => GetGameTranslation("GSF_AMBIENT_OCCLUSION", "Ambient Occlusion");
        /// <summary>
        /// When the game has no translation for the key, the launcher's own localized string is
        /// used, and the English text only when that is missing too.
        /// </summary>
        public string DisplayPerformanceText => GetGameTranslation("GSF_DISPLAY_PERFORMANCE", GetLauncherString("GameSettingsDisplayPerformance", "Display & Performance"));
        public string WorldLightingText => GetLauncherString("GameSettingsWorldLightingHeader", "World & Lighting");
        public string EffectsSkyText => GetLauncherString("GameSettingsEffectsSkyHeader", "Effects & Sky");
        public string ImageQualityText => GetGameTranslation("GSF_IMAGE_QUALITY", GetLauncherString("GameSettingsImageQuality", "Image Quality"));
        public string WorldVegetationText => GetGameTranslation("GSF_WORLD_VEGETATION", GetLauncherString("GameSettingsWorldVegetation", "World & Vegetation"));
        public string LightingShadowsText => GetGameTranslation("GSF_LIGHTING_SHADOWS", GetLauncherString("GameSettingsLightingShadows", "Lighting & Shadows"));
        public string EffectsVisibilityText => GetGameTranslation("GSF_EFFECTS_VISIBILITY", GetLauncherString("GameSettingsEffectsVisibility", "Effects & Visibility"));
        public string WeatherSkyText => GetGameTranslation("GSF_WEATHER_SKY", GetLauncherString("GameSettingsWeatherSky", "Weather & Sky"));
        public string AdvancedText => GetGameTranslation("GSF_ADVANCED", GetLauncherString("GameSettingsAdvanced", "Advanced"));
        public string LegacyVisualsText => GetGameTranslation("GSF_LEGACY_VISUALS", GetLauncherString("GameSettingsLegacyVisuals", "Legacy Visuals"));
        public string AntiAliasingMultiplierText => GetGameTranslation("GSF_ANTI_ALIASING_MULTIPLIER", GetLauncherString("GameSettingsAntiAliasingMultiplier", "Anti-Aliasing Multiplier"));
        public string AnisotropicFilteringText => GetGameTranslation("GSF_ANISOTROPIC_FILTERING", GetLauncherString("GameSettingsAnisotropicFiltering", "Anisotropic Filtering"));
        public string GrassTypeText => GetLauncherString("GameSettingsGrassType", "Grass Type");
        public string ProceduralCloudsText => GetGameTranslation("GSF_PROCEDURAL_CLOUDS", GetLauncherString("GameSettingsProceduralClouds", "Procedural Clouds"));
        public string CrowdedAreaOverrideText => GetGameTranslation(
            "GSF_CROWDED_AREA_OVERRIDE",
            GetLauncherString("GameSettingsCrowdedAreaOverride", "Force-disable costly settings during raidboss"));
        public string HitFeedbackText => GetGameTranslation("GSF_HIT_FEEDBACK", GetLauncherString("GameSettingsHitFeedback", "Hit Feedback"));
        public string CapePhysicsText => GetGameTranslation("GSF_CAPE_PHYSICS", "Cape Physics");
        public string DeathRagdollsText => GetGameTranslation("GSF_DEATH_RAGDOLLS", "Death Ragdolls");
        public string SelfWeaponTrailText => GetGameTranslation("GSF_SELF_WEAPON_TRAILS", GetLauncherString("GameSettingsSelfWeaponTrails", "Your Weapon Trails"));
        public string OtherPlayerWeaponTrailText => GetGameTranslation("GSF_OTHER_PLAYER_WEAPON_TRAILS", GetLauncherString("GameSettingsOtherPlayerWeaponTrails", "Other Players' Weapon Trails"));
        public string NpcWeaponTrailText => GetGameTranslation("GSF_NPC_WEAPON_TRAILS", GetLauncherString("GameSettingsNpcWeaponTrails", "NPC Weapon Trails"));
        /// <summary>
        /// Shared by the option lists above, so Off reads the same in all of them.
        /// </summary>
        private string OffText => GetGameTranslation("GSF_OFF", GetLauncherString("GameSettingsOff", "Off"));

        public string GraphicsApi
        {
            get => _graphicsApi;
            // A change made before initialization ends is treated as loaded, so it is not saved
            // unless the player changes it again.
            set => SetGraphicsApi(value, playerChoice: !_isInitializing);
        }

        public int SelectedGraphicsApiIndex
        {
            // The getter maps DX11 to 1 and everything else to 0, matching the order of
            // GraphicsApiOptions.
            get => IsDx11Renderer ? 1 : 0;
            set
            {
                // Avalonia selection controls report -1 when nothing is selected. Ignoring it
                // keeps a cleared selection from switching the API.
                if (value < 0) return;
                // Any non-negative index other than 1, such as 0 or 5, selects DX9.
                GraphicsApi = value == 1 ? GraphicsApiDx11 : GraphicsApiDx9;
            }
        }

        /// <summary>
        /// Any stored value other than the DX11 constant counts as DX9.
        /// </summary>
        public bool IsDx11Renderer => _graphicsApi == GraphicsApiDx11;
        public bool IsDx9Renderer => !IsDx11Renderer;

        public bool IsModernVisuals => IsDx11Renderer && !_legacyVisuals;
        public bool IsLegacyVisualsRendering => !IsModernVisuals;

        public bool LegacyVisuals
        {
            // Under DX9 this always reads true, while the stored _legacyVisuals flag keeps the
            // player's DX11 choice.
            get => IsDx9Renderer || _legacyVisuals;
            set
            {
                // Writes are ignored under DX9, so switching back to DX11 restores the earlier
                // legacy setting.
                if (IsDx11Renderer)
                    SetLegacyVisuals(value, playerChoice: !_isInitializing);
            }
        }

        public bool IsLegacyVisualsEnabled => IsDx11Renderer;

        /// <summary>
        /// Index 1 means Arcadia. Negative indexes and unchanged values return early without
        /// marking anything or raising notifications.
        /// </summary>
        public int SelectedGraphicsEngineIndex
        {
            get => _graphicsEngineArcadia ? 1 : 0;
            set
            {
                if (value < 0) return;
                var wantsArcadia = value == 1;
                if (_graphicsEngineArcadia == wantsArcadia) return;
                _graphicsEngineArcadia = wantsArcadia;
                // Only changes made after initialization are flagged for SaveRendererSettings.
                if (!_isInitializing)
                {
                    _persistGraphicsEngine = true;
                    _graphicsEngineChosen = true;
                }
                OnPropertyChanged(nameof(SelectedGraphicsEngineIndex));
            }
        }

        private void SetGraphicsApi(string value, bool playerChoice)
        {
            // Anything that is not exactly the DX9 constant, including null or a differently cased
            // string, becomes DX11.
            var normalized = value == GraphicsApiDx9 ? GraphicsApiDx9 : GraphicsApiDx11;
            // When the value is unchanged, this returns before the persistence flags are touched.
            // ResetRendererSettings relies on this and sets the flag itself.
            if (_graphicsApi == normalized) return;

            _graphicsApi = normalized;
            // Setting both flags makes SaveRendererSettings write the backend, even when the file
            // had no Backend key.
            if (playerChoice)
            {
                _persistGraphicsApi = true;
                _graphicsApiChosen = true;
            }

            OnPropertyChanged(nameof(GraphicsApi));
            OnPropertyChanged(nameof(SelectedGraphicsApiIndex));
            OnPropertyChanged(nameof(IsDx11Renderer));
            OnPropertyChanged(nameof(IsDx9Renderer));
            OnPropertyChanged(nameof(LegacyVisuals));
            OnPropertyChanged(nameof(IsLegacyVisualsEnabled));
            RaiseVisualsModeChanged();
            // When _displayQuality is nonzero, the current preset tier is applied again so its
            // values fit the new renderer. Loaded values never trigger this.
            if (playerChoice && _displayQuality != 0)
                ApplyGraphicPreset(GetGraphicPresetTier(_displayQuality));
        }

        /// <summary>
        /// Unlike the API and engine, legacy visuals have no persistence flags here.
        /// </summary>
        private void SetLegacyVisuals(bool enabled, bool playerChoice)
        {
            if (_legacyVisuals == enabled) return;

            _legacyVisuals = enabled;
            OnPropertyChanged(nameof(LegacyVisuals));
            RaiseVisualsModeChanged();
            if (playerChoice && _displayQuality != 0)
                ApplyGraphicPreset(GetGraphicPresetTier(_displayQuality));
        }

        /// <summary>
        /// Announces every property that depends on the renderer or on legacy visuals. It then
        /// lowers the water and shadow levels that now exceed their maximum.
        /// </summary>
        private void RaiseVisualsModeChanged()
        {
            OnPropertyChanged(nameof(IsModernVisuals));
            OnPropertyChanged(nameof(IsLegacyVisualsRendering));
            OnPropertyChanged(nameof(IsRuntimeGrassAvailable));
            OnPropertyChanged(nameof(WaterDetailsMaximum));
            OnPropertyChanged(nameof(ShadowQualityMaximum));
            OnPropertyChanged(nameof(IsGodraysEnabled));
            OnPropertyChanged(nameof(IsSkyObjectDetailEnabled));
            RaiseColorGradeAvailabilityChanged();
            OnPropertyChanged(nameof(SkyQualityMaximum));
            OnPropertyChanged(nameof(SkyQualityShown));
            OnPropertyChanged(nameof(SkyQualityLevelText));
            OnPropertyChanged(nameof(TerrainTextureQualityMaximum));
            OnPropertyChanged(nameof(TerrainTextureQuality));
            OnPropertyChanged(nameof(TerrainTextureQualityShown));
            OnPropertyChanged(nameof(TerrainTextureQualityStep));
            OnPropertyChanged(nameof(TerrainTextureQualityLevelText));
            OnPropertyChanged(nameof(IsPuddlesEnabled));
            OnPropertyChanged(nameof(IsPuddleDensityEnabled));
            OnPropertyChanged(nameof(IsDx11AntiAliasingMultiplierEnabled));

            // For example, when the stored water level is above the new renderer's maximum, it
            // drops to that maximum. The flag is set only for that one assignment, and the finally
            // block clears it even if the setter throws.
            if (_waterDetails > WaterDetailsMaximum)
            {
                _isApplyingGraphicPreset = true;
                try { WaterDetails = WaterDetailsMaximum; }
                finally { _isApplyingGraphicPreset = false; }
            }

            if (_shadowQualityLevel > ShadowQualityMaximum)
            {
                _isApplyingGraphicPreset = true;
                try { ShadowQualityLevel = ShadowQualityMaximum; }
                finally { _isApplyingGraphicPreset = false; }
            }

            // The preset option list is rebuilt after every mode change.
            InitializeGraphicPresetOptions();
        }

        /// <summary>
        /// DX11 is the default only when the loaded game translations contain the graphics API key;
        /// otherwise DX9 is.
        /// </summary>
        private static string DefaultGraphicsApi() =>
            HasGameTranslation("GSF_GRAPHICS_API") ? GraphicsApiDx11 : GraphicsApiDx9;

        /// <summary>
        /// A missing or unreadable MelroTra.ini leaves both values null, which means the default API
        /// and the Arcadia engine. Read errors are logged and do not stop loading.
        /// </summary>
        internal void LoadRendererSettings(string melroTraPath)
        {
            string? backendValue = null;
            string? engineValue = null;
            if (File.Exists(melroTraPath))
            {
                try
                {
                    // Uses the ini-parser library. A missing Renderer section gives null through
                    // the ?. operator instead of throwing.
                    var data = new IniParser.FileIniDataParser().ReadFile(melroTraPath);
                    backendValue = data["Renderer"]?["Backend"];
                    engineValue = data["Renderer"]?["GraphicsEngine"];
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Settings] Could not read the renderer from MelroTra.ini: " + ex.Message);
                }
            }

            // A key is marked for persisting only when the file already held a non-blank value for
            // it. The chosen flags are cleared, so loaded values are not written back until the
            // player changes them.
            _persistGraphicsApi = !string.IsNullOrWhiteSpace(backendValue);
            _persistGraphicsEngine = !string.IsNullOrWhiteSpace(engineValue);
            _graphicsApiChosen = false;
            _graphicsEngineChosen = false;
            // The value is trimmed before comparison. A value other than DX9 means DX11, and a
            // missing key falls back to DefaultGraphicsApi.
            SetGraphicsApi(
                _persistGraphicsApi
                    ? (backendValue!.Trim() == GraphicsApiDx9 ? GraphicsApiDx9 : GraphicsApiDx11)
                    : DefaultGraphicsApi(),
                playerChoice: false);
            // Arcadia is chosen unless the trimmed value equals the Rune constant, so both a
            // missing key and an unknown value give Arcadia.
            var loadedArcadia = engineValue is null || engineValue.Trim() != GraphicsEngineRune;
            // The engine field is set directly rather than through the index setter, so loading
            // never marks it as chosen.
            if (_graphicsEngineArcadia != loadedArcadia)
            {
                _graphicsEngineArcadia = loadedArcadia;
                OnPropertyChanged(nameof(SelectedGraphicsEngineIndex));
            }
        }

        /// <summary>
        /// Each key is written only when it is both persisted and chosen, so loaded but unchanged
        /// values leave the file as it was.
        /// </summary>
        internal void SaveRendererSettings(IniParser.Model.IniData melroTraData)
        {
            if (_persistGraphicsApi && _graphicsApiChosen)
                SoltaLor.Services.LanguageSettingsService.SetValue(melroTraData, "Renderer", "Backend", _graphicsApi);
            if (_persistGraphicsEngine && _graphicsEngineChosen)
                SoltaLor.Services.LanguageSettingsService.SetValue(melroTraData, "Renderer", "GraphicsEngine",
                    _graphicsEngineArcadia ? GraphicsEngineArcadia : GraphicsEngineRune);
        }

        /// <summary>
        /// Meant to be called after a successful save. Later saves then skip the keys until the
        /// player changes them again, while the persist flags stay set.
        /// </summary>
        internal void MarkRendererSettingsSaved()
        {
            _graphicsApiChosen = false;
            _graphicsEngineChosen = false;
        }

        private void ResetRendererSettings()
        {
            // The reset counts as a player choice only after initialization, and only when the
            // file already had a Backend value.
            SetGraphicsApi(DefaultGraphicsApi(), playerChoice: !_isInitializing && _persistGraphicsApi);
            // SetGraphicsApi returns early when the API is already the default, which leaves the
            // flag unset. This line still marks the backend as chosen in that case.
            if (!_isInitializing && _persistGraphicsApi) _graphicsApiChosen = true;
            // Goes through the index setter, so after initialization the engine reset to Arcadia
            // is flagged for saving.
            if (!_graphicsEngineArcadia) SelectedGraphicsEngineIndex = 1;
            // Legacy visuals are switched off quietly, and no preset is applied again.
            SetLegacyVisuals(false, playerChoice: false);
        }

        public int WaterDetailsMaximum => IsModernVisuals ? MaxWaterDetailsDx11 : MaxWaterDetailsDx9;
        /// <summary>
        /// The swell description applies from level 3 upward.
        /// </summary>
        public bool IsWaterDetailsSwell => _waterDetails >= 3;

        public int WaterDetails
        {
            get => _waterDetails;
            set
            {
                // The value is clamped against the current renderer's maximum, so any value above
                // it is stored as that maximum. Notifications fire only on a real change.
                var normalized = Math.Clamp(value, MinWaterDetails, WaterDetailsMaximum);
                if (_waterDetails != normalized)
                {
                    _waterDetails = normalized;
                    OnPropertyChanged(nameof(WaterDetails));
                    OnPropertyChanged(nameof(IsWaterDetailsSwell));
                }
            }
        }

        public bool Godrays
        {
            get => _godrays;
            set
            {
                if (_godrays != value)
                {
                    _godrays = value;
                    OnPropertyChanged(nameof(Godrays));
                }
            }
        }

        public bool ProceduralClouds
        {
            get => _proceduralClouds;
            set
            {
                if (_proceduralClouds != value)
                {
                    _proceduralClouds = value;
                    OnPropertyChanged(nameof(ProceduralClouds));
                }
            }
        }

        public int AnimationQuality
        {
            get => _animationQuality;
            set
            {
                // The value is clamped to the animation range, and AnimationHighPollRate is
                // announced with it because it is derived from the same field.
                var normalized = Math.Clamp(value, MinAnimationQuality, MaxAnimationQuality);
                if (_animationQuality != normalized)
                {
                    _animationQuality = normalized;
                    OnPropertyChanged(nameof(AnimationQuality));
                    OnPropertyChanged(nameof(AnimationHighPollRate));
                }
            }
        }

        public bool AnimationHighPollRate
        {
            // This reads true only at the maximum quality. Setting it false drops to the minimum,
            // not to the earlier level.
            get => _animationQuality == MaxAnimationQuality;
            set => AnimationQuality = value ? MaxAnimationQuality : MinAnimationQuality;
        }

        public int ViewDistanceStep
        {
            get => _viewDistanceStep;
            set
            {
                // The value is clamped to the view-distance step range, and only a real change
                // notifies.
                var normalized = Math.Clamp(value, MinViewDistanceStep, MaxViewDistanceStep);
                if (_viewDistanceStep != normalized)
                {
                    _viewDistanceStep = normalized;
                    OnPropertyChanged(nameof(ViewDistanceStep));
                }
            }
        }

        public int FarTerrainQuality
        {
            get => _farTerrainQuality;
            set
            {
                // Out-of-range values are clamped instead of rejected, so an index past the last
                // option selects the highest quality.
                var normalized = Math.Clamp(value, MinFarTerrainQuality, MaxFarTerrainQuality);
                if (_farTerrainQuality != normalized)
                {
                    _farTerrainQuality = normalized;
                    OnPropertyChanged(nameof(FarTerrainQuality));
                }
            }
        }

        public int SelectedFarTerrainQualityIndex
        {
            get => _farTerrainQuality;
            set
            {
                // Negative indexes from a cleared selection are ignored; any other index is used
                // directly as the quality value.
                if (value >= 0)
                    FarTerrainQuality = value;
            }
        }

        public int RuntimeGrassType
        {
            get => _runtimeGrassType;
            set
            {
                // IsRuntimeGrassAvailable is announced too, since grass type 0 turns runtime grass
                // off.
                var normalized = Math.Clamp(value, MinRuntimeGrassType, MaxRuntimeGrassType);
                if (_runtimeGrassType != normalized)
                {
                    _runtimeGrassType = normalized;
                    OnPropertyChanged(nameof(RuntimeGrassType));
                    OnPropertyChanged(nameof(IsRuntimeGrassAvailable));
                }
            }
        }

        /// <summary>
        /// Runtime grass needs modern visuals, which means DX11 without legacy visuals, and a grass
        /// type other than 0.
        /// </summary>
        public bool IsRuntimeGrassAvailable => IsModernVisuals && _runtimeGrassType != 0;

        public double GrassDensity
        {
            get => _grassDensity;
            set
            {
                // The value is clamped first and then rounded to a whole percent with Math.Round's
                // default banker's rounding, so within range 42.6 becomes 43 and 42.5 becomes 42.
                var normalized = Math.Round(Math.Clamp(value, MinPercent, MaxPercent));
                if (_grassDensity != normalized)
                {
                    _grassDensity = normalized;
                    OnPropertyChanged(nameof(GrassDensity));
                }
            }
        }

        public double FlowerDensity
        {
            get => _flowerDensity;
            set
            {
                // Flower density uses the same clamp-and-round rule as grass density.
                var normalized = Math.Round(Math.Clamp(value, MinPercent, MaxPercent));
                if (_flowerDensity != normalized)
                {
                    _flowerDensity = normalized;
                    OnPropertyChanged(nameof(FlowerDensity));
                }
            }
        }

        public bool TerrainParallax
        {
            get => _terrainParallax;
            set
            {
                if (_terrainParallax != value)
                {
                    _terrainParallax = value;
                    OnPropertyChanged(nameof(TerrainParallax));
                }
            }
        }

        public bool MoreTerrainDetail
        {
            // This reads true only when the terrain shader, smoothing and parallax are all on.
            get => TerrainShaderEnabled && TerrainSmoothing && TerrainParallax;
            set
            {
                // Writes the same value to all three settings, so one checkbox switches them
                // together.
                TerrainShaderEnabled = value;
                TerrainSmoothing = value;
                TerrainParallax = value;
            }
        }
    }
}
