namespace SoltaLor.Services;

/// <summary>
/// Whether the owner window is closing, which dialogs check before using it as their owner.
/// </summary>
internal interface ILauncherDialogOwnerState
{
    bool IsClosingForDialogs { get; }
}
