/*
 * Holds the bindable state of a download progress window: status text, a percentage bar, size and
 * speed strings, and flags that switch between details, an indeterminate bar and a success icon.
 * Callers report progress through UpdateProgressAsync, which throttles to one update per second
 * and applies changes on the UI thread, or switch to a busy state with SetIndeterminateAsync.
 * Every property goes through SetProperty, so bindings are notified only when a value actually
 * changes.
 */
using Avalonia.Threading;
using AlteRio.Downloads;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SoltaLor.ViewModels
{
	public class ProgressWindowViewModel : INotifyPropertyChanged
	{

		private string _statusText = "";
		public string StatusText
		{
			get => _statusText;
			set => SetProperty(ref _statusText, value);
		}

		private double _progressValue = 0;
		public double ProgressValue
		{
			get => _progressValue;
			set => SetProperty(ref _progressValue, value);
		}

		private bool _isIndeterminate = false;
		public bool IsIndeterminate
		{
			get => _isIndeterminate;
			set => SetProperty(ref _isIndeterminate, value);
		}

		private string _progressText = "";
		public string ProgressText
		{
			get => _progressText;
			set => SetProperty(ref _progressText, value);
		}

		private string _sizeText = "";
		public string SizeText
		{
			get => _sizeText;
			set => SetProperty(ref _sizeText, value);
		}

		private string _downloadSpeed = "";
		public string DownloadSpeed
		{
			get => _downloadSpeed;
			set => SetProperty(ref _downloadSpeed, value);
		}

		private string _bottomText = string.Empty;
		public string BottomText
		{
			get => _bottomText;
			set => SetProperty(ref _bottomText, value);
		}


		/// <summary>
		/// Starts as the absolute URI of the first candidate the mirror catalog builds for this
		/// file; First throws if the catalog returns none.
		/// </summary>
		private string _linkUrl = DownloadMirrorCatalog.BuildCandidates(
            DownloadContentRoot.Client,
            "11.1.1.5002_fix/texture0.fdb",
            version: "11.1.1.5002").First().Uri.AbsoluteUri;

		public string LinkUrl
		{
			get => _linkUrl;
			set => SetProperty(ref _linkUrl, value);
		}

		public ICommand MinimizeCommand { get; set; }
		public ICommand CloseCommand { get; set; }

		private bool _showReplaceOptions = false;
		public bool ShowReplaceOptions
		{
			get => _showReplaceOptions;
			set => SetProperty(ref _showReplaceOptions, value);
		}

		private bool _showProgressDetails = true;
		public bool ShowProgressDetails
		{
			get => _showProgressDetails;
			set => SetProperty(ref _showProgressDetails, value);
		}

		private bool _showSuccessIcon = false;
		public bool ShowSuccessIcon
		{
			get => _showSuccessIcon;
			set => SetProperty(ref _showSuccessIcon, value);
		}

		private const int UpdateInterval = 1000;
		/// <summary>
		/// Starting at MinValue lets the first update through immediately.
		/// </summary>
		private DateTime _lastUpdateTime = DateTime.MinValue;

		public async Task UpdateProgressAsync(double percentage, string status = null, long bytesDownloaded = 0, long? totalBytes = null, long bytesPerSecond = 0)
		{
			var now = DateTime.UtcNow;
			// At most one update per second gets through; the rest are dropped, not queued. A
			// final 100% call always gets through.
			if (percentage < 100 && (now - _lastUpdateTime).TotalMilliseconds < UpdateInterval)
				return;

			_lastUpdateTime = now;

			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				if (status != null)
					StatusText = RemoveInvalidCharacters(status);

				// At 100% the success icon shows unless the bar is still indeterminate. In that
				// case both the icon and the details stay hidden, and the else branch only fills
				// the bar.
				ShowSuccessIcon = percentage >= 100 && !IsIndeterminate;
				ShowProgressDetails = !ShowSuccessIcon && percentage < 100;

				if (ShowProgressDetails)
				{
					ProgressValue = percentage;
					// Any update below 100% leaves the indeterminate mode set by
					// SetIndeterminateAsync.
					IsIndeterminate = false;
					ProgressText = FormatPercentage(percentage);

					if (totalBytes.HasValue)
						SizeText = $"{FormatBytes(bytesDownloaded)} / {FormatBytes(totalBytes.Value)}";
					else
						SizeText = $"{FormatBytes(bytesDownloaded)} / {Assets.Resources.Resources.Unknown}";

					DownloadSpeed = bytesPerSecond > 0 ? $"{FormatBytes(bytesPerSecond)}/s" : "";
				}
				else
				{
					ProgressValue = 100;
					ProgressText = "";
					SizeText = "";
					DownloadSpeed = "";
				}
			});
		}

		/// <summary>
		/// Formats with one decimal, a space as group separator and a comma as decimal separator
		/// whatever the user's culture, so 1234.56 becomes "1 234,6 %".
		/// </summary>
		private string FormatPercentage(double percentage)
		{
			var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
			culture.NumberFormat.NumberGroupSeparator = " ";
			culture.NumberFormat.NumberDecimalSeparator = ",";

			return string.Format(culture, "{0:N1} %", percentage);
		}

		public async Task SetIndeterminateAsync(string status)
		{
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				StatusText = RemoveInvalidCharacters(status);
				IsIndeterminate = true;
				ProgressText = "";
				SizeText = "";
				DownloadSpeed = "";
				ShowProgressDetails = false;
			});
		}

		/// <summary>
		/// Drops control characters such as line breaks and tabs. The input must not be null, which
		/// is why UpdateProgressAsync checks status first.
		/// </summary>
		private string RemoveInvalidCharacters(string input)
		{
			return new string(input.Where(c => !char.IsControl(c)).ToArray());
		}

		/// <summary>
		/// Divides by 1024 while the next quotient rounds to at least 1, using banker's rounding.
		/// 600 bytes gives 0.586, which rounds to 1, so it prints as 0.59 KB. 512 bytes gives
		/// exactly 0.5, which rounds to 0, so it stays 512.00 B.
		/// </summary>
		private string FormatBytes(long bytes)
		{
			string[] sizes = { "B", "KB", "MB", "GB", "TB" };
			int order = 0;
			decimal size = bytes;
			while (decimal.Round(size / 1024) >= 1m)
			{
				size = size / 1024;
				order++;
			}
			return $"{size:F2} {sizes[order]}";
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Compares with object.Equals, stores and notifies only on change, and returns whether it
		/// did; CallerMemberName supplies the calling property's name.
		/// </summary>
		protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			if (Equals(field, value)) return false;
			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}
	}
}
