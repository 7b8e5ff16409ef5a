/*
 * Loads bitmaps from packaged assets or from the web, keeping a disk cache for downloaded images.
 * LoadFromWebOrCache gets a cache path for the URL from GetFileNameFromUri and returns the cached
 * file when it decodes. Otherwise it downloads through the shared NetworkService HTTP client under
 * a five-second limit linked to the caller's token. Downloaded bytes are decoded first and only
 * then written to the cache, so a failed cache write still returns the image.
 */
using SoltaLor.Services;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.ViewModels
{
    public static class ImageHelper
    {
        /// <summary>
        /// Bounds the whole download, covering both the request and the body read, because one
        /// linked token is used for both.
        /// </summary>
        private static readonly TimeSpan ImageDownloadTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Loads a embedded resource from an Uri as a Bitmap
        /// </summary>
        public static Bitmap LoadFromResource(Uri resourceUri) =>
            new Bitmap(AssetLoader.Open(resourceUri));

        /// <summary>
        /// Loads a image from an Uri with the cache available
        /// </summary>
        /// <param name="url">The url to load from</param>
        /// <param name="cacheDirectory">The base directory for the cache to store in</param>
        public static async Task<Bitmap?> LoadFromWebOrCache(Uri url, string cacheDirectory, CancellationToken cancellationToken = default)
        {
            // The same URL always maps to the same file, so a later call finds what an earlier
            // download stored.
            var fileName = Path.Combine(cacheDirectory, GetFileNameFromUri(url));

            if (File.Exists(fileName))
            {
                try
                {
                    using var stream = File.OpenRead(fileName);
                    return new Bitmap(stream);
                }
                catch (Exception e)
                {
                    // A cached file that cannot be decoded is not fatal: control falls through to
                    // the download, which overwrites it.
                    Console.WriteLine($"An error occurred while loading cached image '{url}' : {e.Message}");
                }
            }

            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Linking keeps caller cancellation working while CancelAfter adds the timeout;
                // the exception filter below tells the two apart.
                timeoutCts.CancelAfter(ImageDownloadTimeout);

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // ResponseHeadersRead returns once the headers arrive, leaving the body to be read
                // below under the same token.
                using var response = await NetworkService.Instance.HttpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeoutCts.Token);

                response.EnsureSuccessStatusCode();
                var imageData = await LimitedContentDownloadService.ReadAsByteArrayAsync(
                    response.Content,
                    52428800L,
                    $"Image '{url}'",
                    timeoutCts.Token);
                // Decoding before caching means bytes that throw here are never written to disk;
                // that exception is not caught below and reaches the caller.
                var bitmap = new Bitmap(new MemoryStream(imageData));

                try
                {
                    Directory.CreateDirectory(cacheDirectory);
                    using var fileStream = File.Create(fileName);
                    fileStream.Write(imageData);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"An error occurred while caching image '{url}' : {e.Message}");
                }

                return bitmap;
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine($"An error occurred while downloading image '{url}' : {e.Message}");
                return null;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only reached when the caller's own token is not cancelled, so the cancellation
                // came from the timeout; a caller cancellation propagates instead.
                Console.WriteLine($"Image download timed out after {ImageDownloadTimeout.TotalSeconds:0}s: '{url}'");
                return null;
            }
        }

        /// <summary>
        /// Generates a unique file name based on the URI
        /// </summary>
        private static string GetFileNameFromUri(Uri uri)
        {
            // Hashing AbsoluteUri, query included, gives a fixed 64-character lowercase hex name
            // regardless of the URL's characters.
            var urlString = uri.AbsoluteUri;

            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(urlString));
            var hashString = BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLowerInvariant();

            // The extension comes from the path only, so a URL ending in /img/logo.png?v=2 yields
            // the hash plus ".png"; URLs differing only in query get different hashes but the same
            // extension.
            var extension = Path.GetExtension(uri.AbsolutePath); // e.g., .png, .jpg
            if (string.IsNullOrEmpty(extension))
                return hashString;

            return hashString + extension;
        }
    }
}
