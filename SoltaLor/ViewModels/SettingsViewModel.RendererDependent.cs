/*
 * Loads, edits and saves the renderer-dependent graphics options of the settings view model, using
 * the INI sections display, visual effects, visual detail, sky, shadows and combat. The loaders
 * try the newest key first, then older keys, then defaults. They mostly assign through property
 * setters, which clamp, normalise and raise change notifications; the anti-aliasing loader instead
 * writes fields and raises the notifications afterwards. Loading records the old-style shadow keys
 * it found and a snapshot of the colour grade, so saving can leave unedited values as they were.
 * Saving writes the current keys, then the packed colour-grade string, then the preset-only
 * values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using SoltaLor.Controls;
using Avalonia;
using Avalonia.Threading;
using IniParser;
using IniParser.Model;

namespace SoltaLor.ViewModels
{
    public partial class SettingsViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Changing this also raises the colour-grade availability properties, because
        /// IsColorSchemeEnabled reads it when the tone-grade tier is 0.
        /// </summary>
        public bool AdvancedLighting
        {
            get => _advancedLighting;
            set
            {
                if (_advancedLighting != value)
                {
                    _advancedLighting = value;
                    OnPropertyChanged(nameof(AdvancedLighting));
                    RaiseColorGradeAvailabilityChanged();
                }
            }
        }

        public bool AmbientOcclusion
        {
            get => _ambientOcclusion;
            set
            {
                if (_ambientOcclusion != value)
                {
                    _ambientOcclusion = value;
                    OnPropertyChanged(nameof(AmbientOcclusion));
                }
            }
        }

        /// <summary>
        /// Clears the records of old-style shadow keys taken from a file. Without this, a later
        /// save would compare against values from a file that is no longer loaded.
        /// </summary>
        private void ForgetFoundShadowValues()
        {
            _foundShadowDistance = null;
            _foundShadowQuality = null;
        }

        /// <summary>
        /// 1–4. 1 is 750/1000 m (Low), 2 is 1500/2000 m (Medium), 3 is 2250/3000 m (High),
        /// 4 is 3000/4000 m (Ultra).
        /// </summary>
        public int ShadowDistanceStep
        {
            get => _shadowDistanceStep;
            set
            {
                // An out-of-range value is stored as the nearest bound, so setting 7 stores
                // MaxShadowDistanceStep. A repeated out-of-range set clamps to the same step and
                // raises no notification.
                int clamped = Math.Clamp(value, MinShadowDistanceStep, MaxShadowDistanceStep);
                if (_shadowDistanceStep != clamped)
                {
                    _shadowDistanceStep = clamped;
                    OnPropertyChanged(nameof(ShadowDistanceStep));
                }
            }
        }

        /// <summary>
        /// The ceiling for ShadowQualityLevel depends on IsModernVisuals, and the level is clamped
        /// against whichever ceiling applies when it is set.
        /// </summary>
        public int ShadowQualityMaximum => IsModernVisuals ? MaxShadowQualityLevelDx11 : MaxShadowQualityLevel;

        public int ShadowQualityLevel
        {
            get => _shadowQualityLevel;
            set
            {
                int clamped = Math.Clamp(value, MinShadowQualityLevel, ShadowQualityMaximum);
                if (_shadowQualityLevel != clamped)
                {
                    _shadowQualityLevel = clamped;
                    OnPropertyChanged(nameof(ShadowQualityLevel));
                }
            }
        }

        public int Dx11AntiAliasingMethod
        {
            get => _dx11AaMethod;
            set
            {
                // Clamps the value into the Off..Msaa range and stores a request for Taa as Cmaa.
                // The index and multiplier-enabled properties derive from the same field, so they
                // are notified together with it.
                int method = Math.Clamp(value, Dx11AaMethodOff, Dx11AaMethodMsaa);
                if (method == Dx11AaMethodTaa)
                    method = Dx11AaMethodCmaa;

                if (_dx11AaMethod != method)
                {
                    _dx11AaMethod = method;
                    OnPropertyChanged(nameof(Dx11AntiAliasingMethod));
                    OnPropertyChanged(nameof(SelectedDx11AntiAliasingIndex));
                    OnPropertyChanged(nameof(IsDx11AntiAliasingMultiplierEnabled));
                }
            }
        }

        public int Dx11AntiAliasingMultiplier
        {
            // The getter normalises again, so a raw field value of 3 reads as 2.
            get => NormalizeAntiAliasingMultiplier(_dx11AaMultiplier);
            set
            {
                int multiplier = NormalizeAntiAliasingMultiplier(value);
                if (_dx11AaMultiplier != multiplier)
                {
                    _dx11AaMultiplier = multiplier;
                    OnPropertyChanged(nameof(Dx11AntiAliasingMultiplier));
                    OnPropertyChanged(nameof(SelectedDx11AntiAliasingMultiplierIndex));
                }
            }
        }

        public int SelectedDx11AntiAliasingIndex
        {
            // Array.IndexOf gives -1 when the stored method is not in Dx11AntiAliasingMethods.
            get => Array.IndexOf(Dx11AntiAliasingMethods, _dx11AaMethod);

            set
            {
                if (value < 0 || value >= Dx11AntiAliasingMethods.Length)
                    return;

                int method = Dx11AntiAliasingMethods[value];

                if (method != _dx11AaMethod)
                {
                    // SSAA and MSAA are raised from 1x to 2x before the method switches. This
                    // happens only on an actual change of method, so selecting the current method
                    // again keeps a 1x the user chose.
                    if ((method == Dx11AaMethodSsaa || method == Dx11AaMethodMsaa) && Dx11AntiAliasingMultiplier == 1)
                        Dx11AntiAliasingMultiplier = 2;
                }

                // Assigned last so the method setter's own Taa mapping and notifications still
                // apply.
                Dx11AntiAliasingMethod = method;
            }
        }

        public int SelectedDx11AntiAliasingMultiplierIndex
        {
            get => Array.IndexOf(AntiAliasingMultipliers, Dx11AntiAliasingMultiplier);
            set
            {
                if (value >= 0 && value < AntiAliasingMultipliers.Length)
                    Dx11AntiAliasingMultiplier = AntiAliasingMultipliers[value];
            }
        }

        public bool IsDx11AntiAliasingMultiplierEnabled =>
            IsModernVisuals && _dx11AaMethod != Dx11AaMethodOff;

        /// <summary>
        /// DX9 anti-aliasing keeps one method and multiplier pair for full screen and another for
        /// every other display mode. Each access picks the pair from the current DisplayMode.
        /// </summary>
        private bool IsFullscreenAntiAliasingPair => DisplayMode == DisplayModeFullScreen;

        public int Dx9AntiAliasingMethod
        {
            get => IsFullscreenAntiAliasingPair ? _dx9AaMethodFullscreen : _dx9AaMethodWindowed;
            set
            {
                // Only 5 is kept as a method; any other value, such as 3, becomes 0. The
                // comparison uses the getter, so only the pair for the current display mode is
                // written.
                int method = value == 5 ? 5 : 0;
                if (Dx9AntiAliasingMethod == method)
                    return;

                if (IsFullscreenAntiAliasingPair)
                    _dx9AaMethodFullscreen = method;
                else
                    _dx9AaMethodWindowed = method;

                OnPropertyChanged(nameof(Dx9AntiAliasingMethod));
                OnPropertyChanged(nameof(SelectedDx9AntiAliasingIndex));
                OnPropertyChanged(nameof(IsDx9AntiAliasingMultiplierEnabled));
            }
        }

        public int Dx9AntiAliasingMultiplier
        {
            // The multiplier is normalised on read as well as on write, so a raw 6 loaded into a
            // field reads as 4.
            get => NormalizeAntiAliasingMultiplier(IsFullscreenAntiAliasingPair
                ? _dx9AaMultiplierFullscreen : _dx9AaMultiplierWindowed);
            set
            {
                int multiplier = NormalizeAntiAliasingMultiplier(value);
                if (Dx9AntiAliasingMultiplier == multiplier)
                    return;

                if (IsFullscreenAntiAliasingPair)
                    _dx9AaMultiplierFullscreen = multiplier;
                else
                    _dx9AaMultiplierWindowed = multiplier;

                OnPropertyChanged(nameof(Dx9AntiAliasingMultiplier));
                OnPropertyChanged(nameof(SelectedDx9AntiAliasingMultiplierIndex));
            }
        }

        public int SelectedDx9AntiAliasingIndex
        {
            get => Dx9AntiAliasingMethod == 5 ? 1 : 0;
            set
            {
                if (value < 0 || value > 1)
                    return;
                // Index 1 maps to method 5. Switching from off to 5 while at 1x raises the
                // multiplier to 2 first.
                if (value == 1 && Dx9AntiAliasingMethod != 5 && Dx9AntiAliasingMultiplier == 1)
                    Dx9AntiAliasingMultiplier = 2;
                Dx9AntiAliasingMethod = value == 1 ? 5 : 0;
            }
        }

        public int SelectedDx9AntiAliasingMultiplierIndex
        {
            get => Array.IndexOf(AntiAliasingMultipliers, Dx9AntiAliasingMultiplier);
            set
            {
                if (value >= 0 && value < AntiAliasingMultipliers.Length)
                    Dx9AntiAliasingMultiplier = AntiAliasingMultipliers[value];
            }
        }

        /// <summary>
        /// Matches SelectedDx9AntiAliasingIndex: the multiplier only applies to method 5.
        /// </summary>
        public bool IsDx9AntiAliasingMultiplierEnabled => Dx9AntiAliasingMethod == 5;

        /// <summary>
        /// Sets the method before the multiplier; both go through their setters.
        /// </summary>
        private void SetDx11AntiAliasing(int method, int multiplier)
        {
            Dx11AntiAliasingMethod = method;
            Dx11AntiAliasingMultiplier = multiplier;
        }

        /// <summary>
        /// Rounds down to the nearest of 1, 2, 4 and 8. For example, 6 gives 4, 3 gives 2, 16 gives
        /// 8, and 0 or a negative value gives 1.
        /// </summary>
        private static int NormalizeAntiAliasingMultiplier(int multiplier) => multiplier switch
        {
            >= 8 => 8,
            >= 4 => 4,
            >= 2 => 2,
            _ => 1
        };

        public int AnisotropicFiltering
        {
            get => NormalizeAnisotropicFiltering(_anisotropicFiltering);
            set
            {
                int filtering = NormalizeAnisotropicFiltering(value);
                if (_anisotropicFiltering != filtering)
                {
                    _anisotropicFiltering = filtering;
                    OnPropertyChanged(nameof(AnisotropicFiltering));
                    OnPropertyChanged(nameof(SelectedAnisotropicFilteringIndex));
                }
            }
        }

        public int SelectedAnisotropicFilteringIndex
        {
            get => Array.IndexOf(AnisotropicFilteringValues, AnisotropicFiltering);
            set
            {
                if (value >= 0 && value < AnisotropicFilteringValues.Length)
                    AnisotropicFiltering = AnisotropicFilteringValues[value];
            }
        }

        /// <summary>
        /// Rounds down to the nearest supported level. For example, 12 gives 8, 20 gives 16 and 0
        /// gives 1.
        /// </summary>
        private static int NormalizeAnisotropicFiltering(int filtering) => filtering switch
        {
            >= 16 => 16,
            >= 8 => 8,
            >= 4 => 4,
            >= 2 => 2,
            _ => 1
        };

        public bool CrowdedAreaOverride
        {
            get => _crowdedAreaOverride;
            set
            {
                if (_crowdedAreaOverride != value)
                {
                    _crowdedAreaOverride = value;
                    OnPropertyChanged(nameof(CrowdedAreaOverride));
                }
            }
        }

        public bool HitFeedback
        {
            get => _hitFeedback;
            set
            {
                if (_hitFeedback != value)
                {
                    _hitFeedback = value;
                    OnPropertyChanged(nameof(HitFeedback));
                }
            }
        }

        public bool CapePhysics
        {
            get => _capePhysics;
            set
            {
                if (_capePhysics != value)
                {
                    _capePhysics = value;
                    OnPropertyChanged(nameof(CapePhysics));
                }
            }
        }

        public bool DeathRagdolls
        {
            get => _deathRagdolls;
            set
            {
                if (_deathRagdolls != value)
                {
                    _deathRagdolls = value;
                    OnPropertyChanged(nameof(DeathRagdolls));
                }
            }
        }
        /// <summary>
        /// Each label passes a translation key and an English text to GetGameTranslation.
        /// </summary>
        public string ColorGradingText => GetGameTranslation("GSF_COLOR_GRADING", "Color Grading");
        public string ColorSchemeText => GetGameTranslation("GSF_COLOR_SCHEME", "Color Scheme");
        public string ColorGammaText => GetGameTranslation("GSF_COLOR_GAMMA", "Gamma");
        public string ColorBrightnessText => GetGameTranslation("GSF_COLOR_BRIGHTNESS", "Brightness");
        public string ColorContrastText => GetGameTranslation("GSF_COLOR_CONTRAST", "Contrast");
        public string ColorSaturationText => GetGameTranslation("GSF_COLOR_SATURATION", "Saturation");
        public string ColorVibranceText => GetGameTranslation("GSF_COLOR_VIBRANCE", "Vibrance");

        /// <summary>
        /// All tiers require modern visuals. Tier 1 enables the scheme regardless of lighting, tier
        /// 0 also needs AdvancedLighting, and tier 2 disables it.
        /// </summary>
        public bool IsColorSchemeEnabled => IsModernVisuals && (_toneGradeTier == 1 || (_toneGradeTier == 0 && AdvancedLighting));

        public bool IsColorGradeEnabled => IsColorSchemeEnabled && ColorScheme;

        public bool ColorScheme
        {
            get => _colorScheme;
            set
            {
                if (_colorScheme != value)
                {
                    _colorScheme = value;
                    OnPropertyChanged(nameof(ColorScheme));
                    // IsColorGradeEnabled depends on ColorScheme, so it is raised here as well.
                    OnPropertyChanged(nameof(IsColorGradeEnabled));
                }
            }
        }

        public double ColorGamma
        {
            get => _colorGamma;
            set => SetColorGradeValue(ref _colorGamma, value,
                MinResolutionScalePercent, 200, nameof(ColorGamma));
        }

        public double ColorBrightness
        {
            get => _colorBrightness;
            set => SetColorGradeValue(ref _colorBrightness, value,
                MinResolutionScalePercent, 150, nameof(ColorBrightness));
        }

        public double ColorContrast
        {
            get => _colorContrast;
            set => SetColorGradeValue(ref _colorContrast, value,
                MinResolutionScalePercent, 200, nameof(ColorContrast));
        }

        public double ColorSaturation
        {
            get => _colorSaturation;
            set => SetColorGradeValue(ref _colorSaturation, value, 0, 200, nameof(ColorSaturation));
        }

        public double ColorVibrance
        {
            get => _colorVibrance;
            set => SetColorGradeValue(ref _colorVibrance, value, -100, 100, nameof(ColorVibrance));
        }

        private void SetColorGradeValue(ref double field, double value, double minimum, double maximum,
            string propertyName)
        {
            // Rounds to a whole percent, then clamps. For brightness, 150.6 rounds to 151 and
            // clamps to 150. Math.Round sends halves to the even neighbour, so 100.5 gives 100.
            // NaN or infinity keeps the current value and raises nothing.
            double clamped = double.IsFinite(value) ? Math.Clamp(Math.Round(value), minimum, maximum) : field;
            if (field != clamped)
            {
                field = clamped;
                OnPropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// Raised when AdvancedLighting or the loaded tone-grade tier changes, because both feed
        /// these computed flags.
        /// </summary>
        private void RaiseColorGradeAvailabilityChanged()
        {
            OnPropertyChanged(nameof(IsColorSchemeEnabled));
            OnPropertyChanged(nameof(IsColorGradeEnabled));
        }
        /// <summary>
        /// Reads the packed tone-grade entry, for example "v=2;f=0,0,1,1,1;g=1.2,0.9,0.1". This
        /// gives ColorScheme on, tier 1, contrast 120, saturation 90 and vibrance 10, while the
        /// missing gam and gain give 100.
        /// </summary>
        internal void LoadColorGrade(KeyDataCollection effects)
        {
            // Keeps the raw string so SaveColorGrade can rebuild it with unknown entries
            // preserved.
            _toneGradeValue = effects.ContainsKey(ToneGradeKey) ? effects[ToneGradeKey] : null;
            var fields = ParseToneGrade(_toneGradeValue);

            // The version is truncated to an integer, so 2.7 counts as 2. A missing or empty v
            // counts as 0.
            int version = fields.TryGetValue("v", out var versionValue)
                && versionValue.Length >= 1 ? (int)versionValue[0] : 0;
            bool snowScheme = false;
            _toneGradeTier = 0;
            // f needs five values. Its fourth value is honoured only from version 2 on, and its
            // fifth value sets the tier, clamped to 0..2. A shorter f leaves the scheme off and
            // the tier at 0.
            if (fields.TryGetValue("f", out var tuning) && tuning.Length >= 5)
            {
                snowScheme = version >= 2 && tuning[3] != 0;
                _toneGradeTier = Math.Clamp((int)tuning[4], 0, 2);
            }

            ColorScheme = snowScheme;

            // A missing entry gives the neutral grade; partially tuned files keep
            // the untouched channels neutral.
            ColorGamma = MasterPercent(fields, "gam", 100);
            ColorBrightness = MasterPercent(fields, "gain", 100);
            // g needs at least three values, which are stored as fractions and shown as percents,
            // so 1.2 becomes 120.
            bool hasGrade = fields.TryGetValue("g", out var gradeValue) && gradeValue.Length >= 3;
            ColorContrast = hasGrade ? gradeValue[0] * 100 : 100;
            ColorSaturation = hasGrade ? gradeValue[1] * 100 : 100;
            ColorVibrance = hasGrade ? gradeValue[2] * 100 : 0;
            // The snapshot is taken after the setters have rounded and clamped the values, so
            // SaveColorGrade compares against what is shown. A stored contrast of 1.234 loads as
            // 123, and saving without edits counts as unchanged.
            _loadedColorGrade = (ColorScheme, ColorGamma, ColorBrightness,
                ColorContrast, ColorSaturation, ColorVibrance);
            // The tier is written to a field without a setter, so the flags that depend on it are
            // raised explicitly.
            RaiseColorGradeAvailabilityChanged();
        }

        /// <summary>
        /// The master value sits at index 3 and needs four values, so "gam=1,1,1,0.8" gives 80. A
        /// shorter entry gives the fallback.
        /// </summary>
        private static double MasterPercent(Dictionary<string, double[]> fields, string key, double fallback)
            => fields.TryGetValue(key, out var values) && values.Length >= 4 ? values[3] * 100 : fallback;

        /// <summary>
        /// Writes the tone-grade entry back only when a shown value differs from the snapshot taken
        /// at load or at the last save. Only the entries whose values changed are rewritten.
        /// </summary>
        internal void SaveColorGrade(KeyDataCollection effects)
        {
            var loaded = _loadedColorGrade;
            bool schemeChanged = ColorScheme != loaded.Item1;
            bool gammaChanged = ColorGamma != loaded.Item2;
            bool brightnessChanged = ColorBrightness != loaded.Item3;
            bool gradeChanged = ColorContrast != loaded.Item4
                || ColorSaturation != loaded.Item5
                || ColorVibrance != loaded.Item6;

            // With nothing changed, the effects section is not touched and the string stays
            // exactly as loaded.
            if (!schemeChanged && !gammaChanged && !brightnessChanged && !gradeChanged)
                return;

            // Items are rebuilt from the raw text rather than from the parsed fields. This keeps
            // entry order, unknown keys, the z entry that ParseToneGrade skips, and values it
            // could not parse, unless an entry is rewritten below.
            var items = new List<KeyValuePair<string, string>>();
            foreach (var part in (_toneGradeValue ?? string.Empty)
                .Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = part.IndexOf('=');
                if (separator > 0)
                    items.Add(new KeyValuePair<string, string>(part[..separator], part[(separator + 1)..]));
            }
            // Parsed afresh here, so the arrays changed below (tuning and WithMaster) belong only
            // to this call.
            var fields = ParseToneGrade(_toneGradeValue);

            // Once v becomes 2, the loader starts honouring f's fourth value, which older versions
            // ignored. An existing f is therefore rewritten so that value matches the current
            // ColorScheme and a stale value cannot turn the scheme on at the next load.
            if ((fields.TryGetValue("v", out var versionValue) && versionValue.Length >= 1
                ? (int)versionValue[0] : 0) < 2)
            {
                SetToneGradeItem(items, "v", "2", first: true);
                if (!schemeChanged && fields.TryGetValue("f", out var pairedTuning) && pairedTuning.Length >= 5)
                    schemeChanged = true;
            }
            if (schemeChanged)
            {
                // A missing or short f starts from [0,0,1,0,0], which is tier 0. An existing f
                // keeps every other value it had.
                double[] tuning = fields.TryGetValue("f", out var existingTuning) && existingTuning.Length >= 5
                    ? existingTuning : [0, 0, 1, 0, 0];
                tuning[3] = ColorScheme ? 1 : 0;
                SetToneGradeItem(items, "f", JoinToneGrade(tuning));
            }
            // Percent is written back as a fraction, so a gamma of 120 puts 1.2 at index 3 of gam.
            if (gammaChanged)
                SetToneGradeItem(items, "gam", JoinToneGrade(WithMaster(fields, "gam", ColorGamma / 100)));
            if (brightnessChanged)
                SetToneGradeItem(items, "gain", JoinToneGrade(WithMaster(fields, "gain", ColorBrightness / 100)));
            // g is written as exactly three fractions, so contrast 120, saturation 90 and vibrance
            // 10 become "1.2,0.9,0.1".
            if (gradeChanged)
                SetToneGradeItem(items, "g", JoinToneGrade([
                    ColorContrast / 100, ColorSaturation / 100, ColorVibrance / 100]));

            // The snapshot is refreshed after writing, so a second save without edits returns
            // early.
            _toneGradeValue = string.Join(";", items.Select(item => item.Key + "=" + item.Value));
            effects[ToneGradeKey] = _toneGradeValue;
            _loadedColorGrade = (ColorScheme, ColorGamma, ColorBrightness,
                ColorContrast, ColorSaturation, ColorVibrance);
        }

        // Keeps the entry's other values and rewrites only the master.
        private static double[] WithMaster(Dictionary<string, double[]> fields, string key, double master)
        {
            // A missing or short entry starts from [1,1,1,1]; otherwise its first three values are
            // kept.
            double[] values = fields.TryGetValue(key, out var existing) && existing.Length >= 4
                ? existing : [1, 1, 1, 1];
            values[3] = master;
            return values;
        }

        // v goes at the front when added; every other item is found by key.
        private static void SetToneGradeItem(
            List<KeyValuePair<string, string>> items, string key, string value, bool first = false)
        {
            // Replacing in place keeps the entry's position. A new v goes to the front, and any
            // other new key goes to the end.
            int index = items.FindIndex(item => item.Key == key);
            if (index >= 0)
                items[index] = new KeyValuePair<string, string>(key, value);
            else if (first)
                items.Insert(0, new KeyValuePair<string, string>(key, value));
            else
                items.Add(new KeyValuePair<string, string>(key, value));
        }

        /// <summary>
        /// Writes up to four decimals in invariant culture, so 0.123456 becomes "0.1235" and 1
        /// becomes "1". A comma is never used as the decimal mark, which would clash with the value
        /// separator.
        /// </summary>
        private static string JoinToneGrade(IEnumerable<double> values)
            => string.Join(",", values.Select(value => value.ToString("0.####", CultureInfo.InvariantCulture)));

        /// <summary>
        /// Splits text of the form key=a,b,c;key=... into arrays. Keys are compared ordinally,
        /// entries without '=' or with an empty key are skipped, and z is skipped. Values are read
        /// until the first unparsable or non-finite one, so "a=1,x,3" gives [1]. A repeated key
        /// keeps its last occurrence, and null gives an empty dictionary.
        /// </summary>
        internal static Dictionary<string, double[]> ParseToneGrade(string? text)
        {
            var fields = new Dictionary<string, double[]>(StringComparer.Ordinal);
            foreach (string part in (text ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = part.IndexOf('=');
                if (separator <= 0 || part[..separator] == "z")
                    continue;
                var values = new List<double>();
                foreach (string item in part[(separator + 1)..].Split(','))
                {
                    if (!double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                        || !double.IsFinite(parsed))
                        break;
                    values.Add(parsed);
                }
                fields[part[..separator]] = values.ToArray();
            }
            return fields;
        }

        /// <summary>
        /// A flag is stored as 1 or 0.
        /// </summary>
        private void SetPresetOnlyValue(string section, string key, bool value)
            => SetPresetOnlyValue(section, key, value ? 1 : 0);

        private void SetPresetOnlyValue(string section, string key, int value)
        {
            // The dictionary is created on first use and keyed by section and key, so a later
            // value for the same key replaces the earlier one. These values are written at the end
            // of SaveRendererDependentSettings.
            _presetOnlyIniValues ??= [];
            _presetOnlyIniValues[(section, key)] =
                value.ToString(CultureInfo.InvariantCulture);
        }

        internal void LoadLegacyVisualsSetting(IniData data)
        {
            // Any nonzero integer means legacy visuals. A missing or non-integer value means
            // modern.
            SetLegacyVisuals(TryParseKeyInt(data["display"], "legacy visuals", out int value) && value != 0, false);
        }

        internal void LoadAntiAliasingSettings(IniData data)
        {
            var display = data["display"];
            var visualEffects = data["visual effects"];
            // The multisample counts are only fallbacks for DX9 keys that are absent.
            int windowedClass = TryParseKeyInt(display, "multisample windowed", out int multisampleWindowed)
                ? multisampleWindowed : 0;
            int fullscreenClass = TryParseKeyInt(display, "multisample fullscreen", out int multisampleFullscreen)
                ? multisampleFullscreen : 0;

            // Example: with no DX9 keys and a windowed multisample of 4, the method becomes 5 and
            // the multiplier 4. A stored method other than 5, such as 2, becomes 0.
            _dx9AaMethodWindowed = (TryParseKeyInt(display, "dx9 aa method windowed", out int dx9Windowed)
                ? dx9Windowed : windowedClass > 1 ? 5 : 0) == 5 ? 5 : 0;
            _dx9AaMultiplierWindowed = NormalizeAntiAliasingMultiplier(
                TryParseKeyInt(display, "dx9 aa multiplier windowed", out int windowedMultiplier)
                    ? windowedMultiplier : windowedClass);
            _dx9AaMethodFullscreen = (TryParseKeyInt(display, "dx9 aa method fullscreen", out int dx9Fullscreen)
                ? dx9Fullscreen : fullscreenClass > 1 ? 5 : 0) == 5 ? 5 : 0;
            _dx9AaMultiplierFullscreen = NormalizeAntiAliasingMultiplier(
                TryParseKeyInt(display, "dx9 aa multiplier fullscreen", out int fullscreenMultiplier)
                    ? fullscreenMultiplier : fullscreenClass);

            int selectionVersion = TryParseKeyInt(visualEffects, "dx11 aa selection version", out int storedVersion)
                ? storedVersion : 0;
            // The selection version caps the stored method: 5 from version 4, 4 at version 3, and
            // 2 below that. A missing method defaults to 2.
            int maximumMethod = selectionVersion >= 4 ? 5 : selectionVersion >= 3 ? 4 : 2;
            int method = Math.Clamp(TryParseKeyInt(visualEffects, "dx11 aa method", out int dx11Method)
                ? dx11Method : 2, 0, maximumMethod);
            // Method 3 is not offered, so it loads as off.
            if (method == 3)
                method = 0;

            // A missing temporal key counts as on.
            bool temporal = !TryParseKeyInt(visualEffects, "dx11 temporal aa", out int storedTemporal) || storedTemporal != 0;
            // Version 0 files carried method 2 through the temporal flag. Method 2 with temporal
            // set clears the method but keeps the flag, so it comes back as 2 below. Any other
            // method drops the flag.
            if (selectionVersion == 0)
            {
                if (method == 2 && temporal)
                    method = 0;
                else
                    temporal = false;
            }

            bool fxaa = !TryParseKeyInt(visualEffects, "dx11 fxaa", out int storedFxaa) || storedFxaa != 0;
            // FXAA off forces method 0, a temporal flag gives 2, and otherwise the method stands.
            // For example, version 4, method 4, fxaa 1 and temporal 0 load as 4. The field is
            // written directly, so the setter's Taa mapping does not run here.
            _dx11AaMethod = !fxaa ? 0 : temporal ? 2 : method;
            _dx11AaMultiplier = NormalizeAntiAliasingMultiplier(
                TryParseKeyInt(visualEffects, "dx11 aa multiplier", out int multiplier) ? multiplier : 1);

            // The fields were written directly, so every dependent property is announced here.
            OnPropertyChanged(nameof(Dx11AntiAliasingMethod));
            OnPropertyChanged(nameof(SelectedDx11AntiAliasingIndex));
            OnPropertyChanged(nameof(Dx11AntiAliasingMultiplier));
            OnPropertyChanged(nameof(SelectedDx11AntiAliasingMultiplierIndex));
            OnPropertyChanged(nameof(IsDx11AntiAliasingMultiplierEnabled));
            OnPropertyChanged(nameof(Dx9AntiAliasingMethod));
            OnPropertyChanged(nameof(SelectedDx9AntiAliasingIndex));
            OnPropertyChanged(nameof(Dx9AntiAliasingMultiplier));
            OnPropertyChanged(nameof(SelectedDx9AntiAliasingMultiplierIndex));
            OnPropertyChanged(nameof(IsDx9AntiAliasingMultiplierEnabled));
        }

        /// <summary>
        /// Reads view distance, water, terrain, grass, lighting, shadows and toggles, then calls
        /// LoadColorGrade and LoadQualityLevels. Results depend on IsModernVisuals, IsDx11Renderer
        /// and _displayQuality at the time of the call.
        /// </summary>
        internal void LoadRendererDependentSettings(IniData data)
        {
            var visualEffects = data["visual effects"];
            var visualDetail = data["visual detail"];

            if (TryParseKeyInt(visualDetail, "view distance step", out int storedStep))
            {
                ViewDistanceStep = storedStep;
            }
            else if (TryParseKeyDouble(visualDetail, "view distance", out double viewMeters))
            {
                // Only a recorded maximum of 3000 or 2400 is trusted. Any other value falls back
                // to 2400 for DX11 and 3000 otherwise.
                double spanMaximum = TryParseKeyDouble(visualDetail, "view distance maximum", out double recordedMaximum)
                    && (recordedMaximum == 3000 || recordedMaximum == 2400) ? recordedMaximum
                    : IsDx11Renderer ? 2400 : 3000;
                // Converts meters to a step. For example, 1700 m with a maximum of 3000 gives
                // (1300 × 10) / 2600 = 5, and 1400 m with 2400 gives 1000 × 10 / 2000 = 5.
                ViewDistanceStep = (int)Math.Round(
                    (viewMeters - 400) * 10 / (spanMaximum - 400));
            }
            else
            {
                ViewDistanceStep = DefaultViewDistanceStep;
            }
            if (TryParseKeyInt(visualEffects, "water details", out int waterDetails))
            {
                // A stored 2 is read as 3 when _displayQuality is 6 or 4.
                WaterDetails = waterDetails == 2 && (_displayQuality == 6 || _displayQuality == 4) ? 3 : waterDetails;
            }
            else if (visualEffects["water reflection"] == "1")
            {
                // Older files: reflection on means at least detail 1, taken from the old quality
                // key when present.
                WaterDetails = TryParseKeyInt(visualEffects, "water quality", out int quality) ? Math.Max(1, quality) : 1;
            }
            else
            {
                WaterDetails = 0;
            }
            FarTerrainQuality = TryParseKeyInt(visualDetail, "far terrain quality", out int terrainQuality) ? terrainQuality : DefaultFarTerrainQuality;
            // A missing key counts as on. A present key counts as on only when its value is
            // exactly "1".
            Godrays = !visualEffects.ContainsKey("godrays") || visualEffects["godrays"] == "1";
            ProceduralClouds = !TryParseKeyInt(data["sky"], "procedural clouds enabled", out int cloudsEnabled) || cloudsEnabled != 0;
            AnimationQuality = TryParseKeyInt(visualEffects, "animation quality", out int animationQuality) ? animationQuality : 4;
            if (TryParseKeyInt(visualEffects, "runtime grass type", out int runtimeGrassType))
            {
                // An out-of-range type falls back to the default. Without the type key, the old
                // enabled flag maps to 2 when on or missing, and to 0 when off.
                RuntimeGrassType = runtimeGrassType >= MinRuntimeGrassType && runtimeGrassType <= MaxRuntimeGrassType ? runtimeGrassType : DefaultRuntimeGrassType;
            }
            else
            {
                RuntimeGrassType = !TryParseKeyInt(visualEffects, "runtime grass enabled", out int legacyGrassEnabled) || legacyGrassEnabled != 0 ? 2 : 0;
            }
            // Densities are stored as fractions, so 0.75 loads as 75.
            GrassDensity = TryParseKeyDouble(visualEffects, "runtime grass density", out double grassDensity) ? grassDensity * 100 : DefaultGrassDensityPercent;
            FlowerDensity = TryParseKeyDouble(visualEffects, "runtime flower density", out double flowerDensity) ? flowerDensity * 100 : DefaultFlowerDensityPercent;
            TerrainParallax = !visualEffects.ContainsKey("terrain parallax") || visualEffects["terrain parallax"] == "1";
            // All three keys must be "1". The save writes the same flag to all three, so the value
            // reads back.
            AdvancedLighting = visualEffects["sprite lights enabled"] == "1" && visualEffects["per-pixel lighting"] == "1" && visualEffects["sky reflections"] == "1";
            AmbientOcclusion = visualEffects["ambient occlusion"] == "1";
            // The v2 key wins over the old key, and with neither present motion blur is on. Only
            // the v2 key is saved.
            if (visualEffects.ContainsKey("motion blur v2"))
                MotionBlur = visualEffects["motion blur v2"] == "1";
            else if (visualEffects.ContainsKey("motion blur"))
                MotionBlur = visualEffects["motion blur"] == "1";
            else
                MotionBlur = true;
            var shadows = data["shadows"];
            // Read once, so the meter and quality conversions below use the same renderer choice.
            bool modernShadows = IsModernVisuals;
            ForgetFoundShadowValues();
            if (TryParseKeyDouble(shadows, "shadow distance step", out double shadowStepValue))
            {
                // ClampShadowStep rounds halves up within range, so 2.5 gives 3.
                ShadowDistanceStep = ClampShadowStep(shadowStepValue);
            }
            else if (TryParseKeyDouble(shadows, "shadow distance", out double shadowMeters))
            {
                // A negative distance gives the minimum step. Otherwise meters divided by the
                // per-step span, plus 0.5 and floored, is clamped to the step range.
                ShadowDistanceStep = shadowMeters < 0
                    ? MinShadowDistanceStep
                    : ClampShadowStep(Math.Floor(shadowMeters
                        / (modernShadows ? ShadowStepMetersModern : ShadowStepMetersLegacy) + 0.5));
                // Keeps the raw string and the step it produced, so the save rewrites the old key
                // only if the step changes.
                _foundShadowDistance = (shadows["shadow distance"], ShadowDistanceStep);
            }
            else
            {
                ShadowDistanceStep = DefaultShadowDistanceStep;
            }
            if (TryParseKeyDouble(shadows, "shadow quality level", out double qualityLevel))
            {
                // A negative level gives 0, and a value above ShadowQualityMaximum is capped at
                // it. The value is then rounded half up, so 2.5 gives 3. A 3 under modern visuals
                // with _displayQuality 4 becomes 4.
                int level = qualityLevel >= 0 ? (int)Math.Floor(Math.Min(qualityLevel, ShadowQualityMaximum) + 0.5) : 0;
                ShadowQualityLevel = level == 3 && modernShadows && _displayQuality == 4 ? 4 : level;
            }
            else if (TryParseKeyInt(shadows, "shadow quality", out int quality))
            {
                // Old quality mapping: 0 or below gives 0. Modern visuals cap it at 3. Legacy maps
                // 1 and 2 to 1, 3 to 2, and 4 or more to 3.
                ShadowQualityLevel = quality <= 0 ? 0 : modernShadows ? Math.Min(quality, 3)
                    : quality <= 2 ? 1 : quality >= 4 ? 3 : quality - 1;
                _foundShadowQuality = (shadows["shadow quality"], ShadowQualityLevel);
            }
            else
            {
                ShadowQualityLevel = DefaultShadowQualityLevel;
            }
            // The setter normalises the value, so a stored 12 becomes 8.
            AnisotropicFiltering = TryParseKeyInt(visualEffects, "anisotropic filtering", out int filtering) ? filtering : DefaultAnisotropicFiltering;
            CrowdedAreaOverride = !TryParseKeyInt(visualEffects, "crowded area override", out int crowdedOverride) || crowdedOverride != 0;
            // A missing combat section, key or integer leaves hit feedback on.
            HitFeedback = !data.Sections.ContainsSection("combat") || !TryParseKeyInt(data["combat"], "hit feedback enabled", out int hitFeedback) || hitFeedback != 0;
            CapePhysics = !TryParseKeyInt(visualEffects, "cape physics enabled", out int capePhysics) || capePhysics != 0;
            DeathRagdolls = !TryParseKeyInt(visualEffects, "death ragdolls enabled", out int deathRagdolls) || deathRagdolls != 0;
            LoadColorGrade(visualEffects);
            LoadQualityLevels(data);
        }

        /// <summary>
        /// Takes sky quality from its own key when present. Otherwise it derives the value from the
        /// sky detail flag, or from Godrays when that flag is absent, together with the other sky
        /// properties. It also adjusts MoreTerrainDetail for modern files that lack the terrain
        /// texture key.
        /// </summary>
        internal void LoadQualityLevels(IniData data)
        {
            if (data.Sections.ContainsSection("sky")
                && TryParseKeyInt(data["sky"], "sky quality", out int storedSkyQuality))
            {
                SkyQuality = storedSkyQuality;
            }
            else
            {
                // This reads Godrays and ProceduralClouds, so those must already be loaded, as
                // LoadRendererDependentSettings does before calling this.
                bool godFlag = data.Sections.ContainsSection("visual effects")
                    && TryParseKeyInt(data["visual effects"], "sky detail", out int storedGod) ? storedGod != 0 : Godrays;
                SkyQuality = NearestSkyQuality(godFlag, SkyObjects, SkyObjectDetail, ProceduralClouds,
                    16);
            }
            bool hadTerrainQuality = data.Sections.ContainsSection("visual detail") && TryParseKeyInt(data["visual detail"], "terrain texture quality", out int storedTerrainQuality);
            // In this case MoreTerrainDetail stays true only if it already was true and
            // SplatDetail is at least 3.
            if (IsModernVisuals && !hadTerrainQuality)
            {
                if (SplatDetail < 3 || !MoreTerrainDetail)
                {
                    MoreTerrainDetail = false;
                }
            }
        }

        /// <summary>
        /// Below the minimum gives the minimum, at or above the maximum gives the maximum, and
        /// anything between is rounded half up, so 2.49 gives 2. NaN fails the first comparison and
        /// gives the minimum.
        /// </summary>
        private static int ClampShadowStep(double step) => step >= MinShadowDistanceStep ? step >= MaxShadowDistanceStep ? MaxShadowDistanceStep : (int)Math.Floor(step + 0.5) : MinShadowDistanceStep;

        /// <summary>
        /// Stored DX11 methods in the order of Dx11AntiAliasingOptions (Off, FXAA, CMAA, SSAA, MSAA);
        /// method 3 is not offered.
        /// </summary>
        private static readonly int[] Dx11AntiAliasingMethods = { Dx11AaMethodOff, Dx11AaMethodFxaa, Dx11AaMethodCmaa, Dx11AaMethodSsaa, Dx11AaMethodMsaa };
        /// <summary>
        /// Index lists for the multiplier selections; NormalizeAntiAliasingMultiplier yields only
        /// these values.
        /// </summary>
        private static readonly int[] AntiAliasingMultipliers = { 1, 2, 4, 8 };
        /// <summary>
        /// Index list for SelectedAnisotropicFilteringIndex, matching
        /// NormalizeAnisotropicFiltering's outputs.
        /// </summary>
        private static readonly int[] AnisotropicFilteringValues = { 1, 2, 4, 8, 16 };

        /// <summary>
        /// False when the section or key is missing or the value is not an invariant integer.
        /// </summary>
        private static bool TryParseKeyInt(KeyDataCollection section, string key, out int value)
        {
            // The value is reset first, so a failed lookup leaves 0. A string like "3.0" is not an
            // integer and fails.
            value = 0;
            return section != null && section.ContainsKey(key)
                && int.TryParse(section[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryParseKeyDouble(KeyDataCollection section, string key, out double value)
        {
            // NaN and infinity parse successfully but are rejected here, so callers get only
            // finite values.
            value = 0;
            return section != null && section.ContainsKey(key)
                && double.TryParse(section[key], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && double.IsFinite(value);
        }

        /// <summary>
        /// Writes back every key that LoadLegacyVisualsSetting, LoadAntiAliasingSettings,
        /// LoadRendererDependentSettings and LoadQualityLevels read, so a reload shows the same
        /// values, then the colour grade and the values only presets set.
        /// </summary>
        private void SaveRendererDependentSettings(IniData data)
        {
            // All six sections are created up front so the section lookups below find them.
            foreach (var section in new[] { "display", "visual effects", "visual detail", "sky", "shadows", "combat" })
                data.Sections.AddSection(section);

            var display = data["display"];
            var visualEffects = data["visual effects"];
            var visualDetail = data["visual detail"];
            var shadows = data["shadows"];
            string Flag(bool value) => value ? "1" : "0";
            string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
            // A percent is stored as a fraction with up to two decimals, so 75 becomes "0.75" and
            // 33.333 becomes "0.33".
            string Fraction(double percent) => (percent / 100.0).ToString("0.##", CultureInfo.InvariantCulture);

            display["legacy visuals"] = Flag(_legacyVisuals);
            display["dx9 aa method windowed"] = Number(_dx9AaMethodWindowed);
            display["dx9 aa multiplier windowed"] = Number(_dx9AaMultiplierWindowed);
            display["dx9 aa method fullscreen"] = Number(_dx9AaMethodFullscreen);
            display["dx9 aa multiplier fullscreen"] = Number(_dx9AaMultiplierFullscreen);

            // The method is stored from selection version 4 on; fxaa and temporal are kept in step
            // with it so the loader maps them back to the same method.
            if (!TryParseKeyInt(visualEffects, "dx11 aa selection version", out int selectionVersion) || selectionVersion < 4)
                visualEffects["dx11 aa selection version"] = "4";
            visualEffects["dx11 aa method"] = Number(_dx11AaMethod);
            visualEffects["dx11 aa multiplier"] = Number(Dx11AntiAliasingMultiplier);
            // FXAA is written as on for every method except off. The temporal flag is on only for
            // Cmaa, which the loader maps to method 2.
            visualEffects["dx11 fxaa"] = Flag(_dx11AaMethod != Dx11AaMethodOff);
            visualEffects["dx11 temporal aa"] = Flag(_dx11AaMethod == Dx11AaMethodCmaa);

            // Only the newest keys are written. Older fallback keys such as view distance, water
            // reflection and motion blur stay as found.
            visualDetail["view distance step"] = Number(ViewDistanceStep);
            visualDetail["far terrain quality"] = Number(FarTerrainQuality);
            visualDetail["terrain texture quality"] = Number(TerrainTextureQuality);
            visualEffects["water details"] = Number(WaterDetails);
            visualEffects["godrays"] = Flag(Godrays);
            visualEffects["animation quality"] = Number(AnimationQuality);
            visualEffects["runtime grass type"] = Number(RuntimeGrassType);
            visualEffects["runtime grass density"] = Fraction(GrassDensity);
            visualEffects["runtime flower density"] = Fraction(FlowerDensity);
            visualEffects["terrain parallax"] = Flag(TerrainParallax);
            // The same flag is written to all three keys because the loader requires all three to
            // be "1".
            visualEffects["sprite lights enabled"] = Flag(AdvancedLighting);
            visualEffects["per-pixel lighting"] = Flag(AdvancedLighting);
            visualEffects["sky reflections"] = Flag(AdvancedLighting);
            visualEffects["ambient occlusion"] = Flag(AmbientOcclusion);
            visualEffects["motion blur v2"] = Flag(MotionBlur);
            visualEffects["anisotropic filtering"] = Number(AnisotropicFiltering);
            visualEffects["crowded area override"] = Flag(CrowdedAreaOverride);
            visualEffects["cape physics enabled"] = Flag(CapePhysics);
            visualEffects["death ragdolls enabled"] = Flag(DeathRagdolls);
            data["combat"]["hit feedback enabled"] = Flag(HitFeedback);
            data["sky"]["procedural clouds enabled"] = Flag(ProceduralClouds);
            data["sky"]["sky quality"] = Number(SkyQuality);

            shadows["shadow distance step"] = Number(ShadowDistanceStep);
            shadows["shadow quality level"] = Number(ShadowQualityLevel);
            // Older keys found on load are left as they were while their step or level is
            // unchanged; otherwise they follow the new value.
            if (_foundShadowDistance is { } foundDistance && foundDistance.Item2 != ShadowDistanceStep)
            {
                // Meters are the step times the per-step span for the current renderer. This is
                // written only when the old key existed at load and the step has since changed.
                shadows["shadow distance"] = (ShadowDistanceStep
                    * (IsModernVisuals ? ShadowStepMetersModern : ShadowStepMetersLegacy)).ToString(CultureInfo.InvariantCulture);
            }
            if (_foundShadowQuality is { } foundQuality && foundQuality.Item2 != ShadowQualityLevel)
            {
                // This is the inverse of the loader's mapping. Under legacy visuals, level 2
                // writes 3, which loads back as 2, and level 3 writes 4, which loads back as 3.
                shadows["shadow quality"] = Number(IsModernVisuals
                    ? Math.Min(ShadowQualityLevel, 3)
                    : ShadowQualityLevel <= 1 ? ShadowQualityLevel : ShadowQualityLevel + 1);
            }

            // Writes the tone-grade entry only if a colour value changed since the last load or
            // save.
            SaveColorGrade(visualEffects);

            if (_presetOnlyIniValues != null)
            {
                // Written last, so a preset-only value overrides anything written above for the
                // same section and key. Sections are created as needed.
                foreach (var ((section, key), value) in _presetOnlyIniValues)
                {
                    data.Sections.AddSection(section);
                    data[section][key] = value;
                }
            }
        }

        /// <summary>
        /// Default values of the settings whose range or meaning depends on the renderer; the AA
        /// defaults are the loader's fallbacks (DX11 method 2 at 1x, DX9 off).
        /// </summary>
        private void SetRendererDependentDefaults()
        {
            // Assigns through setters so each change is announced.
            WaterDetails = DefaultWaterDetails;
            ViewDistanceStep = DefaultViewDistanceStep;
            FarTerrainQuality = DefaultFarTerrainQuality;
            GrassDensity = DefaultGrassDensityPercent;
            FlowerDensity = DefaultFlowerDensityPercent;
            MotionBlur = DefaultMotionBlur;
            RuntimeGrassType = DefaultRuntimeGrassType;
            // Cleared before the shadow defaults so the next save does not rewrite old-style
            // shadow keys.
            ForgetFoundShadowValues();
            ShadowDistanceStep = DefaultShadowDistanceStep;
            ShadowQualityLevel = DefaultShadowQualityLevel;
            AnisotropicFiltering = DefaultAnisotropicFiltering;
            ColorGamma = DefaultColorGradePercent;
            ColorBrightness = DefaultColorGradePercent;
            ColorContrast = DefaultColorGradePercent;
            ColorSaturation = DefaultColorGradePercent;
            ColorVibrance = DefaultColorVibrancePercent;
            // Set through SetDx11AntiAliasing so the method and multiplier setters raise their own
            // notifications.
            SetDx11AntiAliasing(Dx11AaMethodCmaa, 1);
            // The DX9 pairs are reset as fields for both display modes, then the dependent
            // properties are raised below.
            _dx9AaMethodWindowed = 0;
            _dx9AaMethodFullscreen = 0;
            _dx9AaMultiplierWindowed = 1;
            _dx9AaMultiplierFullscreen = 1;
            OnPropertyChanged(nameof(Dx9AntiAliasingMethod));
            OnPropertyChanged(nameof(SelectedDx9AntiAliasingIndex));
            OnPropertyChanged(nameof(Dx9AntiAliasingMultiplier));
            OnPropertyChanged(nameof(SelectedDx9AntiAliasingMultiplierIndex));
            OnPropertyChanged(nameof(IsDx9AntiAliasingMultiplierEnabled));
        }
    }
}
