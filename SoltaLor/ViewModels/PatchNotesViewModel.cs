/*
 * Fetches a JSON list of patch notes over the network, loads each note's image through a local
 * cache directory, and exposes the result, a loading flag and a localized error message as
 * bindable properties. The constructor creates the cache directory and starts LoadPatchNotesAsync
 * without awaiting it, and RetryCommand reruns the same method. That method calls
 * GetPatchNotesPosts, then LoadImageAsync on each item in turn, and only then publishes the list.
 * HTTP and network-unavailable failures travel up from GetPatchNotesPosts to be turned into
 * messages, while other fetch failures come back as an empty list. UpdateColumnCount turns a view
 * width into a column count and item width, and each PatchNoteItem owns its bitmap, which is
 * disposed when the list is replaced or the view model is disposed.
 */
using SoltaLor.Assets.Resources;
using SoltaLor.Controls;
using SoltaLor.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;


namespace SoltaLor.ViewModels
{
	public class PatchNotesViewModel : INotifyPropertyChanged, IDisposable
	{
		private bool _disposed = false;
		private List<PatchNoteItem> _patchNotesList = new List<PatchNoteItem>();
		/// <summary>
		/// Shared by every instance; created in the constructor and passed to each item's image
		/// loader as the cache location.
		/// </summary>
		private static readonly string _cacheDirectory = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"FenroMex",
			"ImageCache"
		);

		public List<PatchNoteItem> PatchNotesList
		{
			get => _patchNotesList;
			set
			{
				// When a different list object is assigned, the items of the outgoing list are
				// disposed, so a new list must not reuse items from the old one. Assigning the
				// same list again disposes nothing but still raises the change.
				if (_patchNotesList != null && !ReferenceEquals(_patchNotesList, value))
				{
					foreach (var item in _patchNotesList)
					{
						item?.Dispose();
					}
				}
				_patchNotesList = value;
				OnPropertyChanged(nameof(PatchNotesList));
			}
		}

		public string Header
		{
			get => SoltaLor.Assets.Resources.Resources.LatestPatchNotes;
		}

		public string LoadingText
		{
			get => SoltaLor.Assets.Resources.Resources.LoadingPatchNotes;
		}

		private bool _isLoading;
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
				// Raising ItemWidth and PatchNotesList as well lets bindings that depend on the
				// column count re-read both after the layout changes.
				OnPropertyChanged(nameof(ItemWidth));
				OnPropertyChanged(nameof(PatchNotesList));
			}
		}

		/// <summary>
		/// Subtracts 20 from the width, picks 2 to 5 columns using thresholds at 600, 900 and 1200,
		/// and gives each item its share minus a 10-unit margin, capped at 350. For width 820: 800
		/// wide, 3 columns, item width 800/3 - 10 ≈ 256.7. For width 2020: 2000 wide, 5 columns,
		/// 390 capped to 350.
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

			// Below 200 per item, the count is recomputed as floor(width / 200) but never under 2;
			// a 300-wide area stays at 2 columns of 140.
			if (itemWidth < 200)
			{
				newColumnCount = Math.Max(2, (int)(availableWidth / 200));
				itemWidth = (availableWidth / newColumnCount) - horizontalMargin;
			}

			if (itemWidth > 350)
			{
				itemWidth = 350;
			}

			// Small resizes of 1 or less with an unchanged count raise no notifications. ItemWidth
			// is set first so it is current when ColumnCount's setter raises it again.
			if (Math.Abs(_itemWidth - itemWidth) > 1 || _columnCount != newColumnCount)
			{
				ItemWidth = itemWidth;
				ColumnCount = newColumnCount;
			}
		}

		public AsyncRelayCommand RetryCommand { get; private set; }

		public PatchNotesViewModel()
		{
			Directory.CreateDirectory(_cacheDirectory);
			RetryCommand = new AsyncRelayCommand(LoadPatchNotesAsync);
			LoadPatchNotesAsync();
		}

		/// <summary>
		/// Resets the error state before fetching. The zero-count check replaces any message
		/// GetPatchNotesPosts set for an empty result with the no-posts message.
		/// </summary>
		private async Task LoadPatchNotesAsync()
		{
			IsLoading = true;
			IsError = false;
			ErrorMessage = string.Empty;

			try
			{
				var patchNotes = await GetPatchNotesPosts();

				if (patchNotes.Count == 0)
				{
					IsError = true;
					ErrorMessage = SoltaLor.Assets.Resources.Resources.ResourceManager.GetString(
						"PatchNotes_NoPostsAvailable",
						SoltaLor.Assets.Resources.Resources.Culture
					);
					return;
				}

				// Images load one at a time, and the list is published only after all of them, so
				// the view sees no items until every load has finished. An exception from any
				// image load lands in the general catch and leaves the previous list in place.
				foreach (var note in patchNotes)
				{
					await note.LoadImageAsync(_cacheDirectory);
				}

				PatchNotesList = patchNotes;
			}
			catch (HttpRequestException httpEx)
			{
				ErrorMessage = TransportFailureClassifier.GetContentErrorMessage(
					httpEx,
					"PatchNotes_TemporarilyUnavailableDueToMaintenance",
					"PatchNotes_FailedToFetch");

				Console.Error.WriteLine($"HttpRequestException in LoadPatchNotesAsync: {httpEx.Message}");
				IsError = true;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine($"Error loading patch notes: {ex.Message}");
				IsError = true;
				ErrorMessage = TransportFailureClassifier.GetContentErrorMessage(
					ex,
					"PatchNotes_TemporarilyUnavailableDueToMaintenance",
					"PatchNotes_ErrorWhileLoading");
			}
			finally
			{
				IsLoading = false;
			}
		}

		/// <summary>
		/// Returns an empty list when the JSON is null or holds no items, and also for any failure
		/// other than an HTTP or network-unavailable one. Those two are rethrown for
		/// LoadPatchNotesAsync to classify.
		/// </summary>
		private async Task<List<PatchNoteItem>> GetPatchNotesPosts()
		{
			string url = $"https://launcher.game-portal.example/patchnotes_posts_json.php";

			try
			{
				var json = await NetworkService.Instance.GetStringAsync(url);
				var patchNotes = JsonConvert.DeserializeObject<List<PatchNoteItem>>(json)
								  ?? new List<PatchNoteItem>();

				if (patchNotes.Count == 0)
				{
					IsError = true;
					ErrorMessage = SoltaLor.Assets.Resources.Resources.ResourceManager.GetString(
						"PatchNotes_NoPatchNotesAvailable",
						SoltaLor.Assets.Resources.Resources.Culture
					);
				}

				return patchNotes;
			}
			catch (HttpRequestException httpEx)
			{
				Console.Error.WriteLine($"HttpRequestException in GetPatchNotesPosts: {httpEx.Message}");
				throw;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine($"General exception in GetPatchNotesPosts: {ex.Message}");

				// Network-unavailable failures are propagated; every other failure
				// returns an empty list for non-critical content.
				if (TransportFailureClassifier.IsNetworkUnavailable(ex))
				{
					throw;
				}

				return new List<PatchNoteItem>();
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

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					// After disposal PatchNotesList reads as null and former subscribers receive
					// no further change notifications.
					if (_patchNotesList != null)
					{
						foreach (var item in _patchNotesList)
						{
							item?.Dispose();
						}
						_patchNotesList.Clear();
						_patchNotesList = null;
					}

					PropertyChanged = null;
					RetryCommand = null;
					_errorMessage = null;
				}

				_disposed = true;
			}
		}
	}

	/// <summary>
	/// One deserialized patch note; the featured_image_url JSON field maps to ImageUrl, and the
	/// bitmap is filled later by LoadImageAsync.
	/// </summary>
	public class PatchNoteItem : INotifyPropertyChanged, IDisposable
	{
		public string ID { get; set; }
		public string Date { get; set; }
		public string Modified { get; set; }

		private string _patchInfo;
		public string PatchInfo
		{
			get => _patchInfo;
			// Runs on every assignment, including the one made during JSON deserialization, so the
			// stored text is always the filtered form.
			set => _patchInfo = EmojiText.StripUnrenderable(value);
		}

		public string Title { get; set; }

		private string _subtitle;
		public string Subtitle
		{
			get => _subtitle;
			set => _subtitle = EmojiText.StripUnrenderable(value);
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
				// The previous bitmap is disposed when a different one is assigned, so a bitmap
				// handed to this setter becomes owned by the item.
				if (!ReferenceEquals(_imageBitmap, value))
				{
					_imageBitmap?.Dispose();
					_imageBitmap = value;
					OnPropertyChanged(nameof(ImageBitmap));
				}
			}
		}

		public async Task LoadImageAsync(string cacheDirectory)
		{
			// A relative or malformed URL keeps the current bitmap, like a missing one.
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
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes the bitmap through the field rather than ImageBitmap, so no change notification
		/// is raised, then detaches subscribers and clears the text fields.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				_imageBitmap?.Dispose();
				_imageBitmap = null;
				PropertyChanged = null;

				ID = null;
				Date = null;
				Modified = null;
				PatchInfo = null;
				Title = null;
				Subtitle = null;
				Link = null;
				ImageUrl = null;
			}
		}
	}
}
