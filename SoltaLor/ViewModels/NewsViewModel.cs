/*
 * Loads a news feed for display, turns it into bindable items, and keeps the view's layout,
 * loading and error state in step with it. A load fetches and parses the feed and publishes it
 * through NewsList, which also derives the featured subset. It then starts a bounded background
 * download of remote images, whose bitmaps are handed to items on the UI thread. A failed load
 * schedules its own reload with growing delays, and a successful one clears that schedule.
 * Disposal cancels the reload and the image work and disposes every item; work that finishes later
 * checks the disposed flag and discards its results.
 */
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using System.Globalization;
using SoltaLor.Services;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;

namespace SoltaLor.ViewModels
{
    /// <summary>
    /// The load command, the retry command and the reload timer all go through LoadNews, where
    /// _loadSync and _loadTask let only one load run at a time. Property change events are raised
    /// on whichever thread sets the property, so background image work marshals to the UI
    /// dispatcher before touching bound state.
    /// </summary>
    public class NewsViewModel : System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        // ===================== RESOURCE STRINGS =====================
        public string LoadingText => Assets.Resources.Resources.LoadingNews;
        public string ReadMoreButton => Assets.Resources.Resources.READMORE;
        public string Greeting => Assets.Resources.Resources.LatestNews;
        /// <summary>
        /// Looks the key up in the current resource culture on every read, so these titles follow a
        /// culture change. A missing key gives an empty string rather than null.
        /// </summary>
        private static string GetResourceString(string key)
            => Assets.Resources.Resources.ResourceManager.GetString(key, Assets.Resources.Resources.Culture) ?? string.Empty;
        /// <summary>
        /// Fallback titles used when a feed entry has no title or subject; each reads its own
        /// resource key.
        /// </summary>
        private static string DefaultPostTitle => GetResourceString("NoTitle");
        private static string DefaultWeekendPromoTitle => GetResourceString("DefaultWeekendPromoTitle");
        private static string DefaultHappyHourTitle => GetResourceString("DefaultHappyHourTitle");
        private static string DefaultDiamondsPromoTitle => GetResourceString("DefaultDiamondsPromoTitle");
        private static string DefaultMaintenanceTitle => GetResourceString("DefaultMaintenanceTitle");
        private static string DefaultRotationPromoTitle => GetResourceString("DefaultRotationPromoTitle");
        private static string DefaultEventTitle => GetResourceString("DefaultEventTitle");

        // ===================== CONSTRUCTION =====================
        private bool _disposed = false;
        /// <summary>
        /// Guards the check-and-start of _loadTask, so two callers racing into LoadNews cannot both
        /// start a fetch.
        /// </summary>
        private readonly object _loadSync = new object();
        /// <summary>
        /// Feed source. The public constructor leaves this to FetchNewsItems; the internal
        /// constructor lets a caller supply another source, for example one that returns prepared
        /// items.
        /// </summary>
        private readonly Func<Task<List<NewsItem>>>? _fetchNewsItems;
        /// <summary>
        /// Folder the image helper uses for cached downloads. The path is kept even when creating
        /// the folder failed.
        /// </summary>
        private readonly string _cacheDirectory;
        /// <summary>
        /// The in-flight or most recent load; LoadNews hands it back to callers while it is
        /// unfinished.
        /// </summary>
        private Task? _loadTask;
        /// <summary>
        /// Background image batch. It and its cancellation source below are replaced together and
        /// swapped out atomically in CancelBackgroundImageLoading.
        /// </summary>
        private Task? _imageLoadTask;
        private CancellationTokenSource? _imageLoadCts;

        /// <summary>
        /// Wait before each automatic reload after a failed load. It is indexed by the count of
        /// consecutive failures and clamped to the last entry, so failures wait 30 s, 60 s, 2 min,
        /// then 5 min for the fourth and every later one. An empty array turns automatic reloading
        /// off.
        /// </summary>
        internal TimeSpan[] AutoRetryDelays { get; set; } =
        {
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(60),
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(5)
        };

        /// <summary>
        /// Delay schedule passed to ContentImageRetry for each background image batch; it can be
        /// replaced inside the assembly.
        /// </summary>
        internal IReadOnlyList<TimeSpan> ImageRetryDelays { get; set; } = ContentImageRetry.DefaultDelays;
        /// <summary>
        /// Cancels the feed request when it has not completed within 20 seconds.
        /// </summary>
        private static readonly TimeSpan NewsRequestTimeout = TimeSpan.FromSeconds(20);

        public NewsViewModel()
            : this(null)
        {
        }

        /// <summary>
        /// A null delegate selects FetchNewsItems. A failure to create the cache folder is only
        /// logged, so construction still succeeds and image loading later receives the same path.
        /// </summary>
        internal NewsViewModel(Func<Task<List<NewsItem>>>? fetchNewsItems)
        {
            _cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenroMex", "ImageCache");
            try
            {
                Directory.CreateDirectory(_cacheDirectory);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[NEWS] Image cache directory is unavailable: {ex.Message}");
            }
            _fetchNewsItems = fetchNewsItems ?? FetchNewsItems;

            // Both the load and the retry commands call the same LoadNews, so using either while a
            // load runs joins that load instead of starting a second one.
            LoadNewsCommand = new RelayCommand(async obj => await LoadNews());
            LoadImageForCurrentFeaturedItemCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<int>(async index => await LoadImageForCurrentFeaturedItem(index));
            OpenLinkCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<string>(url => OpenLink(url));
            RetryCommand = new RelayCommand(async obj => await LoadNews());
        }

        public Task LoadNews()
        {
            // Manual loads show the loading indicator and reset the error state; automatic reloads
            // do not (see LoadNewsCore).
            return LoadNews(isAutoRetry: false);
        }

        private Task LoadNews(bool isAutoRetry)
        {
            // After disposal this returns a completed task. An unfinished load is returned as is,
            // otherwise a new one is started. The lock covers only the synchronous start of
            // LoadNewsCore, up to its first await.
            lock (_loadSync)
            {
                if (_disposed)
                    return Task.CompletedTask;
                if (_loadTask != null && !_loadTask.IsCompleted)
                    return _loadTask;

                _loadTask = LoadNewsCore(isAutoRetry);
                return _loadTask;
            }
        }

        /// <summary>
        /// Cancels the previous image batch first, because its items are about to be replaced. An
        /// automatic reload leaves IsLoading, IsError and ErrorMessage alone until it has a result,
        /// so the error view stays up during the retry instead of switching to the spinner.
        /// </summary>
        private async Task LoadNewsCore(bool isAutoRetry)
        {
            CancelBackgroundImageLoading();
            if (!isAutoRetry)
            {
                IsLoading = true;
                IsError = false;
                ErrorMessage = string.Empty;
            }

            try
            {
                Console.WriteLine("[NEWS] Loading news");
                // The disposed check comes after the fetch because disposal can happen while it is
                // awaited. Items fetched after disposal are disposed here, since nothing else will
                // take ownership of them.
                var newsItems = await _fetchNewsItems!();

                if (_disposed)
                {
                    if (newsItems != null)
                    {
                        foreach (var item in newsItems)
                            item?.Dispose();
                    }
                    return;
                }

                // An automatic reload that yields nothing returns early. The finally block still
                // runs and, with IsError still true from the earlier failure, schedules the next
                // reload at the next longer delay. A manual load instead publishes the empty
                // result and shows the no-posts message.
                if (isAutoRetry && (newsItems == null || newsItems.Count == 0))
                    return;

                // Setting NewsList also rebuilds FeaturedNewsList, so the featured count logged
                // below belongs to this result.
                NewsList = newsItems;
                if (newsItems is { Count: > 0 })
                    StartBackgroundImageLoading(newsItems);

                // Checks the stored list rather than newsItems; a null result also counts as empty
                // here.
                if (_newsList == null || _newsList.Count == 0)
                {
                    IsError = true;
                    ErrorMessage = Assets.Resources.Resources.ResourceManager.GetString("News_NoPostsAvailable", Assets.Resources.Resources.Culture);
                    Console.WriteLine("[NEWS] No news items were returned");
                }
                else
                {
                    IsError = false;
                    ErrorMessage = string.Empty;
                    Console.WriteLine($"[NEWS] Successfully loaded {_newsList.Count} news items, {_featuredNewsList.Count} featured items");
                }
            }
            catch (HttpRequestException httpEx)
            {
                // The two resource key names are passed so the classifier can choose between them
                // from the exception. FetchNewsItems raises Found-status HttpRequestExceptions
                // both for a redirect reply and for an empty feed.
                ErrorMessage = TransportFailureClassifier.GetContentErrorMessage(
                    httpEx,
                    nameof(Assets.Resources.Resources.News_TemporarilyUnavailableDueToMaintenance),
                    nameof(Assets.Resources.Resources.News_FailedToFetch));
                IsError = true;
                Console.WriteLine($"[NEWS] HTTP error: {httpEx.Message}");
            }
            catch (ObjectDisposedException disposedEx)
            {
                // A disposed HTTP client is reported with the connection-unavailable message
                // rather than being classified.
                IsError = true;
                ErrorMessage = Assets.Resources.Resources.ResourceManager.GetString("ConnectionUnavailable", Assets.Resources.Resources.Culture);
                Console.WriteLine($"[NEWS] HTTP client unavailable: {disposedEx.Message}");
            }
            catch (Exception exx)
            {
                // Any other failure is logged with its full stack trace and classified the same
                // way, with the try-again message as the second choice.
                Console.WriteLine($"[NEWS] Failed to load news: {exx}");
                IsError = true;
                ErrorMessage = TransportFailureClassifier.GetContentErrorMessage(
                    exx,
                    nameof(Assets.Resources.Resources.News_TemporarilyUnavailableDueToMaintenance),
                    nameof(Assets.Resources.Resources.News_ErrorWhileLoadingTryAgain));
            }
            finally
            {
                // After disposal nothing is raised or scheduled, because handlers and the reload
                // source have already been cleared. Otherwise every attempt (successful, failed,
                // or an empty automatic reload) clears IsLoading, raises LoadingCompleted and then
                // re-evaluates the reload schedule, in that order.
                if (!_disposed)
                {
                    IsLoading = false;
                    LoadingCompleted?.Invoke(this, EventArgs.Empty);
                    UpdateAutoRetry();
                }
            }
        }

        private void UpdateAutoRetry()
        {
            // Success resets the attempt counter, so the next failure starts again from the
            // shortest delay.
            if (!IsError)
            {
                _autoRetryAttempt = 0;
                CancelAutoRetry();
                return;
            }

            // Any pending reload is cancelled before a new one is scheduled, so at most one timer
            // is alive. Example: on the third consecutive failure the counter is 2, which picks
            // index 2 (2 min) and leaves the counter at 3. Every later failure stays on index 3 (5
            // min).
            CancelAutoRetry();
            if (AutoRetryDelays.Length == 0)
                return;

            var delay = AutoRetryDelays[Math.Min(_autoRetryAttempt, AutoRetryDelays.Length - 1)];
            _autoRetryAttempt++;

            var cancellation = new CancellationTokenSource();
            _autoRetryCts = cancellation;
            // Not awaited; RetryAfterDelayAsync catches its own exceptions, so none are left
            // unobserved.
            _ = RetryAfterDelayAsync(delay, cancellation.Token);
        }

        private async Task RetryAfterDelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            try
            {
                // The continuation runs on a pool thread, so the reload is marshalled to the UI
                // thread before LoadNews or any property setter runs.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                // The cancellation check after the delay stops a reload whose cancel arrived after
                // the delay finished but before dispatching. Passing isAutoRetry keeps the error
                // screen up while it runs.
                if (!_disposed && !cancellationToken.IsCancellationRequested)
                    await Dispatcher.UIThread.InvokeAsync(() => LoadNews(isAutoRetry: true));
            }
            catch (OperationCanceledException)
            {
                // A newer load state owns the next attempt.
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[NEWS] Automatic reload failed: {ex.Message}");
            }
        }

        private void CancelAutoRetry()
        {
            // Takes the source out atomically, so it is cancelled and disposed once even if two
            // paths cancel at the same time.
            var cancellation = Interlocked.Exchange(ref _autoRetryCts, null);
            if (cancellation == null) return;

            cancellation.Cancel();
            cancellation.Dispose();
        }

        /// <summary>
        /// Builds one flat list from the response, in this order: patch notes, announcements, event
        /// posts, then weekend, happy-hour, diamond, maintenance and rotation posts. Each entry
        /// becomes a NewsItem with a fallback title, and a failing entry is logged and skipped so
        /// one malformed post does not lose the rest. The list is then filtered and sorted by date,
        /// and an empty result becomes a maintenance error. Failures that are not
        /// HttpRequestException become an empty list unless the classifier reports the network as
        /// unavailable.
        /// </summary>
        private async Task<List<NewsItem>> FetchNewsItems()
        {
            string url = "https://launcher.example/news_posts_json.php";
            try
            {
                // The timeout source bounds the GetAsync call; both it and the response are
                // disposed when the method exits.
                using var requestCts = new CancellationTokenSource(NewsRequestTimeout);
                using var response = await NetworkService.Instance.GetAsync(url, requestCts.Token);

                // A 302 means the web service rejected or redirected the request
                // instead of returning the public news document.
                if (response.StatusCode == HttpStatusCode.Found)
                    throw new HttpRequestException("Service is under maintenance.", null, response.StatusCode);

                // Other non-success codes carry their status code in the exception, so the
                // classifier in LoadNewsCore can inspect it.
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Request failed with status code: {response.StatusCode}", null, response.StatusCode);

                var responseContent = await response.Content.ReadAsStringAsync();
                var responseData = JsonConvert.DeserializeObject<NewsResponse>(responseContent);

                var newsItems = new List<NewsItem>();

                if (responseData.PatchNotes != null)
                {
                    foreach (var patchNote in responseData.PatchNotes)
                    {
                        try
                        {
                            // Patch notes keep the default IsFeatured of true, so each one appears
                            // in the featured slider as well as in the list.
                            var newsItem = new NewsItem
                            {
                                Title = patchNote.Title ?? DefaultPostTitle,
                                Subtitle = patchNote.Subtitle,
                                Link = patchNote.Link,
                                Date = patchNote.Date,
                                PatchInfo = patchNote.PatchInfo
                            };

                            // Use the server path as-is when it is absolute.
                            if (!string.IsNullOrWhiteSpace(patchNote.FeaturedImageUrl) &&
                                Uri.IsWellFormedUriString(patchNote.FeaturedImageUrl, UriKind.Absolute))
                            {
                                // Only absolute URLs are kept. A relative or malformed one leaves
                                // ImageUrl null, so the item shows the placeholder image and
                                // neither image loader tries to download it.
                                newsItem.ImageUrl = patchNote.FeaturedImageUrl;
                            }

                            newsItems.Add(newsItem);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error processing patch note: {ex.Message}");
                        }
                    }
                }

                // Process announcements.
                if (responseData.Announcements != null)
                {
                    foreach (var announcement in responseData.Announcements)
                    {
                        try
                        {
                            // Announcements put Message into PatchInfo, whose setter derives the
                            // preview and card text. Like patch notes, they stay featured.
                            var newsItem = new NewsItem
                            {
                                Title = announcement.Title ?? DefaultPostTitle,
                                PatchInfo = announcement.Message,
                                Link = announcement.Link,
                                Date = announcement.Date,
                                IsAnnouncement = true
                            };

                            // Use the resolved image URL exactly as the backend returned it.
                            if (!string.IsNullOrWhiteSpace(announcement.FeaturedImageUrl) &&
                                Uri.IsWellFormedUriString(announcement.FeaturedImageUrl, UriKind.Absolute))
                            {
                                newsItem.ImageUrl = announcement.FeaturedImageUrl;
                            }

                            newsItems.Add(newsItem);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error processing announcement: {ex.Message}");
                        }
                    }
                }

                // Process the primary event post.
                if (responseData.EventPost != null)
                {
                    try
                    {
                        // The primary event comes first, then its additional events, all inside
                        // one try. AddEventToNewsList already catches per-event errors itself.
                        AddEventToNewsList(responseData.EventPost, newsItems);

                        if (responseData.EventPost.AdditionalEvents != null)
                        {
                            foreach (var additionalEvent in responseData.EventPost.AdditionalEvents)
                            {
                                AddEventToNewsList(additionalEvent, newsItems);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing event post: {ex.Message}");
                    }
                }

                // Process the weekend promo post.
                if (responseData.WeekendPromoPost != null)
                {
                    try
                    {
                        // Promo posts use a bundled logo as their image and have no ImageUrl, so
                        // the background loader skips them. IsFeatured is the inverse of
                        // IsResolved: an unresolved post also goes into the slider, a resolved one
                        // appears only as a card. If loading the logo throws, the catch drops the
                        // whole post.
                        var logoUri = new Uri("avares://SoltaLor/Assets/weekend_sale.png");
                        var logoImage = ImageHelper.LoadFromResource(logoUri);

                        var newsItem = new NewsItem
                        {
                            Title = responseData.WeekendPromoPost.Subject ?? DefaultWeekendPromoTitle,
                            PatchInfo = TrimMessage(responseData.WeekendPromoPost.Message),
                            Link = responseData.WeekendPromoPost.Link,
                            Date = responseData.WeekendPromoPost.Date,
                            ImageBitmap = logoImage,
                            IsAnnouncement = true,
                            IsFeatured = !responseData.WeekendPromoPost.IsResolved // false for cards
                        };

                        newsItems.Add(newsItem);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing weekend promo post: {ex.Message}");
                    }
                }

                // Process the Happy Hour post.
                if (responseData.HappyHourPost != null)
                {
                    try
                    {
                        // Same shape as the weekend promo above, with its own logo and fallback
                        // title.
                        var logoUri = new Uri("avares://SoltaLor/Assets/happy_hour.png");
                        var logoImage = ImageHelper.LoadFromResource(logoUri);

                        var newsItem = new NewsItem
                        {
                            Title = responseData.HappyHourPost.Subject ?? DefaultHappyHourTitle,
                            PatchInfo = TrimMessage(responseData.HappyHourPost.Message),
                            Link = responseData.HappyHourPost.Link,
                            Date = responseData.HappyHourPost.Date,
                            ImageBitmap = logoImage,
                            IsAnnouncement = true,
                            IsFeatured = !responseData.HappyHourPost.IsResolved // false for cards
                        };

                        newsItems.Add(newsItem);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing happy hour post: {ex.Message}");
                    }
                }

                // Process the diamond promotion post.
                if (responseData.DiamondsPromoPost != null)
                {
                    try
                    {
                        // Same shape as the weekend promo above, with its own logo and fallback
                        // title.
                        var logoUri = new Uri("avares://SoltaLor/Assets/diamond_promo.png");
                        var logoImage = ImageHelper.LoadFromResource(logoUri);

                        var newsItem = new NewsItem
                        {
                            Title = responseData.DiamondsPromoPost.Subject ?? DefaultDiamondsPromoTitle,
                            PatchInfo = TrimMessage(responseData.DiamondsPromoPost.Message),
                            Link = responseData.DiamondsPromoPost.Link,
                            Date = responseData.DiamondsPromoPost.Date,
                            ImageBitmap = logoImage,
                            IsAnnouncement = true,
                            IsFeatured = !responseData.DiamondsPromoPost.IsResolved // false for cards
                        };

                        newsItems.Add(newsItem);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing diamonds promo post: {ex.Message}");
                    }
                }

                // Process the maintenance post.
                if (responseData.MaintenancePost != null)
                {
                    foreach (var maintenancePost in responseData.MaintenancePost)
                    {
                        try
                        {
                            // Maintenance posts arrive as a collection, and each picks its logo
                            // from its resolved state. One failing post is skipped without
                            // affecting the others.
                            var logoUri = GetMaintenanceImageUri(maintenancePost.IsResolved);
                            var logoImage = ImageHelper.LoadFromResource(logoUri);

                            var newsItem = new NewsItem
                            {
                                Title = maintenancePost.Subject ?? DefaultMaintenanceTitle,
                                PatchInfo = TrimMessage(maintenancePost.Message),
                                Link = maintenancePost.Link,
                                Date = maintenancePost.Date,
                                ImageBitmap = logoImage,
                                IsAnnouncement = true,
                                IsFeatured = !maintenancePost.IsResolved // false for cards
                            };

                            newsItems.Add(newsItem);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error processing maintenance post: {ex.Message}");
                        }
                    }
                }

                // Process the rotation promo post.
                if (responseData.RotationPromoPost != null)
                {
                    try
                    {
                        // Same shape as the weekend promo above, with its own logo and fallback
                        // title.
                        var logoUri = new Uri("avares://SoltaLor/Assets/rotation_promo.png");
                        var logoImage = ImageHelper.LoadFromResource(logoUri);

                        var newsItem = new NewsItem
                        {
                            Title = responseData.RotationPromoPost.Subject ?? DefaultRotationPromoTitle,
                            PatchInfo = TrimMessage(responseData.RotationPromoPost.Message),
                            Link = responseData.RotationPromoPost.Link,
                            Date = responseData.RotationPromoPost.Date,
                            ImageBitmap = logoImage,
                            IsAnnouncement = true,
                            IsFeatured = !responseData.RotationPromoPost.IsResolved // false for cards
                        };

                        newsItems.Add(newsItem);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing rotation promo post: {ex.Message}");
                    }
                }

                // Sort newest first when dates are available.
                if (newsItems.Any())
                {
                    try
                    {
                        // Drops every item with a null or empty Date before sorting, so undated
                        // posts do not appear at all. Dates that fail to parse sort last as
                        // DateTime.MinValue. If sorting throws, the list is kept unsorted and
                        // unfiltered.
                        newsItems = newsItems
                            .Where(ni => !string.IsNullOrEmpty(ni.Date))
                            .OrderByDescending(ni => ParseApiDate(ni.Date))
                            .ToList();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error sorting news items: {ex.Message}");
                    }
                }

                // Preserve detailed transport failures from the request above;
                // this empty result is a deliberate news-service maintenance signal.
                if (newsItems.Count == 0)
                    throw new HttpRequestException("Service is under maintenance.", null, response.StatusCode == HttpStatusCode.OK ? HttpStatusCode.Found : response.StatusCode);

                // Reaching here means at least one dated item survived. When none did, the throw
                // above reports Found for a 200 reply and passes any other code through, so
                // LoadNewsCore sees it like the redirect case.
                return newsItems;
            }
            catch (HttpRequestException ex)
            {
                // Rethrown unchanged, including the ones raised above for redirects, bad status
                // codes and empty results.
                Console.WriteLine($"HttpRequestException in FetchNewsItems: {ex.Message}");
                throw; // Re-throw HTTP exceptions for proper handling.
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to fetch news items: {ex.Message}\nStack trace: {ex.StackTrace}");
                // Other failures, such as a JSON parse error or the request timeout's
                // cancellation, are rethrown only when the classifier says the network is
                // unavailable. Otherwise an empty list comes back, which a manual load shows as
                // the no-posts message.
                if (TransportFailureClassifier.IsNetworkUnavailable(ex))
                    throw;
                return new List<NewsItem>(); // Return an empty list as a last resort.
            }
        }

        /// <summary>
        /// Parses with the invariant culture and tolerates surrounding whitespace. Null or
        /// unparseable input yields DateTime.MinValue, so such items sort after every dated one in
        /// a descending sort.
        /// </summary>
        private static DateTime ParseApiDate(string? date)
        {
            if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsedDate))
                return DateTime.MinValue;

            return parsedDate;
        }

        // Helper keeps event parsing in one place.
        private void AddEventToNewsList(EventPost eventPost, List<NewsItem> newsItems)
        {
            // The bundled event icon is loaded as the starting bitmap in its own try, so a missing
            // icon leaves the item without an image instead of dropping it. ImageUrl is set only
            // for an http or https address and is otherwise null. Like promo posts, events are
            // featured while unresolved.
            try
            {
                Bitmap bitmap = null;
                var imageUri = GetRemoteImageUri(eventPost.Image);

                // Load the bundled event icon as the initial image.
                try
                {
                    bitmap = ImageHelper.LoadFromResource(new Uri("avares://SoltaLor/Assets/event.png"));
                }
                catch (Exception imgEx)
                {
                    Console.WriteLine($"Failed to load default event image: {imgEx.Message}");
                }

                var newsItem = new NewsItem
                {
                    Title = eventPost.Subject ?? DefaultEventTitle,
                    PatchInfo = TrimMessage(eventPost.Message),
                    Link = eventPost.Link,
                    Date = eventPost.Date,
                    ImageUrl = imageUri?.AbsoluteUri,
                    ImageBitmap = bitmap,
                    IsAnnouncement = true,
                    IsFeatured = !eventPost.IsResolved // false for cards
                };

                newsItems.Add(newsItem);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error processing event: {eventPost.Subject} - {ex.Message}");
            }
        }

        private void StartBackgroundImageLoading(List<NewsItem> newsItems)
        {
            // Cancels any running batch first, so two batches never write into the same items. The
            // new source is stored before the task starts, so a later CancelBackgroundImageLoading
            // can reach it.
            CancelBackgroundImageLoading();

            var cancellation = new CancellationTokenSource();
            Interlocked.Exchange(ref _imageLoadCts, cancellation);

            _imageLoadTask = LoadImagesInBackgroundAsync(newsItems, cancellation.Token);
            // With NotOnRanToCompletion and NotOnCanceled, the continuation runs only when the
            // batch faults, and it logs the root exception. A cancelled batch stays silent.
            _imageLoadTask.ContinueWith(task =>
                    Console.WriteLine($"[NEWS] Background image loading failed: {task.Exception?.GetBaseException().Message}"),
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private void CancelBackgroundImageLoading()
        {
            // Both fields are swapped to null atomically, so a second caller finds nothing to
            // cancel. The source is cancelled at once but disposed only after the task has
            // finished (or immediately when none is running), so the running batch is not left
            // holding a token from a disposed source.
            var cancellation = Interlocked.Exchange(ref _imageLoadCts, null);
            var imageLoadTask = Interlocked.Exchange(ref _imageLoadTask, null);
            if (cancellation == null)
                return;

            cancellation.Cancel();
            if (imageLoadTask == null || imageLoadTask.IsCompleted)
            {
                cancellation.Dispose();
                return;
            }

            imageLoadTask.ContinueWith(_ => cancellation.Dispose(),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private async Task LoadImagesInBackgroundAsync(IEnumerable<NewsItem> newsItems, CancellationToken cancellationToken)
        {
            // At most four downloads run at once; the gate is shared by every item in this batch
            // and disposed when the batch ends. Only items with a non-blank ImageUrl are passed
            // on, and an item counts as done once it has a bitmap. The list is copied with ToList,
            // so later changes to the source collection do not affect this batch.
            using var concurrencyGate = new SemaphoreSlim(4, 4);
            await ContentImageRetry.LoadUntilCompleteAsync(
                newsItems.Where(item => item != null && !string.IsNullOrWhiteSpace(item.ImageUrl)).ToList(),
                item => item.ImageBitmap != null,
                item => LoadNewsItemImageAsync(item, concurrencyGate, cancellationToken),
                ImageRetryDelays,
                cancellationToken).ConfigureAwait(false);
        }

        private async Task LoadNewsItemImageAsync(NewsItem item, SemaphoreSlim concurrencyGate, CancellationToken cancellationToken)
        {
            // The wait is outside the try, so a cancellation during the wait exits without a
            // Release for a slot that was never taken.
            await concurrencyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // While bitmap is non-null this method owns it, and the finally disposes it; handing
            // it to the item sets it to null. A decoded image discarded because of disposal or
            // cancellation is therefore freed rather than left open.
            Bitmap? bitmap = null;
            try
            {
                // A URL that is not absolute is skipped without logging.
                if (!Uri.TryCreate(item.ImageUrl, UriKind.Absolute, out var imageUri))
                    return;

                // Download and decode outside the UI thread; only publish completed bitmaps.
                bitmap = await ImageHelper.LoadFromWebOrCache(imageUri, _cacheDirectory, cancellationToken).ConfigureAwait(false);
                if (bitmap == null || _disposed || cancellationToken.IsCancellationRequested)
                    return;

                // On the UI thread the bitmap is published directly. Otherwise the method waits on
                // the dispatcher call, so the finally (gate release and bitmap cleanup) runs only
                // after publishing is done.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    PublishDecodedImage();
                    return;
                }

                await Dispatcher.UIThread.InvokeAsync(PublishDecodedImage);

                void PublishDecodedImage()
                {
                    // Checked again on the UI thread, because disposal or cancellation may have
                    // happened while the call was queued.
                    if (bitmap == null || _disposed || cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // The setter disposes the item's previous bitmap, such as a bundled event
                    // icon, and raises the DisplayImage and AmbientImage changes.
                    item.ImageBitmap = bitmap;
                    bitmap = null;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Navigation or a manual refresh replaced this batch.
            }
            catch (Exception ex)
            {
                // Also receives an OperationCanceledException not caused by this batch's token,
                // because the filter above matches only when that token is cancelled.
                Console.WriteLine($"[NEWS] Failed to load image for '{item.Title}': {ex.Message}");
            }
            finally
            {
                bitmap?.Dispose();
                concurrencyGate.Release();
            }
        }

        private static Uri? GetRemoteImageUri(string? imageUrl)
        {
            // Ignore relative/local paths here; remote cards need a real HTTP URL.
            if (Uri.TryCreate(imageUrl, UriKind.Absolute, out var imageUri)
                && (imageUri.Scheme == Uri.UriSchemeHttp || imageUri.Scheme == Uri.UriSchemeHttps))
            {
                // Uri.Scheme is always lowercase, so an uppercase scheme in the input still
                // matches these constants.
                return imageUri;
            }

            return null;
        }

        // Trim long messages for preview.
        private string TrimMessage(string? message, int maxWords = 6000)
        {
            // Null, empty or whitespace input comes back unchanged. Words are split on spaces
            // only, so tabs and newlines do not separate words. Example with maxWords 3: "a b c d"
            // becomes "a b c..." while "a b c" is returned as is. Trimmed text is rejoined with
            // single spaces, so its original spacing is lost; untrimmed text keeps it.
            if (string.IsNullOrWhiteSpace(message)) return message;

            var words = message.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Length <= maxWords
                ? message
                : string.Join(" ", words.Take(maxWords)) + "...";
        }

        private static Uri GetMaintenanceImageUri(bool isResolved)
        {
            // Resolved maintenance gets the completed logo, active maintenance the basic one.
            return isResolved
                ? new Uri("avares://SoltaLor/Assets/Maintenance-completed.png")
                : new Uri("avares://SoltaLor/Assets/Maintenance-basic.png");
        }


        // Loads the featured item image for the currently selected page/index.
        private async Task LoadImageForCurrentFeaturedItem(int index)
        {
            // Negative or out-of-range indexes, and a null featured list after disposal, do
            // nothing. Only items with a URL and no bitmap yet are loaded, so repeated calls for
            // the same slide do not download again.
            if (_featuredNewsList != null && index >= 0 && _featuredNewsList.Count > index)
            {
                var item = _featuredNewsList[index];
                if (!string.IsNullOrEmpty(item.ImageUrl) && item.ImageBitmap == null)
                {
                    try
                    {
                        if (Uri.IsWellFormedUriString(item.ImageUrl, UriKind.Absolute))
                        {
                            // No cancellation token is passed, and the continuation resumes on the
                            // calling context, so the bitmap is assigned there. The change is then
                            // announced under an indexer-style name, so listeners matching that
                            // exact string can refresh a single entry.
                            item.ImageBitmap = await ImageHelper.LoadFromWebOrCache(
                                new Uri(item.ImageUrl),
                                _cacheDirectory);

                            // Notify the view so it can redraw just this featured entry.
                            OnPropertyChanged($"FeaturedNewsList[{index}]");
                        }
                        else
                        {
                            Console.WriteLine($"Invalid image URL format for {item.Title}: {item.ImageUrl}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Clearing ImageUrl also makes later calls for this index skip the item.
                        Console.WriteLine($"Error loading image for {item.Title}: {ex.Message}");
                        // Clear a broken URL so the styled title fallback can render instead.
                        item.ImageUrl = null;
                    }
                }
            }
        }

        private void OpenLink(string url)
        {
            // ExternalLinkService decides whether the URL is opened; its result is ignored here.
            ExternalLinkService.TryOpenAllowedHttpUrl(url);
        }

        // ===================== LAYOUT HELPERS =====================
        private int _columnCount = 2;
        /// <summary>
        /// Starts at OPTIMAL_ITEM_WIDTH (300) and returns to it when UpdateColumnCount fails.
        /// </summary>
        private double _itemWidth = OPTIMAL_ITEM_WIDTH;
        private const double MIN_ITEM_WIDTH = 250;
        private const double OPTIMAL_ITEM_WIDTH = 300;
        /// <summary>
        /// Upper bound on the card width computed in UpdateColumnCount.
        /// </summary>
        private const double MAX_ITEM_WIDTH = 350;
        private const double MARGIN = 40;
        private const double ITEM_SPACING = 20;
        private const string VIEW_NAME = "NewsViewModel";
        private double _lastWidth = 0;
        private DateTime _lastUpdateTime = DateTime.MinValue;
        private const int UPDATE_THROTTLE_MS = 100;

        // ===================== NAVIGATION STATE =====================
        // Default to the first card so persistent view instances open in a sane state.
        private int _selectedIndex = 0;
        /// <summary>
        /// Index of the selected card; it starts at the first card and raises a change only when
        /// the value differs.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex != value)
                {
                    _selectedIndex = value;
                    OnPropertyChanged(nameof(SelectedIndex));
                }
            }
        }

        public double ItemWidth
        {
            get => _itemWidth;
            private set
            {
                // Changes of one pixel or less are ignored. UpdateColumnCount writes the field
                // directly and bypasses this setter.
                if (Math.Abs(_itemWidth - value) > 1) // Trigger only on a visible width change.
                {
                    _itemWidth = value;
                    OnPropertyChanged(nameof(ItemWidth));
                }
            }
        }

        /// <summary>
        /// Also raises ItemWidth and NewsList, so bindings that size cards or regenerate the list
        /// re-evaluate. UpdateColumnCount writes the field directly and raises only ItemWidth and
        /// ColumnCount.
        /// </summary>
        public int ColumnCount
        {
            get => _columnCount;
            private set
            {
                if (_columnCount != value)
                {
                    _columnCount = value;
                    OnPropertyChanged(nameof(ColumnCount));
                    OnPropertyChanged(nameof(ItemWidth));
                    OnPropertyChanged(nameof(NewsList));
                }
            }
        }

        /// <summary>
        /// Re-raises both layout properties with their current values, without recomputing
        /// anything.
        /// </summary>
        public void RefreshLayoutBindings()
        {
            OnPropertyChanged(nameof(ItemWidth));
            OnPropertyChanged(nameof(ColumnCount));
        }

        public void UpdateColumnCount(double width)
        {
            try
            {
                // The available width is the given width minus the item spacing, clamped at zero;
                // the column count then steps up at 600, 900 and 1200.
                double availableWidth = width - ITEM_SPACING;
                if (availableWidth < 0) availableWidth = 0;

                int newColumnCount;
                if (availableWidth <= 600)
                    newColumnCount = 2;
                else if (availableWidth <= 900)
                    newColumnCount = 3;
                else if (availableWidth <= 1200)
                    newColumnCount = 4;
                else
                    newColumnCount = 5;

                // Example: width 1000 gives 980 available and four columns, so 980 / 4 - 10 = 235.
                double newItemWidth = (availableWidth / newColumnCount) - 10;

                // Fall back to as many columns as fit when cards would get narrower than 200px.
                if (newItemWidth < 200)
                {
                    // Example: width 300 gives 280 available and two columns of 130, which is
                    // under 200, so 280 / 200 gives one column of 270. Math.Max keeps at least one
                    // column: width 100 gives one column of 70.
                    newColumnCount = Math.Max(1, (int)(availableWidth / 200));
                    newItemWidth = (availableWidth / newColumnCount) - 10;
                }

                // Example: width 2000 gives 1980 available and five columns of 386, capped to 350.
                if (newItemWidth > MAX_ITEM_WIDTH)
                    newItemWidth = MAX_ITEM_WIDTH;

                // Raises changes only when the width moved by more than a pixel or the column
                // count changed. Either way a timestamped log line is written.
                if (Math.Abs(_itemWidth - newItemWidth) > 1 || _columnCount != newColumnCount)
                {
                    Console.WriteLine($"[NEWS_COLUMNS] UpdateColumnCount({width:F1}): availableWidth={availableWidth:F1} columns {_columnCount} -> {newColumnCount}, itemWidth {_itemWidth:F1} -> {newItemWidth:F1} [{DateTime.Now:HH:mm:ss.fff}]");
                    _itemWidth = newItemWidth;
                    _columnCount = newColumnCount;
                    OnPropertyChanged(nameof(ItemWidth));
                    OnPropertyChanged(nameof(ColumnCount));
                }
                else
                {
                    Console.WriteLine($"[NEWS_COLUMNS] UpdateColumnCount({width:F1}): no change (columns={_columnCount}, itemWidth={_itemWidth:F1}) [{DateTime.Now:HH:mm:ss.fff}]");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[NEWS_COLUMNS] UpdateColumnCount({width:F1}) threw, falling back to defaults: {ex.Message}");
                // On an exception, falls back to two columns at 300 and also raises NewsList.
                _itemWidth = OPTIMAL_ITEM_WIDTH;
                _columnCount = 2;

                OnPropertyChanged(nameof(ItemWidth));
                OnPropertyChanged(nameof(ColumnCount));
                OnPropertyChanged(nameof(NewsList));
            }
        }

        // ===================== DATA BINDING =====================
        private List<NewsItem>? _newsList;
        /// <summary>
        /// Compared by reference, so assigning the same instance raises nothing and does not
        /// rebuild the featured list. The featured list holds the non-null items with IsFeatured
        /// true, in NewsList order, and a null NewsList gives an empty featured list rather than
        /// null.
        /// </summary>
        public List<NewsItem>? NewsList
        {
            get => _newsList;
            set
            {
                if (_newsList != value)
                {
                    _newsList = value;
                    _featuredNewsList = _newsList?.Where(item => item != null && item.IsFeatured)?.ToList() ?? new List<NewsItem>();
                    OnPropertyChanged(nameof(NewsList));
                    OnPropertyChanged(nameof(FeaturedNewsList));
                    OnPropertyChanged(nameof(HasFeaturedNews));
                }
            }
        }

        /// <summary>
        /// Null only after disposal.
        /// </summary>
        private List<NewsItem> _featuredNewsList = new List<NewsItem>();
        public List<NewsItem> FeaturedNewsList => _featuredNewsList;
        /// <summary>
        /// False when the featured list is empty or, after disposal, null.
        /// </summary>
        public bool HasFeaturedNews => _featuredNewsList?.Count > 0;

        // ===================== UI STATE =====================
        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading)); // Visibility depends on loading plus content state.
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

        private string? _errorMessage;
        public string? ErrorMessage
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
        /// Source of the pending reload timer; only UpdateAutoRetry sets it and CancelAutoRetry
        /// clears it.
        /// </summary>
        private CancellationTokenSource? _autoRetryCts;
        /// <summary>
        /// Count of consecutive failed loads, used as the index into AutoRetryDelays.
        /// </summary>
        private int _autoRetryAttempt;

        // ===================== COMMANDS =====================
        public RelayCommand RetryCommand { get; private set; }
        public RelayCommand LoadNewsCommand { get; private set; }
        public CommunityToolkit.Mvvm.Input.RelayCommand<int> LoadImageForCurrentFeaturedItemCommand { get; private set; }
        public CommunityToolkit.Mvvm.Input.RelayCommand<string> OpenLinkCommand { get; private set; }

        // ===================== EVENTS =====================
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raised after each load attempt that finishes before disposal, whether it succeeded or
        /// not.
        /// </summary>
        public event EventHandler? LoadingCompleted;

        /// <summary>
        /// Handlers run synchronously on the caller's thread.
        /// </summary>
        protected virtual void OnPropertyChanged(string? propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        // ===================== DISPOSAL =====================
        protected virtual void Dispose(bool disposing)
        {
            // A second call does nothing. The reload timer and the image batch are stopped first,
            // so neither publishes into items that are being disposed. Then the items are
            // disposed, the lists cleared, and the handlers and commands dropped.
            if (!_disposed && disposing)
            {
                CancelAutoRetry();
                CancelBackgroundImageLoading();

                // Dispose all loaded image resources
                if (_newsList != null)
                {
                    foreach (var item in _newsList)
                    {
                        item?.Dispose();
                    }
                    _newsList.Clear();
                    _newsList = null;
                }

                _featuredNewsList?.Clear();
                _featuredNewsList = null;

                // Clear event handlers to prevent memory leaks
                PropertyChanged = null;
                LoadingCompleted = null;

                // Clear commands
                LoadNewsCommand = null;
                LoadImageForCurrentFeaturedItemCommand = null;
                OpenLinkCommand = null;
                RetryCommand = null;
                _errorMessage = null;
            }
            // Set outside the check, so a non-disposing call also marks the instance; in-flight
            // loads and image work then discard their results.
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // ===================== MODELS =====================
        public class NewsItem : System.ComponentModel.INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// A NewsItem owns its bitmaps. ImageBitmap and the derived ambient thumbnail are
            /// disposed when replaced or when the item is disposed, so a bitmap given to one item
            /// must not be shared with another or disposed by the caller. After disposal the item
            /// raises no property change events.
            /// </summary>
            private bool _disposed = false;
            private bool _isDescVisible;
            private string? _subtitle;
            private string? _patchInfo;
            private string? _patchInfoPreview;
            private string? _patchInfoCardText;
            /// <summary>
            /// Pixel size of the small ambient thumbnail derived from ImageBitmap.
            /// </summary>
            private static readonly Avalonia.PixelSize AmbientPixelSize = new(64, 36);
            private Bitmap? _ambientImage;
            private Bitmap? _imageBitmap;

            public bool IsDescVisible
            {
                get => _isDescVisible;
                set
                {
                    if (_isDescVisible != value)
                    {
                        _isDescVisible = value;
                        OnPropertyChanged(nameof(IsDescVisible));
                    }
                }
            }

            public string? Subtitle
            {
                get => _subtitle;
                set
                {
                    if (_subtitle != value)
                    {
                        // Stores the text after removing unrenderable characters, but sets
                        // IsDescVisible from the raw value, so a whitespace-only subtitle hides
                        // the description. The comparison is against the stored text, so assigning
                        // the same raw value again raises a change when stripping altered it.
                        _subtitle = SoltaLor.Controls.EmojiText.StripUnrenderable(value);
                        OnPropertyChanged(nameof(Subtitle));
                        IsDescVisible = !string.IsNullOrWhiteSpace(value);
                    }
                }
            }

            public bool IsAnnouncement { get; set; }
            public string Title { get; set; }
            public string? Link { get; set; }
            public string? Date { get; set; }
            public string? PatchInfo
            {
                get => _patchInfo;
                set
                {
                    if (_patchInfo == value) return;
                    _patchInfo = value;
                    // The teaser and the single-paragraph card text are recomputed on every
                    // change, so PatchInfoPreview and PatchInfoCardText always match PatchInfo;
                    // all three changes are then raised.
                    _patchInfoPreview = UiTextFormatter.BuildTeaser(value, 900);
                    // Store text that already respects announcement paragraphs. Avoid binding the
                    // rich converted RunCollection directly because its control reuse can be unstable.
                    _patchInfoCardText = UiTextFormatter.ToSingleParagraph(value);
                    OnPropertyChanged(nameof(PatchInfo));
                    OnPropertyChanged(nameof(PatchInfoPreview));
                    OnPropertyChanged(nameof(PatchInfoCardText));
                }
            }
            public string? PatchInfoPreview => _patchInfoPreview;
            public string? PatchInfoCardText => _patchInfoCardText;
            public string? ImageUrl { get; set; }

            /// <summary>
            /// Never null: it shows the shared placeholder while there is no bitmap.
            /// </summary>
            public Avalonia.Media.IImage DisplayImage => _imageBitmap ?? ContentImagePlaceholder.Image;
            public Bitmap? AmbientImage
            {
                get
                {
                    // Created on first read and cached until ImageBitmap changes; it stays null
                    // while there is no bitmap.
                    if (_ambientImage is null && _imageBitmap is not null)
                    {
                        _ambientImage = _imageBitmap.CreateScaledBitmap(AmbientPixelSize, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
                    }

                    return _ambientImage;
                }
            }

            public Bitmap? ImageBitmap
            {
                get => _imageBitmap;
                set
                {
                    // Compared by reference. Replacing the bitmap, even with null, disposes the
                    // old one and the cached thumbnail first, so a caller must not keep using the
                    // bitmap it replaced.
                    if (_imageBitmap != value)
                    {
                        _imageBitmap?.Dispose(); // Dispose loaded bitmaps explicitly.
                        _imageBitmap = value;
                        _ambientImage?.Dispose();
                        _ambientImage = null;
                        OnPropertyChanged(nameof(ImageBitmap));
                        OnPropertyChanged(nameof(DisplayImage));
                        OnPropertyChanged(nameof(AmbientImage));
                    }
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// Suppressed once the item is disposed.
            /// </summary>
            protected void OnPropertyChanged(string propertyName)
            {
                if (!_disposed)
                {
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                }
            }

            protected virtual void Dispose(bool disposing)
            {
                // Handlers are cleared first, so the property resets below raise nothing. Setting
                // Subtitle to null also sets IsDescVisible to false.
                if (!_disposed && disposing)
                {
                    // Clear event handlers to prevent memory leaks
                    PropertyChanged = null;

                    // Dispose bitmap resources
                    _imageBitmap?.Dispose();
                    _imageBitmap = null;
                    _ambientImage?.Dispose();
                    _ambientImage = null;

                    // Clear string references
                    Title = null;
                    Subtitle = null;
                    Link = null;
                    Date = null;
                    PatchInfo = null;
                    ImageUrl = null;
                }
                _disposed = true;
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Defaults to true. Parsing sets it false only for resolved promo, maintenance and
            /// event posts, so only those are left out of FeaturedNewsList.
            /// </summary>
            public bool IsFeatured { get; set; } = true; // true for the featured slider item.
        }
    }
}
