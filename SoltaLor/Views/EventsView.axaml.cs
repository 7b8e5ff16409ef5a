using Avalonia.Controls;
using SoltaLor.ViewModels;

namespace SoltaLor.Views
{
    /// <summary>
    /// The events page: a grid of event cards from EventsViewModel; a card's click goes through
    /// the view model's OpenLinkCommand.
    /// </summary>
    public partial class EventsView : UserControl
    {
        public EventsView()
        {
            InitializeComponent();
            DataContext = new EventsViewModel();
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);

            if (DataContext is EventsViewModel vm)
            {
                // 60 leaves room for the grid's margins and the scrollbar, as on the other feed pages.
                vm.UpdateColumnCount(e.NewSize.Width - 60.0);
            }
        }
    }
}
