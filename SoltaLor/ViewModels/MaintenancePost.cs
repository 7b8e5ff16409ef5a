/*
 * Models one maintenance notice read from JSON, with a status image that is loaded on first
 * access. The image is built lazily from one of two bundled assets, chosen by IsResolved.
 * IsResolved must therefore be set before Image is first read, because later changes do not swap
 * the cached bitmap. Disposing releases the bitmap only if it was created, and clears the text
 * fields.
 */
using System;
using Avalonia.Media.Imaging;
using Newtonsoft.Json;

namespace SoltaLor.ViewModels
{
    public class MaintenancePost : IDisposable
    {
        private bool _disposed = false;
        private Lazy<Bitmap> _lazyImage;
        
        public string ThreadID { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string Date { get; set; }
        public string Link { get; set; }
        /// <summary>
        /// Maps the hyphenated JSON key onto this property, since that key cannot match the
        /// property name.
        /// </summary>
        [JsonProperty("is-resolved")]
        public bool IsResolved { get; set; } // Indicates if the maintenance has been fixed
        
        // Cached image loading for better performance
        public Bitmap Image => _lazyImage?.Value;

        public MaintenancePost()
        {
            _lazyImage = new Lazy<Bitmap>(() => LoadImage());
        }

        private Bitmap LoadImage()
        {
            if (IsResolved)
            {
                return MaintenancesViewModel.ImageHelper.LoadFromResource(new Uri("avares://SoltaLor/Assets/Maintenance-completed.png"));
            }
            else
            {
                return MaintenancesViewModel.ImageHelper.LoadFromResource(new Uri("avares://SoltaLor/Assets/Maintenance-basic.png"));
            }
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
                    if (_lazyImage != null && _lazyImage.IsValueCreated)
                    {
                        // Checking IsValueCreated first avoids loading an image just to dispose
                        // it.
                        _lazyImage.Value?.Dispose();
                    }
                    // With the Lazy cleared, Image returns null afterwards instead of loading
                    // again.
                    _lazyImage = null;
                    
                    // Clear string references to help GC
                    ThreadID = null;
                    Subject = null;
                    Message = null;
                    Date = null;
                    Link = null;
                }
                _disposed = true;
            }
        }
    }
}
