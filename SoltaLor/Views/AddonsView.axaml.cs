/*
 * Code-behind for the addons list, handling four concerns. It registers card and tile templates
 * for addon items and runs a versioned preparation handshake with the view model across load and
 * unload. It also rearranges the filter bar for narrow widths and drives the category and author
 * filter popups. Prepare must run before the view loads: it takes a version from the view model,
 * and OnViewLoaded only refreshes and populates items if that version and the DataContext are
 * still current after yielding to the dispatcher. Link handlers pass addon URLs to
 * ExternalLinkService.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SoltaLor.Services;
using SoltaLor.ViewModels;

namespace SoltaLor.Views
{
    public partial class AddonsView : UserControl
    {
        /// <summary>
        /// Style class put on a filter control while its popup is open.
        /// </summary>
        private const string FilterOpenClass = "is-open";

        private ViewModels.AddonsViewModel? _viewModel;
        /// <summary>
        /// Token from BeginViewPreparation; loads and completions carrying an older token are
        /// ignored.
        /// </summary>
        private int _viewPreparationVersion;
        /// <summary>
        /// True from Prepare until the matching load completes or the view unloads.
        /// </summary>
        private bool _viewPreparationPending;
        /// <summary>
        /// Null until the first size change, so the first layout pass always applies.
        /// </summary>
        private bool? _compactFilters;
        /// <summary>
        /// UTC time each popup last closed, compared against PopupReopenGuard.
        /// </summary>
        private DateTime _categoriesClosedAt;
        private DateTime _authorsClosedAt;

        public AddonsView()
        {
            InitializeComponent();
            // Each addon item gets a control from the card or tile builder; the true argument lets
            // the template recycle controls.
            Resources["AddonTemplate"] = new FuncDataTemplate<Addon>((_, _) => BuildAddonCard(), true);
            Resources["AddonTileTemplate"] = new FuncDataTemplate<Addon>((_, _) => BuildAddonTile(), true);
            Loaded += OnViewLoaded;
            Unloaded += OnViewUnloaded;

            // Opened and Closed keep the open style class in sync; Closed also stamps the close
            // time used by the reopen guard.
            CategoriesPopup.Opened += (_, _) => SetFilterOpen(CategoryFilter, true);
            CategoriesPopup.Closed += (_, _) =>
            {
                SetFilterOpen(CategoryFilter, false);
                _categoriesClosedAt = DateTime.UtcNow;
            };
            AuthorsPopup.Opened += (_, _) => SetFilterOpen(AuthorFilter, true);
            AuthorsPopup.Closed += (_, _) =>
            {
                SetFilterOpen(AuthorFilter, false);
                _authorsClosedAt = DateTime.UtcNow;
            };
        }

        /// <summary>
        /// Prepares the view for the given addons view model.
        /// </summary>
        internal void Prepare(ViewModels.AddonsViewModel viewModel)
        {
            ArgumentNullException.ThrowIfNull(viewModel);
            _viewModel = viewModel;
            // Each call gets a new version, so an earlier load still awaiting below sees the
            // mismatch and stops.
            _viewPreparationVersion = viewModel.BeginViewPreparation();
            _viewPreparationPending = true;
            DataContext = viewModel;
        }

        private async void OnViewLoaded(object? sender, RoutedEventArgs e)
        {
            if (_viewModel is null)
            {
                return;
            }

            var viewModel = _viewModel;
            var preparationVersion = _viewPreparationVersion;
            // Activation runs on every load, even when no preparation is pending.
            viewModel.ActivateView(preparationVersion);

            if (!_viewPreparationPending)
            {
                return;
            }

            try
            {
                // Yielding at Background priority lets higher-priority queued dispatcher work run
                // before items are populated.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                // Prepare or unload may have happened during the await. For example, if Prepare
                // moved the version from 3 to 4, the version-3 load returns here.
                if (!_viewPreparationPending ||
                    !ReferenceEquals(DataContext, viewModel) ||
                    preparationVersion != _viewPreparationVersion)
                {
                    return;
                }

                viewModel.RefreshViewState();
                await viewModel.PopulateDisplayedAddonsIncrementallyAsync(preparationVersion);
            }
            catch (Exception ex)
            {
                // Logged rather than rethrown, since an exception escaping an async void handler
                // would not reach a caller.
                Console.WriteLine($"Error preparing AddonsView: {ex}");
            }
            finally
            {
                // Only the current preparation completes. A stale load leaves the pending flag for
                // the newer one.
                if (preparationVersion == _viewPreparationVersion)
                {
                    _viewPreparationPending = false;
                    viewModel.CompleteViewPreparation(preparationVersion);
                }
            }
        }

        private void OnViewUnloaded(object? sender, RoutedEventArgs e)
        {
            if (_viewModel is null)
            {
                return;
            }

            // Clearing the flag makes an in-flight load return after its await.
            _viewPreparationPending = false;
            _viewModel.DeactivateView(_viewPreparationVersion);
        }

        private void ShadowDetailsSlider_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != RangeBase.ValueProperty)
            {
                return;
            }
        }

        private void OnAddonNamePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Acts only when the name's DataContext is an Addon with a non-empty website URL.
            if (sender is TextBlock textBlock &&
                textBlock.DataContext is Addon addon &&
                !string.IsNullOrEmpty(addon.WebsiteUrl))
            {
                // Then open URL
                ExternalLinkService.TryOpenAllowedHttpUrl(addon.WebsiteUrl);
            }
        }

        private async void OnAuthorClicked(object? sender, PointerPressedEventArgs e)
        {
            // Any sender exposing an Addon DataContext works; opening the author URL is wrapped so
            // a failure is only logged.
            if (sender is IDataContextProvider dataProvider &&
                dataProvider.DataContext is Addon addon)
            {
                if (!string.IsNullOrEmpty(addon.AuthorUrl))
                {
                    try
                    {
                        ExternalLinkService.TryOpenAllowedHttpUrl(addon.AuthorUrl);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error opening author URL: " + ex.Message);
                    }
                }
            }
        }

        public void OnClearSearchClicked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is ViewModels.AddonsViewModel viewModel)
                viewModel.SearchText = string.Empty;

            // Focus returns to the search box after clearing.
            SearchTextBox?.Focus();
        }

        private void OnFilterGridSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Below 760 pixels the bar is compact; for example, a width of 700 gives true and 900
            // gives false.
            var compactFilters = e.NewSize.Width < 760;
            // Rework is skipped when the mode is unchanged.
            if (_compactFilters.HasValue && _compactFilters.Value == compactFilters)
                return;

            _compactFilters = compactFilters;
            FilterGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            // In compact mode, search spans three star columns in row 0. Sort, category and author
            // sit in row 1, columns 0 to 2, and column 3 shrinks to zero.
            FilterGrid.ColumnDefinitions[1].Width = compactFilters ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            FilterGrid.ColumnDefinitions[2].Width = compactFilters ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            FilterGrid.ColumnDefinitions[3].Width = compactFilters ? new GridLength(0) : GridLength.Auto;

            Grid.SetColumnSpan(SearchFilter, compactFilters ? 3 : 1);
            SearchFilter.Margin = compactFilters ? new global::Avalonia.Thickness(0, 0, 0, 8) : new global::Avalonia.Thickness(0, 0, 10, 0);

            Grid.SetRow(SortFilter, compactFilters ? 1 : 0);
            Grid.SetColumn(SortFilter, compactFilters ? 0 : 1);
            Grid.SetRow(CategoryFilter, compactFilters ? 1 : 0);
            Grid.SetColumn(CategoryFilter, compactFilters ? 1 : 2);
            Grid.SetRow(AuthorFilter, compactFilters ? 1 : 0);
            Grid.SetColumn(AuthorFilter, compactFilters ? 2 : 3);
        }

        /// <summary>
        /// Window after a close during which a button click will not reopen that popup.
        /// </summary>
        private static readonly TimeSpan PopupReopenGuard = TimeSpan.FromMilliseconds(250);

        private void OnCategoriesButtonClick(object? sender, RoutedEventArgs e)
        {
            // Closing the other popup first keeps at most one open.
            AuthorsPopup.IsOpen = false;
            ToggleFilterPopup(CategoriesPopup, CategoriesScrollViewer, ref _categoriesClosedAt);
        }

        private void OnAuthorsButtonClick(object? sender, RoutedEventArgs e)
        {
            CategoriesPopup.IsOpen = false;
            ToggleFilterPopup(AuthorsPopup, AuthorsScrollViewer, ref _authorsClosedAt);
        }

        private static void SetFilterOpen(Control filter, bool open)
        {
            if (open)
            {
                if (!filter.Classes.Contains(FilterOpenClass))
                    filter.Classes.Add(FilterOpenClass);
            }
            else
            {
                filter.Classes.Remove(FilterOpenClass);
            }
        }

        private static void ToggleFilterPopup(Popup popup, ScrollViewer? scrollViewer, ref DateTime closedAt)
        {
            if (popup.IsOpen)
            {
                popup.IsOpen = false;
                return;
            }

            // For example, with a close at time 0, a click at 100 ms is ignored and one at 300 ms
            // opens the popup.
            if (DateTime.UtcNow - closedAt < PopupReopenGuard)
                return;

            // Each opening starts the list scrolled to the top.
            scrollViewer?.ScrollToHome();
            popup.IsOpen = true;
        }

        private void OnPopupScrollViewerPointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            // Marking the wheel event handled keeps it from bubbling past the popup's scroll
            // viewer.
            e.Handled = true;
        }

        public void OnChangelogClicked(object? sender, RoutedEventArgs e)
        {
            // Ignores senders that are not buttons bound to an Addon.
            if (sender is not Button button || button.DataContext is not Addon addon)
                return;

            if (!string.IsNullOrEmpty(addon.ChangelogUrl))
                ExternalLinkService.TryOpenAllowedHttpUrl(addon.ChangelogUrl);
        }
    }
}
