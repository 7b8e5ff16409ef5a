using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SoltaLor.Services;
using SoltaLor.Views;
using Xunit;
using AppResources = SoltaLor.Assets.Resources.Resources;

[assembly: AvaloniaTestApplication(typeof(SoltaLor.Tests.HeadlessTestApp))]
// The tests share the launcher's process-wide state (NetworkService's client, the game folder overrides).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoltaLor.Tests;

/// <summary>
/// The launcher's look without its start-up: the Fluent theme (dark) and the launcher's shared
/// resources and style classes, as App.axaml includes them.
/// </summary>
public class HeadlessTestApp : Application
{
    /// <summary>
    /// UseHeadlessDrawing = false makes the headless windows render through Skia, so text is
    /// measured and laid out for real.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessTestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        // The base URI resolves relative references inside the included styles against the
        // SoltaLor assembly.
        Styles.Add(new StyleInclude(new Uri("avares://SoltaLor/"))
        {
            Source = new Uri("avares://SoltaLor/Styles/LauncherStyles.axaml")
        });
    }
}

public class WindowsTests
{
    /// <summary>
    /// Texts come from the current resource culture, so the assertions use the same language as the
    /// windows. A missing key fails here with its name instead of as an unclear mismatch.
    /// </summary>
    private static string Text(string key)
    {
        var text = AppResources.ResourceManager.GetString(key, AppResources.Culture);
        Assert.False(string.IsNullOrEmpty(text), $"Resource '{key}' is missing");
        return text!;
    }

    /// <summary>
    /// Text can sit in a TextBlock or be the string Content of a button or label. The whole visual
    /// tree is searched, so each window is shown before it is checked.
    /// </summary>
    private static bool Shows(Control root, string text) =>
        root.GetSelfAndVisualDescendants().OfType<TextBlock>().Any(block => block.Text == text)
        || root.GetSelfAndVisualDescendants().OfType<ContentControl>().Any(control => Equals(control.Content, text));

    [AvaloniaFact]
    public void Splash_window_opens_with_its_loading_text()
    {
        var splash = new SplashWindow();
        splash.Show();

        Assert.True(Shows(splash, Text("Loading")));
        splash.Close().GetAwaiter();
        // Runs the queued dispatcher work, including the close, before IsClosed is read.
        Dispatcher.UIThread.RunJobs();
        Assert.True(splash.IsClosed);
    }

    [AvaloniaFact]
    public void Error_message_window_shows_its_texts_and_the_message()
    {
        var window = new ErrorMessageWindow();
        window.SetErrorMessage("Disk full");
        window.Show();

        Assert.Equal(Text("ErrorText"), window.Title);
        Assert.True(Shows(window, Text("ErrorMessageWindowAnErrorOccurred")));
        Assert.True(Shows(window, Text("ErrorMessageWindowSupportTeamLinkText")));
        Assert.True(Shows(window, "Disk full"));
    }

    [AvaloniaFact]
    public void Notification_window_shows_its_title_and_message()
    {
        var window = new NotificationWindow { NotificationTitle = "Saved", NotificationMessage = "Settings were saved." };
        window.Show();

        Assert.True(Shows(window, "Saved"));
        Assert.True(Shows(window, "Settings were saved."));
    }

    [AvaloniaFact]
    public void Progress_window_opens_with_its_texts_and_shows_status()
    {
        var window = new ProgressWindow();
        window.Show();
        window.SetIndeterminateAsync("Checking files").GetAwaiter();
        // Lets the queued status update reach the window before its texts are checked.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(Text("TextureFileUpdateTitle"), window.Title);
        Assert.True(Shows(window, Text("CloseGameAndUpdate")));
        Assert.True(Shows(window, "Checking files"));
        // The final 100% gets through even right after another update.
        window.UpdateProgressAsync(50, "Downloading").GetAwaiter();
        window.UpdateProgressAsync(100, "Done").GetAwaiter();
        Dispatcher.UIThread.RunJobs();
        Assert.True(Shows(window, "Done"));
        // The title-bar close is refused until the owner allows it.
        ((Window)window).Close();
        Assert.True(window.IsVisible);
    }

    [AvaloniaFact]
    public void Download_progress_window_opens_with_its_texts_and_takes_two_argument_updates()
    {
        var window = new DownloadProgressWindow();
        // Set before Show, so the title and text checked below are the beta ones.
        window.SetIsBeta(true);
        window.Show();
        window.UpdateProgress(40, "Downloading");
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(Text("DownloadProgressWindowTitleBeta"), window.Title);
        Assert.True(Shows(window, Text("UpdatingLauncherBeta")));
        Assert.True(Shows(window, "Downloading"));
        Assert.Equal(40, window.FindControl<ProgressBar>("DownloadProgressBar")!.Value);
        var issues = window.FindControl<TextBlock>("IssuesTextBlock")!;
        // The download link is a Run inside the issues text, not a control of its own, so Shows
        // would not find it.
        Assert.Contains(issues.Inlines!.OfType<Run>(), run => run.Text == Text("DownloadLink"));
    }

    [AvaloniaFact]
    public void Auto_update_popup_shows_its_texts_and_reports_the_choice()
    {
        var popup = new AutoUpdatePopup();
        // The popup is hosted in a plain window so it has a visual tree to search.
        var host = new Window { Content = popup };
        host.Show();
        bool? decision = null;
        popup.DecisionMade += (_, enabled) => decision = enabled;

        Assert.True(Shows(popup, Text("AutoUpdatePopupTitle")));
        Assert.True(Shows(popup, Text("AutoUpdatePopupEnable")));
        // Raising Click runs the button's handler directly. Skip reports false through
        // DecisionMade.
        popup.FindControl<Button>("BtnSkip")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.False(decision);
    }

    [AvaloniaFact]
    public void Regional_guide_window_renders_the_bundled_guide()
    {
        var window = new RegionalGuideWindow();
        using var reader = new StreamReader(AssetLoader.Open(new Uri("avares://SoltaLor/Assets/Guides/ru-connectivity-guide.ru.md")));
        window.SetMarkdown(reader.ReadToEnd());
        window.Show();

        Assert.True(Shows(window, Text("RegionalGuideWindowTitle")));
        // Single: the whole guide renders into one selectable text block.
        var guide = window.FindControl<StackPanel>("GuideContentPanel")!.Children.OfType<SelectableTextBlock>().Single();
        // Headings lose their "#" marker and list emoji become icons; links become buttons.
        Assert.Contains(guide.Inlines!.OfType<Run>(), run => run.Text == "Проблемы с подключением");
        Assert.Contains(guide.Inlines!.OfType<InlineUIContainer>(), inline => inline.Child is Button);
    }

    [Fact]
    public void External_links_open_only_http_and_https()
    {
        Assert.False(ExternalLinkService.TryOpenAllowedHttpUrl("file:///etc/passwd"));
        Assert.False(ExternalLinkService.TryOpenAllowedHttpUrl("javascript:alert(1)"));
        Assert.False(ExternalLinkService.TryOpenAllowedHttpUrl(null));
        // IsAllowedHttpUrl only checks the URL, so the allowed case is tested without opening a
        // browser.
        Assert.True(ExternalLinkService.IsAllowedHttpUrl("https://support-portal.example/support"));
    }

    [AvaloniaFact]
    public void Notifications_stack_upwards_and_a_repeat_refreshes_the_open_toast()
    {
        // The third call repeats the first title and message, so it refreshes that toast instead
        // of opening another, and two remain.
        NotificationService.Show("Update", "First");
        NotificationService.Show("Update", "Second");
        NotificationService.Show("Update", "First");
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(2, NotificationService.OpenWindows.Count);
        var first = NotificationService.OpenWindows[0];
        var second = NotificationService.OpenWindows[1];
        Assert.Equal("First", first.NotificationMessage);
        // Later toasts sit higher (smaller Y), at least one toast height apart, so they do not
        // overlap.
        Assert.True(second.Position.Y < first.Position.Y);
        Assert.True(first.Position.Y - second.Position.Y >= first.EffectiveHeightDip);

        // ToList takes a copy because closing a window removes it from OpenWindows.
        foreach (var window in NotificationService.OpenWindows.ToList())
        {
            window.Close();
        }

        Assert.Empty(NotificationService.OpenWindows);
    }
}
