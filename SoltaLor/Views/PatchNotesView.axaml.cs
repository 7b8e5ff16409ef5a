using Avalonia.Controls;
using Avalonia.Interactivity;
using SoltaLor.Services;
using SoltaLor.ViewModels;

namespace SoltaLor.Views
{
    /// <summary>
    /// The patch notes page: a grid of patch note cards from PatchNotesViewModel; a card's click
    /// opens its link.
    /// </summary>
    public partial class PatchNotesView : UserControl
    {
        public PatchNotesView()
        {
            InitializeComponent();
            DataContext = new PatchNotesViewModel();
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);

            if (DataContext is PatchNotesViewModel vm)
            {
                // 60 leaves room for the grid's margins and the scrollbar, as on the other feed pages.
                vm.UpdateColumnCount(e.NewSize.Width - 60.0);
            }
        }

        private void OpenLink(object? sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is PatchNoteItem item && !string.IsNullOrEmpty(item.Link))
            {
                ExternalLinkService.TryOpenAllowedHttpUrl(item.Link);
            }
        }
    }
}
