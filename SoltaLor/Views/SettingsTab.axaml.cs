/*
 * Declares one part of the settings user control's private state: layout constants and cached
 * action-button and path measurements, a once-only flag for the initial load, two cancellation
 * sources, a resend countdown with its timer, and boolean flags for shortcut, backup and add-ons
 * toggle handling.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SoltaLor.ViewModels;

namespace SoltaLor.Views;

public partial class SettingsView : UserControl
{
    private const double SettingsActionButtonChrome = 36;
    private int _settingsActionColumns;
    /// <summary>
    /// Null until assigned, as any string field defaults to null.
    /// </summary>
    private string _settingsActionLabelSignature;
    private double _settingsActionLabelWidth;
    private const double SettingsPathMinimumTextWidth = 180;
    private const double SettingsPathColumnSpacing = 12;
    private bool _initialLoadStarted;

    private MainViewModel _mainViewModel;
    private object _previousView;
    private CancellationTokenSource _cancellationTokenSource;
    private string _settingsArchivePath;
    private string _settingsDownloadUrl;

    private const int ReportResendCooldownSeconds = 10;
    /// <summary>
    /// Starts at zero until assigned, like every int field here.
    /// </summary>
    private int _reportResendCountdown;
    private DispatcherTimer _reportResendTimer;

    private bool _isCreatingShortcut;

    private bool _isCreatingBackup;

    private const int
        BACKUP_SUCCESS_COOLDOWN_SECONDS = 3;

    /// <summary>
    /// This is a separate source from the one above, so cancelling either leaves the other's tokens
    /// uncancelled.
    /// </summary>
    private CancellationTokenSource _networkInfoCancellationTokenSource;

    private bool _suppressAddonsToggleChange;
}
