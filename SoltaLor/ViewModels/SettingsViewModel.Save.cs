/*
 * Holds the settings page's bindable graphics, effect and shadow properties, sends out their
 * change notifications, and writes the page state to disk. Each setter stores its backing field
 * and calls OnPropertyChanged. That method raises dependent notifications, switches the graphics
 * preset to Manual when a preset-controlled value changes, and sets HasUnsavedChanges.
 * SaveSettings rewrites client.config.ini first, then MelroTra.ini under the MelroTraIniService
 * lock, then the game settings, and records failures of the last two in MelroTraSettingsSaveError
 * and GameSettingsSaveError. Until CompleteInitialization clears _isInitializing, no change marks
 * the page dirty or resets the preset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IniParser;
using Projektanker.Icons.Avalonia;
using SoltaLor.Assets.Resources;
using SoltaLor.Services;
using IniParser.Model;
using Avalonia.Threading;

namespace SoltaLor.ViewModels
{
    public partial class SettingsViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Not a preset property, so toggling it never switches the preset to Manual.
        /// OnPropertyChanged still marks the page dirty for it even when client.config.ini does not
        /// exist.
        /// </summary>
        public bool MergeExtendEffects
        {
            get => _mergeExtendEffects;
            set
            {
                if (_mergeExtendEffects != value)
                {
                    _mergeExtendEffects = value;
                    OnPropertyChanged(nameof(MergeExtendEffects));
                }
            }
        }

        /// <summary>
        /// Stored as a percent and written to the shadows section divided by 100, so 75 is written
        /// as "0.75".
        /// </summary>
        public double ShadowGamma
        {
            get => _shadowGamma;
            set
            {
                // NormalizePercent gets the lower bound MinResolutionScalePercent, the upper bound
                // 100 and the current value. The comparison uses double.Epsilon, so any real
                // difference in the normalized value counts as a change.
                var normalized = NormalizePercent(value, MinResolutionScalePercent, 100, _shadowGamma);
                if (Math.Abs(_shadowGamma - normalized) > double.Epsilon)
                {
                    _shadowGamma = normalized;
                    OnPropertyChanged(nameof(ShadowGamma));
                }
            }
        }

        public int TerrainMinLod
        {
            get => _terrainMinLod;
            set
            {
                // The accepted range is 0 to 4, so 7 is stored as 4 and -1 as 0.
                // SaveClientConfigSettings writes the value inverted as 4 - value, so a UI value
                // of 1 becomes 3 in "terrain min lod".
                var clamped = Math.Clamp(value, 0, 4);
                if (_terrainMinLod != clamped)
                {
                    _terrainMinLod = clamped;
                    OnPropertyChanged(nameof(TerrainMinLod));
                }
            }
        }

        /// <summary>
        /// Matches notification names as plain strings. Renaming a listed property without updating
        /// this list stops that property from switching the preset to Manual. The list holds both
        /// HideWeaponGlow and ShowWeaponGlow, and both HideLootEffects and ShowLootEffects, because
        /// each toggle raises both names.
        /// </summary>
        private bool IsGraphicPresetProperty(string propertyName)
        {
            return propertyName switch
            {
                "WaterDetails" or "WaterRipples" or "GrassDensity" or "SkyObjectDetail" or "PaperdollDetail" or
                "TerrainParallax" or "ShowLootEffects" or "HideLootEffects" or "SkyQuality" or "MotionBlur" or
                "WaterObjectInteraction" or "Dx11AntiAliasingMethod" or "PuddlesEnabled" or "DoodadDistance" or
                "ShowWeaponGlow" or "ShowFarObjects" or "HideWeaponGlow" or "PuddleDensity" or "TextureDetail" or
                "TerrainMinLod" or "EffectDensity" or "Bloom" or "TerrainShaderDetail" or "TerrainShaderEnabled" or
                "AnisotropicFiltering" or "TerrainDetailClass" or "ShadowDistanceStep" or "ShadowQualityLevel" or
                "ShadowEntityStatic" or "CharacterDetailSliderValue" or "Dx11AntiAliasingMultiplier" or "SplatDetail" or
                "CapePhysics" or "ShadowGamma" or "ViewDistanceStep" or "TerrainSmoothing" or "ProceduralClouds" or
                "AnimationQuality" or "RuntimeGrassType" or "AdvancedLighting" or "AmbientOcclusion" or
                "FarTerrainQuality" or "MoreTerrainDetail" or "ShadowEntityTrees" or "ShadowEntityLight" or
                "ShadowEntityLarge" or "ShadowEntityOther" or "Godrays" or "ShadowDetailedQuality" or
                "ShadowEntityBuildings" or "ShadowEntityInteractable" or "ShadowEntityGrassAndFlowers" => true,
                _ => false
            };
        }

        /// <summary>
        /// Written to client.config.ini as "BoostFPS" under visual effects, as 1 or 0.
        /// </summary>
        public bool BoostFPS
        {
            get => _boostFPS;
            set
            {
                if (_boostFPS != value)
                {
                    _boostFPS = value;
                    OnPropertyChanged(nameof(BoostFPS));
                }
            }
        }

        /// <summary>
        /// This setter has no equality guard, so every assignment raises both HideSelfPlayerEffect
        /// and ShowSelfPlayerEffect, even when the value is unchanged.
        /// </summary>
        public bool HideSelfPlayerEffect
        {
            get => _hideSelfPlayerEffect;
            set
            {
                _hideSelfPlayerEffect = value;
                OnPropertyChanged(nameof(HideSelfPlayerEffect));
                OnPropertyChanged(nameof(ShowSelfPlayerEffect));
            }
        }

        /// <summary>
        /// The inverse view of HideSelfPlayerEffect for bindings that want a "show" checkbox. It
        /// has no field of its own, and setting it goes through the Hide setter so both names are
        /// notified.
        /// </summary>
        public bool ShowSelfPlayerEffect
        {
            get => !_hideSelfPlayerEffect;
            set => HideSelfPlayerEffect = !value;
        }

        /// <summary>
        /// Like the other unguarded Hide setters, this raises both the Hide and the Show name on
        /// every assignment.
        /// </summary>
        public bool HideMobsEffect
        {
            get => _hideMobsEffect;
            set
            {
                _hideMobsEffect = value;
                OnPropertyChanged(nameof(HideMobsEffect));
                OnPropertyChanged(nameof(ShowMobsEffect));
            }
        }

        public bool ShowMobsEffect
        {
            get => !_hideMobsEffect;
            set => HideMobsEffect = !value;
        }

        public bool HideTransformationEffect
        {
            get => _hideTransformationEffect;
            set
            {
                _hideTransformationEffect = value;
                OnPropertyChanged(nameof(HideTransformationEffect));
                OnPropertyChanged(nameof(ShowTransformationEffect));
            }
        }

        public bool ShowTransformationEffect
        {
            get => !_hideTransformationEffect;
            set => HideTransformationEffect = !value;
        }

        /// <summary>
        /// HideWeaponGlow and ShowWeaponGlow are both preset properties. After initialization, a
        /// change here switches a non-Manual preset to Manual.
        /// </summary>
        public bool HideWeaponGlow
        {
            get => _hideWeaponGlow;
            set
            {
                _hideWeaponGlow = value;
                OnPropertyChanged(nameof(HideWeaponGlow));
                OnPropertyChanged(nameof(ShowWeaponGlow));
            }
        }

        public bool ShowWeaponGlow
        {
            get => !_hideWeaponGlow;
            set => HideWeaponGlow = !value;
        }

        public bool HidePets
        {
            get => _hidePets;
            set
            {
                _hidePets = value;
                OnPropertyChanged(nameof(HidePets));
                OnPropertyChanged(nameof(ShowPets));
            }
        }

        public bool ShowPets
        {
            get => !_hidePets;
            set => HidePets = !value;
        }

        public bool HideRandomCostumeEffect
        {
            get => _hideRandomCostumeEffect;
            set
            {
                _hideRandomCostumeEffect = value;
                OnPropertyChanged(nameof(HideRandomCostumeEffect));
                OnPropertyChanged(nameof(ShowRandomCostumeEffect));
            }
        }

        public bool ShowRandomCostumeEffect
        {
            get => !_hideRandomCostumeEffect;
            set => HideRandomCostumeEffect = !value;
        }

        /// <summary>
        /// Unlike the first Hide setters, this one raises notifications only when the value
        /// actually changes.
        /// </summary>
        public bool HideSigils
        {
            get => _hideSigils;
            set
            {
                if (_hideSigils != value)
                {
                    _hideSigils = value;
                    OnPropertyChanged(nameof(HideSigils));
                    OnPropertyChanged(nameof(ShowSigils));
                }
            }
        }

        public bool ShowSigils
        {
            get => !_hideSigils;
            set => HideSigils = !value;
        }

        /// <summary>
        /// Preset-controlled in both its Hide and Show forms, and written to client.config.ini as
        /// "HideLootEffects".
        /// </summary>
        public bool HideLootEffects
        {
            get => _hideLootEffects;
            set
            {
                _hideLootEffects = value;
                OnPropertyChanged(nameof(HideLootEffects));
                OnPropertyChanged(nameof(ShowLootEffects));
            }
        }

        public bool ShowLootEffects
        {
            get => !_hideLootEffects;
            set => HideLootEffects = !value;
        }

        /// <summary>
        /// The three weapon-trail flags are written as separate keys under visual effects. The NPC
        /// one uses the key spelling "HideNPCWeaponTrail".
        /// </summary>
        public bool HideSelfWeaponTrail
        {
            get => _hideSelfWeaponTrail;
            set
            {
                if (_hideSelfWeaponTrail != value)
                {
                    _hideSelfWeaponTrail = value;
                    OnPropertyChanged(nameof(HideSelfWeaponTrail));
                    OnPropertyChanged(nameof(ShowSelfWeaponTrail));
                }
            }
        }

        public bool ShowSelfWeaponTrail
        {
            get => !_hideSelfWeaponTrail;
            set => HideSelfWeaponTrail = !value;
        }

        public bool HideOtherPlayerWeaponTrail
        {
            get => _hideOtherPlayerWeaponTrail;
            set
            {
                if (_hideOtherPlayerWeaponTrail != value)
                {
                    _hideOtherPlayerWeaponTrail = value;
                    OnPropertyChanged(nameof(HideOtherPlayerWeaponTrail));
                    OnPropertyChanged(nameof(ShowOtherPlayerWeaponTrail));
                }
            }
        }

        public bool ShowOtherPlayerWeaponTrail
        {
            get => !_hideOtherPlayerWeaponTrail;
            set => HideOtherPlayerWeaponTrail = !value;
        }

        public bool HideNpcWeaponTrail
        {
            get => _hideNpcWeaponTrail;
            set
            {
                if (_hideNpcWeaponTrail != value)
                {
                    _hideNpcWeaponTrail = value;
                    OnPropertyChanged(nameof(HideNpcWeaponTrail));
                    OnPropertyChanged(nameof(ShowNpcWeaponTrail));
                }
            }
        }

        public bool ShowNpcWeaponTrail
        {
            get => !_hideNpcWeaponTrail;
            set => HideNpcWeaponTrail = !value;
        }

        /// <summary>
        /// A change raises MoreTerrainDetail through OnPropertyChanged, which in turn refreshes the
        /// terrain texture quality bindings.
        /// </summary>
        public bool TerrainSmoothing
        {
            get => _terrainSmoothing;
            set
            {
                if (_terrainSmoothing != value)
                {
                    _terrainSmoothing = value;
                    OnPropertyChanged(nameof(TerrainSmoothing));
                }
            }
        }

        public bool HideOtherPlayerEffect
        {
            get => _hideOtherPlayerEffect;
            set
            {
                if (_hideOtherPlayerEffect != value)
                {
                    _hideOtherPlayerEffect = value;
                    OnPropertyChanged(nameof(HideOtherPlayerEffect));
                    OnPropertyChanged(nameof(ShowOtherPlayerEffect));
                }
            }
        }

        public bool ShowOtherPlayerEffect
        {
            get => !_hideOtherPlayerEffect;
            set => HideOtherPlayerEffect = !value;
        }

        /// <summary>
        /// Written as "bloom" under visual effects, as 1 or 0.
        /// </summary>
        public bool Bloom
        {
            get => _bloom;
            set
            {
                if (_bloom != value)
                {
                    _bloom = value;
                    OnPropertyChanged(nameof(Bloom));
                }
            }
        }

        /// <summary>
        /// Takes no clamping. CharacterDetailSliderValue is its inverted view for the slider.
        /// </summary>
        public int PaperdollDetail
        {
            get => _paperdollDetail;
            set
            {
                if (_paperdollDetail != value)
                {
                    _paperdollDetail = value;
                    OnPropertyChanged(nameof(PaperdollDetail));
                }
            }
        }

        /// <summary>
        /// The slider runs opposite to the stored detail value, so a slider of 4 stores
        /// PaperdollDetail 2 and a stored 1 reads back as 5.
        /// </summary>
        public int CharacterDetailSliderValue
        {
            get => 6 - _paperdollDetail;
            set
            {
                // PaperdollDetail raises its own name only when the value changes, but the slider
                // name is raised on every assignment.
                PaperdollDetail = 6 - value;
                OnPropertyChanged(nameof(CharacterDetailSliderValue));
            }
        }

        public int TerrainShaderDetail
        {
            get => _terrainShaderDetail;
            set
            {
                if (_terrainShaderDetail != value)
                {
                    _terrainShaderDetail = value;
                    OnPropertyChanged(nameof(TerrainShaderDetail));
                    OnPropertyChanged(nameof(TerrainShaderEnabled));
                }
            }
        }

        public bool TerrainShaderEnabled
        {
            // True whenever the detail holds anything other than the disabled constant, so every
            // enabled detail level reads as enabled.
            get => _terrainShaderDetail != TerrainShaderDetailDisabledValue;
            set
            {
                // Turning it on always stores TerrainShaderDetailEnabledValue, so any other detail
                // level set earlier through TerrainShaderDetail is replaced.
                var detail = value ? TerrainShaderDetailEnabledValue : TerrainShaderDetailDisabledValue;
                if (_terrainShaderDetail != detail)
                {
                    _terrainShaderDetail = detail;
                    OnPropertyChanged(nameof(TerrainShaderDetail));
                    OnPropertyChanged(nameof(TerrainShaderEnabled));
                }
            }
        }

        /// <summary>
        /// The comparison uses the raw value, but the stored value is clamped to 0..3. For example,
        /// 5 is stored as 3.
        /// </summary>
        public int SplatDetail
        {
            get => _splatDetail;
            set
            {
                if (_splatDetail != value)
                {
                    // A SplatDetail notification also makes OnPropertyChanged raise the four
                    // TerrainTextureQuality names.
                    _splatDetail = Math.Clamp(value, 0, 3);
                    OnPropertyChanged(nameof(SplatDetail));
                }
            }
        }

        /// <summary>
        /// Stored within 0..4. The comparison, like SplatDetail's, uses the unclamped value.
        /// </summary>
        public int TextureDetail
        {
            get => _textureDetail;
            set
            {
                if (_textureDetail != value)
                {
                    _textureDetail = Math.Clamp(value, 0, 4);
                    OnPropertyChanged(nameof(TextureDetail));
                }
            }
        }

        /// <summary>
        /// Stored within 0..1, so any positive input becomes 1.
        /// </summary>
        public int SkyDetail
        {
            get => _skyDetail;
            set
            {
                if (_skyDetail != value)
                {
                    _skyDetail = Math.Clamp(value, 0, 1);
                    OnPropertyChanged(nameof(SkyDetail));
                }
            }
        }

        /// <summary>
        /// Written as "shadow type": 1 when set, 0 otherwise.
        /// </summary>
        public bool ShadowDetailedQuality
        {
            get => _shadowDetailedQuality;
            set
            {
                if (_shadowDetailedQuality != value)
                {
                    _shadowDetailedQuality = value;
                    OnPropertyChanged(nameof(ShadowDetailedQuality));
                }
            }
        }

        /// <summary>
        /// The eight ShadowEntity flags each contribute one bit to the "shadow entity pass" mask
        /// that SaveClientConfigSettings builds.
        /// </summary>
        public bool ShadowEntityStatic
        {
            get => _shadowEntityStatic;
            set
            {
                if (_shadowEntityStatic != value)
                {
                    _shadowEntityStatic = value;
                    OnPropertyChanged(nameof(ShadowEntityStatic));
                }
            }
        }

        public bool ShadowEntityInteractable
        {
            get => _shadowEntityInteractable;
            set
            {
                if (_shadowEntityInteractable != value)
                {
                    _shadowEntityInteractable = value;
                    OnPropertyChanged(nameof(ShadowEntityInteractable));
                }
            }
        }

        public bool ShadowEntityBuildings
        {
            get => _shadowEntityBuildings;
            set
            {
                if (_shadowEntityBuildings != value)
                {
                    _shadowEntityBuildings = value;
                    OnPropertyChanged(nameof(ShadowEntityBuildings));
                }
            }
        }

        public bool ShadowEntityTrees
        {
            get => _shadowEntityTrees;
            set
            {
                if (_shadowEntityTrees != value)
                {
                    _shadowEntityTrees = value;
                    OnPropertyChanged(nameof(ShadowEntityTrees));
                }
            }
        }

        public bool ShadowEntityGrassAndFlowers
        {
            get => _shadowEntityGrassAndFlowers;
            set
            {
                if (_shadowEntityGrassAndFlowers != value)
                {
                    _shadowEntityGrassAndFlowers = value;
                    OnPropertyChanged(nameof(ShadowEntityGrassAndFlowers));
                }
            }
        }

        public bool ShadowEntityLight
        {
            get => _shadowEntityLight;
            set
            {
                if (_shadowEntityLight != value)
                {
                    _shadowEntityLight = value;
                    OnPropertyChanged(nameof(ShadowEntityLight));
                }
            }
        }

        public bool ShadowEntityLarge
        {
            get => _shadowEntityLarge;
            set
            {
                if (_shadowEntityLarge != value)
                {
                    _shadowEntityLarge = value;
                    OnPropertyChanged(nameof(ShadowEntityLarge));
                }
            }
        }

        public bool ShadowEntityOther
        {
            get => _shadowEntityOther;
            set
            {
                if (_shadowEntityOther != value)
                {
                    _shadowEntityOther = value;
                    OnPropertyChanged(nameof(ShadowEntityOther));
                }
            }
        }

        #region PropertyChanged
        /// <summary>
        /// Raised directly by the setters above through OnPropertyChanged. It is also raised
        /// directly, bypassing OnPropertyChanged, for derived names that must not take part in the
        /// preset or unsaved-changes logic.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises the event for propertyName, then applies the derived-notification, preset and
        /// unsaved-changes rules in that order, each time it is called.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // This call is recursive. The nested call for MoreTerrainDetail passes through the
            // next check and raises the four texture-quality names, so changing TerrainSmoothing
            // refreshes them too.
            if (propertyName == nameof(TerrainShaderEnabled) || propertyName == nameof(TerrainSmoothing) || propertyName == nameof(TerrainParallax))
            {
                OnPropertyChanged(nameof(MoreTerrainDetail));
            }
            // SplatDetail and MoreTerrainDetail feed the terrain texture quality values, so every
            // one of their displayed forms is refreshed.
            if (propertyName == nameof(SplatDetail) || propertyName == nameof(MoreTerrainDetail))
            {
                // These are invoked directly instead of through OnPropertyChanged, so they never
                // mark the page dirty or reset the preset themselves.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TerrainTextureQuality)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TerrainTextureQualityShown)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TerrainTextureQualityStep)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TerrainTextureQualityLevelText)));
            }

            // Any individual graphics change (a checkbox, a slider, anywhere) drops the player off the
            // preset list to Manual; the preset definition is never silently rewritten.
            if (!_isInitializing && !_isApplyingGraphicPreset && IsGraphicPresetProperty(propertyName) && _displayQuality != 0)
            {
                // Zero is the Manual quality level. SaveClientConfigSettings writes it as the
                // display "quality" key.
                _displayQuality = 0;
                // The field and the event are set directly rather than through the
                // SelectedGraphicPreset setter, and the event is raised only if the selection text
                // actually differs.
                var manualText = ManualPresetText;
                if (_selectedGraphicPreset != manualText)
                {
                    _selectedGraphicPreset = manualText;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedGraphicPreset)));
                }
            }

            // UI-only and status names never mark the page dirty. HasUnsavedChanges is one of
            // them, so a notification for the flag itself does not set it again.
            var excludeProperties = new HashSet<string> { nameof(IsGeneratingIntegrityReport), nameof(VersionStatus), nameof(VersionStatusColor), nameof(IsConfigFileExist), nameof(HasUnsavedChanges), nameof(IsLoading), nameof(AddonsEnabled), nameof(AddonsStatusText), nameof(AddonsStatusColor), nameof(HasAddons) };
            var persistProperties = new HashSet<string> { nameof(MinimizeToTray), nameof(CloseLauncherOnGameLaunch), nameof(AutoUpdateAddons), nameof(InterfaceSavePath), nameof(StartWithSystem), nameof(RunAsAdministrator), nameof(ShowWindowOnStartup), nameof(NetworkDiagnosticsEnabled) };
            // Nothing is marked dirty while _isInitializing is set, so loading values into the
            // properties leaves the flag untouched.
            if (!_isInitializing && !excludeProperties.Contains(propertyName))
            {
                // Without client.config.ini, most changes have nowhere to be saved. Only the
                // launcher settings kept in MelroTra.ini, plus MergeExtendEffects and
                // ShowFarObjects, still mark the page dirty.
                if (IsConfigFileExist || persistProperties.Contains(propertyName)
                    || propertyName == nameof(MergeExtendEffects)
                    || propertyName == nameof(ShowFarObjects))
                {
                    HasUnsavedChanges = true;
                }
            }
        }
        #endregion

        /// <summary>
        /// Persists the settings to disk from the current state of the UI models.
        /// IO/UnauthorizedAccess/InvalidData failures of the MelroTra.ini save are recorded in
        /// MelroTraSettingsSaveError, failures of the game settings save in GameSettingsSaveError.
        /// </summary>
        public void SaveSettings()
        {
            // In install mode only the network diagnostics switch takes effect. Nothing is written
            // to disk, and the page is marked clean anyway.
            if (IsInstallModeSettings)
            {
                // The switch is also set after a successful MelroTra.ini write. Here it is the
                // only effect of saving.
                SoltaLor.Services.NetworkDiagnosticsLogger.ENABLE_NETWORK_DIAGNOSTICS = NetworkDiagnosticsEnabled;
                HasUnsavedChanges = false;
                return;
            }

            // This save is outside the try blocks. An exception here propagates before the
            // MelroTra.ini and game settings saves run, and HasUnsavedChanges stays set.
            SaveClientConfigSettings();

            // Reset before each attempt, so a stale error from an earlier save does not linger
            // after a successful one.
            MelroTraSettingsSaveError = null;
            try
            {
                SaveMelroTraSettings();
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                MelroTraSettingsSaveError = ex;
            }

            // A game settings failure leaves HasUnsavedChanges set, even if MelroTra.ini was
            // written.
            GameSettingsSaveError = null;
            try
            {
                SaveGameSettings();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                GameSettingsSaveError = ex;
                // Returning here skips the final flag check. Callers tell the cases apart through
                // the two error properties.
                return;
            }

            // The flag is cleared only when both the MelroTra.ini save and the game settings save
            // succeeded.
            if (MelroTraSettingsSaveError == null)
            {
                HasUnsavedChanges = false;
            }
        }

        /// <summary>
        /// Null after a successful save. It holds only the three exception types filtered above;
        /// other exceptions propagate out of SaveSettings.
        /// </summary>
        internal Exception? MelroTraSettingsSaveError { get; private set; }
        internal Exception? GameSettingsSaveError { get; private set; }

        /// <summary>
        /// Resolved on each read from the current InterfaceSavePath, so it follows changes to that
        /// path before a save.
        /// </summary>
        internal string GameSettingsSavePath => GameSettingsIniService.ResolvePath(InterfaceSavePath);

        /// <summary>
        /// Called once the page has finished rendering its initial state. Clears the unsaved-changes
        /// flag and the loading state, then clears _isInitializing.
        /// </summary>
        public void CompleteInitialization()
        {
            // Runs while _isInitializing is still set, so the notifications from this and from
            // IsLoading cannot mark the page dirty.
            HasUnsavedChanges = false;
            IsLoading = false;
            // From here on, property changes mark the page dirty and can switch the preset to
            // Manual.
            _isInitializing = false;
            // Cleared once more after _isInitializing drops, so the method always ends with the
            // flag false.
            HasUnsavedChanges = false;
        }

        private void SaveClientConfigSettings()
        {
            // client.config.ini lives in SettingsFileDirectory, the same directory as
            // MelroTra.ini.
            var clientConfigPath = System.IO.Path.Combine(SettingsFileDirectory, "client.config.ini");
            // When the file is missing, nothing is written and SaveSettings goes on to the other
            // files. This matches OnPropertyChanged not marking most changes dirty in that case.
            if (!File.Exists(clientConfigPath)) return;

            var parser = new FileIniDataParser();
            // The whole file is read and later written back. Keys and sections this method does
            // not set keep their values on disk.
            var configData = parser.ReadFile(clientConfigPath);

            // Display
            if (Resolution == ResolutionMaximized)
            {
                // In maximized mode, the current main monitor resolution is written as the
                // full-screen size, and the windowed size is zeroed.
                var (width, height) = SoltaLor.Services.ScreenResolution.GetMainMonitorResolution();
                configData["display"]["fullscreen width"] = width.ToString();
                configData["display"]["fullscreen height"] = height.ToString();

                configData["display"]["windowed width"] = "0";
                configData["display"]["windowed height"] = "0";
            }
            else
            {
                // Expects "WIDTHxHEIGHT": "1920x1080" gives "1920" and "1080". A value with no 'x'
                // makes parts[1] throw, and since this method runs outside SaveSettings' try
                // blocks, the exception leaves SaveSettings.
                var parts = Resolution.Split('x');
                var width = parts[0];
                var height = parts[1];

                // Only the pair for the current mode is updated. The size stored for the other
                // mode is left as it was on disk.
                if (DisplayMode == DisplayModeFullScreen)
                {
                    configData["display"]["fullscreen width"] = width;
                    configData["display"]["fullscreen height"] = height;
                }
                else
                {
                    configData["display"]["windowed width"] = width;
                    configData["display"]["windowed height"] = height;
                }
            }

            // Windowed mode: 0 = full screen, 1 = window, 2 = borderless window
            configData["display"]["windowed mode"] =
                DisplayMode == DisplayModeWindowMode ? "1"
                : DisplayMode == DisplayModeBorderlessWindow ? "2"
                : "0";

            // Written with the invariant culture. It becomes 0 as soon as any preset property is
            // changed by hand.
            configData["display"]["quality"] = _displayQuality.ToString(CultureInfo.InvariantCulture);

            var selectedGpu = GetSelectedGpuInfo();
            // The gpu section is created when the file has none, because the keys below are
            // assigned directly.
            if (!configData.Sections.ContainsSection("gpu"))
            {
                configData.Sections.AddSection("gpu");
            }
            // -1 is written for both ids when no GPU is selected or the selection is null.
            configData["gpu"]["preferred gpu vendor id"] =
                (selectedGpu?.VendorId ?? -1).ToString(CultureInfo.InvariantCulture);
            configData["gpu"]["preferred gpu device id"] =
                (selectedGpu?.DeviceId ?? -1).ToString(CultureInfo.InvariantCulture);
            // The "preferred gpu" key in the display section is removed, so the GPU choice is held
            // only by the gpu section ids.
            if (configData["display"].ContainsKey("preferred gpu"))
            {
                configData["display"].RemoveKey("preferred gpu");
            }

            // Normalized into MinResolutionScalePercent..200, rounded to a whole percent, then
            // turned into a factor. For example, 87.6 becomes 88 and then 0.88.
            var resScaleVal = Math.Round(NormalizePercent(ResolutionScaleValue, MinResolutionScalePercent, 200, _resolutionScaleValue), 0) / 100.0;
            // "0.##" drops trailing zeros, so 100 percent is written as "1" and 150 as "1.5".
            configData["display"]["resolution scale"] = resScaleVal.ToString("0.##", CultureInfo.InvariantCulture);

            // Visual Detail (Terrain)
            configData["visual detail"]["terrain min lod"] = (4 - TerrainMinLod).ToString(CultureInfo.InvariantCulture);
            // Booleans throughout this file are written as "1" or "0".
            configData["visual detail"]["terrain smoothing"] = TerrainSmoothing ? "1" : "0";

            // Shadow Render
            if (!configData.Sections.ContainsSection("shadows"))
            {
                configData.Sections.AddSection("shadows");
            }
            // The shadows section is created above when missing, so these assignments cannot hit
            // an absent section.
            configData["shadows"]["shadow type"] = ShadowDetailedQuality ? "1" : "0";
            // Percent to factor: 75 is written as "0.75", 100 as "1".
            configData["shadows"]["shadow gamma"] = ((ShadowGamma / 100.0)).ToString("0.##", CultureInfo.InvariantCulture);

            // Starts from the bits no checkbox controls, so those bits are written back unchanged.
            // Each checkbox can only add its bit. With Static and Trees checked and no unmapped
            // bits, the mask is 0x4 | 0x200 = 516.
            var entityShadowMask = _shadowEntityPassUnmappedBits;
            if (ShadowEntityStatic) entityShadowMask |= 0x4;
            if (ShadowEntityInteractable) entityShadowMask |= 0x8;
            if (ShadowEntityTrees) entityShadowMask |= 0x200;
            if (ShadowEntityGrassAndFlowers) entityShadowMask |= 0x400;
            if (ShadowEntityBuildings) entityShadowMask |= 0x800;
            if (ShadowEntityLight) entityShadowMask |= 0x1000;
            if (ShadowEntityLarge) entityShadowMask |= 0x8000;
            if (ShadowEntityOther) entityShadowMask |= 0x10000;
            // Written as a decimal number, not hex.
            configData["shadows"]["shadow entity pass"] = entityShadowMask.ToString(CultureInfo.InvariantCulture);
            // These integer values are written with ToString() and no culture argument, unlike the
            // formatted values around them.
            configData["visual detail"]["splat detail"] = SplatDetail.ToString();
            configData["visual detail"]["terrain detail class"] = TerrainDetailClass.ToString();
            configData["visual detail"]["sky detail"] = SkyDetail.ToString();
            configData["visual detail"]["texture detail"] = TextureDetail.ToString();
            configData["visual detail"]["terrain shader detail"] = TerrainShaderDetail.ToString();

            // Character Detail (Paperdoll)
            configData["character detail"]["paperdoll detail"] = PaperdollDetail.ToString();

            // Visual Effects
            configData["visual effects"]["bloom"] = Bloom ? "1" : "0";
            // Written with up to two decimals under the invariant culture, so the separator is
            // always a dot.
            configData["visual effects"]["motion blur strength"] = MotionBlurStrength.ToString("0.##", CultureInfo.InvariantCulture);
            configData["visual effects"]["ColorLootEffectsByRarity"] = ColorLootEffectsByRarity ? "1" : "0";
            configData["visual effects"]["effect density"] = EffectDensity.ToString(CultureInfo.InvariantCulture);
            // These three keys are always written as "0", whatever the matching Hide properties
            // hold. The remaining Hide flags follow their properties.
            configData["visual effects"]["HideOtherPlayerEffect"] = "0";
            configData["visual effects"]["HideSelfPlayerEffect"] = "0";
            configData["visual effects"]["HideMobsEffect"] = "0";
            // HideTransformationEffect and the flags after it are written straight from their
            // backing values.
            configData["visual effects"]["HideTransformationEffect"] = HideTransformationEffect ? "1" : "0";
            configData["visual effects"]["HideWeaponGlow"] = HideWeaponGlow ? "1" : "0";
            configData["visual effects"]["HidePets"] = HidePets ? "1" : "0";
            configData["visual effects"]["HideRandomCostumeEffect"] = HideRandomCostumeEffect ? "1" : "0";
            configData["visual effects"]["HideSigils"] = HideSigils ? "1" : "0";
            configData["visual effects"]["HideLootEffects"] = HideLootEffects ? "1" : "0";

            configData["visual effects"]["HideSelfWeaponTrail"] = HideSelfWeaponTrail ? "1" : "0";
            configData["visual effects"]["HideOtherPlayerWeaponTrail"] = HideOtherPlayerWeaponTrail ? "1" : "0";
            configData["visual effects"]["HideNPCWeaponTrail"] = HideNpcWeaponTrail ? "1" : "0";

            // The file's "BoostFPS" key takes its name from the property.
            configData["visual effects"]["BoostFPS"] = BoostFPS ? "1" : "0";

            // Audio
            configData["audio"]["master volume"] = FormatPercentAsDecimal(MasterVolume, _masterVolume, "F2");
            // Each volume is passed to FormatPercentAsDecimal with its backing field as the second
            // argument and the "F2" format. The voice volume is written to the "ambience volume"
            // key.
            configData["audio"]["music volume"] = FormatPercentAsDecimal(MusicVolume, _musicVolume, "F2");
            configData["audio"]["sound fx volume"] = FormatPercentAsDecimal(EffectsVolume, _effectsVolume, "F2");
            configData["audio"]["ambience volume"] = FormatPercentAsDecimal(VoiceVolume, _voiceVolume, "F2");
            configData["audio"]["special fx volume"] = FormatPercentAsDecimal(SpecialEffectsVolume, _specialEffectsVolume, "F2");
            configData["audio"]["attack fx volume"] = FormatPercentAsDecimal(AttackSoundsVolume, _attackSoundsVolume, "F2");
            configData["audio"]["actions fx volume"] = FormatPercentAsDecimal(ActionSoundsVolume, _actionSoundsVolume, "F2");
            configData["audio"]["interface sfx volume"] = FormatPercentAsDecimal(InterfaceSFXVolume, _interfaceSFXVolume, "F2");
            // The music frequency is written as a plain integer, not as a percent.
            configData["audio"]["music frequency"] = MusicFrequency.ToString();
            configData["audio"]["dialogue volume"] = FormatPercentAsDecimal(NpcDialogueVolume, _npcDialogueVolume, "F2");
            // Unlike the other volumes, ping gets DefaultPingVolumePercent as the second argument
            // instead of a backing field.
            configData["audio"]["ping volume"] = FormatPercentAsDecimal(PingVolume, DefaultPingVolumePercent, "F2");
            configData["audio"]["background audio"] = BackgroundAudio ? "1" : "0";

            // FPS Limit
            configData["display"]["fps limit"] = FpsLimit.ToString();

            // Doodad Distance
            configData["visual detail"]["doodad distance"] = DoodadDistance.ToString();

            // Older configs have no sky, rain, water or puddles section yet (the loader allows
            // that), so they are added before their keys are written.
            foreach (var section in new[] { "sky", "rain", "water", "puddles" })
                configData.Sections.AddSection(section);

            // Performance-critical weather
            configData["sky"]["sky system enabled"] = WeatherSystem ? "1" : "0";
            // The sky keys are booleans, except the sky object detail level, which is written as
            // an invariant integer.
            configData["sky"]["weather events enabled"] = WeatherEvents ? "1" : "0";
            configData["sky"]["sky objects enabled"] = SkyObjects ? "1" : "0";
            configData["sky"]["sky object detail"] = SkyObjectDetail.ToString(CultureInfo.InvariantCulture);
            configData["sky"]["weather sounds enabled"] = WeatherSounds ? "1" : "0";
            configData["sky"]["weather lightning enabled"] = LightningEffects ? "1" : "0";
            configData["sky"]["doodad wind animation enabled"] = DoodadWindAnimation ? "1" : "0";
            configData["sky"]["tree wind animation enabled"] = TreeWindAnimation ? "1" : "0";

            configData["rain"]["enabled"] = RainEnabled ? "1" : "0";
            // Percent to factor, so an intensity of 50 is written as "0.5".
            configData["rain"]["intensity"] = ((RainIntensity / 100.0)).ToString("0.##", CultureInfo.InvariantCulture);

            configData["water"]["object interaction enabled"] = WaterObjectInteraction ? "1" : "0";
            configData["water"]["ripples enabled"] = WaterRipples ? "1" : "0";

            configData["puddles"]["enabled"] = PuddlesEnabled ? "1" : "0";
            // Converted the same way as rain intensity: 100 becomes "1".
            configData["puddles"]["density"] = ((PuddleDensity / 100.0)).ToString("0.##", CultureInfo.InvariantCulture);

            // The weather volume uses the audio section and the same formatting as the other
            // volumes.
            configData["audio"]["weather volume"] = FormatPercentAsDecimal(WeatherVolume, _weatherVolume, "F2");

            // Renderer-specific keys are set on the same data before the single write, so they
            // land in the same file update.
            SaveRendererDependentSettings(configData);
            // The file is written only here, at the end. An exception anywhere above leaves
            // client.config.ini as it was.
            parser.WriteFile(clientConfigPath, configData);
        }

        /// <summary>
        /// Exceptions from the core method reach SaveSettings, which records the InvalidData, IO
        /// and UnauthorizedAccess ones in MelroTraSettingsSaveError.
        /// </summary>
        private void SaveMelroTraSettings()
        {
            // Lock-held read-modify-write so a concurrent save or reload can't
            // interleave with this and clobber [Locale]/[Launcher]/language/etc.
            SoltaLor.Services.MelroTraIniService.ExecuteSynchronized(SaveMelroTraSettingsCore);
        }

        /// <summary>
        /// Set once, at construction. When true, SaveSettings writes nothing, and
        /// LauncherSettingsEditable is false.
        /// </summary>
        public bool IsInstallModeSettings { get; }
        public bool LauncherSettingsEditable => !IsInstallModeSettings;

        /// <summary>
        /// A missing run context counts as install mode. So does a context whose game directory is
        /// not the runtime one.
        /// </summary>
        internal static bool IsInstallModeFor(SoltaLor.Services.LauncherRunContext? runContext)
        {
            return runContext is null || !runContext.IsRuntimeGameDirectory;
        }

        /// <summary>
        /// Builds the new MelroTra.ini from the current file content plus the page values, writes
        /// it, and only then applies the side effects that depend on a successful write.
        /// </summary>
        private void SaveMelroTraSettingsCore()
        {
            // MelroTra.ini sits next to client.config.ini in SettingsFileDirectory.
            var melroTraIniPath = Path.Combine(SettingsFileDirectory, "MelroTra.ini");

            IniData melroTraIni;
            if (File.Exists(melroTraIniPath))
            {
                // Fresh locked read: start from what's actually on disk so settings the UI doesn't track
                // (language, local game path, log paths, etc.) are preserved.
                melroTraIni = SoltaLor.Services.MelroTraIniService.ReadWithFallback(melroTraIniPath, true)
                    ?? throw new InvalidDataException("Existing MelroTra.ini is unreadable; refusing to overwrite it.");
            }
            else
            {
                // With no existing file, every section is created by the SetValue calls below.
                melroTraIni = new IniData();
            }

            // InterfaceSavePath goes into the Locale section. The same value also feeds
            // GameSettingsSavePath.
            SoltaLor.Services.LanguageSettingsService.SetValue(melroTraIni, "Locale", "InterfaceSavePath", InterfaceSavePath);

            // [Launcher]
            SoltaLor.Services.LanguageSettingsService.SetValue(melroTraIni, "Launcher", "MinimizeToTray", MinimizeToTray ? "1" : "0");
            SoltaLor.Services.LanguageSettingsService.SetValue(melroTraIni, "Launcher", "AutoUpdateAddons", AutoUpdateAddons ? "1" : "0");
            SoltaLor.Services.LanguageSettingsService.SetValue(melroTraIni, "Launcher", "CloseLauncherOnGameLaunch", CloseLauncherOnGameLaunch ? "1" : "0");
            SoltaLor.Services.LanguageSettingsService.SetValue(melroTraIni, "Launcher", "AutoUpdateGame", AutoUpdateGame ? "1" : "0");
            SoltaLor.Services.LanguageSettingsService.SetValue(melroTraIni, "Launcher", "StartWithSystem", StartWithSystem ? "1" : "0");
            SoltaLor.Services.LanguageSettingsService.SetValue(melroTraIni, "Launcher", "RunAsAdministrator", RunAsAdministrator ? "1" : "0");
            SoltaLor.Services.LanguageSettingsService.SetValue(melroTraIni, "Launcher", "ShowWindowOnStartup", ShowWindowOnStartup ? "1" : "0");
            // The renderer settings are set on the same IniData, so they are written in the same
            // SafeWriteIni call.
            SaveRendererSettings(melroTraIni);

            // [Debug]
            SoltaLor.Services.LanguageSettingsService.SetValue(melroTraIni, "Debug", "MoveLog", MovementLog ? "1" : "0");

            // [ChatLog]
            SoltaLor.Services.LanguageSettingsService.SetValue(melroTraIni, "ChatLog", "Chatlog", ChatLog ? "1" : "0");
            // Stored in the Launcher section, although it is set after the Debug and ChatLog keys.
            SoltaLor.Services.LanguageSettingsService.SetValue(melroTraIni, "Launcher", "NetworkDiagnostics", NetworkDiagnosticsEnabled ? "1" : "0");

            // Remove GPU section
            if (melroTraIni.Sections.ContainsSection("GPU"))
            {
                // The GPU choice lives in client.config.ini's gpu section, so any GPU section here
                // is dropped on every save.
                melroTraIni.Sections.RemoveSection("GPU");
            }

            // A false result becomes an IOException, so SaveSettings records it as a MelroTra.ini
            // save error.
            bool success = SoltaLor.Services.MelroTraIniService.SafeWriteIni(melroTraIniPath, melroTraIni);
            if (!success)
            {
                throw new IOException("Failed to save MelroTra.ini.");
            }

            // Runs only after a successful write, so a failed save leaves the renderer settings
            // marked as unsaved.
            MarkRendererSettingsSaved();
            // The logger switch changes only once the file holds the new value.
            SoltaLor.Services.NetworkDiagnosticsLogger.ENABLE_NETWORK_DIAGNOSTICS = NetworkDiagnosticsEnabled;
            SoltaLor.Services.NetworkDiagnosticsLogger.Log($"Network diagnostics toggled from settings: enabled={NetworkDiagnosticsEnabled}");

            // Apply or remove the autostart entry once the save has actually written MelroTra.ini.
            try
            {
                // Runs after MelroTra.ini is written, so a failed write never touches autostart.
                SoltaLor.Services.AutostartService.Apply(StartWithSystem);
            }
            catch (Exception ex)
            {
                // An autostart failure is logged and shown to the user, but not rethrown. It does
                // not count as a MelroTra.ini save error and does not keep HasUnsavedChanges set.
                Console.WriteLine($"[Autostart] Failed to apply autostart setting: {ex.Message}");
                SoltaLor.Services.UserFacingErrorService.Default.ShowNotification(
                    new SoltaLor.Services.UserFacingErrorRequest(
                        "AutostartSettingUpdateFailed",
                        SoltaLor.Assets.Resources.Resources.ErrorText,
                        SoltaLor.Assets.Resources.Resources.ResourceManager.GetString("AutostartUpdateFailedUserMessage", SoltaLor.Assets.Resources.Resources.Culture) ?? string.Empty,
                        ex,
                        "autostart_setting"));
            }
        }

        /// <summary>
        /// Loads the settings while holding the MelroTra.ini lock so in-process reads and writes can't interleave.
        /// </summary>
        public void LoadSettings()
        {
            // LoadSettingsCore runs under the same lock as SaveMelroTraSettingsCore, so a load
            // never reads MelroTra.ini while an in-process save is partly written.
            SoltaLor.Services.MelroTraIniService.ExecuteSynchronized(LoadSettingsCore);
        }
    }
}
