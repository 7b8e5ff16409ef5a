using System;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using SoltaLor.Services;
using SoltaLor.ViewModels;

namespace SoltaLor.Views;

/// <summary>
/// Shown when the game crashed several times today: offers to send the integrity report, or to
/// contact support, and can be silenced for the rest of the day.
/// </summary>
public partial class CrashReportDialog : Window
{
    private const string SupportUrl = "https://launcher-help.example/support";
    private const string SuppressedCacheFileName = "crashReportDialogSuppressed.cache";

    public CrashReportDialog()
    {
        InitializeComponent();
        WindowsSystemCornerService.SuppressSystemRoundedCorners(this);

        Title = Assets.Resources.Resources.CrashReportWindowTitle;
        WindowTitleText.Text = Title;
        HeadingText.Text = Assets.Resources.Resources.CrashReportMultipleCrashesDetectedTitle;
        MessageText.Text = Assets.Resources.Resources.CrashReportMessage;
        ContactSupportText.Text = Assets.Resources.Resources.CrashReportPleaseContactSupportMessage;
        DontShowAgainTodayCheckBox.Content = Assets.Resources.Resources.CrashReportDontShowAgainToday;
        SendReportButton.Content = Assets.Resources.Resources.CrashReportSendReport;
        OpenSupportButton.Content = Assets.Resources.Resources.CrashReportOpenSupport;

        // However the dialog is closed, a ticked box silences it until tomorrow.
        Closed += (_, _) =>
        {
            if (DontShowAgainTodayCheckBox.IsChecked == true)
            {
                SuppressForToday();
            }
        };
    }

    /// <summary>
    /// True when the user ticked "don't show again today" on an earlier dialog today. An unreadable
    /// marker counts as not suppressed.
    /// </summary>
    public static bool ShouldSuppressDialogToday()
    {
        try
        {
            var path = GetSuppressedCacheFilePath();
            return File.Exists(path)
                   && File.ReadAllText(path).Trim() == DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CrashReportDialog] Could not read the suppression marker: {ex.Message}");
            return false;
        }
    }

    private static void SuppressForToday()
    {
        try
        {
            var path = GetSuppressedCacheFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CrashReportDialog] Could not write the suppression marker: {ex.Message}");
        }
    }

    private static string GetSuppressedCacheFilePath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LauncherCoA",
            "Cache",
            SuppressedCacheFileName);
    }

    private async void SendReportButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
        try
        {
            // The report runs on the main window's view model, which reports its own progress and
            // result.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow.DataContext: MainViewModel viewModel })
            {
                await viewModel.StartIntegrityReportAsync();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CrashReportDialog] Could not start the integrity report: {ex.Message}");
        }
    }

    private void OpenSupportButton_Click(object? sender, RoutedEventArgs e)
    {
        ExternalLinkService.TryOpenAllowedHttpUrl(SupportUrl);
        Close();
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
