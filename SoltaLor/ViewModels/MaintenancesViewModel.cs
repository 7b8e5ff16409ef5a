/*
 * Loads maintenance notices from a remote JSON endpoint and exposes them, with loading and error
 * state, to a responsive grid. The constructor starts LoadMaintenancesAsync, which sets IsLoading
 * and calls GetMaintenancePosts. It then either publishes a new list or sets IsError with a
 * localized message, and RetryCommand reruns the same method. UpdateColumnCount takes the
 * container width and turns it into a column count and item width through breakpoints and bounds.
 * Dispose disposes every held post and drops the event handlers and commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using SoltaLor.Assets.Resources;
using SoltaLor.Services;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Newtonsoft.Json;

namespace SoltaLor.ViewModels
{
    public class MaintenancesViewModel : INotifyPropertyChanged, IDisposable
    {
        private bool _disposed = false;
        private List<MaintenancePost> _maintenanceList;
        private bool _isLoading;
        private bool _isError;
        private string _errorMessage;
        /// <summary>
        /// These setters raise PropertyChanged only on a real change, so resetting the same value
        /// at the start of a load sends no notice.
        /// </summary>
        public bool IsLoading { get => _isLoading; set { if (_isLoading != value) { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); } } }
        public bool IsError { get => _isError; set { if (_isError != value) { _isError = value; OnPropertyChanged(nameof(IsError)); } } }
        public string ErrorMessage { get => _errorMessage; set { if (_errorMessage != value) { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); } } }
        public AsyncRelayCommand RetryCommand { get; private set; }

        //MAINTENANCETAB GRID
        public List<MaintenancePost> MaintenanceList
        {
            get => _maintenanceList;
            set
            {
                // Unlike the state properties, this setter always notifies, and ColumnCount relies
                // on that to make the grid read the list again.
                _maintenanceList = value;
                OnPropertyChanged(nameof(MaintenanceList));
            }
        }

        public string LoadingText => Resources.LoadingMaintenances;
        public string MaintenancesHeader => Resources.LatestMaintenances;

        // Dynamic layout properties
        private int _columnCount = 2; // default to 2 columns for good appearance
        private double _itemWidth = 300;

        public double ItemWidth
        {
            get => _itemWidth;
            set
            {
                _itemWidth = value;
                OnPropertyChanged(nameof(ItemWidth));
            }
        }

        public int ColumnCount
        {
            get => _columnCount;
            set
            {
                // Also raises ItemWidth and MaintenanceList, so bindings recompute the layout
                // after a column change.
                _columnCount = value;
                OnPropertyChanged(nameof(ColumnCount));
                OnPropertyChanged(nameof(ItemWidth));
                OnPropertyChanged(nameof(MaintenanceList)); // Refresh grid
            }
        }

        // Method to update column count based on container width
        public void UpdateColumnCount(double width)
        {
            // Account for margins (10px on each side = 20px total)
            double availableWidth = width - 20;
            
            // Responsive breakpoints
            int newColumns;
            // Breakpoints apply to the width left after the 20px margin. For example, a width of
            // 1000 leaves 980, which falls in the up-to-1200 band and gives 4 columns.
            if (availableWidth <= 600)
                newColumns = 2;  // Small screens: 2 columns
            else if (availableWidth <= 900)
                newColumns = 3;  // Medium screens: 3 columns  
            else if (availableWidth <= 1200)
                newColumns = 4;  // Large screens: 4 columns
            else
                newColumns = 5;  // Extra large screens: 5 columns

            // Dynamic item width calculation with bounds
            double itemMargin = 10; // 5px margin on each side of item
            // Continuing the example, 980 / 4 - 10 gives 235, which lies inside the 200 to 350
            // bounds and is kept.
            double calculatedWidth = (availableWidth / newColumns) - itemMargin;
            
            // Ensure reasonable min/max widths
            if (calculatedWidth < 200)
            {
                // If items would be too small, reduce columns
                newColumns = Math.Max(2, (int)(availableWidth / 200));
                // Traced at width 621, the 601 left gives 3 columns of about 190, and 601 / 200
                // truncates to 3, so the width stays. With 2 columns the Math.Max floor holds the
                // count, so items under 200 wide remain possible in narrow containers.
                calculatedWidth = (availableWidth / newColumns) - itemMargin;
            }

            // Only the width is capped. At width 2000 the 1980 left gives 5 columns of 386, which
            // becomes 350 while the count stays at 5.
            if (calculatedWidth > 350)
            {
                // If items would be too large, use max width
                calculatedWidth = 350;
            }
            
            // A tolerance of 1 on the width keeps tiny resizes from raising the layout notices
            // again. ItemWidth is set before ColumnCount, so the notices that ColumnCount raises
            // already see the new width.
            if (Math.Abs(_itemWidth - calculatedWidth) > 1 || _columnCount != newColumns)
            {
                ItemWidth = calculatedWidth;
                ColumnCount = newColumns;
            }
        }

        public RelayCommand<string> OpenLinkCommand { get; private set; }

        public MaintenancesViewModel()
        {
            _maintenanceList = new List<MaintenancePost>();

            // Retry reuses the same load path, so it clears the previous error before trying
            // again.
            RetryCommand = new AsyncRelayCommand(LoadMaintenancesAsync);

            // Initialize OpenLinkCommand
            OpenLinkCommand = new RelayCommand<string>(OpenLink);

            // The load starts here without being awaited, and its outcome reaches the view later
            // through property notices.
            LoadMaintenancesAsync();
        }

        // Method to open links
        private void OpenLink(string url)
        {
            ExternalLinkService.TryOpenAllowedHttpUrl(url);
        }

        private async Task LoadMaintenancesAsync()
        {
            // Error state is cleared before IsLoading turns on, so a retry does not keep showing
            // the old message.
            IsError = false;
            ErrorMessage = string.Empty;

            try
            {
                IsLoading = true;

                var posts = await GetMaintenancePosts();

                // An empty result is shown as an error with the no-posts message. This includes
                // the empty list that GetMaintenancePosts returns after a swallowed non-network
                // failure.
                if (posts.Count == 0)
                {
                    IsError = true;
                    ErrorMessage = Resources.ResourceManager.GetString("Maintenances_NoPostsAvailable", Resources.Culture);
                    return;
                }

                // A new list instance is assigned so the setter raises a change notice and the
                // grid binds again.
                MaintenanceList = new List<MaintenancePost>(posts);
            }
            catch (HttpRequestException httpEx)
            {
                // Passes two resource keys to the classifier, which picks the message. HTTP errors
                // thrown in GetMaintenancePosts, including the 302 maintenance case, arrive here.
                ErrorMessage = TransportFailureClassifier.GetContentErrorMessage(
                    httpEx,
                    "Maintenances_TemporarilyUnavailableDueToMaintenance",
                    "Maintenances_FailedToFetch");
                Console.Error.WriteLine($"HttpRequestException in LoadMaintenancesAsync: {httpEx.Message}");
                IsError = true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error loading maintenance posts: {ex.Message}");
                IsError = true;
                ErrorMessage = TransportFailureClassifier.GetContentErrorMessage(
                    ex,
                    "Maintenances_TemporarilyUnavailableDueToMaintenance",
                    "Maintenances_ErrorWhileLoading");
            }
            finally
            {
                IsLoading = false;
            }
        }

        public async Task<List<MaintenancePost>> GetMaintenancePosts()
        {
            var maintenancePosts = new List<MaintenancePost>();
            string url = "https://launcher.example/maintenance_posts_json.php";

            try
            {
                using (HttpResponseMessage response = await NetworkService.Instance.GetAsync(url))
                {
                    // A 302 redirect is treated as the service being in maintenance and surfaces
                    // as an HttpRequestException that carries the status.
                    if (response.StatusCode == HttpStatusCode.Found) // 302 status
                    {
                        throw new HttpRequestException("Service is under maintenance.", null, response.StatusCode);
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"Request failed with status code: {response.StatusCode}", null, response.StatusCode);
                    }

                    string content = await response.Content.ReadAsStringAsync();
                    var posts = JsonConvert.DeserializeObject<List<MaintenancePost>>(content);

                    // Use fetched posts
                    foreach (var post in posts)
                    {
                        // Each message is flattened to a single paragraph before the post is kept.
                        post.Message = UiTextFormatter.ToSingleParagraph(post.Message);
                        maintenancePosts.Add(post);
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                Console.Error.WriteLine($"HttpRequestException in GetMaintenancePosts: {httpEx.Message}");
                // HTTP failures are rethrown so LoadMaintenancesAsync can build the matching error
                // text.
                throw;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"General exception in GetMaintenancePosts: {ex.Message}");
                // Other failures, such as unreadable JSON, are swallowed unless the classifier
                // reports the network as unavailable. In that case the method returns the posts
                // collected so far, possibly none.
                if (TransportFailureClassifier.IsNetworkUnavailable(ex))
                {
                    throw;
                }
            }

            return maintenancePosts;
        }

        // Nested class for image loading
        public static class ImageHelper
        {
            public static Bitmap LoadFromResource(Uri resourceUri)
            {
                // Opens the bundled asset stream by its avares URI and decodes it into a bitmap.
                return new Bitmap(AssetLoader.Open(resourceUri));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Proper disposal pattern implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    if (_maintenanceList != null)
                    {
                        // Each post's bitmap is disposed before the list is dropped, so posts must
                        // not be used after this view model is disposed.
                        foreach (var post in _maintenanceList)
                        {
                            post?.Dispose();
                        }
                        _maintenanceList.Clear();
                        _maintenanceList = null;
                    }
                    
                    // Clear event handlers
                    PropertyChanged = null;
                    
                    // Clear commands
                    RetryCommand = null;
                    OpenLinkCommand = null;
                    
                    // Clear other references
                    _errorMessage = null;
                }
                _disposed = true;
            }
        }
    }
}
