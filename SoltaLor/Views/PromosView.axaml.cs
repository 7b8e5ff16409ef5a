/*
 * Code-behind that gives the promos view its own view model, opens a promo's link on button click,
 * and reports usable width to the view model on each resize.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using SoltaLor.Services;
using SoltaLor.ViewModels;

namespace SoltaLor.Views
{
    public partial class PromosView : UserControl
    {
        public PromosView()
        {
            InitializeComponent();

            DataContext = new PromosViewModel();
        }

        private void OpenPromoPost(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Ignores senders that are not Buttons bound to a PromoItem.
            if (sender is Button btn && btn.DataContext is PromoItem item)
            {
                var url = item.Link;
                // Null or empty links are skipped before the service is called.
                if (!string.IsNullOrEmpty(url))
                {
                    ExternalLinkService.TryOpenAllowedHttpUrl(url);
                }
            }
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            if (DataContext is PromosViewModel vm)
            {
                // Sums to 60, so a 700-wide view passes 640 to UpdateColumnCount.
                const double horizontalPadding = 10d + 10d + 20d + 10d + 10d;
                var availableWidth = e.NewSize.Width - horizontalPadding;
                vm.UpdateColumnCount(availableWidth);
            }
        }
    }
}
