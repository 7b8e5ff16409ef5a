/*
 * Fetches promotional posts as JSON, flattens each message to a single paragraph, and exposes the
 * list with loading and localized error state for binding, plus a command that opens a post's
 * link. The constructor starts LoadPromosAsync without awaiting it, and RetryCommand reruns it.
 * That method calls GetPromoPosts and turns a thrown HTTP or network failure, or an empty result,
 * into an error message. UpdateColumnCount sizes the grid from the view width. Each PromoItem
 * picks a bundled image from its category on first access, and disposing the view model disposes
 * the items and any images they created.
 */
using SoltaLor.Assets.Resources;
using SoltaLor.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SoltaLor.ViewModels
{
	public class PromosViewModel : INotifyPropertyChanged, IDisposable
    {
        private bool _disposed = false;
        private List<PromoItem> _promoList;
        private bool _isLoading;
        private bool _isError;
        private string _errorMessage;

        /// <summary>
        /// Replacing the list does not dispose the previous items; only Dispose does that.
        /// </summary>
        public List<PromoItem> PromoList
        {
            get => _promoList;
            set
            {
                _promoList = value;
                OnPropertyChanged(nameof(PromoList));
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
		public ICommand OpenLinkCommand { get; }

		public string PromotionsHeader
        {
            get => SoltaLor.Assets.Resources.Resources.LatestPromotions;
        }

        public string LoadingText
        {
            get => SoltaLor.Assets.Resources.Resources.LoadingPromotions;
        }

        private int _columnCount = 2;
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
                _columnCount = value;
                OnPropertyChanged(nameof(ColumnCount));
                OnPropertyChanged(nameof(ItemWidth));
                // Raising ItemWidth and PromoList as well makes bindings re-read both once the
                // column count changes.
                OnPropertyChanged(nameof(PromoList));
            }
        }

        /// <summary>
        /// Takes 20 off the width and chooses 2 to 5 columns at the 600, 900 and 1200 thresholds.
        /// Items get their share minus 10, with at least 2 columns when an item would fall below
        /// 200, and at most 350 wide. For width 1020: 1000 wide, 4 columns, 240 each.
        /// </summary>
        public void UpdateColumnCount(double width)
        {
            double totalWidth = width - 20;

            int newColumnCount;
            if (totalWidth <= 600)
            {
                newColumnCount = 2;
            }
            else if (totalWidth <= 900)
            {
                newColumnCount = 3;
            }
            else if (totalWidth <= 1200)
            {
                newColumnCount = 4;
            }
            else
            {
                newColumnCount = 5;
            }

            double horizontalMargin = 10;
            double availableWidth = totalWidth;
            double itemWidth = (availableWidth / newColumnCount) - horizontalMargin;

            if (itemWidth < 200)
            {
                newColumnCount = Math.Max(2, (int)(availableWidth / 200));
                itemWidth = (availableWidth / newColumnCount) - horizontalMargin;
            }

            if (itemWidth > 350)
            {
                itemWidth = 350;
            }

            // Updates only on a width change of more than 1 or any change in count. ItemWidth is
            // set before ColumnCount so its value is current when ColumnCount raises it again.
            if (Math.Abs(_itemWidth - itemWidth) > 1 || _columnCount != newColumnCount)
            {
                ItemWidth = itemWidth;
                ColumnCount = newColumnCount;
            }
        }

		public PromosViewModel()
		{
			// Initialize the property with a new list to avoid CS8618
			_promoList = new List<PromoItem>();
			RetryCommand = new AsyncRelayCommand(LoadPromosAsync);
			OpenLinkCommand = new RelayCommand<string>(OpenLink);
			LoadPromosAsync();
		}

		/// <summary>
		/// The constructor returns before this finishes. The view follows progress through
		/// IsLoading, which the finally block clears on every path, and IsError.
		/// </summary>
		private async Task LoadPromosAsync()
		{
			IsError = false;
			ErrorMessage = string.Empty;
			IsLoading = true;

			try
			{
				var promos = await GetPromoPosts();

				if (promos.Count == 0)
				{
					IsError = true;
					ErrorMessage = SoltaLor.Assets.Resources.Resources.ResourceManager.GetString(
						"Promos_NoPostsAvailable",
						SoltaLor.Assets.Resources.Resources.Culture
					);
					return;
				}

				// The result is copied into a new List before being published.
				PromoList = new List<PromoItem>(promos);
			}
			catch (HttpRequestException httpEx)
			{
				ErrorMessage = TransportFailureClassifier.GetContentErrorMessage(
					httpEx,
					"Promos_TemporarilyUnavailableDueToMaintenance",
					"Promos_FailedToFetch");

				Console.Error.WriteLine($"HttpRequestException in LoadPromosAsync: {httpEx.Message}");
				IsError = true;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine($"Error loading promotional posts: {ex.Message}");
				IsError = true;
				ErrorMessage = TransportFailureClassifier.GetContentErrorMessage(
					ex,
					"Promos_TemporarilyUnavailableDueToMaintenance",
					"Promos_ErrorWhileLoading");
			}
			finally
			{
				IsLoading = false;
			}
		}

		/// <summary>
		/// An HTTP 302 is treated as maintenance and any other non-success status as a failure;
		/// both become HttpRequestException carrying the status code, which the catch rethrows.
		/// Other exceptions, such as JSON that deserializes to null and breaks the loop, are
		/// swallowed unless classified as network-unavailable. In that case the method returns the
		/// posts added so far, possibly none.
		/// </summary>
		public async Task<List<PromoItem>> GetPromoPosts()
        {
            var promoPosts = new List<PromoItem>();
			string url = $"https://launcher.game-portal.example/promo_posts_json.php";

			try
			{
				using HttpResponseMessage response = await NetworkService.Instance.GetAsync(url);

				if (response.StatusCode == HttpStatusCode.Found) // 302
				{
					throw new HttpRequestException("Service is under maintenance.", null, response.StatusCode);
				}
				else if (!response.IsSuccessStatusCode)
				{
					throw new HttpRequestException($"Request failed with status code: {response.StatusCode}", null, response.StatusCode);
				}

				var json = await response.Content.ReadAsStringAsync();
				var promotions = JsonConvert.DeserializeObject<List<PromoItem>>(json);

				foreach (var post in promotions)
				{
					// Each message is reduced to a single paragraph before the post is kept.
					post.Message = UiTextFormatter.ToSingleParagraph(post.Message);
					promoPosts.Add(post);
				}
			}
			catch (HttpRequestException httpEx)
			{
				Console.Error.WriteLine($"HttpRequestException in GetPromoPosts: {httpEx.Message}");
				throw;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine($"General exception in GetPromoPosts: {ex.Message}");

				// Network-unavailable failures are propagated; every other failure
				// leaves the list unpopulated.
				if (TransportFailureClassifier.IsNetworkUnavailable(ex))
				{
					throw;
				}
			}

			return promoPosts;
		}

		private void OpenLink(string url)
		{
			if (!string.IsNullOrEmpty(url))
			{
				// Opens only allow-listed HTTP(S) URLs rather than throwing on bad input.
				ExternalLinkService.TryOpenAllowedHttpUrl(url);
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Disposes every item, which releases any image it created, then clears the list and
		/// detaches subscribers; a second call does nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
                if (disposing)
				{
					if (_promoList != null)
					{
						foreach (var item in _promoList)
						{
							item?.Dispose();
						}
						_promoList.Clear();
						_promoList = null;
					}

					PropertyChanged = null;
					RetryCommand = null;
					_errorMessage = null;
				}

                _disposed = true;
            }
        }
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// One promotional post deserialized from JSON; its image comes from its Category rather than
	/// from the post data.
	/// </summary>
	public class PromoItem : IDisposable
    {
        private bool _disposed = false;
        public string ThreadID { get; set; }

        public string? Subject { get; set; }

        public string? Message { get; set; }

        public string? Date { get; set; }

        public string? Link { get; set; }

        public string Category { get; set; } // "100", "64", etc.

		private Lazy<Bitmap> _lazyImage;
		public Bitmap Image => _lazyImage?.Value;

		public PromoItem()
        {
            // The image is created on the first read of Image, not at construction or
            // deserialization.
            _lazyImage = new Lazy<Bitmap>(() => LoadImage());
        }

		/// <summary>
		/// Maps four category codes to bundled assets; any other value, including null, yields no
		/// image.
		/// </summary>
		private Bitmap LoadImage()
		{
			switch (Category)
			{
				case "100":
					return ImageHelper.LoadFromResource(new Uri("avares://SoltaLor/Assets/diamond_promo.png"));
				case "64":
					return ImageHelper.LoadFromResource(new Uri("avares://SoltaLor/Assets/weekend_sale.png"));
				case "71":
					return ImageHelper.LoadFromResource(new Uri("avares://SoltaLor/Assets/happy_hour.png"));
				case "117":
					return ImageHelper.LoadFromResource(new Uri("avares://SoltaLor/Assets/rotation_promo.png"));
				default:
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
					// Only an image that was actually created is disposed, so disposing an item
					// never triggers a load; afterwards Image returns null.
					if (_lazyImage != null && _lazyImage.IsValueCreated)
					{
						_lazyImage.Value?.Dispose();
					}

					_lazyImage = null;

					ThreadID = null;
					Subject = null;
					Message = null;
					Date = null;
					Link = null;
					Category = null;
				}

				_disposed = true;
			}
		}
	}
}
