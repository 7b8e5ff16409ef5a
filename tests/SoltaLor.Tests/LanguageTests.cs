/*
 * Tests the launcher's language handling against files in a temporary folder that belongs to one
 * test. It covers game languages read from the localization.ini entry of a password-protected
 * update.inf zip, game and launcher languages written into MelroTra.ini, and the lookup order for
 * external translation files. Each test gets a fresh folder from the field initializer, and
 * Dispose deletes it, so no file carries over from one test to the next.
 */
using System.Globalization;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;
using SoltaLor.Services;
using SoltaLor.ViewModels;
using Xunit;
using AppResources = SoltaLor.Assets.Resources.Resources;

namespace SoltaLor.Tests;

public class LanguageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory with a
    /// random name under the temp path.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("language-").FullName;

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void GameLanguages_ComeFromLocalizationIniInsideUpdateInf()
    {
        // With no update.inf in the folder, the loader still returns ten definitions.
        Assert.Equal(10, LanguageViewModel.LoadLanguageDefinitions(_folder).Count);

        using (var zip = new ZipOutputStream(File.Create(Path.Combine(_folder, "update.inf"))))
        {
            // The loader has to open the zip with this same password for the second call to see
            // the entry.
            zip.Password = "<update-inf-password>";
            zip.PutNextEntry(new ZipEntry("localization.ini"));
            // Worked case: of these four pairs only de:Deutsch and eneu:English come back. The
            // unknown code xx is dropped, and the second de is dropped as a duplicate, so the
            // first name, Deutsch, is the one kept.
            zip.Write("[BOOT]\nlangselect=de:Deutsch,xx:Unknown,eneu:English,de:Again\n"u8);
        }

        var languages = LanguageViewModel.LoadLanguageDefinitions(_folder);

        Assert.Equal(new[] { ("de", "Deutsch"), ("eneu", "English") },
            languages.Select(language => (language.LanguageCode, language.LanguageName)));
    }

    [Fact]
    public void Save_WritesGameAndLauncherLanguageIntoMelroTraIni()
    {
        var path = Path.Combine(_folder, "MelroTra.ini");
        File.WriteAllText(path, "[Locale]\nLanguage=eneu\n[Launcher]\nKeepEnglishLauncher=1\n");
        var service = new LanguageSettingsService(path);

        // With the third argument false, the launcher language is written as its own key, and the
        // KeepEnglishLauncher key from the seeded file is removed.
        Assert.True(service.Save("de", "it", false).Succeeded);
        var data = LanguageSettingsService.ReadMelroTraIni(path)!;
        Assert.Equal("de", LanguageSettingsService.GetValue(data, "Locale", "Language"));
        Assert.Equal("it", LanguageSettingsService.GetValue(data, "Launcher", "LauncherLanguage"));
        Assert.Null(LanguageSettingsService.GetValue(data, "Launcher", "KeepEnglishLauncher"));

        // The same language for both: the launcher key goes, the launcher follows the game.
        Assert.True(service.Save("fr", "it", true).Succeeded);
        data = LanguageSettingsService.ReadMelroTraIni(path)!;
        Assert.Equal("fr", LanguageSettingsService.GetValue(data, "Locale", "Language"));
        // The "it" passed again is not written, and the LauncherLanguage value from the first save
        // is gone.
        Assert.Null(LanguageSettingsService.GetValue(data, "Launcher", "LauncherLanguage"));
    }

    [Fact]
    public void ExternalTranslations_TextBeforeResx_CultureBeforeNeutral()
    {
        // The resource class caches its ResourceManager in the private static field resourceMan.
        // The old value is kept so the finally block can put it back, because loading external
        // translations changes what AppResources.Apply returns.
        var resourceMan = typeof(AppResources).GetField("resourceMan", BindingFlags.Static | BindingFlags.NonPublic)!;
        var previousManager = resourceMan.GetValue(null);
        // The culture settings are saved too and restored in the finally block, so later tests in
        // the process read resources under the cultures they had before.
        var previousCultures = (AppResources.Culture, CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture,
            CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture);
        var german = new CultureInfo("de-DE");
        // The spaces around the equals sign are trimmed, as the "Anwenden" assertion shows.
        File.WriteAllText(Path.Combine(_folder, "Resources.de-DE.txt"), "Apply = Anwenden\n");
        File.WriteAllText(Path.Combine(_folder, "Resources.txt"), "Apply=Neutral\n");
        File.WriteAllText(Path.Combine(_folder, "Resources.de-DE.resx"),
            "<root><data name=\"Apply\" xml:space=\"preserve\"><value>Resx</value></data></root>");
        try
        {
            // Lookup order, traced: with all three files present, the de-DE text wins. Without it,
            // the neutral Resources.txt wins over the de-DE resx. Only with both text files gone
            // does the resx value appear.
            Assert.True(App.TryLoadExternalTranslations(_folder, "test", german));
            Assert.Equal("Anwenden", AppResources.Apply);

            File.Delete(Path.Combine(_folder, "Resources.de-DE.txt"));
            Assert.True(App.TryLoadExternalTranslations(_folder, "test", german));
            Assert.Equal("Neutral", AppResources.Apply);

            File.Delete(Path.Combine(_folder, "Resources.txt"));
            Assert.True(App.TryLoadExternalTranslations(_folder, "test", german));
            Assert.Equal("Resx", AppResources.Apply);
        }
        finally
        {
            resourceMan.SetValue(null, previousManager);
            (AppResources.Culture, CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture,
                CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = previousCultures;
        }
    }
}
