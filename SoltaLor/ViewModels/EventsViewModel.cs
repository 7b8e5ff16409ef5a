/*
 * Loads event posts from a web endpoint and exposes them with loading and error state for data
 * binding, plus layout values for a responsive grid of cards. The constructor starts
 * LoadEventsAsync, which calls GetEventPosts and then sets IsLoading, IsError, ErrorMessage and
 * EventList; RetryCommand reruns the same load. Each EventItem fetches its picture lazily through
 * ImageHelper, which keeps downloads in a shared cache folder. Disposing the view model disposes
 * every item and its bitmap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using SoltaLor.Services;
using Resources = SoltaLor.Assets.Resources.Resources;
using System.Net;

namespace SoltaLor.ViewModels
{
    public class EventsViewModel : INotifyPropertyChanged, IDisposable
    {
        private bool _disposed = false;
        /// <summary>
        /// Shared by all instances and by ImageHelper.LoadFromWeb; the constructor creates it
        /// before any download writes into it.
        /// </summary>
        private static readonly string _cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LauncherCoA", "ImageCache");

        private List<EventItem> _eventList = new List<EventItem>();

        private bool _isLoading;
        private bool _isError;
        private string _errorMessage;
        /// <summary>
        /// Starting layout values, kept until UpdateColumnCount computes new ones from the width.
        /// </summary>
        private int _columnCount = 2;
        private double _itemWidth = 300;

        public EventsViewModel()
        {
            Directory.CreateDirectory(_cacheDirectory);
            RetryCommand = new AsyncRelayCommand(LoadEventsAsync);
            // The task is discarded because LoadEventsAsync catches every exception itself and
            // reports through the bound properties.
            _ = LoadEventsAsync();
        }

        private async Task LoadEventsAsync()
        {
            // Clearing the old error first hides it while a retry runs.
            IsError = false;
            ErrorMessage = string.Empty;
            IsLoading = true;

            try
            {
                var events = await GetEventPosts();

                // An empty result covers both a server list with no posts and any non-network
                // failure swallowed by GetEventPosts; the previous EventList stays as it was.
                if (events.Count == 0)
                {
                    IsError = true;
                    ErrorMessage = Resources.ResourceManager.GetString("Events_NoPostsAvailable", Resources.Culture);
                    return;
                }

                EventList = new List<EventItem>(events);
            }
            catch (HttpRequestException ex)
            {
                // Both catches ask TransportFailureClassifier for the text, passing a maintenance
                // resource key and a fallback key that differs between HTTP and other errors.
                ErrorMessage = TransportFailureClassifier.GetContentErrorMessage(ex, "Events_TemporarilyUnavailableDueToMaintenance", "Events_FailedToFetch");
                Console.WriteLine("HttpRequestException in LoadEventsAsync: " + ex.Message);
                IsError = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while loading events: " + ex.Message);
                IsError = true;
                ErrorMessage = TransportFailureClassifier.GetContentErrorMessage(ex, "Events_TemporarilyUnavailableDueToMaintenance", "Events_ErrorWhileLoadingTryAgain");
            }
            finally
            {
                // Runs on success, empty result and failure alike, so the loading indicator always
                // clears.
                IsLoading = false;
            }
        }

        public bool IsLoading
        {
            get => _isLoading;

            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        public bool IsError
        {
            get => _isError;

            set
            {
                if (_isError != value)
                {
                    _isError = value;
                    OnPropertyChanged(nameof(IsError));
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                }
            }
        }

        public AsyncRelayCommand RetryCommand { get; private set; }

        /// <summary>
        /// A 302 response counts as maintenance, other non-success statuses throw, and each post's
        /// Message is flattened into one paragraph. HTTP and network errors propagate to the
        /// caller; other failures, such as malformed JSON, yield an empty list.
        /// </summary>
        public async Task<List<EventItem>> GetEventPosts()
        {
            var uri = new Uri("https://launcher.example/events_posts_json.php"); 

            try
            {
                using var response = await NetworkService.Instance.GetAsync(uri.ToString());
                // The status code travels on the exception so the caller's handler can see it.
                if (response.StatusCode == HttpStatusCode.Found)
                    throw new HttpRequestException("Service is under maintenance.", null, response.StatusCode);

                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Request failed with status code: {response.StatusCode}", null, response.StatusCode);

                var json = await response.Content.ReadAsStringAsync();
                var posts = JsonConvert.DeserializeObject<List<EventItem>>(json);
                foreach (var post in posts)
                    post.Message = UiTextFormatter.ToSingleParagraph(post.Message);
                return posts;
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine("HttpRequestException in GetEventPosts: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine("General exception in GetEventPosts: " + ex.Message);
                // Connectivity failures still reach LoadEventsAsync's general catch; everything
                // else degrades to the no-posts path.
                if (TransportFailureClassifier.IsNetworkUnavailable(ex))
                    throw;
                return new List<EventItem>();
            }
        }

        /// <summary>
        /// The setter notifies on every assignment, even of the same list; after Dispose the getter
        /// returns null.
        /// </summary>
        public List<EventItem> EventList
        {
            get => _eventList;

            set
            {
                _eventList = value;
                OnPropertyChanged(nameof(EventList));
            }
        }

        public string EventsHeader => Resources.LatestEvents;
        public string LoadingText => Resources.LoadingEvents;

        public double ItemWidth
        {
            get => _itemWidth;
            set
            {
                _itemWidth = value;
                OnPropertyChanged(nameof(ItemWidth));
            }
        }

        /// <summary>
        /// Also raises ItemWidth and EventList so bindings on both refresh for the new column
        /// layout.
        /// </summary>
        public int ColumnCount
        {
            get => _columnCount;
            set
            {
                _columnCount = value;
                OnPropertyChanged(nameof(ColumnCount));
                OnPropertyChanged(nameof(ItemWidth));
                OnPropertyChanged(nameof(EventList));
            }
        }

        /// <summary>
        /// Takes 20 px off for padding, picks 2 to 5 columns at thresholds 600, 900 and 1200, and
        /// gives each card its share minus a 10 px margin, capped at 350. For example, width 820
        /// gives 800 available, 3 columns and 800 / 3 − 10 ≈ 256.7; width 2000 gives 1980, 5
        /// columns, 386, capped to 350.
        /// </summary>
        public void UpdateColumnCount(double width)
        {
            // Calculate available width (considering padding)
            var availableWidth = width - 20;

            // Dynamically calculate the number of columns based on available width
            var columns = availableWidth switch
            {
                <= 600 => 2,
                <= 900 => 3,
                <= 1200 => 4,
                _ => 5
            };

            // Set a dynamic item margin to avoid excess space to the sides
            var dynamicMargin = 10;

            // Calculate dynamic item width
            var itemWidth = availableWidth / columns - dynamicMargin;

            // Ensure a minimum width for items to avoid overlap
            if (itemWidth < 200)
            {
                columns = Math.Max(2, (int)(availableWidth / 200)); // Minimum of 2 columns
                // With 400 available this stays at 2 columns of 190, so cards can still be
                // narrower than 200.
                itemWidth = availableWidth / columns - dynamicMargin; // Recalculate width
            }

            // Set a maximum width for items if the screen is very large
            if (itemWidth > 350)
            {
                itemWidth = 350;
            }

            // Notify when width or column count changes
            if (Math.Abs(_itemWidth - itemWidth) > 1 || _columnCount != columns)
            {
                // The 1 px tolerance keeps small resizes from raising notifications; ItemWidth is
                // set first so the ColumnCount notifications already see the new width.
                ItemWidth = itemWidth;
                ColumnCount = columns;
            }
        }


        /// <summary>
        /// Each read of the property builds a new command instance.
        /// </summary>
        public ICommand OpenLinkCommand => new RelayCommand<string>(OpenLink);

        private void OpenLink(string url)
        {
            if (!string.IsNullOrEmpty(url))
                ExternalLinkService.TryOpenAllowedHttpUrl(url);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup happens only when called from Dispose(), and _disposed makes repeat
        /// calls no-ops; afterwards RetryCommand is null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_eventList != null)
                    {
                        foreach (var eventItem in _eventList)
                        {
                            eventItem?.Dispose();
                        }
                        _eventList.Clear();
                        _eventList = null;
                    }

                    PropertyChanged = null;
                    RetryCommand = null;
                    _errorMessage = null;
                }
                _disposed = true;
            }
        }

        #region Image Helpers
        public static class ImageHelper
        {
            public static Bitmap LoadFromResource(Uri resourceUri) => new Bitmap(AssetLoader.Open(resourceUri));

            /// <summary>
            /// Reads the image from the disk cache when a file of that name exists, otherwise
            /// downloads it, saves it and decodes the saved file. The cache key is only the URL's
            /// last path segment, so URLs ending in the same file name share one entry. Any
            /// failure, including a non-success status, is logged and yields null.
            /// </summary>
            public static async Task<Bitmap?> LoadFromWeb(Uri url)
            {
                var fileName = Path.GetFileName(url.LocalPath);
                var localFilePath = Path.Combine(EventsViewModel._cacheDirectory, fileName);

                try
                {
                    if (File.Exists(localFilePath)) return new Bitmap(localFilePath);
                    // Returning after the headers lets the body be read afterwards by
                    // LimitedContentDownloadService.
                    using var response = await NetworkService.Instance.GetAsync(url.ToString(), HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    // 52428800 bytes is 50 MiB.
                    var data = await LimitedContentDownloadService.ReadAsByteArrayAsync(response.Content, 52428800L, $"Image '{url}'");
                    await File.WriteAllBytesAsync(localFilePath, data);

                    return new Bitmap(localFilePath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"An error occurred while downloading or loading image '{url}': {ex.Message}");
                    return null;
                }
        
            }
        }
        #endregion
    }
    /// <summary>
    /// One post deserialized from the events JSON; the item owns the bitmap it loads and releases
    /// it on Dispose.
    /// </summary>
    public class EventItem : IDisposable
    {
        private bool _disposed = false;
        [JsonProperty("image")]
        public string ImageUrl { get; set; }
        public string ThreadID { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string Date { get; set; }
        public string Link { get; set; }
        private Task<Bitmap>? _imageWeb = null;
        /// <summary>
        /// Starts LoadImage on the first read and returns the same task afterwards, so repeated
        /// bindings share one load; after Dispose it stays null.
        /// </summary>
        public Task<Bitmap>? ImageWeb
        {
            get
            {
                if (_imageWeb == null && !_disposed)
                {
                    _imageWeb = LoadImage();
                }
                return _imageWeb;
            }
        }
        private Bitmap? _cachedBitmap = null;

        /// <summary>
        /// Absolute http or https URLs go through ImageHelper.LoadFromWeb; anything else, including
        /// a null or relative ImageUrl, falls back to the bundled event.png. Errors such as a
        /// missing asset are logged and give null.
        /// </summary>
        private async Task<Bitmap>? LoadImage()
        {
            try
            {
                Bitmap? image = null;
                if (Uri.TryCreate(ImageUrl, UriKind.Absolute, out var imageUri) &&
                    (imageUri.Scheme == Uri.UriSchemeHttp || imageUri.Scheme == Uri.UriSchemeHttps))
                {
                    image = await EventsViewModel.ImageHelper.LoadFromWeb(imageUri);
                }
                else
                {
                    image = EventsViewModel.ImageHelper.LoadFromResource(new Uri("avares://SoltaLor/Assets/event.png"));
                }

                // LoadFromWeb returns null on failure, in which case nothing is cached and the
                // task completes with null.
                _cachedBitmap = image;
                return image;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading image for EventItem: " + ex.Message);
                return null;
            }
        }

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
                    // Releases the bitmap from a completed load; with _disposed set, ImageWeb will
                    // not start another.
                    _cachedBitmap?.Dispose();
                    _cachedBitmap = null;
                    _imageWeb = null;

                    ThreadID = null;
                    Subject = null;
                    Message = null;
                    Date = null;
                    Link = null;
                    ImageUrl = null;
                }

                _disposed = true;
            }
        }
    }

}
