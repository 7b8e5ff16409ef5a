/*
 * Loads launcher and game settings from INI files into the view model's properties, and turns
 * graphic presets into individual settings. LoadSettingsCore works in a fixed order: renderer
 * settings from MelroTra.ini, then display, detail, shadow, effect, audio and weather values from
 * client.config.ini, then launcher options from MelroTra.ini (migrating old keys), and last the
 * GameSettings file, whose path depends on the InterfaceSavePath just read. The preset tables
 * share one index and feed ApplyGraphicPreset, while GraphicPresetQualityIds links preset tiers to
 * the quality id stored in the config. SetDefaultValues supplies baseline values, and
 * InitializeResolutions publishes the resolution list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Json;
using IniParser;
using IniParser.Model;
using SoltaLor.Services;

namespace SoltaLor.ViewModels
{
    public partial class SettingsViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Values from client.config.ini are mostly applied only when their key is present and
        /// parses. Otherwise the property keeps whatever it held before, such as a value from
        /// SetDefaultValues. A few values are reset or given fixed fallbacks, and those are noted
        /// where they happen.
        /// </summary>
        private void LoadSettingsCore()
        {
            UpdateMinimizeToTrayText();
            // The same parser instance reads client.config.ini, writes it back when a repair was
            // made, and reads MelroTra.ini for the launcher options.
            var settingsParser = new FileIniDataParser();
            // Resolve files in the folder the save writes to (next to the running executable by
            // default).
            string exeDir = SettingsFileDirectory;
            string melroTraIniForRenderer = Path.Combine(exeDir, "MelroTra.ini");
            // Renderer settings come from MelroTra.ini before the game config is read, so the
            // renderer-dependent values loaded later from client.config.ini can build on them.
            LoadRendererSettings(melroTraIniForRenderer);
            string configIniPath = Path.Combine(exeDir, "client.config.ini");
            // In install mode client.config.ini is skipped even when it exists, and
            // IsConfigFileExist is set to false. The launcher options in MelroTra.ini are still
            // read further down.
            if (!IsInstallModeSettings && File.Exists(configIniPath))
            {
                IsConfigFileExist = true;
                IniData data = settingsParser.ReadFile(configIniPath);
                bool configIniChanged = false;
                // The main monitor's size is fetched up front but used only to fill a missing
                // fullscreen size below.
                var (screenWidth, screenHeight) = ScreenResolution.GetMainMonitorResolution();

                // Both windowed sizes stored as "0" mark the maximized state. That state shows
                // ResolutionMaximized and skips the fullscreen-size repair.
                var isMaxState = data["display"]["windowed width"] == "0" && data["display"]["windowed height"] == "0";

                if (!isMaxState)
                {
                    var fwVal = data["display"]["fullscreen width"];
                    var fhVal = data["display"]["fullscreen height"];
                    // A missing, empty or zero fullscreen size is replaced by the monitor size.
                    // For example, a fullscreen width of "0" on a 1920x1080 monitor stores "1920"
                    // and "1080" and sets configIniChanged, and the file is then written back at
                    // the end of this block.
                    if (string.IsNullOrEmpty(fwVal) || string.IsNullOrEmpty(fhVal)
                        || fwVal == "0" || fhVal == "0")
                    {
                        data["display"]["fullscreen width"] = screenWidth.ToString();
                        data["display"]["fullscreen height"] = screenHeight.ToString();
                        configIniChanged = true;
                    }
                }

                if (isMaxState)
                {
                    Resolution = ResolutionMaximized;
                }
                else
                {
                    var windowedWidth = data["display"]["windowed width"];
                    var windowedHeight = data["display"]["windowed height"];
                    // Only windowed mode "1" shows the windowed size. For example, "1280" and
                    // "720" produce "1280x720". Every other mode, including borderless "2", shows
                    // the fullscreen size.
                    Resolution = data["display"]["windowed mode"] == "1"
                        ? windowedWidth + "x" + windowedHeight
                        : data["display"]["fullscreen width"] + "x" + data["display"]["fullscreen height"];
                }
                // Any mode value other than "0", "1" or "2", including a missing one, falls back
                // to full screen.
                DisplayMode = data["display"]["windowed mode"] switch
                {
                    "0" => DisplayModeFullScreen,
                    "1" => DisplayModeWindowMode,
                    "2" => DisplayModeBorderlessWindow,
                    _ => DisplayModeFullScreen
                };
                LoadLegacyVisualsSetting(data);
                // The stored quality id, or 0 when it is absent or not a number, becomes the
                // preset selection and sets _displayQuality. That must happen before the sky block
                // below, which reads _displayQuality for its fallback.
                SetGraphicPresetSelection(ParseInt(data["display"]["quality"], defaultValue: 0));
                LoadAntiAliasingSettings(data);
                // Both pending GPU ids are reset to -1 first. A config without a gpu section, or
                // with ids that are not numbers, then leaves -1 instead of a value from an earlier
                // load.
                _pendingGpuVendorId = -1;
                _pendingGpuDeviceId = -1;
                if (data.Sections.ContainsSection("gpu"))
                {
                    if (data["gpu"].ContainsKey("preferred gpu vendor id")
                        && int.TryParse(data["gpu"]["preferred gpu vendor id"], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pendingVendor))
                    {
                        _pendingGpuVendorId = pendingVendor;
                    }

                    if (data["gpu"].ContainsKey("preferred gpu device id")
                        && int.TryParse(data["gpu"]["preferred gpu device id"], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pendingDevice))
                    {
                        _pendingGpuDeviceId = pendingDevice;
                    }
                }

                // The scale is stored as a fraction and shown as a percentage, so 0.85 becomes 85.
                if (data["display"].ContainsKey("resolution scale") && double.TryParse(data["display"]["resolution scale"],
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var resolutionScaleValue))
                {
                    ResolutionScaleValue = resolutionScaleValue * 100d;
                }

                // For example, a stored 1 gives TerrainMinLod 3, and a stored 3 gives 1. The same
                // subtraction converts in both directions.
                if (data["visual detail"].ContainsKey("terrain min lod") && int.TryParse(data["visual detail"]["terrain min lod"],
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var terrainMinLodUi))
                {
                    // INI stores 4 minus the UI value. Higher detail = lower INI.
                    TerrainMinLod = 4 - terrainMinLodUi;
                }

                // A missing key and any value other than "1" both count as off.
                TerrainSmoothing = data["visual detail"].ContainsKey("terrain smoothing")
                                   && data["visual detail"]["terrain smoothing"] == "1";
                // The shadow type is applied only when both the section and the key exist;
                // otherwise ShadowDetailedQuality keeps its current value.
                if (data.Sections.ContainsSection("shadows") && data["shadows"].ContainsKey("shadow type"))
                {
                    ShadowDetailedQuality = data["shadows"]["shadow type"] == "1";
                }

                // Gamma is stored as a factor and shown as a percentage, so 1.2 becomes 120.
                if (data.Sections.ContainsSection("shadows") && data["shadows"].ContainsKey("shadow gamma")
                    && double.TryParse(data["shadows"]["shadow gamma"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var shadowGammaValue))
                {
                    ShadowGamma = shadowGammaValue * 100d;
                }

                // Each toggle reads one bit of the stored mask. For example, 6149 (bits 0, 2, 11
                // and 12) turns on Static, Buildings and Light and turns off the rest. Bit 0 is
                // kept in _shadowEntityPassUnmappedBits, provided ShadowEntityPassMappedBits does
                // not include it.
                if (data.Sections.ContainsSection("shadows") && data["shadows"].ContainsKey("shadow entity pass")
                    && int.TryParse(data["shadows"]["shadow entity pass"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var shadowEntityPassValue))
                {
                    // Keep the bits that have no toggle here, so saving preserves them.
                    _shadowEntityPassUnmappedBits = shadowEntityPassValue & ~ShadowEntityPassMappedBits;
                    ShadowEntityStatic = (shadowEntityPassValue & (1 << 2)) != 0;
                    ShadowEntityInteractable = (shadowEntityPassValue & (1 << 3)) != 0;
                    ShadowEntityTrees = (shadowEntityPassValue & (1 << 9)) != 0;
                    ShadowEntityGrassAndFlowers = (shadowEntityPassValue & (1 << 10)) != 0;
                    ShadowEntityBuildings = (shadowEntityPassValue & (1 << 11)) != 0;
                    ShadowEntityLight = (shadowEntityPassValue & (1 << 12)) != 0;
                    ShadowEntityLarge = (shadowEntityPassValue & (1 << 15)) != 0;
                    ShadowEntityOther = (shadowEntityPassValue & (1 << 16)) != 0;
                }

                // The terrain detail class is parsed once and used twice: as its own setting and
                // as the fallback for splat detail.
                var terrainDetailClass = 0;
                var hasTerrainDetailClassInt = data["visual detail"].ContainsKey("terrain detail class")
                     && int.TryParse(data["visual detail"]["terrain detail class"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out terrainDetailClass);

                // An explicit splat detail wins. When it is missing or does not parse, SplatDetail
                // copies the terrain detail class instead; for example, only "terrain detail class
                // = 2" sets both to 2.
                if (data["visual detail"].ContainsKey("splat detail") && int.TryParse(data["visual detail"]["splat detail"],
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var splatDetailValue))
                {
                    SplatDetail = splatDetailValue;
                }
                else if (hasTerrainDetailClassInt)
                {
                    SplatDetail = terrainDetailClass;
                }

                if (hasTerrainDetailClassInt)
                {
                    TerrainDetailClass = terrainDetailClass;
                }

                if (data["visual detail"].ContainsKey("sky detail") && int.TryParse(data["visual detail"]["sky detail"],
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var skyDetailValue))
                {
                    SkyDetail = skyDetailValue;
                }

                if (data["visual detail"].ContainsKey("texture detail") && int.TryParse(data["visual detail"]["texture detail"],
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var textureDetailValue))
                {
                    TextureDetail = textureDetailValue;
                }

                // Any positive stored value counts as on, so 2 also selects
                // TerrainShaderDetailEnabledValue. Zero or a negative value selects the disabled
                // value.
                if (data["visual detail"].ContainsKey("terrain shader detail") && int.TryParse(data["visual detail"]["terrain shader detail"],
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var terrainShaderDetailValue))
                {
                    // Launcher toggle: 0 = effect off, 1 = effect on.
                    TerrainShaderDetail = terrainShaderDetailValue > 0 ? TerrainShaderDetailEnabledValue : TerrainShaderDetailDisabledValue;
                }

                // The paperdoll detail is copied as the raw integer, with no scaling.
                if (data["character detail"].ContainsKey("paperdoll detail")
                    && int.TryParse(data["character detail"]["paperdoll detail"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var paperdollDetailValue))
                {
                    PaperdollDetail = paperdollDetailValue;
                }

                // Bloom is on only when the value is exactly "1".
                Bloom = data["visual effects"]["bloom"] == "1";

                if (data["visual effects"].ContainsKey("motion blur strength")
                    && double.TryParse(data["visual effects"]["motion blur strength"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var motionBlurStrengthValue))
                {
                    MotionBlurStrength = motionBlurStrengthValue;
                }

                // Unlike most toggles here, colouring loot effects by rarity defaults to on when
                // the key is missing, and is off only for a value other than "1".
                ColorLootEffectsByRarity = !data["visual effects"].ContainsKey("ColorLootEffectsByRarity")
                    || data["visual effects"]["ColorLootEffectsByRarity"] == "1";

                // Effect density falls back to DefaultEffectDensity when the key is missing or
                // does not parse, instead of keeping the previous value as most settings here do.
                if (data["visual effects"].ContainsKey("effect density") && int.TryParse(data["visual effects"]["effect density"],
                        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var effectDensityValue))
                {
                    EffectDensity = effectDensityValue;
                }
                else
                {
                    EffectDensity = DefaultEffectDensity;
                }

                // These three hide flags are always reset to false on load and are never read from
                // the file.
                HideOtherPlayerEffect = false;
                HideSelfPlayerEffect = false;
                HideMobsEffect = false;
                // These flags use exact "1" comparisons, so a missing key or any other value turns
                // them off.
                HideTransformationEffect = data["visual effects"]["HideTransformationEffect"] == "1";
                HideWeaponGlow = data["visual effects"]["HideWeaponGlow"] == "1";
                HidePets = data["visual effects"]["HidePets"] == "1";
                HideRandomCostumeEffect = data["visual effects"]["HideRandomCostumeEffect"] == "1";
                HideSigils = data["visual effects"]["HideSigils"] == "1";
                HideLootEffects = data["visual effects"]["HideLootEffects"] == "1";
                // The weapon-trail keys are checked for presence first. The NPC flag's key is
                // spelled HideNPCWeaponTrail in the file.
                HideSelfWeaponTrail = data["visual effects"].ContainsKey("HideSelfWeaponTrail")
                    && data["visual effects"]["HideSelfWeaponTrail"] == "1";
                HideOtherPlayerWeaponTrail = data["visual effects"].ContainsKey("HideOtherPlayerWeaponTrail")
                    && data["visual effects"]["HideOtherPlayerWeaponTrail"] == "1";
                HideNpcWeaponTrail = data["visual effects"].ContainsKey("HideNPCWeaponTrail")
                    && data["visual effects"]["HideNPCWeaponTrail"] == "1";
                BoostFPS = data["visual effects"]["BoostFPS"] == "1";
                // Each volume is stored as a factor and shown scaled by 100, so 0.5 becomes 50. A
                // missing or unparsable value reassigns the property's current backing value,
                // leaving it unchanged. The "ambience volume" key feeds VoiceVolume.
                MasterVolume = double.TryParse(data["audio"]["master volume"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var mastervolume) ? mastervolume * 100d : _masterVolume;
                MusicVolume = double.TryParse(data["audio"]["music volume"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var musicVolume) ? musicVolume * 100d : _musicVolume;
                EffectsVolume = double.TryParse(data["audio"]["sound fx volume"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var effectsVolume) ? effectsVolume * 100d : _effectsVolume;
                VoiceVolume = double.TryParse(data["audio"]["ambience volume"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var voiceVolume) ? voiceVolume * 100d : _voiceVolume;
                SpecialEffectsVolume = double.TryParse(data["audio"]["special fx volume"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var specialEffects) ? specialEffects * 100d : _specialEffectsVolume;
                AttackSoundsVolume = double.TryParse(data["audio"]["attack fx volume"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var attackSounds) ? attackSounds * 100d : _attackSoundsVolume;
                ActionSoundsVolume = double.TryParse(data["audio"]["actions fx volume"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var actionSounds) ? actionSounds * 100d : _actionSoundsVolume;
                // The later audio keys are applied only when present and parsable. Otherwise their
                // properties keep their current values.
                if (data["audio"].ContainsKey("interface sfx volume")
                    && double.TryParse(data["audio"]["interface sfx volume"], System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var interfaceSfxVol))
                {
                    InterfaceSFXVolume = interfaceSfxVol * 100d;
                }

                // Music frequency is a plain integer and is not scaled.
                if (data["audio"].ContainsKey("music frequency")
                    && int.TryParse(data["audio"]["music frequency"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture,
                        out var musicFreq))
                {
                    MusicFrequency = musicFreq;
                }

                if (data["audio"].ContainsKey("dialogue volume")
                    && double.TryParse(data["audio"]["dialogue volume"], System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var dialogVol))
                {
                    NpcDialogueVolume = dialogVol * 100d;
                }

                if (data["audio"].ContainsKey("ping volume")
                    && double.TryParse(data["audio"]["ping volume"], System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var pingVol))
                {
                    PingVolume = pingVol * 100d;
                }

                if (data["audio"].ContainsKey("weather volume")
                    && double.TryParse(data["audio"]["weather volume"], System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var weatherVol))
                {
                    WeatherVolume = weatherVol * 100d;
                }

                // Background audio changes only when the key exists; then any value other than "1"
                // turns it off.
                if (data["audio"].ContainsKey("background audio"))
                {
                    BackgroundAudio = data["audio"]["background audio"] == "1";
                }

                // The FPS limit and doodad distance are copied as raw integers when they parse.
                if (data["display"].ContainsKey("fps limit") && int.TryParse(data["display"]["fps limit"],
                        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var fpsLimitValue))
                {
                    FpsLimit = fpsLimitValue;
                }

                if (data["visual detail"].ContainsKey("doodad distance") && int.TryParse(data["visual detail"]["doodad distance"],
                        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var doodadDistanceValue))
                {
                    DoodadDistance = doodadDistanceValue;
                }

                // Inside a present sky section, each toggle defaults to on when its key is
                // missing. Without the section, all of these keep their current values.
                if (data.Sections.ContainsSection("sky"))
                {
                    WeatherSystem = !data["sky"].ContainsKey("sky system enabled") || data["sky"]["sky system enabled"] == "1";
                    WeatherEvents = !data["sky"].ContainsKey("weather events enabled") || data["sky"]["weather events enabled"] == "1";
                    SkyObjects = !data["sky"].ContainsKey("sky objects enabled") || data["sky"]["sky objects enabled"] == "1";
                    // Without a parsable sky object detail, the fallback depends on the quality id
                    // set above. Ids 6 and 4, the very high and ultra tiers in
                    // GraphicPresetQualityIds, give 3, and every other id gives 1.
                    SkyObjectDetail = TryParseKeyInt(data["sky"], "sky object detail", out var skyObjectDetailInt)
                        ? skyObjectDetailInt
                        : (_displayQuality == 6 || _displayQuality == 4 ? 3 : 1);
                    WeatherSounds = !data["sky"].ContainsKey("weather sounds enabled") || data["sky"]["weather sounds enabled"] == "1";
                    LightningEffects = !data["sky"].ContainsKey("weather lightning enabled") || data["sky"]["weather lightning enabled"] == "1";
                    DoodadWindAnimation = !data["sky"].ContainsKey("doodad wind animation enabled") || data["sky"]["doodad wind animation enabled"] == "1";
                    TreeWindAnimation = !data["sky"].ContainsKey("tree wind animation enabled") || data["sky"]["tree wind animation enabled"] == "1";
                }

                // Rain defaults to enabled when its key is missing. Intensity is stored as a
                // factor, so 0.75 becomes 75.
                if (data.Sections.ContainsSection("rain"))
                {
                    RainEnabled = !data["rain"].ContainsKey("enabled") || data["rain"]["enabled"] == "1";
                    if (data["rain"].ContainsKey("intensity")
                        && double.TryParse(data["rain"]["intensity"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var rainIntensityValue))
                    {
                        RainIntensity = rainIntensityValue * 100d;
                    }
                }

                // The water toggles default to on when their keys are missing, but only if the
                // water section exists.
                if (data.Sections.ContainsSection("water"))
                {
                    WaterObjectInteraction = !data["water"].ContainsKey("object interaction enabled") || data["water"]["object interaction enabled"] == "1";
                    WaterRipples = !data["water"].ContainsKey("ripples enabled") || data["water"]["ripples enabled"] == "1";
                }

                // Puddle density is stored as a factor and shown as a percentage, so 0.3 becomes
                // 30.
                if (data.Sections.ContainsSection("puddles"))
                {
                    PuddlesEnabled = !data["puddles"].ContainsKey("enabled") || data["puddles"]["enabled"] == "1";
                    if (data["puddles"].ContainsKey("density")
                        && double.TryParse(data["puddles"]["density"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var puddleDensityValue))
                    {
                        PuddleDensity = puddleDensityValue * 100d;
                    }
                }

                // This runs after every value above has been applied, and before the optional
                // write-back.
                LoadRendererDependentSettings(data);

                // The file is written back only when the fullscreen size was filled in above. The
                // other values read here never cause a write.
                if (configIniChanged)
                {
                    settingsParser.WriteFile(configIniPath, data);
                }
            }
            else
            {
                IsConfigFileExist = false;
            }

            // MelroTra.ini is read again here for the launcher's own options, separately from the
            // renderer read at the start.
            string iniFilePath = Path.Combine(exeDir, "MelroTra.ini");
            // Without MelroTra.ini the launcher options keep their current values, and only the
            // clean-files button visibility is set.
            if (File.Exists(iniFilePath))
            {
                IniData iniData;
                try
                {
                    // A file that fails to parse is treated as empty, so the migrations below find
                    // nothing to change.
                    iniData = settingsParser.ReadFile(iniFilePath);
                }
                catch
                {
                    iniData = new IniData();
                }

                var iniChanged = false;
                // The clean-files button visibility is copied from the main view model on both
                // branches, whether or not MelroTra.ini exists.
                IsCleanOldFilesButtonVisible = _mainViewModel.CanCleanDevFiles;

                // The old negative key is migrated to its positive form by inverting it.
                // DisableAutoUpdate "1" becomes AutoUpdateAddons "0", and any other value becomes
                // "1". The old key is then removed, and the file is marked for saving.
                if (iniData["Launcher"].ContainsKey("DisableAutoUpdate"))
                {
                    var valueToSet = iniData["Launcher"]["DisableAutoUpdate"] == "1" ? "0" : "1";
                    iniData["Launcher"]["AutoUpdateAddons"] = valueToSet;
                    iniData["Launcher"].RemoveKey("DisableAutoUpdate");
                    iniChanged = true;
                }

                // This key is removed without its value being carried over to any other key.
                if (iniData["Launcher"].ContainsKey("DisableAutoUpdateAddons"))
                {
                    iniData["Launcher"].RemoveKey("DisableAutoUpdateAddons");
                    iniChanged = true;
                }

                // The tray option is migrated the same way: DisableMinimizeTray "1" becomes
                // MinimizeToTray "0", and any other value becomes "1".
                if (iniData["Launcher"].ContainsKey("DisableMinimizeTray"))
                {
                    var valueToSet = iniData["Launcher"]["DisableMinimizeTray"] == "1" ? "0" : "1";
                    iniData["Launcher"]["MinimizeToTray"] = valueToSet;
                    iniData["Launcher"].RemoveKey("DisableMinimizeTray");
                    iniChanged = true;
                }

                // A GPU section in MelroTra.ini is removed; the preferred GPU is read from the gpu
                // section of the game config instead.
                if (iniData.Sections.ContainsSection("GPU"))
                {
                    iniData.Sections.RemoveSection("GPU");
                    iniChanged = true;
                }

                // Migrations are saved only outside install mode. In install mode the migrated
                // values still feed the properties below but stay in memory only. A failed write
                // throws IOException out of this method, so LoadGameSettings is not reached.
                if (iniChanged && !IsInstallModeSettings)
                {
                    if (!MelroTraIniService.SafeWriteIni(iniFilePath, iniData))
                        throw new IOException("Failed to save MelroTra.ini.");
                }

                // Launcher options turn on only for an exact "1", so a missing key or any other
                // value leaves them off.
                AutoUpdateAddons = iniData["Launcher"]["AutoUpdateAddons"] == "1";
                // A null save path becomes an empty string before LoadGameSettings uses it to
                // resolve the GameSettings file path.
                InterfaceSavePath = iniData["Locale"]["InterfaceSavePath"] ?? "";

                AutoUpdateAddons = iniData["Launcher"]["AutoUpdateAddons"] == "1";
                MinimizeToTray = iniData["Launcher"]["MinimizeToTray"] == "1";
                AutoUpdateGame = iniData["Launcher"]["AutoUpdateGame"] == "1";
                CloseLauncherOnGameLaunch = iniData["Launcher"]["CloseLauncherOnGameLaunch"] == "1";
                StartWithSystem = iniData["Launcher"]["StartWithSystem"] == "1";
                // RunAsAdministrator and NetworkDiagnostics check that the key exists before
                // comparing its value.
                RunAsAdministrator = iniData["Launcher"].ContainsKey("RunAsAdministrator") && iniData["Launcher"]["RunAsAdministrator"] == "1";
                ShowWindowOnStartup = iniData["Launcher"]["ShowWindowOnStartup"] == "1";
                NetworkDiagnosticsEnabled = iniData["Launcher"].ContainsKey("NetworkDiagnostics") && iniData["Launcher"]["NetworkDiagnostics"] == "1";

                // The Debug and ChatLog sections are optional, and when one is absent its flag
                // keeps its current value. The chat log key is spelled Chatlog.
                if (iniData.Sections.ContainsSection("Debug"))
                {
                    MovementLog = iniData["Debug"]["MoveLog"] == "1";
                }
                if (iniData.Sections.ContainsSection("ChatLog"))
                {
                    ChatLog = iniData["ChatLog"]["Chatlog"] == "1";
                }
            }
            else
            {
                IsCleanOldFilesButtonVisible = _mainViewModel.CanCleanDevFiles;
            }

            // Runs on every path, even without MelroTra.ini, in which case InterfaceSavePath keeps
            // its previous value.
            LoadGameSettings();
        }

        /// <summary>
        /// Reads the GameSettings file at the path derived from InterfaceSavePath. Any exception is
        /// caught and logged to the console, and both properties then take their values from
        /// GameSettingsSnapshot.Default, so this method does not throw.
        /// </summary>
        private void LoadGameSettings()
        {
            try
            {
                var snapshot = SoltaLor.Services.GameSettingsIniService.Load(
                    SoltaLor.Services.GameSettingsIniService.ResolvePath(InterfaceSavePath));
                MergeExtendEffects = snapshot.MergeExtendEffect;
                ShowFarObjects = snapshot.ShowFarObjects;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Settings] Failed to load GameSettings.ini: " + ex.Message);
                MergeExtendEffects = SoltaLor.Services.GameSettingsSnapshot.Default.MergeExtendEffect;
                ShowFarObjects = SoltaLor.Services.GameSettingsSnapshot.Default.ShowFarObjects;
            }
        }

        /// <summary>
        /// Writes both values to the same resolved path that LoadGameSettings reads, so the two
        /// match for a given InterfaceSavePath. Unlike the load, nothing is caught here, and
        /// exceptions reach the caller.
        /// </summary>
        private void SaveGameSettings()
        {
            SoltaLor.Services.GameSettingsIniService.Save(
                SoltaLor.Services.GameSettingsIniService.ResolvePath(InterfaceSavePath),
                MergeExtendEffects,
                ShowFarObjects);
        }

        /// <summary>
        /// The quality id stored as [display] quality for each preset tier (0 manual, 1 lowest, 2
        /// low, 3 medium, 4 standard, 5 high, 6 very high, 7 ultra). Very high is 6 and ultra is 4;
        /// the standard preset came later and takes the next free id, 7.
        /// </summary>
        private static readonly int[] GraphicPresetQualityIds = { 0, 1, 2, 3, 7, 5, 6, 4 };

        // Preset values by preset index: 0 lowest, 1 low, 2 medium, 3 standard, 4 high, 5 very
        // high, 6 ultra. Each stays inside the range its property accepts.
        private static readonly bool[] PresetBloom = { false, false, true, true, true, true, true };
        /// <summary>
        /// World detail feeds TerrainDetailClass. For example, tier 4 (standard) becomes preset
        /// index 3 and gives 2.
        /// </summary>
        private static readonly int[] PresetWorldDetail = { 0, 1, 2, 2, 3, 3, 3 };
        private static readonly int[] PresetTextureDetail = { 0, 1, 2, 3, 3, 4, 4 };
        private static readonly int[] PresetCharacterDetail = { 0, 2, 4, 5, 5, 6, 6 };
        private static readonly int[] PresetTerrainTextureDetail = { 0, 1, 2, 3, 3, 3, 3 };
        private static readonly int[] PresetTerrainMinLod = { 0, 1, 2, 3, 3, 4, 4 };
        private static readonly bool[] PresetModernTerrainDetail = { false, false, false, true, true, true, true };
        /// <summary>
        /// The modern and legacy variants of a setting are chosen by IsModernVisuals in
        /// ApplyGraphicPreset, and both follow the same index order.
        /// </summary>
        private static readonly int[] PresetWaterDetailsModern = { 0, 1, 1, 2, 2, 3, 3 };
        private static readonly int[] PresetWaterDetailsLegacy = { 0, 0, 1, 1, 1, 1, 1 };
        private static readonly int[] PresetSkyQuality = { 0, 1, 2, 2, 2, 3, 4 };
        private static readonly bool[] PresetWaterObjectInteraction = { false, false, true, true, true, true, true };
        private static readonly bool[] PresetWaterRipples = { false, false, true, true, true, true, true };
        private static readonly bool[] PresetPuddlesModern = { false, false, false, true, true, true, true };
        /// <summary>
        /// Puddle density is in percent, matching the loaded "density" value scaled by 100.
        /// </summary>
        private static readonly double[] PresetPuddleDensity = { 30, 30, 50, 50, 70, 85, 100 };
        /// <summary>
        /// View distance is set as a step value, and doodad distance as a raw distance.
        /// </summary>
        private static readonly int[] PresetViewDistanceStep = { 0, 2, 4, 6, 7, 9, 10 };
        private static readonly int[] PresetDoodadDistance = { 400, 600, 800, 800, 1000, 1200, 1200 };
        private static readonly int[] PresetEffectDensity = { 1, 2, 3, 4, 4, 5, 5 };
        private static readonly bool[] PresetLootEffects = { false, true, true, true, true, true, true };
        private static readonly bool[] PresetWeaponGlow = { false, false, true, true, true, true, true };
        private static readonly int[] PresetFarTerrainModern = { 0, 0, 1, 2, 2, 2, 2 };
        /// <summary>
        /// Shadow level and shadow distance step each have modern and legacy tables. In the legacy
        /// table both ultra values match the very high ones.
        /// </summary>
        private static readonly int[] PresetShadowLevelModern = { 0, 1, 2, 2, 2, 3, 4 };
        private static readonly int[] PresetShadowLevelLegacy = { 0, 1, 2, 2, 2, 3, 3 };
        private static readonly int[] PresetShadowStepModern = { 1, 1, 2, 3, 3, 4, 4 };
        private static readonly int[] PresetShadowStepLegacy = { 1, 1, 2, 2, 3, 3, 4 };
        private static readonly bool[] PresetShadowType = { false, false, false, false, true, true, true };
        private static readonly int[] PresetGrassTypeModern = { 0, 1, 1, 2, 2, 2, 2 };
        private static readonly double[] PresetGrassDensityModern = { 0, 30, 50, 75, 100, 100, 100 };
        /// <summary>
        /// Anisotropic filtering levels are applied only on the DX11 renderer.
        /// </summary>
        private static readonly int[] PresetAnisotropicFiltering = { 1, 2, 4, 4, 8, 16, 16 };
        private static readonly int[] PresetSnowQualityModern = { 0, 0, 1, 1, 1, 2, 2 };
        private static readonly bool[] PresetBackdropBlur = { false, false, false, true, true, true, true };
        private static readonly int[] PresetAmbientLifeQuality = { 0, 1, 2, 2, 2, 3, 3 };

        /// <summary>
        /// The labels are in tier order, so a label's position equals its tier. The list has eight
        /// entries, one for each entry in GraphicPresetQualityIds.
        /// </summary>
        private string[] AllGraphicPresetLabels =>
        [
            ManualPresetText, LowestPresetText, LowPresetText, MediumPresetText,
            StandardPresetText, HighPresetText, VeryHighPresetText, UltraPresetText
        ];

        /// <summary>
        /// Only the standard tier depends on the visuals mode, and it is hidden unless modern
        /// visuals are on. Every other tier is always available.
        /// </summary>
        private bool IsGraphicPresetTierAvailable(int tier)
            => tier != StandardPresetTier || IsModernVisuals;

        /// <summary>
        /// In legacy mode the standard label is filtered out, so positions in this list stop
        /// matching tiers after medium. That is why selection maps labels back to tiers by text.
        /// </summary>
        private string[] GraphicPresetLabels => AllGraphicPresetLabels
            .Where((_, tier) => IsGraphicPresetTierAvailable(tier))
            .ToArray();

        /// <summary>
        /// The options are rebuilt before the current quality is re-applied. After a switch to
        /// legacy visuals, a standard selection therefore falls back to high.
        /// </summary>
        private void InitializeGraphicPresetOptions()
        {
            GraphicPresetOptions = new List<string>(GraphicPresetLabels);
            OnPropertyChanged(nameof(GraphicPresetOptions));

            SetGraphicPresetSelection(_displayQuality);
        }

        /// <summary>
        /// An unknown quality id maps to tier 0 (manual). For example, quality 7 gives tier 4
        /// (standard), quality 4 gives tier 7 (ultra), and quality 9 gives 0.
        /// </summary>
        private static int GetGraphicPresetTier(int quality)
        {
            var tier = Array.IndexOf(GraphicPresetQualityIds, quality);
            return tier >= 0 ? tier : 0;
        }

        /// <summary>
        /// When the tier is unavailable, high is chosen instead. For example, quality 7 in legacy
        /// mode selects HighPresetTier and stores that tier's id in _displayQuality. Both backing
        /// fields are written directly, and only a SelectedGraphicPreset change is raised.
        /// </summary>
        private void SetGraphicPresetSelection(int quality)
        {
            var tier = GetGraphicPresetTier(quality);
            if (!IsGraphicPresetTierAvailable(tier))
                tier = HighPresetTier;
            _displayQuality = GraphicPresetQualityIds[tier];
            _selectedGraphicPreset = AllGraphicPresetLabels[tier];
            OnPropertyChanged(nameof(SelectedGraphicPreset));
        }

        /// <summary>
        /// The search starts at tier 1, so the manual label, an unknown label and an unavailable
        /// standard label all return 0.
        /// </summary>
        private int GetGraphicPresetTier(string label)
        {
            var labels = AllGraphicPresetLabels;
            for (var tier = 1; tier < labels.Length; tier++)
            {
                if (IsGraphicPresetTierAvailable(tier)
                    && string.Equals(label, labels[tier], StringComparison.Ordinal))
                {
                    return tier;
                }
            }

            return 0;
        }

        /// <summary>
        /// The tier is clamped to 1 through 7 and shifted down by one, so manual (0) applies the
        /// lowest preset. In legacy mode, standard (index 3) is replaced by high. Very high and
        /// ultra enable the post effects.
        /// </summary>
        private void ApplyGraphicPreset(int tier)
        {
            var presetIndex = Math.Clamp(tier, 1, GraphicPresetQualityIds.Length - 1) - 1;
            var modern = IsModernVisuals;
            if (!modern && presetIndex == StandardPresetIndex) presetIndex = HighPresetIndex;
            var postEffects = presetIndex >= VeryHighPresetIndex;
            // The flag is true only while the preset values are being assigned. It is reset in the
            // finally block even if an assignment throws.
            _isApplyingGraphicPreset = true;
            try
            {

            Bloom = PresetBloom[presetIndex];
            TerrainDetailClass = PresetWorldDetail[presetIndex];
            TextureDetail = PresetTextureDetail[presetIndex];
            CharacterDetailSliderValue = PresetCharacterDetail[presetIndex];
            SplatDetail = PresetTerrainTextureDetail[presetIndex];
            TerrainMinLod = PresetTerrainMinLod[presetIndex];
            // In modern mode the three terrain toggles share one table. In legacy mode the shader
            // is on except at lowest, smoothing is off, and parallax is forced off only on DX11.
            if (modern)
            {
                TerrainShaderEnabled = PresetModernTerrainDetail[presetIndex];
                TerrainSmoothing = PresetModernTerrainDetail[presetIndex];
                TerrainParallax = PresetModernTerrainDetail[presetIndex];
            }
            else
            {
                TerrainShaderEnabled = presetIndex != LowestPresetIndex;
                TerrainSmoothing = false;
                if (IsDx11Renderer) TerrainParallax = false;
            }
            WaterDetails = modern ? PresetWaterDetailsModern[presetIndex] : PresetWaterDetailsLegacy[presetIndex];
            SkyQuality = PresetSkyQuality[presetIndex];
            WaterObjectInteraction = PresetWaterObjectInteraction[presetIndex];
            WaterRipples = PresetWaterRipples[presetIndex];
            PuddlesEnabled = modern && PresetPuddlesModern[presetIndex];
            PuddleDensity = PresetPuddleDensity[presetIndex];
            ViewDistanceStep = PresetViewDistanceStep[presetIndex];
            DoodadDistance = PresetDoodadDistance[presetIndex];
            EffectDensity = PresetEffectDensity[presetIndex];
            ShowLootEffects = PresetLootEffects[presetIndex];
            ShowWeaponGlow = PresetWeaponGlow[presetIndex];
            // Far objects are always shown, whatever the preset.
            ShowFarObjects = true;
            MotionBlur = modern && presetIndex == UltraPresetIndex;
            // Animation quality is at minimum only on the lowest preset. Cape physics starts at
            // medium.
            AnimationQuality = presetIndex == LowestPresetIndex ? MinAnimationQuality : MaxAnimationQuality;
            CapePhysics = presetIndex >= MediumPresetIndex;
            FarTerrainQuality = modern ? PresetFarTerrainModern[presetIndex] : 0;

            // The shadow values that follow are set right after ForgetFoundShadowValues runs.
            // Gamma returns to 100, and every entity shadow toggle is turned on.
            ForgetFoundShadowValues();
            ShadowQualityLevel = modern ? PresetShadowLevelModern[presetIndex] : PresetShadowLevelLegacy[presetIndex];
            ShadowDistanceStep = modern ? PresetShadowStepModern[presetIndex] : PresetShadowStepLegacy[presetIndex];
            ShadowGamma = 100d;
            ShadowDetailedQuality = PresetShadowType[presetIndex];
            SetAllShadowEntities(true);
            RuntimeGrassType = modern ? PresetGrassTypeModern[presetIndex] : 0;
            // Grass density changes only in modern mode, and legacy mode keeps its current
            // density.
            if (modern) GrassDensity = PresetGrassDensityModern[presetIndex];
            AdvancedLighting = modern && postEffects;
            AmbientOcclusion = modern && postEffects;
            // Off DX11, anisotropic filtering keeps its current value.
            if (IsDx11Renderer)
            {
                AnisotropicFiltering = PresetAnisotropicFiltering[presetIndex];
            }
            // Anti-aliasing changes only for modern very high and ultra: ultra uses CMAA and very
            // high uses SSAA.
            if (modern && postEffects) SetDx11AntiAliasing(presetIndex == UltraPresetIndex ? Dx11AaMethodCmaa : Dx11AaMethodSsaa, 1);
            // These keys have no property of their own and are set by section and key name. HDR
            // turns on only for modern ultra.
            SetPresetOnlyValue("visual effects", "hdr scene", modern && presetIndex == UltraPresetIndex);
            SetPresetOnlyValue("visual effects", "snow quality", modern ? PresetSnowQualityModern[presetIndex] : 0);
            SetPresetOnlyValue("visual effects", "backdrop blur", PresetBackdropBlur[presetIndex]);
            SetPresetOnlyValue("ambient life", "quality", PresetAmbientLifeQuality[presetIndex]);
            // Object parallax is forced off in legacy mode or below high. Modern high and above
            // leave it unchanged.
            if (!modern || presetIndex < HighPresetIndex)
            {
                SetPresetOnlyValue("visual effects", "object parallax", false);
            }
            }
            finally
            {
                _isApplyingGraphicPreset = false;
            }
        }

        /// <summary>
        /// All eight entity toggles get the same value, whereas SetDefaultValues leaves
        /// ShadowEntityLarge off.
        /// </summary>
        private void SetAllShadowEntities(bool enabled)
        {
            ShadowEntityStatic = enabled;
            ShadowEntityInteractable = enabled;
            ShadowEntityBuildings = enabled;
            ShadowEntityTrees = enabled;
            ShadowEntityGrassAndFlowers = enabled;
            ShadowEntityLight = enabled;
            ShadowEntityLarge = enabled;
            ShadowEntityOther = enabled;
        }

        public bool IsCleanOldFilesButtonVisible
        {
            get => _isCleanOldFilesButtonVisible;
            set
            {
                // A change notification is raised only when the value actually changes.
                if (_isCleanOldFilesButtonVisible != value)
                {
                    _isCleanOldFilesButtonVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Renderer settings are reset before the renderer-dependent defaults are set. Display
        /// defaults to the maximized resolution in a borderless window at 100% scale.
        /// </summary>
        private void SetDefaultValues()
        {
            var (_, _) = ScreenResolution.GetMainMonitorResolution();
            Resolution = ResolutionMaximized;
            DisplayMode = DisplayModeBorderlessWindow;
            ResolutionScaleValue = 100d;
            ResetRendererSettings();
            SetRendererDependentDefaults();
            CharacterDetailSliderValue = 6;
            TerrainMinLod = 0;
            ShadowDetailedQuality = false;
            ShadowGamma = 100d;
            ShadowEntityStatic = true;
            ShadowEntityInteractable = true;
            ShadowEntityBuildings = true;
            ShadowEntityTrees = true;
            ShadowEntityGrassAndFlowers = true;
            ShadowEntityLight = true;
            ShadowEntityLarge = false;
            ShadowEntityOther = true;
            TerrainDetailClass = DefaultTerrainDetailClass;
            TextureDetail = DefaultTextureDetail;
            SplatDetail = DefaultSplatDetail;
            TerrainShaderDetail = TerrainShaderDetailEnabledValue;
            SkyDetail = 1;
            MasterVolume = 25;
            MusicVolume = DefaultPingVolumePercent;
            EffectsVolume = MinResolutionScalePercent;
            VoiceVolume = MinResolutionScalePercent;
            InterfaceSFXVolume = MinResolutionScalePercent;
            SpecialEffectsVolume = MinResolutionScalePercent;
            AttackSoundsVolume = 25;
            ActionSoundsVolume = MinResolutionScalePercent;
            NpcDialogueVolume = MinResolutionScalePercent;
            PingVolume = DefaultPingVolumePercent;
            WeatherVolume = MinResolutionScalePercent;
            BackgroundAudio = true;
            MusicFrequency = 50;
            Bloom = true;
            WaterObjectInteraction = true;
            WaterRipples = true;
            MotionBlurStrength = 65d;
            ColorLootEffectsByRarity = true;
            WeatherSystem = true;
            WeatherEvents = true;
            SkyObjects = true;
            SkyObjectDetail = DefaultSkyObjectDetail;
            SkyQuality = DefaultSkyQuality;
            WeatherSounds = true;
            LightningEffects = true;
            DoodadWindAnimation = true;
            TreeWindAnimation = true;
            RainEnabled = true;
            RainIntensity = 100d;
            PuddlesEnabled = true;
            PuddleDensity = MinResolutionScalePercent;
            ShowFarObjects = true;
            MergeExtendEffects = true;
            EffectDensity = DefaultEffectDensity;
            FpsLimit = 360;
            DoodadDistance = DefaultDoodadDistance;
            HideSelfPlayerEffect = false;
            HideMobsEffect = false;
            HideTransformationEffect = false;
            HideWeaponGlow = false;
            HidePets = false;
            HideRandomCostumeEffect = false;
            HideSigils = false;
            HideLootEffects = false;
            HideSelfWeaponTrail = false;
            HideOtherPlayerWeaponTrail = false;
            HideNpcWeaponTrail = false;
            BoostFPS = false;
            HideOtherPlayerEffect = false;
            AutoUpdateGame = false;
            NetworkDiagnosticsEnabled = false;
            StartWithSystem = false;
            RunAsAdministrator = false;
            ShowWindowOnStartup = false;
            // The first GPU is selected only when the list exists and has at least one entry;
            // otherwise the selection is left unchanged.
            if (AvailableGpus != null && AvailableGpus.Count > 0)
                SelectedGpu = AvailableGpus[0];
        }

        private void InitializeResolutions(IReadOnlyList<string> availableOverride = null)
        {
            // An override list is copied before it is published. Without an override, the
            // available resolutions are queried through ScreenResolution.
            var available = availableOverride != null
                ? availableOverride.ToList()
                : ScreenResolution.GetAvailableResolutionStrings();

            PublishResolutions(available);
        }
    }
}
