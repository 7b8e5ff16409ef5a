using CommunityToolkit.Mvvm.ComponentModel;

namespace SoltaLor.ViewModels
{
    /// <summary>
    /// ObservableObject supplies the OnPropertyChanged calls that derived view models use for
    /// change notification.
    /// </summary>
    public class ViewModelBase : ObservableObject
    {
    }
}
