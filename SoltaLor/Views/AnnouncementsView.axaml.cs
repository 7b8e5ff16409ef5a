// ABOUTME: This file implements the AnnouncementsView which displays Announcements.
// ABOUTME: It uses AnnouncementsViewModel for data binding and contains the ItemsControl's code behind.

using Avalonia.Controls;
using Avalonia.Interactivity;
using SoltaLor.ViewModels;
using SoltaLor.Services;

namespace SoltaLor.Views
{
    /// <summary>
    /// Announcements view component that displays a list of announcements.
    /// </summary>
    public partial class AnnouncementsView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the AnnouncementsView class.
        /// </summary>
        public AnnouncementsView()
        {
            InitializeComponent();
            // The view builds its own view model, so every binding in the markup, and the
            // ColumnCount and ItemWidth lookups through the UserControl ancestor, resolve against
            // this instance.
            DataContext = new AnnouncementsViewModel();
        }

        private void ShadowDetailsSlider_PropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty)
            {
            }
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);

            // Column updates happen only when DataContext is still an AnnouncementsViewModel.
            // Another DataContext stops them.
            if (DataContext is AnnouncementsViewModel vm)
            {
                // Calculate available width accounting for container margins and scrollbar
                double containerPadding = 60.0;
                // With containerPadding at 60, a width of 1000 passes 940 to UpdateColumnCount.
                // Widths under 60 pass a negative value.
                double availableWidth = e.NewSize.Width - containerPadding;
                vm.UpdateColumnCount(availableWidth);
            }
        }

        private void OpenLink(object? sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is AnnouncementsViewModel.AnnouncementsItem item)
            {
                // Null or empty links are ignored, so a card without a link does nothing when
                // clicked.
                if (!string.IsNullOrEmpty(item.Link))
                {
                    // SECURITY: Only allow HTTP/HTTPS URLs to prevent Remote Code Execution (RCE)
                    ExternalLinkService.TryOpenAllowedHttpUrl(item.Link);
                }
            }
        }
    }
}
