/*
 * Holds one flag marking whether this tip indicator is current.
 */
namespace SoltaLor.ViewModels;

public sealed class InstallTipIndicator : ViewModelBase
{
    private bool _isCurrent;

    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetProperty(ref _isCurrent, value);
    }
}
