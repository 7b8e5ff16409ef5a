using System;
using System.IO;
using IniParser.Model;

namespace SoltaLor.Services;

/// <summary>
/// AddonsLayout — a Beállítások ⇒ Add-onok oldal elrendezése.
///
/// Értékek:
///   "List"  – lista,
///   "Tiles" – csempék.
///
/// A .ini-ben a [Launcher] szekcióban tároljuk:
///   AddonsLayout=List
///
/// Olvasása hibazáró: nem létező fájl vagy kulcs esetén a "List" az alapértelmezett. Írás csak
/// akkor történik, ha a fájl már létezik.
/// </summary>
internal static class AddonsLayoutSettings
{
    internal const string SectionName = "Launcher";
    internal const string KeyName     = "AddonsLayout";

    /// <summary>
    /// Never throws: a missing file, a null parse result or any read error all give List, so the
    /// settings page always gets a layout.
    /// </summary>
    internal static AddonsLayout Load(string melroTraPath)
    {
        try
        {
            if (!File.Exists(melroTraPath))
                return AddonsLayout.List;

            // A null result from the reader is treated like a missing key and falls back to List.
            IniData? data = MelroTraIniService.ReadWithFallback(melroTraPath);
            string? raw = data == null ? null : LanguageSettingsService.GetValue(data, SectionName, KeyName);
            return Parse(raw);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AddonsLayout] Could not read AddonsLayout: {ex.Message}");
            return AddonsLayout.List;
        }
    }

    /// <summary>
    /// Kis- és nagybetűtől független értelmezés:
    ///   "Tiles" → Csempék,
    /// bármilyen más érték (üres, null, hibás) → List (a biztonságos alapértelmezett).
    /// </summary>
    internal static AddonsLayout Parse(string? value)
    {
        // Only "Tiles" (trimmed, any case) selects tiles, so " tiles " gives Tiles and "Grid" or
        // null gives List.
        if (string.Equals(value?.Trim(), "Tiles", StringComparison.OrdinalIgnoreCase))
            return AddonsLayout.Tiles;
        return AddonsLayout.List;
    }

    /// <summary>
    /// A .ini-ben mentjük a beállítást a felsoroló angol nevével („List" / „Tiles").
    /// false-t ad vissza, ha a fájl nem létezik vagy nem olvasható, illetve ha az írás nem sikerül;
    /// a fájlt nem hozza létre.
    /// </summary>
    internal static bool TrySave(string melroTraPath, AddonsLayout layout)
    {
        try
        {
            // The existence check, read and write run inside one synchronized block, so another
            // writer cannot change the file between the read and the write.
            return MelroTraIniService.ExecuteSynchronized(() =>
            {
                if (!File.Exists(melroTraPath))
                    return false;

                // A null result means the existing file could not be read; returning false here
                // avoids replacing its other settings with a nearly empty file.
                IniData? data = MelroTraIniService.ReadWithFallback(melroTraPath);
                if (data == null)
                    return false;

                // The enum name is written as it stands, so the stored text round-trips through
                // Parse.
                string serialized = layout.ToString();
                // When the stored value already matches exactly, nothing is written and the call
                // still reports success.
                if (string.Equals(LanguageSettingsService.GetValue(data, SectionName, KeyName), serialized, StringComparison.Ordinal))
                    return true;

                LanguageSettingsService.SetValue(data, SectionName, KeyName, serialized);
                return MelroTraIniService.SafeWriteIni(melroTraPath, data);
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AddonsLayout] Could not save AddonsLayout: {ex.Message}");
            return false;
        }
    }
}
