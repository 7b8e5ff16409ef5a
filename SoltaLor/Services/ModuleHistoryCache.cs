using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SoltaLor.Services
{
    /// <summary>
    /// Cache for mod module history that stores information about what modules were available
    /// at the time each version of a mod was released.
    /// </summary>
    public class ModuleHistoryCache : IDisposable
    {
        private bool _disposed;
        private readonly string _cacheDirectory;
        private readonly string _indexFilePath;
        private readonly TimeSpan _cacheTtl;
        private CacheIndex _index;
        private readonly string _curseForgeApiKey = "YOUR_CURSEFORGE_API_KEY";
        private readonly object _indexLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ModuleHistoryCache"/> class.
        /// </summary>
        /// <param name="cacheTtl">Time-to-live for cache entries. Default is 12 hours.</param>
        /// <param name="cacheDirectory">Custom cache directory. If null, the default cache directory is used.</param>
        public ModuleHistoryCache(TimeSpan? cacheTtl = null, string cacheDirectory = null)
        {
            _cacheDirectory = cacheDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LauncherCoA", "Cache", "Addons_cache");
            _indexFilePath = Path.Combine(_cacheDirectory, "modules_cache_index.json");
            // The TTL defaults to 12 hours when none is given.
            _cacheTtl = cacheTtl ?? TimeSpan.FromHours(12);

            // Ensure cache directory exists
            Directory.CreateDirectory(_cacheDirectory);
            // The index is loaded once at construction. Later changes to the file on disk are not
            // picked up.
            LoadIndex();
        }

        /// <summary>
        /// Loads the cache index from disk.
        /// </summary>
        private void LoadIndex()
        {
            lock (_indexLock)
            {
                try
                {
                    if (File.Exists(_indexFilePath))
                    {
                        var json = File.ReadAllText(_indexFilePath);
                        // A file containing the JSON literal null deserializes to null, so an
                        // empty index is used instead.
                        _index = JsonConvert.DeserializeObject<CacheIndex>(json) ?? new CacheIndex();
                    }
                    else
                    {
                        _index = new CacheIndex();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error loading cache index: {ex.Message}");
                    _index = new CacheIndex();
                }
            }
        }

        /// <summary>
        /// Saves the cache index to disk.
        /// </summary>
        private void SaveIndex()
        {
            lock (_indexLock)
            {
                try
                {
                    // Serializes a copy of the entries, so the dictionary that is written out is
                    // not the live one.
                    var json = JsonConvert.SerializeObject(
                        new CacheIndex { Entries = new Dictionary<int, CacheEntry>(_index.Entries) },
                        Formatting.Indented);

                    File.WriteAllText(_indexFilePath, json);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error saving cache index: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Gets the historical modules for a specific mod file.
        /// </summary>
        /// <param name="modId">The CurseForge mod ID.</param>
        /// <param name="latestFileDate">
        /// Optional: the date of the latest file for this mod.
        /// Used for cache validation purposes only.
        /// </param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>
        /// A <see cref="ModuleHistory"/> object containing the mod's file dates and associated modules.
        /// Returns null if the history could not be retrieved.
        /// </returns>
        public async Task<ModuleHistory> GetModuleHistoryAsync(
            int modId,
            DateTime? latestFileDate = null,
            CancellationToken cancellationToken = default)
        {
            // A disposed instance answers with null instead of throwing.
            if (_disposed)
                return null;

            var cacheFilePath = GetCacheFilePath(modId);
            CacheEntry cacheEntry = null;

            // Check if we have this in cache and it's still valid
            lock (_indexLock)
            {
                _index?.Entries?.TryGetValue(modId, out cacheEntry);
            }

            // An entry with an unreadable or empty file falls through to a fresh fetch. After a
            // successful fetch the file and the index entry are both rewritten.
            if (IsCacheValid(cacheEntry, cacheFilePath, latestFileDate))
            {
                // Cache is valid, try to read from file
                try
                {
                    var json = await File.ReadAllTextAsync(cacheFilePath);
                    var result = JsonConvert.DeserializeObject<ModuleHistory>(json);

                    if (result != null)
                    {
                        return result;
                    }
                    // Otherwise, fall through to fetch from API
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error reading cached module history for mod {modId}: {ex.Message}");
                    // Fall through to fetch from API
                }
            }

            // Fetch from API
            var history = await FetchModuleHistoryFromApiAsync(modId, cancellationToken);

            // Failed fetches are never cached, so a later call tries the service again.
            if (history != null)
            {
                // Save to cache
                await SaveModuleHistoryAsync(modId, history, latestFileDate);
            }

            return history;
        }

        /// <summary>
        /// Checks if this cache is valid for the specified mod.
        /// </summary>
        /// <param name="cacheEntry">The cache entry to check.</param>
        /// <param name="cacheFilePath">The path to the cache file.</param>
        /// <param name="latestFileDate">Optional latest file date for validation.</param>
        /// <returns>True if the cache is valid, false otherwise.</returns>
        private bool IsCacheValid(CacheEntry cacheEntry, string cacheFilePath, DateTime? latestFileDate)
        {
            // An index entry without its history file counts as a miss, and so does a file without
            // an index entry. Either way the history is fetched again.
            if (cacheEntry == null || !File.Exists(cacheFilePath))
            {
                return false;
            }

            // Check TTL
            if (DateTime.UtcNow - cacheEntry.LastUpdated > _cacheTtl)
            {
                return false;
            }

            // If we have a latest file date and it's newer than our cached date, refresh
            if (latestFileDate.HasValue &&
                cacheEntry.LatestFileDate.HasValue &&
                latestFileDate.Value > cacheEntry.LatestFileDate.Value)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fetches module history for a mod from the CurseForge API.
        /// </summary>
        /// <param name="modId">The mod ID to fetch history for.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>A <see cref="ModuleHistory"/> object or null if the fetch failed.</returns>
        private async Task<ModuleHistory> FetchModuleHistoryFromApiAsync(
            int modId,
            CancellationToken cancellationToken = default)
        {
            if (_disposed)
                return null;

            try
            {
                var httpClient = NetworkService.Instance.HttpClient;
                var requestUrl = $"https://api.curseforge.com/v1/mods/{modId}/files";

                using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                request.Headers.TryAddWithoutValidation("x-api-key", _curseForgeApiKey);

                using var response = await httpClient.SendAsync(request, cancellationToken);

                // Non-success responses return null without reading the body.
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Failed to fetch module history for mod {modId}: {response.StatusCode}");
                    return null;
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                var jsonData = JObject.Parse(responseContent);
                var files = jsonData["data"];

                var history = new ModuleHistory { ModId = modId };

                // Each file is kept only if it lists at least one named module. Files with no
                // modules, or only unnamed ones, are dropped from the history.
                foreach (var file in files)
                {
                    // Extract file date and modules
                    var fileDate = DateTime.Parse(file["fileDate"]?.ToString() ?? DateTime.MinValue.ToString());
                    var modules = file["modules"]?
                        .Select(m => m["name"]?.ToString())
                        .Where(m => !string.IsNullOrEmpty(m))
                        .ToList() ?? [];

                    if (modules.Any())
                    {
                        history.FileHistory.Add(new FileHistoryEntry
                        {
                            FileDate = fileDate,
                            FileId = Convert.ToInt32(file["id"]?.ToString() ?? "0"),
                            Modules = modules
                        });
                    }
                }

                // Sort history by file date (newest first)
                history.FileHistory = history.FileHistory
                    .OrderByDescending(f => f.FileDate)
                    .ToList();

                return history;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is expected; don't log it as an error.
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching module history for mod {modId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Saves module history to the cache.
        /// </summary>
        /// <param name="modId">The mod ID.</param>
        /// <param name="history">The module history to save.</param>
        /// <param name="latestFileDate">Optional latest file date for cache validation.</param>
        private async Task SaveModuleHistoryAsync(int modId, ModuleHistory history, DateTime? latestFileDate)
        {
            try
            {
                var cacheFilePath = GetCacheFilePath(modId);

                // Save the module history
                var json = JsonConvert.SerializeObject(history, Formatting.Indented);
                // The history file is written before the index entry is created. If the write
                // fails, the index keeps no entry pointing at a missing or partial file.
                await File.WriteAllTextAsync(cacheFilePath, json);

                // Update cache entries
                lock (_indexLock)
                {
                    // The entry replaces any earlier one for the mod, which restarts its TTL from
                    // now.
                    _index.Entries[modId] = new CacheEntry
                    {
                        ModId = modId,
                        LastUpdated = DateTime.UtcNow,
                        LatestFileDate = latestFileDate
                    };
                }

                // SaveIndex takes the same lock again; the lock is reentrant on the same thread,
                // so this does not deadlock.
                SaveIndex();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving module history for mod {modId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks if the cache is valid for a specific mod without reading the full cache entry.
        /// </summary>
        /// <param name="modId">The mod ID to check.</param>
        /// <param name="latestFileDate">The latest file date to compare against.</param>
        /// <returns>True if the cache is valid, false otherwise.</returns>
        public async Task<bool> IsCacheValidForMod(int modId, DateTime? latestFileDate = null)
        {
            if (_disposed)
                return false;

            var cacheFilePath = GetCacheFilePath(modId);

            CacheEntry cacheEntry = null;
            lock (_indexLock)
            {
                _index?.Entries?.TryGetValue(modId, out cacheEntry);
            }

            return IsCacheValid(cacheEntry, cacheFilePath, latestFileDate);
        }

        /// <summary>
        /// Quickly loads any existing cached module history from disk without fetching from API.
        /// </summary>
        /// <param name="modIds">The IDs of the mods to load from cache.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>A dictionary of mod IDs to their cached module history (if available).</returns>
        public async Task<Dictionary<int, ModuleHistory>> LoadExistingCacheAsync(
            IEnumerable<int> modIds,
            CancellationToken cancellationToken = default)
        {
            // Reads only what is already on disk. The TTL and the index are ignored, so histories
            // that have expired are still returned here.
            var results = new Dictionary<int, ModuleHistory>();

            foreach (var modId in modIds)
            {
                // Cancellation stops the loop and returns the results gathered so far, rather than
                // throwing.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    var cacheFilePath = GetCacheFilePath(modId);
                    if (File.Exists(cacheFilePath))
                    {
                        var json = await File.ReadAllTextAsync(cacheFilePath, cancellationToken);
                        var history = JsonConvert.DeserializeObject<ModuleHistory>(json);
                        if (history != null)
                        {
                            results[modId] = history;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error loading cached module history for mod {modId}: {ex.Message}");
                }
            }

            return results;
        }

        /// <summary>
        /// Builds/updates the entire module history cache by fetching from the API.
        /// </summary>
        /// <param name="modIds">The IDs of the mods to cache.</param>
        /// <param name="latestFileDates">Optional dictionary of mod IDs to their latest file dates.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>A dictionary of mod IDs to their module history.</returns>
        public async Task<Dictionary<int, ModuleHistory>> BuildModuleHistoryCacheAsync(
            IEnumerable<int> modIds,
            Dictionary<int, DateTime> latestFileDates = null,
            CancellationToken cancellationToken = default)
        {
            var results = new Dictionary<int, ModuleHistory>();

            // Process mods in batches to avoid too many concurrent requests
            var modIdBatches = modIds
                .Select((id, index) => new { id, index })
                .GroupBy(x => x.index / 10)
                .Select(g => g.Select(x => x.id).ToList());

            foreach (var batch in modIdBatches)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var tasks = batch.Select(async modId =>
                {
                    // When a mod has no date in the dictionary, the default DateTime is passed
                    // instead of null. IsCacheValid then treats that date as no newer than any
                    // cached date.
                    var latestFileDate = latestFileDates?.GetValueOrDefault(modId);
                    var history = await GetModuleHistoryAsync(modId, latestFileDate, cancellationToken);
                    return new { ModId = modId, History = history };
                });

                // Each batch completes before the next one starts, so no more than ten requests
                // are in flight at once.
                var batchResults = await Task.WhenAll(tasks);

                foreach (var result in batchResults)
                {
                    // Mods whose history could not be read or fetched are left out of the result
                    // rather than stored as null.
                    if (result.History != null)
                    {
                        results[result.ModId] = result.History;
                    }
                }

                // Add a small delay between batches to avoid overloading the API
                if (!cancellationToken.IsCancellationRequested)
                {
                    // The wait comes after every batch, including the last one. If the token fires
                    // during the wait, the method throws instead of returning the results it has
                    // collected.
                    await Task.Delay(1000, cancellationToken);
                }
            }

            return results;
        }


        /// <summary>
        /// Gets all unique modules that have ever been available for a mod across all its versions.
        /// </summary>
        /// <param name="modId">The ID of the mod to retrieve modules for.</param>
        /// <returns>
        /// A distinct list of module identifiers that have been available for the specified mod
        /// across all versions.
        /// Returns an empty list if the mod isn't found in the cache.
        /// </returns>
        public List<string> GetAllHistoricalModules(int modId)
        {
            if (_disposed)
                return [];

            var cacheFilePath = GetCacheFilePath(modId);

            if (!File.Exists(cacheFilePath))
                return [];

            try
            {
                var json = File.ReadAllText(cacheFilePath);
                var history = JsonConvert.DeserializeObject<ModuleHistory>(json);

                // Module names are combined across all releases. Distinct removes repeats by
                // exact, case-sensitive string match.
                return history?.FileHistory
                    .SelectMany(f => f.Modules)
                    .Distinct()
                    .ToList() ?? [];
            }
            catch
            {
                return [];
            }
        }

        /// <summary>
        /// Cleans up old cache entries that haven't been updated in a long time.
        /// </summary>
        public void CleanupOldCache()
        {
            try
            {
                // Default cleanup period is 30 days
                var cutoffDate = DateTime.UtcNow - TimeSpan.FromDays(30);

                var entriesToRemove = new List<string>();
                var keysToRemove = new List<int>();

                lock (_indexLock)
                {
                    if (_index?.Entries == null)
                    {
                        Console.WriteLine("Cache index is null, skipping cleanup");
                        return;
                    }

                    foreach (var entry in _index.Entries.ToList())
                    {
                        // An entry whose value is null compares as false here, so it is kept.
                        if (entry.Value?.LastUpdated < cutoffDate)
                        {
                            var cacheFilePath = GetCacheFilePath(entry.Key);
                            if (File.Exists(cacheFilePath))
                            {
                                entriesToRemove.Add(cacheFilePath);
                            }

                            // The key is removed even when its file is already gone. Only existing
                            // files are queued for deletion.
                            keysToRemove.Add(entry.Key);
                        }
                    }

                    // Remove entries from dictionary after iteration
                    foreach (var key in keysToRemove)
                    {
                        _index.Entries.Remove(key);
                    }
                }

                // Delete cache files outside the lock
                foreach (var file in entriesToRemove)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error deleting cache file {file}: {ex.Message}");
                    }
                }

                // Update the index file
                if (entriesToRemove.Any())
                {
                    SaveIndex();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during cache cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the cache file path for a specific mod ID.
        /// </summary>
        /// <param name="modId">The mod ID.</param>
        /// <returns>The full path to the cache file.</returns>
        private string GetCacheFilePath(int modId)
        {
            // There is one file per mod id, in the same directory as the index file.
            return Path.Combine(_cacheDirectory, $"modules_history_{modId}.json");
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
                // Disposal only sets the flag, which makes public methods return empty results.
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Model class that represents the cache index containing metadata about cached module histories.
    /// </summary>
    public class CacheIndex
    {
        /// <summary>
        /// Gets or sets the dictionary of cache entries keyed by mod ID.
        /// </summary>
        public Dictionary<int, CacheEntry> Entries { get; set; } = new Dictionary<int, CacheEntry>();
    }

    /// <summary>
    /// Model class that represents a single cache entry with metadata about a cached module history.
    /// </summary>
    public class CacheEntry
    {
        /// <summary>
        /// Gets or sets the CurseForge mod ID this entry is for.
        /// </summary>
        public int ModId { get; set; }

        /// <summary>
        /// Gets or sets when this cache entry was last updated.
        /// </summary>
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Gets or sets the latest file date for this mod when the cache was created/updated.
        /// Used to determine if the cache is still valid.
        /// </summary>
        public DateTime? LatestFileDate { get; set; }
    }

    /// <summary>
    /// Model class that contains the complete history of when different modules 
    /// were available for a specific mod across all its released file versions.
    /// </summary>
    public class ModuleHistory
    {
        /// <summary>
        /// Gets or sets the CurseForge mod ID.
        /// </summary>
        public int ModId { get; set; }

        /// <summary>
        /// Gets or sets the chronological list of file versions with their associated 
        /// modules that were available when each version was released.
        /// </summary>
        public List<FileHistoryEntry> FileHistory { get; set; } = [];
    }

    /// <summary>
    /// Model class that represents a specific release of a mod file and 
    /// the set of modules that were available for it at that time.
    /// </summary>
    public class FileHistoryEntry
    {
        /// <summary>
        /// Gets or sets the date when this file version was released.
        /// </summary>
        public DateTime FileDate { get; set; }

        /// <summary>
        /// Gets or sets the CurseForge file ID for this specific version of the mod.
        /// </summary>
        public int FileId { get; set; }

        /// <summary>
        /// Gets or sets the list of module identifiers that were available 
        /// for this file version.
        /// </summary>
        public List<string> Modules { get; set; } = [];
    }
}
