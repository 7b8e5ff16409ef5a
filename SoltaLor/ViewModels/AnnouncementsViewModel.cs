/*
 * Loads announcement posts from the launcher's web endpoint, fetches each post's image through an
 * on-disk cache, and exposes the list with loading and error state for the announcements view. The
 * constructor creates the cache folder and starts the first load, and RetryCommand runs the same
 * load again. LoadAnnouncementsAsync resets the error state, asks GetAnnouncementsPosts for the
 * parsed list, loads images one after another and only then publishes the list, mapping failures
 * to localized messages. UpdateColumnCount turns the available width into a column count and an
 * item width for the layout.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using SoltaLor.Controls;
using SoltaLor.Services;
using SoltaLor.Assets.Resources;
using Avalonia.Media.Imaging;
using System.Net;

namespace SoltaLor.ViewModels
{
    /// <summary>
    /// Represents the Announcements view model.
    /// </summary>
    public class AnnouncementsViewModel : INotifyPropertyChanged, IDisposable
    {
        private bool _disposed = false;
        public string AnnouncementsHeader => Resources.LatestAnnouncements;
        public string LoadingText => Resources.LoadingAnnouncements;
        
        // Use the centralized image cache directory
        private static readonly string _cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenroMex", "ImageCache");
            
        private bool _isLoading;
        /// <summary>
        /// Notifies only on change; LoadAnnouncementsAsync sets it true at its start and its
        /// finally block sets it false.
        /// </summary>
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

        private bool _isError;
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

        private string _errorMessage;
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

        /// <summary>
        /// Runs LoadAnnouncementsAsync again, and that method clears IsError and ErrorMessage
        /// itself before fetching.
        /// </summary>
        public CommunityToolkit.Mvvm.Input.AsyncRelayCommand RetryCommand { get; private set; }
        
        private int _columnCount = 2;
        /// <summary>
        /// Every set also notifies ItemWidth and AnnouncementsList, so the layout re-reads both
        /// even when only the column count was assigned.
        /// </summary>
        public int ColumnCount
        {
            get => _columnCount;
            set
            {
                _columnCount = value;
                OnPropertyChanged(nameof(ColumnCount));
                OnPropertyChanged(nameof(ItemWidth));
                OnPropertyChanged(nameof(AnnouncementsList));
            }
        }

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

        /// <summary>
        /// Subtracts 20 for padding, picks 2, 3, 4 or 5 columns for content up to 600, 900, 1200 or
        /// beyond, and gives each item contentWidth / columns minus 10 of spacing, capped at 350.
        /// For example, a width of 820 gives 800 of content, 3 columns and an item width of about
        /// 256.7; a width of 2020 gives 390, which is capped to 350.
        /// </summary>
        public void UpdateColumnCount(double width)
        {
            double contentWidth = width - 20; // Account for padding

            int newColumnCount;
            if (contentWidth <= 600)
            {
                newColumnCount = 2;
            }
            else if (contentWidth <= 900)
            {
                newColumnCount = 3;
            }
            else if (contentWidth <= 1200)
            {
                newColumnCount = 4;
            }
            else
            {
                newColumnCount = 5;
            }

            double spacing = 10;
            double itemWidth = (contentWidth / newColumnCount) - spacing;

            // Below 200 the count is recomputed as whole 200-wide slots, never fewer than 2; at
            // width 420 the content is 400, 2 columns give 190, the recount is max(2, 2) = 2, so
            // the item width stays 190.
            if (itemWidth < 200)
            {
                newColumnCount = Math.Max(2, (int)(contentWidth / 200));
                itemWidth = (contentWidth / newColumnCount) - spacing;
            }

            if (itemWidth > 350)
            {
                itemWidth = 350;
            }

            // Changes of one unit or less in item width with the same column count are ignored, so
            // tiny resizes do not re-raise layout notifications; ItemWidth is assigned first so it
            // is already current when the ColumnCount setter notifies.
            if (Math.Abs(_itemWidth - itemWidth) > 1 || _columnCount != newColumnCount)
            {
                ItemWidth = itemWidth;
                ColumnCount = newColumnCount;
            }
        }

        private List<AnnouncementsItem> _announcementsList;
        public List<AnnouncementsItem> AnnouncementsList
        {
            get => _announcementsList;
            set
            {
                // This is a reference comparison: assigning the same list instance raises nothing,
                // so the list must be replaced rather than edited in place for the view to
                // refresh.
                if (_announcementsList != value)
                {
                    _announcementsList = value;
                    OnPropertyChanged(nameof(AnnouncementsList));
                }
            }
        }

        /// <summary>
        /// One post parsed from the JSON array; Newtonsoft.Json fills it by property name, except
        /// ImageUrl, which comes from the featured_image_url key.
        /// </summary>
        public class AnnouncementsItem : INotifyPropertyChanged, IDisposable
        {
            private bool _disposed = false;
            private string _message;

            public string ID { get; set; }
            public string Date { get; set; }
            public string Title { get; set; }

            /// <summary>
            /// Strips glyphs that cannot be rendered (see
            /// <see cref="EmojiText"/>) from the message.
            /// </summary>
            public string Message
            {
                get => _message;
                set => _message = EmojiText.StripUnrenderable(value);
            }
            public string Link { get; set; }

            [JsonProperty("featured_image_url")]
            public string ImageUrl { get; set; }
            
            private Bitmap _imageBitmap;
            public Bitmap ImageBitmap
            {
                get => _imageBitmap;
                set
                {
                    // Assigning the instance already held does nothing, so a bitmap this item
                    // still shows is never disposed; a different value disposes the old one first.
                    if (_imageBitmap != value)
                    {
                        // Dispose the old bitmap before assigning the new one
                        _imageBitmap?.Dispose();
                        
                        _imageBitmap = value;
                        OnPropertyChanged(nameof(ImageBitmap));
                    }
                }
            }
            
            // Load image from URL or cache
            public async Task LoadImageAsync(string cacheDirectory)
            {
                // A missing, relative or malformed URL or a failed load keeps the current bitmap.
                if (!string.IsNullOrEmpty(ImageUrl) && Uri.TryCreate(ImageUrl, UriKind.Absolute, out var imageUri))
                {
                    var bitmap = await ImageHelper.LoadFromWebOrCache(imageUri, cacheDirectory);
                    if (bitmap != null)
                    {
                        ImageBitmap = bitmap;
                    }
                }
            }
            
            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void OnPropertyChanged(string propertyName)
            {
                // After disposal no notifications are raised, even though Dispose also clears the
                // handler list.
                if (!_disposed)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Nulls the bitmap field directly, so no ImageBitmap notification is raised; the later
            /// Message = null still goes through the setter and its stripping call.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_disposed)
                {
                    if (disposing)
                    {
                        // Dispose managed resources
                        _imageBitmap?.Dispose();
                        _imageBitmap = null;
                        
                        // Clear event handlers
                        PropertyChanged = null;
                        
                        // Clear string references to allow GC
                        ID = null;
                        Date = null;
                        Title = null;
                        Message = null;
                        Link = null;
                        ImageUrl = null;
                    }

                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// Directory.CreateDirectory also succeeds when the folder already exists. The load is
        /// started without awaiting, so the constructor returns while IsLoading is already true.
        /// </summary>
        public AnnouncementsViewModel()
        {
            Directory.CreateDirectory(_cacheDirectory);
            RetryCommand = new AsyncRelayCommand(LoadAnnouncementsAsync);
            LoadAnnouncementsAsync();
        }

        private async Task LoadAnnouncementsAsync()
        {
            // Resetting the error state before each attempt is what lets the retry command clear a
            // previous failure message.
            IsError = false;
            ErrorMessage = string.Empty;
            IsLoading = true;

            try
            {
                var announcements = await GetAnnouncementsPosts();

                // An empty list covers both a feed with no posts and any non-HTTP error inside
                // GetAnnouncementsPosts, which returns an empty list instead of throwing; both
                // show the no-posts message.
                if (announcements.Count == 0)
                {
                    IsError = true;
                    ErrorMessage = Resources.ResourceManager.GetString("Announcements_NoPostsAvailable", Resources.Culture);
                    return;
                }

                // Load images for announcements
                foreach (var announcement in announcements)
                {
                    // Images are awaited one at a time and the list is published only after all of
                    // them, so the view receives items whose bitmaps are already set.
                    await announcement.LoadImageAsync(_cacheDirectory);
                }

                AnnouncementsList = announcements;
            }
            catch (HttpRequestException ex)
            {
                // 302 Found is the status GetAnnouncementsPosts uses for maintenance; any other
                // HTTP failure, including a network error without a status code, gets the generic
                // fetch-failed message.
                if (ex.StatusCode == HttpStatusCode.Found)
                {
                    ErrorMessage = Resources.ResourceManager.GetString("Announcements_TemporarilyUnavailableDueToMaintenance", Resources.Culture);
                }
                else
                {
                    ErrorMessage = Resources.ResourceManager.GetString("Announcements_FailedToFetch", Resources.Culture);
                }
                Console.Error.WriteLine($"HttpRequestException in LoadAnnouncementsAsync: {ex.Message}");
                IsError = true;
            }
            catch (Exception ex)
            {
                // Any other exception thrown while fetching or loading images ends here with the
                // generic loading error, and no list is published.
                Console.Error.WriteLine($"Error loading announcements: {ex.Message}");
                IsError = true;
                ErrorMessage = Resources.ResourceManager.GetString("Announcements_ErrorWhileLoading", Resources.Culture);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task<List<AnnouncementsItem>> GetAnnouncementsPosts()
        {
            string url = $"https://launcher.example/announcements_posts_json.php";
            // HTTP errors are logged and rethrown so the caller can tell maintenance from other
            // failures; every other exception is logged and turned into an empty list.
            try
            {
                using (var response = await NetworkService.Instance.GetAsync(url))
                {
                    // A 302 response is treated as the maintenance signal and thrown with its
                    // status code, so the caller can pick the maintenance message.
                    if (response.StatusCode == HttpStatusCode.Found)
                    {
                        throw new HttpRequestException("Service is under maintenance.", null, response.StatusCode);
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"Request failed with status code: {response.StatusCode}", null, response.StatusCode);
                    }

                    string json = await response.Content.ReadAsStringAsync();
                    // A JSON body of null deserializes to null, which becomes an empty list;
                    // malformed JSON throws and is caught below as a general exception.
                    return JsonConvert.DeserializeObject<List<AnnouncementsItem>>(json) ?? new();
                }
            }
            catch (HttpRequestException ex)
            {
                Console.Error.WriteLine($"HttpRequestException in GetAnnouncementsPosts: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"General exception in GetAnnouncementsPosts: {ex.Message}");
                return new();
            }
        }

        /// <summary>
        /// Each read of this property creates a new RelayCommand that calls OpenLink with the bound
        /// string.
        /// </summary>
        public ICommand OpenLinkCommand => new RelayCommand<string>(OpenLink);

        /// <summary>
        /// Null or empty URLs are ignored; any other value is passed to
        /// ExternalLinkService.TryOpenAllowedHttpUrl.
        /// </summary>
        public void OpenLink(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                ExternalLinkService.TryOpenAllowedHttpUrl(url);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes every item, which frees its bitmap, before dropping the list; the error message
        /// field is then cleared without a notification, since the handlers are already gone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    if (_announcementsList != null)
                    {
                        foreach (var item in _announcementsList)
                        {
                            item?.Dispose();
                        }
                        _announcementsList.Clear();
                        _announcementsList = null;
                    }
                    
                    // Clear event handlers
                    PropertyChanged = null;
                    
                    // Clear command reference
                    RetryCommand = null;
                    
                    // Clear string references
                    _errorMessage = null;
                }

                _disposed = true;
            }
        }
    }
}
