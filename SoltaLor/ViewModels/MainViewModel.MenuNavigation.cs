/*
 * Runs the launcher's main menu and its network-backed extras: it builds the fixed menu, loads a
 * timed promo banner, tracks whether legal documents have unseen updates, and switches the content
 * view when items are clicked. It also fetches the wbp checksum and executable from a list of
 * mirrors, verifying each download. The mirror that last succeeded is kept in
 * _preferredPatchProvider, so the file download tries it first. Network-dependent menu setup runs
 * at most once at a time, guarded by an interlocked flag, and is marked done only after a
 * successful run. Shared view state is _currentView and a single lazily created addons view model
 * that every AddonsView reuses.
 */
using Avalonia.Collections;
using Avalonia.Media;
using SoltaLor.Assets.Resources;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Avalonia;
using System;
using Avalonia.Threading;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;
using System.IO.Pipes;
using System.Globalization;
using Avalonia.Platform.Storage;
using Avalonia.Controls.ApplicationLifetimes;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO;
using Avalonia.Controls;
using System.Text.Json;
using System.Collections.Generic;
using Microsoft.Win32;
using SoltaLor.Services;
using AlteRio.Downloads;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;
using SoltaLor.Controls;
using SoltaLor.Views;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Principal;
using LoadingIndicators.Avalonia;

namespace SoltaLor.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Tries each mirror candidate in order and returns the first checksum that passes every
        /// check. Any per-mirror failure is logged and the next candidate is tried, so one bad
        /// mirror never ends the call. Only cancellation of the caller's token, or failure of every
        /// mirror, escapes.
        /// </summary>
        private async Task<string> DownloadWbpMetadataAsync(CancellationToken cancellationToken)
        {
            // Holds the most recent per-mirror exception so the final error can carry it as its
            // inner exception.
            Exception lastFailure = null;
            foreach (DownloadRequestCandidate candidate in DownloadMirrorCatalog.BuildCandidates(
                DownloadContentRoot.Launcher,
                "wbp/version.txt",
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                0))
            {
                try
                {
                    using HttpResponseMessage response = await NetworkService.Instance.HttpClient
                        .GetAsync(candidate.Uri, cancellationToken);
                    // A mirror is rejected when the status is not exactly 200, or when
                    // IsExpectedResponseUri rejects the final request URI (which can differ from
                    // candidate.Uri after redirects) for that mirror.
                    if (response.StatusCode != HttpStatusCode.OK
                        || !DownloadMirrorCatalog.IsExpectedResponseUri(
                            candidate.Mirror,
                            candidate.Uri,
                            response.RequestMessage?.RequestUri))
                    {
                        throw new InvalidDataException("Invalid WBP metadata response from " + candidate.ProviderName + ".");
                    }

                    string responseText = await response.Content.ReadAsStringAsync(cancellationToken);
                    // A mirror that serves an HTML page in place of the text file is treated as
                    // failed, not parsed.
                    if (LooksLikeHtmlResponse(responseText))
                    {
                        throw new InvalidDataException("HTML WBP metadata response from " + candidate.ProviderName + ".");
                    }

                    // The body is read as key=value and the second '='-separated segment is kept.
                    // For example, "md5=0123...ABCD" gives "0123...ABCD". A body with no '='
                    // throws IndexOutOfRangeException here, which the general catch below turns
                    // into a skip to the next mirror.
                    string value = responseText.Split('=')[1].Trim();
                    // Exactly 32 hex digits in either case are accepted. CalculateMD5 output is
                    // later compared case-insensitively, so lowercase metadata still matches.
                    if (!Regex.IsMatch(value, "^[A-Fa-f0-9]{32}$"))
                    {
                        throw new InvalidDataException("WBP metadata contains an invalid MD5.");
                    }

                    // Remembers this mirror's provider, which DownloadWbpFileAsync then moves to
                    // the front of its candidate list.
                    _preferredPatchProvider = candidate.Mirror.Provider;
                    return value;
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    // Rethrown only when this call's own token was cancelled. An
                    // OperationCanceledException raised any other way, such as an HTTP timeout,
                    // falls to the next catch and counts as one failed mirror.
                    throw;
                }
                catch (Exception exception)
                {
                    lastFailure = exception;
                    Console.WriteLine(
                        "WBP metadata failed on " + candidate.ProviderName + ": " + exception.Message);
                }
            }

            // Reached only after every candidate failed. If the candidate list was empty, the
            // inner exception is null.
            throw new HttpRequestException("All WBP metadata mirrors failed.", lastFailure);
        }

        /// <summary>
        /// Downloads the executable to destinationPath and accepts it only if its size and MD5
        /// match. On a bad mirror the partial file is deleted and the next mirror is tried.
        /// </summary>
        private async Task DownloadWbpFileAsync(
            string destinationPath,
            string expectedMd5,
            CancellationToken cancellationToken)
        {
            // OrderBy is a stable sort, so the preferred provider's candidates move to the front
            // and all others keep their catalog order. When no provider is preferred, every key is
            // 1 and the order is unchanged.
            IReadOnlyList<DownloadRequestCandidate> candidates = DownloadMirrorCatalog
                .BuildCandidates(
                    DownloadContentRoot.Launcher,
                    "wbp/wbp.exe",
                    expectedMd5,
                    0)
                .OrderBy(candidate => _preferredPatchProvider.HasValue
                    && candidate.Mirror.Provider == _preferredPatchProvider.Value
                    ? 0 : 1)
                .ToArray();
            Exception lastFailure = null;
            foreach (DownloadRequestCandidate candidate in candidates)
            {
                try
                {
                    using HttpResponseMessage response = await NetworkService.Instance.HttpClient.GetAsync(
                        candidate.Uri,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken);
                    // Same acceptance rule as the metadata request: status 200 and a final request
                    // URI that IsExpectedResponseUri accepts for the mirror.
                    if (response.StatusCode != HttpStatusCode.OK
                        || !DownloadMirrorCatalog.IsExpectedResponseUri(
                            candidate.Mirror,
                            candidate.Uri,
                            response.RequestMessage?.RequestUri))
                    {
                        throw new InvalidDataException("Invalid WBP response from " + candidate.ProviderName + ".");
                    }

                    // ResponseHeadersRead lets the headers arrive before the body, so the
                    // announced length is captured here and the body is streamed straight to disk
                    // rather than buffered in memory.
                    long? expectedLength = response.Content.Headers.ContentLength;
                    // FileMode.Create truncates any earlier file at the path, so each mirror
                    // attempt starts from an empty file.
                    using (Stream input = await response.Content.ReadAsStreamAsync(cancellationToken))
                    using (FileStream output = new FileStream(
                        destinationPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        8192,
                        true))
                    {
                        await input.CopyToAsync(output, cancellationToken);
                    }

                    // The file is rejected if it is empty, if it differs from a Content-Length the
                    // server sent, or if its MD5 differs from expectedMd5 in a case-insensitive
                    // comparison. A missing Content-Length skips only the length check.
                    long actualLength = new FileInfo(destinationPath).Length;
                    if (actualLength <= 0
                        || (expectedLength.HasValue && actualLength != expectedLength.Value)
                        || !CalculateMD5(destinationPath).Equals(expectedMd5, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("WBP verification failed on " + candidate.ProviderName + ".");
                    }

                    // The verified mirror becomes the preferred provider for later patch requests.
                    _preferredPatchProvider = candidate.Mirror.Provider;
                    return;
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    // Removes the partial or unverified file before the next mirror writes to the
                    // same path. Delete errors are swallowed so cleanup never hides the original
                    // failure.
                    lastFailure = exception;
                    try
                    {
                        if (File.Exists(destinationPath))
                        {
                            File.Delete(destinationPath);
                        }
                    }
                    catch
                    {
                    }

                    Console.WriteLine(
                        "WBP download failed on " + candidate.ProviderName + ": " + exception.Message);
                }
            }

            // The exception from the last failed mirror travels as the inner exception.
            throw new HttpRequestException("All WBP download mirrors failed.", lastFailure);
        }

        /// <summary>
        /// Runs the hashing on the thread pool, so reading a large file does not block the UI
        /// dispatcher.
        /// </summary>
        private Task<string> CalculateMd5OffUiThreadAsync(string filename) =>
            Task.Run(() => CalculateMD5(filename));

        /// <summary>
        /// Streams the whole file through MD5 and returns uppercase hex with the dashes removed.
        /// For the 16-byte digest this is always 32 characters, the same shape the metadata regex
        /// accepts.
        /// </summary>
        private string CalculateMD5(string filename)
        {
            using MD5 md5 = MD5.Create();
            using FileStream stream = File.OpenRead(filename);
            return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToUpperInvariant();
        }

        /// <summary>
        /// Stores the view that RestoreUIState later asks to show the window.
        /// </summary>
        public void SetMainView(MainView view)
        {
            _mainView = view;
        }

        #region GetCurrentWindow()
        /// <summary>
        /// Returns null when the app is not running under a classic desktop lifetime, for example
        /// on a single-view platform.
        /// </summary>
        private Window GetCurrentWindow()
        {
            if (Avalonia.Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                return lifetime.MainWindow;
            }
            return null;
        }
        #endregion

        #region RestoreUIState()
        /// <summary>
        /// Does nothing when GetCurrentWindow finds no window.
        /// </summary>
        public void RestoreUIState()
        {
            var window = GetCurrentWindow();
            if (window != null)
            {
                // **Shows the window and restores its interactivity.**
                _mainView?.ShowWindow();
                window.IsEnabled = true;
                window.Activate();
            }
        }
        #endregion

        #region GetPromoDataAsync
        /// <summary>
        /// Makes up to two attempts to read the first promo record and build a banner item on the
        /// UI thread. It returns null when no promotion is active, the end time has passed, or
        /// every attempt fails. A PROMO value of zero or below, or an expired end time, returns at
        /// once without retrying. Missing keys, an unparsable value, bad JSON and HTTP errors fall
        /// through to the retry delay.
        /// </summary>
        private async Task<MenuItem> GetPromoDataAsync()
        {
            // With two attempts there is at most one retry delay, of 1000 ms after the first
            // attempt.
            const int maxRetries = 2;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    Console.WriteLine($"[PROMO] Loading promo data (attempt {attempt}/{maxRetries})");

                    HttpResponseMessage response = await NetworkService.Instance.GetAsync("https://launcher.portal.example/promo_json.php");

                    if (response.IsSuccessStatusCode)
                    {
                        // Content must be completely downloaded before accessing its data.
                        string jsonContent = await response.Content.ReadAsStringAsync();

                        // A blank body gets its own delay and `continue`, which skips the shared
                        // delay at the end of the loop, so it is never waited on twice.
                        if (string.IsNullOrWhiteSpace(jsonContent))
                        {
                            Console.WriteLine($"[PROMO] Empty response received on attempt {attempt}");
                            if (attempt < maxRetries)
                            {
                                await Task.Delay(1000 * attempt);
                                continue;
                            }
                            Console.WriteLine("[PROMO] No promo data available (empty response)");
                            return null;
                        }

                        // Only the first element of the returned array is read. Values are untyped
                        // objects, so PROMO and EndDate are turned into strings before parsing.
                        var promoData = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonContent);

                        if (promoData != null && promoData.Any())
                        {
                            var data = promoData[0];

                            if (data.ContainsKey("PROMO") && data.ContainsKey("EndDate"))
                            {
                                string promoValueStr = data["PROMO"]?.ToString()?.Trim();
                                // PROMO must parse as an int, so a value such as "10.5" or "abc"
                                // is logged as unparsable and the attempt is retried.
                                if (!string.IsNullOrEmpty(promoValueStr) && int.TryParse(promoValueStr, out int promoValue))
                                {
                                    if (promoValue <= 0)
                                    {
                                        Console.WriteLine($"[PROMO] PROMO value is {promoValue} - no active promotion (attempt {attempt})");
                                        return null;
                                    }

                                    // 👇 Add 100 to the original value
                                    promoValue += 100;

                                    // An EndDate that is missing or fails to parse leaves this
                                    // branch without a log line, and the loop moves on to the
                                    // retry delay.
                                    string endDateStr = data["EndDate"]?.ToString()?.Trim();

                                    // The format has only day, month, hour and minute, with no
                                    // year. A null provider means the current culture is used. For
                                    // example, "05.03 18:00" parses to 5 March at 18:00 with an
                                    // unspecified DateTimeKind.
                                    if (!string.IsNullOrEmpty(endDateStr) && DateTime.TryParseExact(
                                        endDateStr,
                                        "dd.MM HH:mm",
                                        null,
                                        DateTimeStyles.None,
                                        out DateTime endDate))
                                    {
                                        // The MenuItem and its brush are built on the UI thread,
                                        // and the item, or null, is passed back to the awaiting
                                        // caller.
                                        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                                        {
                                            try
                                            {
                                                // The parsed time is read as wall-clock time in that
                                                // time zone and converted to UTC. The Unspecified
                                                // kind from the parse is what ConvertTimeToUtc needs
                                                // when given a source zone.
                                                var timeZone = TimeZoneInfo.FindSystemTimeZoneById("Central European Standard Time");
                                                var promoEndDateUtc = TimeZoneInfo.ConvertTimeToUtc(endDate, timeZone);

                                                // An end time at or before now means the promotion
                                                // has already ended, so no banner is built.
                                                if (promoEndDateUtc <= DateTime.UtcNow)
                                                {
                                                    Console.WriteLine("[PROMO] Promotion has already expired");
                                                    return null;
                                                }

                                                var promoMenuItem = new MenuItem
                                                {
                                                    Name = "Diamonds Promo",
                                                    PromoValueText = string.Format(Resources.PromoValueText, promoValue),
                                                    CountdownText = string.Format(Resources.CountdownText, GetCountdown(promoEndDateUtc, DateTime.UtcNow)),
                                                    Link = "https://portal.example/store",
                                                    IconValue = "fa-solid fa-gem",
                                                    RequiresInternet = true,
                                                    PromoValue = promoValue,
                                                    PromoEndDateUtc = promoEndDateUtc,
                                                    BackgroundColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#20FFD700"), opacity: 1)
                                                };

                                                Console.WriteLine($"[PROMO] Successfully created promo menu item with value {promoValue}");
                                                Console.WriteLine($"[PROMO] MenuItem details: Name={promoMenuItem.Name}, PromoValue={promoMenuItem.PromoValue}");

                                                return promoMenuItem;
                                            }
                                            catch (TimeZoneNotFoundException)
                                            {
                                                Console.WriteLine("[PROMO] Timezone not found, using UTC");
                                                // Without the time zone, ToUniversalTime treats the
                                                // Unspecified value as local machine time, so the
                                                // end moment can differ from the zone-based result
                                                // by the local offset.
                                                var fallbackUtc = endDate.ToUniversalTime();

                                                if (fallbackUtc <= DateTime.UtcNow)
                                                {
                                                    Console.WriteLine("[PROMO] Promotion has already expired");
                                                    return null;
                                                }

                                                // Built the same way as the main item except that no
                                                // BackgroundColor brush is set.
                                                return new MenuItem
                                                {
                                                    Name = "Diamonds Promo",
                                                    PromoValueText = string.Format(Resources.PromoValueText, promoValue),
                                                    CountdownText = string.Format(Resources.CountdownText, GetCountdown(fallbackUtc, DateTime.UtcNow)),
                                                    Link = "https://portal.example/store",
                                                    IconValue = "fa-solid fa-gem",
                                                    RequiresInternet = true,
                                                    PromoValue = promoValue,
                                                    PromoEndDateUtc = fallbackUtc
                                                };
                                            }

                                        });
                                    }
                                }
                                else
                                {
                                    Console.WriteLine($"[PROMO] Unable to parse PROMO value '{promoValueStr}' (attempt {attempt})");
                                }
                            }
                            else
                            {
                                Console.WriteLine($"[PROMO] PROMO or EndDate key not found in response (attempt {attempt})");
                            }
                        }
                        else
                        {
                            Console.WriteLine($"[PROMO] Promo data is null or empty (attempt {attempt})");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"[PROMO] HTTP error {response.StatusCode} on attempt {attempt}");
                    }
                }
                catch (ObjectDisposedException ex)
                {
                    Console.WriteLine($"[PROMO] HttpClient disposed on attempt {attempt}: {ex.Message}");
                }
                catch (HttpRequestException ex)
                {
                    Console.WriteLine($"[PROMO] HTTP request failed on attempt {attempt}: {ex.Message}");
                }
                catch (Newtonsoft.Json.JsonException ex)
                {
                    Console.WriteLine($"[PROMO] JSON parsing failed on attempt {attempt}: {ex.Message}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[PROMO] Unexpected error on attempt {attempt}: {ex.Message}");
                }

                // If this isn't the last attempt, wait before retrying
                if (attempt < maxRetries)
                {
                    // The wait grows with the attempt number: 1000 ms after attempt 1. With two
                    // attempts that is the only delay.
                    Console.WriteLine($"[PROMO] Retrying in {1000 * attempt}ms...");
                    await Task.Delay(1000 * attempt);
                }
            }

            // Reached after both attempts fell through without returning, so the banner stays
            // hidden.
            Console.WriteLine($"[PROMO] Failed to load promo data after {maxRetries} attempts");
            return null;
        }

        #endregion

        #region StartCountdownTimer
        /// <summary>
        /// Refreshes the countdown text once and starts a one-second DispatcherTimer, but only if
        /// the promo has not yet ended. An already expired promo is removed at once and no timer or
        /// presence handler is attached.
        /// </summary>
        private void StartCountdownTimer(MenuItem promoMenuItem)
        {
            // Setting the text before the first tick keeps the banner from showing the value
            // computed while the item was built, which may be stale.
            if (!RefreshPromoCountdown(
                promoMenuItem,
                promoMenuItem.PromoEndDateUtc,
                DateTime.UtcNow))
            {
                HideExpiredPromo(promoMenuItem);
                return;
            }

            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            // The context keeps one presence handler per countdown and detaches it when the promo
            // ends, so hiding the window no longer stops the timer for good.
            var countdown = new PromoCountdownContext
            {
                timer = timer,
                owner = this,
                promoMenuItem = promoMenuItem
            };
            // The timer's Tick and the static presence event both point at the same context
            // object, which holds the timer, this view model and the item.
            timer.Tick += countdown.OnTimerTick;
            LauncherWindowPresence.Changed += countdown.OnWindowPresenceChanged;

            timer.Start();
        }
        #endregion

        /// <summary>
        /// Clears the banner only if it still shows this same item instance. A countdown for an
        /// older promo item therefore cannot remove a newer banner.
        /// </summary>
        private void HideExpiredPromo(MenuItem promoMenuItem)
        {
            if (ReferenceEquals(PromoMenuItem, promoMenuItem))
            {
                PromoMenuItem = null;
                Console.WriteLine("[PROMO] Promotion expired and the banner was removed");
            }
        }

        /// <summary>
        /// Returns false and leaves the text unchanged once the end time is at or before utcNow.
        /// Otherwise it writes the formatted countdown and returns true. Taking utcNow as a
        /// parameter lets a caller check a fixed instant.
        /// </summary>
        internal static bool RefreshPromoCountdown(
            MenuItem promoMenuItem,
            DateTime endDateTimeInUtc,
            DateTime utcNow)
        {
            if (endDateTimeInUtc <= utcNow)
            {
                return false;
            }

            string countdown = GetCountdown(endDateTimeInUtc, utcNow);
            promoMenuItem.CountdownText = string.Format(Resources.CountdownText, countdown);
            return true;
        }

        #region GetCountdown
        /// <summary>
        /// Shows only the two largest units. For example, 1 day 3 h 20 min gives "1d 3h", 2 h 5 min
        /// gives "2h 5m", and 45 min 10 s gives "45m 10s". Zero or negative time gives "0m 0s".
        /// </summary>
        private static string GetCountdown(DateTime endDateTimeInUtc, DateTime utcNow)
        {
            TimeSpan remainingTime = endDateTimeInUtc - utcNow;
            
            if (remainingTime.TotalSeconds <= 0)
            {
                return $"0m 0s";
            }

            // These are the components of the TimeSpan, not totals, so Hours stays in 0–23 and
            // Minutes and Seconds in 0–59, while Days holds the whole-day count.
            int days = remainingTime.Days;
            int hours = remainingTime.Hours;
            int minutes = remainingTime.Minutes;
            int seconds = remainingTime.Seconds;

            if (days > 0)
                return $"{days}d {hours}h";
            else if (hours > 0)
                return $"{hours}h {minutes}m";
            else
                return $"{minutes}m {seconds}s";
        }
        #endregion

        #region InitializeBasicMenuItems (Immediate UI)
        /// <summary>
        /// Builds the menu that needs no network call, so the UI can show it right away. The promo
        /// banner and the legal-update marker are added later by InitializeMenuItemsAsync.
        /// </summary>
        private void InitializeBasicMenuItems()
        {
            var newsSubItems = new System.Collections.ObjectModel.ObservableCollection<MenuItem>
            {
                new MenuItem 
                { 
                    Name = Resources.PatchNotes, 
                    ViewType = typeof(PatchNotesView), 
                    IconValue = "fa-solid fa-file-lines",
                    RequiresInternet = true 
                },
                new MenuItem 
                { 
                    Name = Resources.Maintenances, 
                    ViewType = typeof(MaintenancesView), 
                    IconValue = "fa-solid fa-wrench",
                    RequiresInternet = true 
                },
                new MenuItem 
                { 
                    Name = Resources.Promos, 
                    ViewType = typeof(PromosView), 
                    IconValue = "fa-solid fa-tags",
                    RequiresInternet = true 
                },
                new MenuItem 
                { 
                    Name = Resources.Events, 
                    ViewType = typeof(EventsView), 
                    IconValue = "fa-solid fa-calendar-days",
                    RequiresInternet = true 
                }
            };

            // News starts selected with its sub-items expanded, so it is the highlighted entry
            // before the user clicks anything.
            var newsMenuItem = new MenuItem
            {
                Name = Resources.News,
                IconValue = "fa-solid fa-newspaper",
                ViewType = typeof(NewsView),
                RequiresInternet = true,
                SubItems = newsSubItems,
                IsSubItemsVisible = true,
                IsSelected = true
            };

            MenuItems.Add(newsMenuItem);

            Console.WriteLine($"[MENU] News menu item created with {newsSubItems.Count} sub-items. IsSubItemsVisible: {newsMenuItem.IsSubItemsVisible}");

            // The badge starts from the current _addonsUpdateCount. Clicking Addons resets it to
            // zero in HandleMenuItemClick.
            MenuItems.Add(new MenuItem
            {
                Name = Resources.Addons,
                IconValue = "fa-solid fa-puzzle-piece",
                ViewType = typeof(AddonsView),
                UpdateCount = _addonsUpdateCount
            });

            // The items here have a Link and no ViewType, so clicking them only changes the
            // selection in HandleMenuItemClick. UpdateLegalDocumentationIconAsync finds the legal
            // entry by comparing its Link string, so that Link must stay identical in both places.
            MenuItems.Add(new MenuItem
            {
                Name = Resources.ExternalLinks,
                IconValue = "fa-solid fa-external-link-alt",
                IsSubItemsVisible = true,
                SubItems = new System.Collections.ObjectModel.ObservableCollection<MenuItem>
                {
                    new MenuItem
                    {
                        Name = Resources.GameNews,
                        Link = "https://portal.example/",
                        IconValue = "fa-solid fa-gamepad",
                        RequiresInternet = true
                    },
                    new MenuItem
                    {
                        Name = Resources.AlteRioAccount,
                        Link = "https://portal.example/accounts",
                        IconValue = "fa-solid fa-user-shield",
                        RequiresInternet = true
                    },
                    new MenuItem
                    {
                        Name = Resources.Forum,
                        Link = "https://forum.portal.example/",
                        IconValue = "fa-solid fa-comments",
                        RequiresInternet = true
                    },
                    new MenuItem
                    {
                        Name = Resources.Wiki,
                        Link = "https://portal.example/wiki",
                        IconValue = "fa-solid fa-book",
                        RequiresInternet = true
                    },
                    new MenuItem
                    {
                        Name = Resources.TaboreaRevisions,
                        Link = "https://portal.example/taborea-revisions",
                        IconValue = "fa-solid fa-list-check",
                        RequiresInternet = true
                    },
                    new MenuItem
                    {
                        Name = Resources.LegalDocumentation,
                        Link = "https://portal.example/legal",
                        IconValue = "fa-solid fa-scale-balanced",
                        RequiresInternet = true,
                        UpdateIconValue = null
                    }
                }
            });
            // InitializeMenuItemsAsync later finds the legal entry in this list, so this must run
            // first for the legal marker to find its item.
            Console.WriteLine("[MENU] Basic menu items initialized immediately");
        }
        #endregion

        #region InitializeMenuItemsAsync (Background)
        /// <summary>
        /// Loads the promo banner, then the legal-document marker. It returns false only if
        /// something throws out of these steps. The caller stores the result in
        /// _networkMenuInitialized, so a false result leaves the setup open to another try.
        /// </summary>
        private async Task<bool> InitializeMenuItemsAsync()
        {
            try
            {
                MenuItem promoMenuItem = await GetPromoDataAsync();
                if (promoMenuItem != null)
                {
                    // The banner's availability is set before it is assigned to PromoMenuItem, so
                    // it first appears in its correct state. The countdown timer is started on the
                    // UI thread as DispatcherTimer needs.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        RefreshMenuItemAvailability(promoMenuItem);
                        PromoMenuItem = promoMenuItem;
                        StartCountdownTimer(promoMenuItem);
                        Console.WriteLine($"[MENU] Promo banner shown above the navigation with value {promoMenuItem.PromoValue}");
                    });
                }
                else
                {
                    Console.WriteLine("[MENU] No promo data available to add");
                }

                // Runs even when there is no promo. It catches its own errors, so a legal-document
                // failure does not turn the result false.
                await CheckLegalDocumentsUpdates();

                Console.WriteLine("[MENU] Network-dependent menu items initialized");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MENU] Error initializing network-dependent menu items: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Shows the update marker only for a document flagged with updates whose date differs from
        /// the cached date, or that has no cached entry. Any error is logged and the marker is left
        /// unchanged.
        /// </summary>
        internal async Task CheckLegalDocumentsUpdates()
        {
            try
            {
                string json = await NetworkService.Instance.GetStringAsync(_legalDocumentsUrl);
                List<LegalDocument> documents = JsonConvert.DeserializeObject<List<LegalDocument>>(json);

                // A null or empty list counts as no update.
                bool isAnyDocumentUpdated = documents?.Any(d => d.HasLegalUpdates) == true;

                // Check if the documents are not viewed
                if (isAnyDocumentUpdated)
                {
                    var cachedDates = await GetCachedLegalDocDates();

                    // An empty cache leaves the result true, so every flagged document counts as
                    // unseen. Example: cache {"a":"1"} and document "a" flagged with date "2"
                    // gives true, and with date "1" gives false.
                    if (cachedDates.Count > 0)
                    {
                        // Compare the current updated dates with the cached ones. If both are the same, set isAnyDocumentUpdated to false
                        isAnyDocumentUpdated = documents.Any(d => d.HasLegalUpdates &&
                            (!cachedDates.ContainsKey(d.DocId) ||
                            d.UpdateDate != cachedDates[d.DocId]));
                    }
                }


                await UpdateLegalDocumentationIconAsync(isAnyDocumentUpdated);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking legal documents: {ex.Message}");
            }
        }

        /// <summary>
        /// A missing file, unreadable content or a JSON null all give an empty dictionary, so
        /// callers never receive null.
        /// </summary>
        private async Task<Dictionary<string, string>> GetCachedLegalDocDates()
        {
            if (!File.Exists(_legalDocsCachePath))
            {
                return new Dictionary<string, string>();
            }

            try
            {
                string json = await File.ReadAllTextAsync(_legalDocsCachePath);
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading cache file: {ex.Message}");
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Saves every document's current date as seen and clears the marker. The cache is
        /// rewritten only when a flagged document's date differs from the cache or is missing from
        /// it.
        /// </summary>
        public async Task HandleLegalDocumentationClick()
        {
            try
            {
                string json = await NetworkService.Instance.GetStringAsync(_legalDocumentsUrl);
                List<LegalDocument> documents = JsonConvert.DeserializeObject<List<LegalDocument>>(json);

                if (documents != null)
                {
                    var cachedDates = await GetCachedLegalDocDates();
                    bool currentDatesDifferFromCache = documents.Any(d => d.HasLegalUpdates &&
                        (!cachedDates.ContainsKey(d.DocId) || d.UpdateDate != cachedDates[d.DocId]));

                    // Update cache file if needed
                    if (currentDatesDifferFromCache)
                    {
                        // The dates of all documents are written, not just the flagged ones, so
                        // the cache mirrors the full current list.
                        await UpdateCachedLegalDocDates(documents);
                    }

                    // Mark current state as viewed
                    await UpdateLegalDocumentationIconAsync(false);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error handling legal documentation click: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the whole cache file with DocId→UpdateDate. A write error is logged and
        /// swallowed, so the caller still clears the marker.
        /// </summary>
        private async Task UpdateCachedLegalDocDates(List<LegalDocument> documents)
        {
            Dictionary<string, string> dateDictionary = new Dictionary<string, string>();
            foreach (var doc in documents)
            {
                // The indexer is used rather than Add, so a repeated DocId keeps its last date
                // instead of throwing. A null DocId still throws here, outside the try, and
                // reaches the caller's catch.
                dateDictionary[doc.DocId] = doc.UpdateDate;
            }

            try
            {
                string json = JsonConvert.SerializeObject(dateDictionary);
                await File.WriteAllTextAsync(_legalDocsCachePath, json);
                Console.WriteLine("Cache file updated successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error writing cache file: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on the UI thread because it changes bound menu properties.
        /// </summary>
        private async Task UpdateLegalDocumentationIconAsync(bool isAnyDocumentUpdated)
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Takes the first top-level item that has a sub-item with the legal link. If none
                // is found, nothing changes.
                var externalLinks = MenuItems.FirstOrDefault(m => m.SubItems?.Any(s => s.Link == "https://portal.example/legal") == true);
                if (externalLinks != null)
                {
                    var legalDocLink = externalLinks.SubItems.FirstOrDefault(s => s.Link == "https://portal.example/legal");
                    if (legalDocLink != null)
                    {
                        // Update both the submenu item and the parent menu item indicators
                        legalDocLink.HasLegalUpdates = isAnyDocumentUpdated;
                        // The same circle icon is set on both the sub-item and its parent, so the
                        // marker shows even while the sub-menu is collapsed. Null removes it.
                        legalDocLink.UpdateIconValue = isAnyDocumentUpdated ? "fa-solid fa-circle" : null;
                        externalLinks.UpdateIconValue = isAnyDocumentUpdated ? "fa-solid fa-circle" : null;
                    }
                }
            });
        }
        #endregion

        /// <summary>
        /// Runs the network menu setup when internet is available and it has not already succeeded.
        /// CompareExchange lets only one caller move the flag from 0 to 1, so concurrent calls
        /// return at once instead of adding a second banner.
        /// </summary>
        internal async Task InitializeAndCheckUpdatesAsync()
        {
            if (!IsInternetAvailable
                || _networkMenuInitialized
                || Interlocked.CompareExchange(
                    ref _networkMenuInitializationInProgress,
                    1,
                    0) != 0)
            {
                return;
            }

            try
            {
                _networkMenuInitialized = await InitializeMenuItemsAsync();
            }
            finally
            {
                // Reset in finally, so a failed or throwing run does not block later attempts.
                Interlocked.Exchange(
                    ref _networkMenuInitializationInProgress,
                    0);
            }
        }

        /// <summary>
        /// Picks the startup path from the connectivity state already determined. The
        /// addon-recovery block is checked first and takes priority over every connectivity state.
        /// </summary>
        internal async Task CompleteStartupNetworkInitializationAsync(
            CancellationToken cancellationToken)
        {
            if (_addonRecoveryBlocksPlay)
            {
                await SetAddonRecoveryBlockingStateAsync();
                return;
            }

            // Playable connectivity goes through the full online readiness check. The states below
            // only set up the game core with a fixed status and then load the network menu.
            if (HasPlayableConnectivity)
            {
                await EnsureOnlineReadinessAsync(
                    ServerStatusCheckOrigin.Startup,
                    cancellationToken);
            }
            else if (ConnectivityState == LauncherConnectivityState.Maintenance)
            {
                // Maintenance, server-offline and connection-error states still reach the
                // internet, so the promo and legal checks run after the game core is set up.
                await InitializeGameCore(
                    SoltaLor.Services.ServerStatusResult.Maintenance,
                    false,
                    cancellationToken);
                await InitializeAndCheckUpdatesAsync();
            }
            else if (ConnectivityState == LauncherConnectivityState.ServerOffline)
            {
                await InitializeGameCore(
                    SoltaLor.Services.ServerStatusResult.Offline,
                    false,
                    cancellationToken);
                await InitializeAndCheckUpdatesAsync();
            }
            else if (ConnectivityState == LauncherConnectivityState.ConnectionError)
            {
                await InitializeGameCore(
                    SoltaLor.Services.ServerStatusResult.StatusUnavailable,
                    false,
                    cancellationToken);
                await InitializeAndCheckUpdatesAsync();
            }
            else if (ConnectivityState == LauncherConnectivityState.NoInternet)
            {
                // The current network availability version is read with Volatile.Read, so the
                // handler gets the latest value written by another thread.
                await HandleNoInternetStatus(
                    ServerStatusCheckOrigin.Startup,
                    Volatile.Read(ref _networkAvailabilityVersion));
            }
        }

        #region HandleMenuItemClick
        /// <summary>
        /// Ignores unavailable items. Otherwise it makes the clicked item the only selected one,
        /// opens its view if it has one, and clears the addons badge.
        /// </summary>
        public void HandleMenuItemClick(MenuItem clickedItem)
        {
            if (!clickedItem.IsAvailable)
            {
                return;
            }

            // Records that the user picked a view.
            _hasUserSelectedContentView = true;

            // Selection is cleared on top-level items and one level of sub-items, which is as deep
            // as the menu built here goes.
            foreach (var menuItem in MenuItems)
            {
                menuItem.IsSelected = false;
                if (menuItem.SubItems != null)
                {
                    foreach (var subItem in menuItem.SubItems)
                    {
                        subItem.IsSelected = false;
                    }
                }
            }

            clickedItem.IsSelected = true;

            // Link-only items have no ViewType, so the current view stays in place for them.
            if (clickedItem.ViewType != null)
            {
                NavigateToView(clickedItem.ViewType);
            }

            // The badge is cleared only when the clicked item is the Addons view with a count
            // above zero.
            if (clickedItem.ViewType == typeof(AddonsView) && clickedItem.UpdateCount > 0)
            {
                clickedItem.UpdateCount = 0;
            }
        }
        #endregion

        #region NavigateToView
        /// <summary>
        /// Keeps the current view when it already has the requested type, so its state survives
        /// repeated clicks. The one exception is an AddonsView bound to a different view model than
        /// the shared one, which is rebuilt.
        /// </summary>
        private void NavigateToView(Type viewType)
        {
            if (IsCurrentViewOfType(_currentView, viewType))
            {
                Console.WriteLine("[DEBUG] Reusing current view instance for: " + viewType.Name);
                if (_currentView is AddonsView currentAddonsView)
                {
                    var addonsViewModel = GetOrCreateAddonsViewModel();
                    // Guards against an AddonsView whose DataContext is not the shared view model
                    // returned by GetOrCreateAddonsViewModel.
                    if (!ReferenceEquals(currentAddonsView.DataContext, addonsViewModel))
                    {
                        CurrentView = CreateViewInstance(viewType);
                    }
                }

                return;
            }

            CurrentView = CreateViewInstance(viewType);
        }

        /// <summary>
        /// Only an exact type match counts, so a subclass of viewType does not match.
        /// </summary>
        internal static bool IsCurrentViewOfType(object currentView, Type viewType)
        {
            return currentView != null && currentView.GetType() == viewType;
        }
        #endregion

        #region CreateViewInstance
        /// <summary>
        /// Creates the view through its public parameterless constructor. On failure it logs the
        /// details and returns an empty UserControl instead of throwing, so navigation always gets
        /// a control unless that fallback fails too.
        /// </summary>
        internal Control CreateViewInstance(Type viewType)
        {
            try
            {
                Console.WriteLine($"[DEBUG] Attempting to create view instance for: {viewType.FullName}");
                // A type that is not a Control fails this cast with InvalidCastException, which is
                // caught below like a constructor failure.
                Control view = (Control)Activator.CreateInstance(viewType);
                if (view is AddonsView addonsView)
                {
                    addonsView.Prepare(GetOrCreateAddonsViewModel());
                    // Every newly created AddonsView is prepared with the shared view model and
                    // starts the background addon initialization.
                    StartAddonBackgroundInitialization();
                }

                Console.WriteLine($"[DEBUG] Successfully created view instance for: {viewType.Name}");
                return view;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error creating view instance for {viewType.Name}: {ex.Message}");
                Console.WriteLine($"Exception type: {ex.GetType().Name}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");

                if (ex.InnerException != null)
                {
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                    Console.WriteLine($"Inner exception type: {ex.InnerException.GetType().Name}");
                }

                try
                {
                    Console.WriteLine($"[DEBUG] Attempting to create fallback UserControl");
                    return new Avalonia.Controls.UserControl();
                }
                catch (Exception fallbackEx)
                {
                    Console.WriteLine($"[DEBUG] Fallback UserControl creation failed: {fallbackEx.Message}");
                }
                // Reached only when the fallback control cannot be created. CurrentView is then
                // set to null.
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Returns the single shared addons view model, creating it on first use. The lock makes
        /// concurrent first calls share one instance.
        /// </summary>
        internal AddonsViewModel GetOrCreateAddonsViewModel()
        {
            lock (_addonBackgroundSync)
            {
                if (_addonsViewModel != null)
                {
                    return _addonsViewModel;
                }

                var viewModel = new AddonsViewModel();
                // Subscribed only when the instance is created, so UpdateAddonsUpdateCount is
                // attached just once.
                viewModel.RequiresUpdateCountChanged +=
                    UpdateAddonsUpdateCount;
                _addonsViewModel = viewModel;
                return viewModel;
            }
        }
    }
}
