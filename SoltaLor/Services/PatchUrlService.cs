/*
 * Resolves the base URLs for patch metadata and patch files, and gives callers ordered mirror
 * candidates plus HTTP helpers for fetching small metadata files. InitializeAsync and RefreshAsync
 * run under one semaphore. Each resets state, reads VersionURL from MelroTra.ini, validates it by
 * fetching version.txt from each candidate in turn (falling back to DefaultPatchBaseUrl), and then
 * takes DownloadURL from versionURL.txt or copies the version base. The validated version.txt body
 * is cached with its URL so that TryConsumeCachedVersionTxt can hand it out once instead of
 * fetching it again. The version candidate sequence is shared mutable state that GetVersionUrl,
 * TryMoveToNextVersionCandidate and CompleteVersionCandidateSequence step through: the candidate
 * index, the timestamp version and the provider order. The static helpers add header and per-read
 * stall deadlines only while another mirror remains, and can resume a stalled body with byte-range
 * requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlteRio.Downloads;

namespace SoltaLor.Services;

public class PatchUrlService
{
	/// <summary>
	/// Fallback base, tried when the configured VersionURL fails validation; it is also the value
	/// left in _versionUrl when every validation attempt fails.
	/// </summary>
	private const string DefaultPatchBaseUrl = "https://download.launcher-host.example/patch/";

	/// <summary>
	/// Both URLs start from this value and ResetToDefaults restores it; it stays in effect unless
	/// MelroTra.ini supplies an accepted VersionURL.
	/// </summary>
	private const string InitialPatchBaseUrl = "https://aws-download.launcher-host.example/patch/";

	/// <summary>
	/// Size of each range request in ResumeStalledMetadataAsync. For example, resuming at byte 1000
	/// asks for bytes 1000-7143.
	/// </summary>
	internal const int MetadataResumeRangeBytes = 6144;

	/// <summary>
	/// Caps the range requests in one resume: 32 × 6144 allows at most 196,608 further bytes before
	/// the resume gives up and returns null.
	/// </summary>
	private const int MetadataResumeMaxRanges = 32;

	/// <summary>
	/// Overall budget for each version.txt candidate, linked to the caller's token; the shorter
	/// header and stall deadlines apply inside it.
	/// </summary>
	private static readonly TimeSpan VersionUrlValidationTimeout = TimeSpan.FromSeconds(10.0);

	private static readonly TimeSpan DownloadUrlConfigurationTimeout = TimeSpan.FromSeconds(5.0);

	/// <summary>
	/// Applied only when another mirror remains, so a slow mirror is abandoned quickly while the
	/// last mirror gets the full request budget.
	/// </summary>
	internal static readonly TimeSpan MetadataHeadersDeadline = TimeSpan.FromSeconds(3.0);

	/// <summary>
	/// Re-armed before every read, so it limits the silence between chunks rather than the whole
	/// transfer.
	/// </summary>
	internal static readonly TimeSpan MetadataStallDeadline = TimeSpan.FromSeconds(3.0);

	/// <summary>
	/// Receives answer and no-answer records per provider and supplies the candidate order through
	/// Order.
	/// </summary>
	private readonly MetadataProviderHealth _metadataProviderHealth;

	private string _versionUrl = InitialPatchBaseUrl;

	private string _downloadUrl = InitialPatchBaseUrl;

	private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

	/// <summary>
	/// Provider order frozen for one version-candidate sequence, so _versionCandidateIndex keeps
	/// pointing at the same provider across calls; null means it is recomputed.
	/// </summary>
	private AlteRio.Downloads.DownloadProvider[] _versionSequenceOrder;

	/// <summary>
	/// Set when InitializeAsync finishes, including its failure path; RefreshAsync sets it only
	/// when validation succeeded.
	/// </summary>
	private bool _isInitialized;

	/// <summary>
	/// True only when versionURL.txt supplied an accepted download base; it stops the version base
	/// from being copied over _downloadUrl.
	/// </summary>
	private bool _downloadUrlExplicitlySet;

	/// <summary>
	/// Lets RefreshAsync return early while an initialization or refresh is running.
	/// </summary>
	private bool _isCurrentlyInitializing;

	private bool _lastInitializationFailed;

	/// <summary>
	/// URL and body from the successful validation fetch. TryConsumeCachedVersionTxt compares the
	/// URL case-insensitively before returning the body.
	/// </summary>
	private string _cachedVersionTxtUrl;

	private string _cachedVersionTxtContent;

	private int _versionCandidateIndex;

	/// <summary>
	/// Timestamp passed as the version to the candidate builder. It is kept fixed for a sequence so
	/// the candidate URLs stay identical between calls.
	/// </summary>
	private string _versionRequestVersion;

	public bool IsInitialized => _isInitialized;

	public bool LastInitializationFailed => _lastInitializationFailed;

	public PatchUrlService()
		: this(new MetadataProviderHealth(null))
	{
	}

	internal PatchUrlService(MetadataProviderHealth metadataProviderHealth)
	{
		// A null tracker is rejected here because every candidate-ordering and outcome-recording
		// path calls into it.
		_metadataProviderHealth = metadataProviderHealth ?? throw new ArgumentNullException("metadataProviderHealth");
	}

	public string VersionBaseUrl => _versionUrl;

	public string DownloadBaseUrl => _downloadUrl;

	public string GetVersionUrl()
	{
		return GetVersionUrl(forceFresh: false);
	}

	/// <summary>
	/// Without forceFresh, the URL cached by validation wins. Otherwise the URL comes from the
	/// current candidate, and forceFresh appends a launcher_check query value in milliseconds,
	/// giving for example ".../version.txt?launcher_check=&lt;ms&gt;" or
	/// "...&amp;launcher_check=&lt;ms&gt;" when a query already exists.
	/// </summary>
	public string GetVersionUrl(bool forceFresh)
	{
		if (!forceFresh && !string.IsNullOrWhiteSpace(_cachedVersionTxtUrl))
		{
			return _cachedVersionTxtUrl;
		}
		// Stores a timestamp only when the sequence has none, so repeated calls build the same
		// candidate URLs.
		if (string.IsNullOrWhiteSpace(_versionRequestVersion))
		{
			_versionRequestVersion = CreateTimestampVersion();
		}
		IReadOnlyList<DownloadRequestCandidate> versionCandidates = GetVersionCandidates(_versionRequestVersion);
		// Clamps the index to the last candidate. For example, index 3 with only two candidates
		// uses index 1.
		string versionUrl = versionCandidates[Math.Min(_versionCandidateIndex, versionCandidates.Count - 1)].Uri.AbsoluteUri;
		if (!forceFresh)
		{
			return versionUrl;
		}
		string querySeparator = ((versionUrl.Contains("?", StringComparison.Ordinal) ? "&" : "?"));
		return $"{versionUrl}{querySeparator}launcher_check={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
	}

	/// <summary>
	/// Advancing past the last candidate resets the whole sequence and returns false. Otherwise the
	/// index moves on and the cache is dropped, because it belonged to the earlier candidate's URL.
	/// </summary>
	internal bool TryMoveToNextVersionCandidate()
	{
		if (string.IsNullOrWhiteSpace(_versionRequestVersion))
		{
			_versionRequestVersion = CreateTimestampVersion();
		}
		int count = GetVersionCandidates(_versionRequestVersion).Count;
		if (_versionCandidateIndex + 1 >= count)
		{
			CompleteVersionCandidateSequence();
			return false;
		}
		_versionCandidateIndex++;
		_cachedVersionTxtUrl = null;
		_cachedVersionTxtContent = null;
		return true;
	}

	/// <summary>
	/// Unlike TryMoveToNextVersionCandidate, this does not store a fresh timestamp, though
	/// GetVersionCandidates may still fill in _versionSequenceOrder.
	/// </summary>
	internal bool HasNextVersionCandidate()
	{
		string version = (string.IsNullOrWhiteSpace(_versionRequestVersion) ? CreateTimestampVersion() : _versionRequestVersion);
		return _versionCandidateIndex + 1 < GetVersionCandidates(version).Count;
	}

	/// <summary>
	/// After this, the next call starts at the first candidate with a new timestamp and a
	/// recomputed provider order.
	/// </summary>
	internal void CompleteVersionCandidateSequence()
	{
		_versionCandidateIndex = 0;
		_versionRequestVersion = null;
		_versionSequenceOrder = null;
		_cachedVersionTxtUrl = null;
		_cachedVersionTxtContent = null;
	}

	internal void StartVersionCandidateSequence()
	{
		CompleteVersionCandidateSequence();
	}

	/// <summary>
	/// Builds version.txt candidates and recomputes the frozen provider order when there is none or
	/// when a candidate's provider is missing from it. It then sorts the candidates by their
	/// position in that order. For example, order [B, A] with candidates A, B returns B, A.
	/// </summary>
	internal IReadOnlyList<DownloadRequestCandidate> GetVersionCandidates(string version = null)
	{
		IReadOnlyList<DownloadRequestCandidate> candidates = BuildMetadataCandidates("version.txt", version);
		if (_versionSequenceOrder == null || candidates.Any<DownloadRequestCandidate>((DownloadRequestCandidate candidate) => Array.IndexOf(_versionSequenceOrder, candidate.Mirror.Provider) < 0))
		{
			_versionSequenceOrder = _metadataProviderHealth.Order(candidates).Select((DownloadRequestCandidate candidate) => candidate.Mirror.Provider).ToArray();
		}
		DownloadProvider[] order = _versionSequenceOrder;
		return (from candidate in candidates
			orderby Array.IndexOf(order, candidate.Mirror.Provider)
			select candidate).ToArray();
	}

	/// <summary>
	/// Unlike GetVersionCandidates, no order is stored, so each call takes whatever Order returns
	/// at that moment.
	/// </summary>
	internal IReadOnlyList<DownloadRequestCandidate> GetMetadataCandidates(string relativePath, string version = null)
	{
		return _metadataProviderHealth.Order(BuildMetadataCandidates(relativePath, version));
	}

	/// <summary>
	/// The host is turned into an https URI and matched to a known provider; unknown or unparsable
	/// hosts record nothing. Success counts as an answer, cancellation and timeouts count as no
	/// answer, and any other failure records nothing.
	/// </summary>
	internal void RecordMetadataOutcome(string host, Exception failure)
	{
		if (string.IsNullOrWhiteSpace(host) || !Uri.TryCreate("https://" + host + "/", UriKind.Absolute, out var uri) || !DownloadMirrorCatalog.TryGetKnownProvider(uri, out var provider))
		{
			return;
		}
		if (failure == null)
		{
			_metadataProviderHealth.RecordAnswer(provider);
		}
		else if (failure is OperationCanceledException || failure is TimeoutException)
		{
			_metadataProviderHealth.RecordNoAnswer(provider);
		}
	}

	/// <summary>
	/// Only reads headers (ResponseHeadersRead), leaving the body to ReadMetadataBodyAsync. On the
	/// last mirror the caller's token alone governs the request; otherwise a linked deadline is
	/// added.
	/// </summary>
	internal static async Task<HttpResponseMessage> SendMetadataRequestAsync(HttpClient httpClient, HttpRequestMessage request, bool anotherMirrorLeft, CancellationToken cancellationToken, TimeSpan? headersDeadline = null)
	{
		if (!anotherMirrorLeft)
		{
			return await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
		}
		TimeSpan deadline = headersDeadline ?? MetadataHeadersDeadline;
		CancellationTokenSource headersCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		try
		{
			headersCts.CancelAfter(deadline);
			try
			{
				return await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headersCts.Token);
			}
			catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
			{
				throw new MetadataHeadersTimeoutException(request.RequestUri?.Host, deadline);
			}
		}
		finally
		{
			headersCts?.Dispose();
		}
	}

	/// <summary>
	/// Copies the body into memory in 8 KiB reads and reports each chunk length to onBytesRead.
	/// When another mirror remains, a stall becomes MetadataTransferStalledException carrying the
	/// bytes received so far and Last-Modified, which ResumeStalledMetadataAsync can continue from.
	/// </summary>
	internal static async Task<byte[]> ReadMetadataBodyAsync(HttpResponseMessage response, bool anotherMirrorLeft, CancellationToken cancellationToken, Action<int> onBytesRead = null, TimeSpan? stallDeadline = null)
	{
		TimeSpan deadline = stallDeadline ?? MetadataStallDeadline;
		CancellationTokenSource stallCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		try
		{
			using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
			using MemoryStream body = new MemoryStream();
			byte[] buffer = new byte[8192];
			while (true)
			{
				if (anotherMirrorLeft)
				{
					// CancelAfter on the same source resets the timer, so each read gets the full
					// deadline.
					stallCts.CancelAfter(deadline);
				}
				int length;
				try
				{
					length = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), stallCts.Token);
				}
				catch (OperationCanceledException) when (anotherMirrorLeft && !cancellationToken.IsCancellationRequested)
				{
					throw new MetadataTransferStalledException(response.RequestMessage?.RequestUri?.Host, body.Length, deadline, body.ToArray(), response.Content.Headers.LastModified);
				}
				// A zero-length read marks the end of the stream.
				if (length == 0)
				{
					break;
				}
				body.Write(buffer, 0, length);
				onBytesRead?.Invoke(length);
			}
			return body.ToArray();
		}
		finally
		{
			stallCts?.Dispose();
		}
	}

	/// <summary>
	/// Starts from the bytes received before the stall and requests the next 6144 bytes each round
	/// with Connection: close. It returns the full body, or null on any inconsistency. For example,
	/// with 10000 bytes received of 15000, the range 10000-16143 is answered by 206 with
	/// "10000-14999/15000" and 5000 bytes, giving 15000 bytes in total, which is returned.
	/// </summary>
	internal static async Task<byte[]> ResumeStalledMetadataAsync(HttpClient rangeClient, Uri requestUri, MetadataTransferStalledException stall, CancellationToken cancellationToken, TimeSpan? deadline = null)
	{
		using MemoryStream body = new MemoryStream();
		body.Write(stall.ReceivedBody, 0, stall.ReceivedBody.Length);
		long? totalLength = null;
		for (int rangeIndex = 0; rangeIndex < MetadataResumeMaxRanges; rangeIndex++)
		{
			long from = body.Length;
			using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri);
			request.Headers.Range = new RangeHeaderValue(from, from + MetadataResumeRangeBytes - 1);
			request.Headers.ConnectionClose = true;
			try
			{
				using HttpResponseMessage response = await SendMetadataRequestAsync(rangeClient, request, anotherMirrorLeft: true, cancellationToken, deadline);
				HttpContentHeaders headers = response.Content.Headers;
				DateTimeOffset? responseLastModified;
				DateTimeOffset? stallLastModified;
				byte[] chunk;
				// Rejects the resume only when both sides carry Last-Modified and they differ,
				// since the file changed; a response without the header is accepted.
				if (stall.LastModified.HasValue)
				{
					responseLastModified = headers.LastModified;
					if (responseLastModified.HasValue)
					{
						responseLastModified = headers.LastModified;
						stallLastModified = stall.LastModified;
						if (!(responseLastModified.HasValue == stallLastModified.HasValue && (!responseLastModified.HasValue || responseLastModified.GetValueOrDefault() == stallLastModified.GetValueOrDefault())))
						{
							return null;
						}
					}
				}
				switch (response.StatusCode)
				{
				// A 416 at byte 0 means nothing is usable. Otherwise a reported total equal to
				// from means the stall hit exactly at the end, so the body is complete; with no
				// total, a one-byte probe decides.
				case HttpStatusCode.RequestedRangeNotSatisfiable:
				{
					if (from == 0L)
					{
						return null;
					}
					long? reportedLength = headers.ContentRange?.Length;
					if (reportedLength.HasValue)
					{
						if (reportedLength.GetValueOrDefault() == from)
						{
							return body.ToArray();
						}
						return null;
					}
					return await IsMetadataLengthAsync(rangeClient, requestUri, from, stall.LastModified, cancellationToken, deadline) ? body.ToArray() : null;
				}
				case HttpStatusCode.PartialContent:
				{
					// With a content encoding the range offsets refer to encoded bytes, so the
					// chunk could not be appended to the raw body.
					if (headers.ContentEncoding.Count > 0)
					{
						return null;
					}
					ContentRangeHeaderValue contentRange = headers.ContentRange;
					long? rangeStart = ((contentRange != null) ? contentRange.From : null);
					if (!rangeStart.HasValue)
					{
						return null;
					}
					long start = rangeStart.GetValueOrDefault();
					long? rangeEnd = contentRange.To;
					if (!rangeEnd.HasValue)
					{
						return null;
					}
					long end = rangeEnd.GetValueOrDefault();
					long? rangeLength = contentRange.Length;
					if (!rangeLength.HasValue)
					{
						return null;
					}
					long length = rangeLength.GetValueOrDefault();
					// The server must start exactly where asked, with a non-empty range that ends
					// inside the reported total.
					if (start != from || end < start || end >= length)
					{
						return null;
					}
					// The first 206 fixes the total length, and every later range must report the
					// same one.
					if (totalLength.HasValue)
					{
						if (totalLength.GetValueOrDefault() != length)
						{
							return null;
						}
					}
					else
					{
						totalLength = length;
					}
					chunk = await ReadMetadataBodyAsync(response, anotherMirrorLeft: true, cancellationToken, null, deadline);
					// The chunk must fill the stated range, e.g. 10000-14999 requires exactly 5000
					// bytes.
					if (chunk.Length != end - start + 1)
					{
						return null;
					}
					body.Write(chunk, 0, chunk.Length);
					if (body.Length == length)
					{
						return body.ToArray();
					}
					// The body is not complete yet, so the loop requests the next range from the
					// new length.
					break;
				}
				// Any other status, including a 200 with the full body, ends the resume with null.
				default:
					return null;
				}
			}
			catch (Exception ex) when ((ex is HttpRequestException || ex is IOException || ex is TimeoutException || ex is ObjectDisposedException) && !cancellationToken.IsCancellationRequested)
			{
				Console.WriteLine($"[METADATA_RESUME] {requestUri.Host} could not continue at byte {from}: {ex.Message}");
				return null;
			}
		}
		// The range cap was reached without reaching the total length.
		return null;
	}

	/// <summary>
	/// Confirms that the file is exactly length bytes by asking for its last byte only. For
	/// example, length 15000 requests 14999-14999 and needs a 206 with "14999-14999/15000"; the
	/// body is not read.
	/// </summary>
	private static async Task<bool> IsMetadataLengthAsync(HttpClient rangeClient, Uri requestUri, long length, DateTimeOffset? lastModified, CancellationToken cancellationToken, TimeSpan? deadline)
	{
		using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri);
		request.Headers.Range = new RangeHeaderValue(length - 1, length - 1);
		request.Headers.ConnectionClose = true;
		using HttpResponseMessage response = await SendMetadataRequestAsync(rangeClient, request, anotherMirrorLeft: true, cancellationToken, deadline);
		HttpContentHeaders headers = response.Content.Headers;
		if (response.StatusCode != HttpStatusCode.PartialContent || headers.ContentEncoding.Count != 0)
		{
			return false;
		}
		// As in the resume loop, only a Last-Modified present on both sides and different fails
		// the check.
		if (lastModified.HasValue)
		{
			DateTimeOffset? responseLastModified = headers.LastModified;
			if (responseLastModified.HasValue && responseLastModified.GetValueOrDefault() != lastModified.GetValueOrDefault())
			{
				return false;
			}
		}
		ContentRangeHeaderValue contentRange = headers.ContentRange;
		if (contentRange == null || !contentRange.From.HasValue || !contentRange.To.HasValue || !contentRange.Length.HasValue)
		{
			return false;
		}
		long start = contentRange.From.GetValueOrDefault();
		long end = contentRange.To.GetValueOrDefault();
		long totalLength = contentRange.Length.GetValueOrDefault();
		if (start == length - 1 && end == start)
		{
			return totalLength == length;
		}
		return false;
	}

	/// <summary>
	/// Uses the Content-Type charset with quotes stripped, and falls back to UTF-8 when the name is
	/// unknown and GetEncoding throws ArgumentException. A byte order mark in the body still
	/// overrides either choice.
	/// </summary>
	internal static string DecodeMetadataText(HttpResponseMessage response, byte[] body)
	{
		Encoding encoding = Encoding.UTF8;
		string charSet = response.Content.Headers.ContentType?.CharSet;
		if (!string.IsNullOrWhiteSpace(charSet))
		{
			try
			{
				encoding = Encoding.GetEncoding(charSet.Trim('"'));
			}
			catch (ArgumentException)
			{
			}
		}
		using StreamReader streamReader = new StreamReader(new MemoryStream(body), encoding, detectEncodingFromByteOrderMarks: true);
		return streamReader.ReadToEnd();
	}

	/// <summary>
	/// Always built from _versionUrl with a trailing slash. A null version gets a fresh timestamp
	/// on every call, so these candidate URLs differ between calls.
	/// </summary>
	private IReadOnlyList<DownloadRequestCandidate> BuildMetadataCandidates(string relativePath, string version)
	{
		return DownloadMirrorCatalog.BuildCandidatesForConfiguredBase(new Uri(EnsureUrlEndsWithSlash(_versionUrl), UriKind.Absolute), DownloadContentRoot.Patch, relativePath, version ?? CreateTimestampVersion());
	}

	/// <summary>
	/// Matches only a non-empty cached body for the same URL. Consuming it ends the sequence and
	/// clears the cache, so the body is handed out once; a miss leaves all state untouched.
	/// </summary>
	public bool TryConsumeCachedVersionTxt(string versionUrl, out string content)
	{
		if (!string.IsNullOrEmpty(_cachedVersionTxtContent) && string.Equals(_cachedVersionTxtUrl, versionUrl, StringComparison.OrdinalIgnoreCase))
		{
			content = _cachedVersionTxtContent;
			CompleteVersionCandidateSequence();
			return true;
		}
		content = null;
		return false;
	}

	public void DiscardCachedVersionTxt()
	{
		_cachedVersionTxtContent = null;
		_cachedVersionTxtUrl = null;
	}

	/// <summary>
	/// First candidate for the file under "en/" on the download base, with no version value.
	/// </summary>
	public string GetDownloadUrl(string file)
	{
		return GetDownloadCandidates(file, null).First().Uri.AbsoluteUri;
	}

	/// <summary>
	/// Second candidate when there is one, otherwise the same URL as GetDownloadUrl.
	/// </summary>
	public string GetAlternateDownloadUrl(string file)
	{
		IReadOnlyList<DownloadRequestCandidate> downloadCandidates = GetDownloadCandidates(file, null);
		if (downloadCandidates.Count > 1)
		{
			return downloadCandidates[1].Uri.AbsoluteUri;
		}
		return downloadCandidates[0].Uri.AbsoluteUri;
	}

	/// <summary>
	/// Unlike the metadata candidates, version is passed through as given and may stay null.
	/// </summary>
	internal IReadOnlyList<DownloadRequestCandidate> GetDownloadCandidates(string file, string version)
	{
		return DownloadMirrorCatalog.BuildCandidatesForConfiguredBase(new Uri(EnsureUrlEndsWithSlash(_downloadUrl), UriKind.Absolute), DownloadContentRoot.Patch, "en/" + file, version);
	}

	/// <summary>
	/// Returns without locking once it has succeeded, and checks again under the semaphore for
	/// callers that waited. After a failed run _lastInitializationFailed stays true, so a later
	/// call runs the whole sequence again. Caller cancellation rethrows without setting
	/// _isInitialized.
	/// </summary>
	public async Task InitializeAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		if (_isInitialized && !_lastInitializationFailed)
		{
			return;
		}
		await _semaphore.WaitAsync(cancellationToken);
		try
		{
			if (_isInitialized && !_lastInitializationFailed)
			{
				return;
			}
			_isCurrentlyInitializing = true;
			_lastInitializationFailed = false;
			// Defaults are restored before reading MelroTra.ini, so values from an earlier run
			// cannot leak into this one.
			ResetToDefaults();
			LoadFromMelroTraIni();
			bool subtaskSucceeded = await ValidateVersionUrlWithFallbackAsync(cancellationToken);
			if (!subtaskSucceeded)
			{
				Console.WriteLine("VersionURL validation failed for custom and default sources: " + SanitizeUrlForLog(_versionUrl));
				_versionUrl = DefaultPatchBaseUrl;
				_lastInitializationFailed = true;
			}
			// versionURL.txt is consulted only when a version base validated; otherwise the
			// download base copies the version base.
			if (!_downloadUrlExplicitlySet && subtaskSucceeded)
			{
				if (!(await LoadDownloadUrlFromFileAsync("versionURL.txt", cancellationToken)) && !_downloadUrlExplicitlySet)
				{
					_downloadUrl = _versionUrl;
					Console.WriteLine("Using VersionURL value as DownloadURL (default behavior): " + _downloadUrl);
				}
			}
			else if (!_downloadUrlExplicitlySet)
			{
				_downloadUrl = _versionUrl;
				Console.WriteLine("Using VersionURL value as DownloadURL (metadata providers unreachable): " + _downloadUrl);
			}
			_isInitialized = true;
			_isCurrentlyInitializing = false;
			LogFinalConfiguration();
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			_isCurrentlyInitializing = false;
			throw;
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error initializing PatchUrlService: " + ex.Message);
			// An unexpected error restores both default URLs, marks the service initialized and
			// failed, and is not rethrown.
			ResetToDefaults();
			_isInitialized = true;
			_isCurrentlyInitializing = false;
			_lastInitializationFailed = true;
		}
		finally
		{
			_semaphore.Release();
		}
	}

	/// <summary>
	/// Uses a fresh timestamp and clears the frozen order so candidates are re-ranked. A response
	/// with headers counts as an answer before the content checks; a candidate then needs an
	/// accepted response and a non-empty, non-HTML body. Timeouts and silent-mirror exceptions
	/// count as no answer, other errors are only logged, and caller cancellation propagates.
	/// </summary>
	private async Task<bool> ValidateVersionUrlAsync(CancellationToken cancellationToken)
	{
		string version = CreateTimestampVersion();
		_versionSequenceOrder = null;
		IReadOnlyList<DownloadRequestCandidate> candidates = GetVersionCandidates(version);
		for (int index = 0; index < candidates.Count; index++)
		{
			DownloadRequestCandidate candidate = candidates[index];
			try
			{
				Console.WriteLine("Validating VersionURL on " + candidate.ProviderName + ": " + SanitizeUrlForLog(candidate.Uri.AbsoluteUri));
				using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, candidate.Uri);
				request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
				using CancellationTokenSource requestCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				requestCts.CancelAfter(VersionUrlValidationTimeout);
				using HttpResponseMessage response = await SendMetadataRequestAsync(NetworkService.Instance.HttpClient, request, anotherMirrorLeft: index < candidates.Count - 1, requestCts.Token);
				_metadataProviderHealth.RecordAnswer(candidate.Mirror.Provider);
				if (!IsValidMetadataResponse(candidate, response))
				{
					Console.WriteLine($"VersionURL validation rejected {candidate.ProviderName}: {response.StatusCode}");
					continue;
				}
				byte[] body = await ReadMetadataBodyAsync(response, anotherMirrorLeft: index < candidates.Count - 1, requestCts.Token);
				string content = DecodeMetadataText(response, body);
				if (string.IsNullOrWhiteSpace(content) || LooksLikeHtml(content))
				{
					Console.WriteLine("VersionURL validation rejected invalid content from " + candidate.ProviderName);
					continue;
				}
				// Storing the index and version makes GetVersionUrl and later candidate calls
				// point at this same validated URL.
				_cachedVersionTxtUrl = candidate.Uri.AbsoluteUri;
				_cachedVersionTxtContent = content;
				_versionCandidateIndex = index;
				_versionRequestVersion = version;
				return true;
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				throw;
			}
			catch (OperationCanceledException)
			{
				_metadataProviderHealth.RecordNoAnswer(candidate.Mirror.Provider);
				Console.WriteLine($"VersionURL validation timed out after {VersionUrlValidationTimeout.TotalSeconds:0}s on {candidate.ProviderName}");
			}
			catch (MetadataMirrorSilentException ex2)
			{
				_metadataProviderHealth.RecordNoAnswer(candidate.Mirror.Provider);
				Console.WriteLine("VersionURL validation moved on from " + candidate.ProviderName + ": " + ex2.Message);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error validating VersionURL on " + candidate.ProviderName + ": " + ex.Message);
			}
		}
		return false;
	}

	/// <summary>
	/// Keeps the configured URL to decide whether a retry is worth it: a configured default is not
	/// tried twice. _versionUrl stays on the default even when the second attempt fails.
	/// </summary>
	private async Task<bool> ValidateVersionUrlWithFallbackAsync(CancellationToken cancellationToken)
	{
		string configuredVersionUrl = _versionUrl;
		if (await ValidateVersionUrlAsync(cancellationToken))
		{
			return true;
		}
		if (string.Equals(configuredVersionUrl, DefaultPatchBaseUrl, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		Console.WriteLine($"VersionURL validation failed for: {SanitizeUrlForLog(configuredVersionUrl)}. " + $"Verifying built-in fallback: {SanitizeUrlForLog(DefaultPatchBaseUrl)}");
		_versionUrl = DefaultPatchBaseUrl;
		return await ValidateVersionUrlAsync(cancellationToken);
	}

	/// <summary>
	/// Runs the same steps as InitializeAsync, but returns early while one is running or after a
	/// healthy initialization. _isInitialized is set only on success, and an exception restores
	/// defaults and flags failure without setting _isInitialized.
	/// </summary>
	public async Task RefreshAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		if (_isCurrentlyInitializing)
		{
			Console.WriteLine("PatchUrlService refresh already in progress, skipping duplicate request");
			return;
		}
		if (_isInitialized && !_lastInitializationFailed)
		{
			Console.WriteLine("PatchUrlService already initialized and working, skipping refresh");
			return;
		}
		await _semaphore.WaitAsync(cancellationToken);
		try
		{
			// Rechecked under the semaphore because the first check ran unlocked.
			if (_isCurrentlyInitializing)
			{
				Console.WriteLine("PatchUrlService refresh already in progress after acquiring semaphore, skipping");
				return;
			}
			_isCurrentlyInitializing = true;
			_lastInitializationFailed = false;
			ResetToDefaults();
			LoadFromMelroTraIni();
			bool subtaskSucceeded = await ValidateVersionUrlWithFallbackAsync(cancellationToken);
			if (!subtaskSucceeded)
			{
				Console.WriteLine("VersionURL validation failed for custom and default sources: " + SanitizeUrlForLog(_versionUrl));
				_versionUrl = DefaultPatchBaseUrl;
				_lastInitializationFailed = true;
			}
			if (!_downloadUrlExplicitlySet && subtaskSucceeded)
			{
				if (!(await LoadDownloadUrlFromFileAsync("versionURL.txt", cancellationToken)) && !_downloadUrlExplicitlySet)
				{
					_downloadUrl = _versionUrl;
					Console.WriteLine("Using VersionURL value as DownloadURL (default behavior): " + _downloadUrl);
				}
			}
			else if (!_downloadUrlExplicitlySet)
			{
				_downloadUrl = _versionUrl;
				Console.WriteLine("Using VersionURL value as DownloadURL (metadata providers unreachable): " + _downloadUrl);
			}
			if (!_lastInitializationFailed)
			{
				_isInitialized = true;
			}
			_isCurrentlyInitializing = false;
			LogFinalConfiguration();
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			_isCurrentlyInitializing = false;
			throw;
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error refreshing PatchUrlService configuration: " + ex.Message);
			_isCurrentlyInitializing = false;
			_lastInitializationFailed = true;
			ResetToDefaults();
		}
		finally
		{
			_semaphore.Release();
		}
	}

	/// <summary>
	/// Leaves _versionSequenceOrder and _lastInitializationFailed alone; validation clears the
	/// order itself, and the callers set the flag.
	/// </summary>
	private void ResetToDefaults()
	{
		_versionUrl = InitialPatchBaseUrl;
		_downloadUrl = InitialPatchBaseUrl;
		_downloadUrlExplicitlySet = false;
		_versionCandidateIndex = 0;
		_versionRequestVersion = null;
		_cachedVersionTxtUrl = null;
		_cachedVersionTxtContent = null;
	}

	private void LogFinalConfiguration()
	{
		string versionUrlSource = "MelroTra.ini or default configuration";
		// The download source label comes from the explicit flag, then from whether the two URLs
		// are equal.
		string downloadUrlSource = (_downloadUrlExplicitlySet ? "version.txt" : ((!(_downloadUrl == _versionUrl)) ? "default configuration" : "copied from VersionURL"));
		Console.WriteLine($"Final URL configuration: VersionURL={_versionUrl} (from {versionUrlSource}), DownloadURL={_downloadUrl} (from {downloadUrlSource})");
	}

	/// <summary>
	/// Reads MelroTra.ini next to the process executable, or from the app base directory when that
	/// path is unknown. Only lines in the exact "[Launcher]" section whose trimmed text starts with
	/// VersionURL (case-insensitive) are read. A later accepted value overwrites an earlier one, a
	/// rejected value keeps the previous one, and any exception is logged and leaves _versionUrl as
	/// it was.
	/// </summary>
	private void LoadFromMelroTraIni()
	{
		try
		{
			string iniPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "MelroTra.ini");
			if (!File.Exists(iniPath))
			{
				Console.WriteLine("MelroTra.ini not found at: " + iniPath);
				return;
			}
			Console.WriteLine("Loading VersionURL from MelroTra.ini at: " + iniPath);
			string[] lines = File.ReadAllLines(iniPath);
			bool inLauncherSection = false;
			foreach (string line in lines)
			{
				string trimmed = line.Trim();
				if (trimmed == "[Launcher]")
				{
					inLauncherSection = true;
				}
				else if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
				{
					inLauncherSection = false;
				}
				else if (inLauncherSection && trimmed.StartsWith("VersionURL", StringComparison.OrdinalIgnoreCase))
				{
					// Splitting at the first '=' only keeps any '=' inside the URL, such as in a
					// query string.
					string[] parts = trimmed.Split('=', 2);
					if (parts.Length >= 2)
					{
						string value = parts[1].Trim();
						if (!string.IsNullOrEmpty(value))
						{
							if (TryNormalizeSafeBaseUrl(value, out var normalizedUrl))
							{
								_versionUrl = normalizedUrl;
								Console.WriteLine("Loaded custom VersionURL from MelroTra.ini: " + _versionUrl);
							}
							else
							{
								Console.WriteLine("Rejected unsafe VersionURL from MelroTra.ini: " + value);
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error loading VersionURL from MelroTra.ini: " + ex.Message);
		}
	}

	/// <summary>
	/// Accepts either a bare URL or "DownloadURL=value". A version base outside the known
	/// production bases may not point downloads at a production base, so such a candidate is
	/// skipped. Success sets the explicit flag that keeps the version base from being copied over
	/// it.
	/// </summary>
	private async Task<bool> LoadDownloadUrlFromFileAsync(string fileName, CancellationToken cancellationToken)
	{
		IReadOnlyList<DownloadRequestCandidate> candidates = GetMetadataCandidates(fileName);
		for (int index = 0; index < candidates.Count; index++)
		{
			DownloadRequestCandidate candidate = candidates[index];
			try
			{
				Console.WriteLine($"Checking for DownloadURL in {fileName} on {candidate.ProviderName}: {SanitizeUrlForLog(candidate.Uri.AbsoluteUri)}");
				using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, candidate.Uri);
				request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
				using CancellationTokenSource requestCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				requestCts.CancelAfter(DownloadUrlConfigurationTimeout);
				using HttpResponseMessage response = await SendMetadataRequestAsync(NetworkService.Instance.HttpClient, request, anotherMirrorLeft: index < candidates.Count - 1, requestCts.Token);
				_metadataProviderHealth.RecordAnswer(candidate.Mirror.Provider);
				if (!IsValidMetadataResponse(candidate, response))
				{
					continue;
				}
				byte[] body = await ReadMetadataBodyAsync(response, anotherMirrorLeft: index < candidates.Count - 1, requestCts.Token);
				string content = DecodeMetadataText(response, body);
				if (LooksLikeHtml(content))
				{
					continue;
				}
				string configuredUrl = content.Trim();
				if (content.Contains("="))
				{
					string[] parts = content.Split(new char[1] { '=' }, 2);
					if (parts.Length == 2 && parts[0].Trim().Equals("DownloadURL", StringComparison.OrdinalIgnoreCase))
					{
						configuredUrl = parts[1].Trim();
					}
				}
				if (!TryNormalizeSafeBaseUrl(configuredUrl, out var normalizedUrl))
				{
					continue;
				}
				bool isKnownProduction = DownloadMirrorCatalog.IsKnownProductionBase(new Uri(_versionUrl, UriKind.Absolute), DownloadContentRoot.Patch);
				bool downloadIsKnownProduction = DownloadMirrorCatalog.IsKnownProductionBase(new Uri(normalizedUrl, UriKind.Absolute), DownloadContentRoot.Patch);
				if (!isKnownProduction && downloadIsKnownProduction)
				{
					continue;
				}
				_downloadUrl = normalizedUrl;
				_downloadUrlExplicitlySet = true;
				Console.WriteLine("Found download URL in " + fileName + ": " + SanitizeUrlForLog(_downloadUrl));
				return true;
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				throw;
			}
			catch (OperationCanceledException)
			{
				_metadataProviderHealth.RecordNoAnswer(candidate.Mirror.Provider);
				Console.WriteLine($"DownloadURL lookup timed out after {DownloadUrlConfigurationTimeout.TotalSeconds:0}s.");
			}
			catch (MetadataMirrorSilentException ex2)
			{
				_metadataProviderHealth.RecordNoAnswer(candidate.Mirror.Provider);
				Console.WriteLine("DownloadURL lookup moved on from " + candidate.ProviderName + ": " + ex2.Message);
			}
			catch (Exception ex)
			{
				Console.WriteLine($"Error accessing {fileName} on {candidate.ProviderName}: {ex.Message}");
			}
		}
		return false;
	}

	private static string SanitizeUrlForLog(string url)
	{
		if (!Uri.TryCreate(url, UriKind.Absolute, out var result))
		{
			// An unparsable value is logged as a placeholder instead of raw text.
			return "<invalid URL>";
		}
		return DiagnosticHttpMessageHandler.SanitizeUri(result);
	}

	/// <summary>
	/// Adds the slash so a base like ".../patch" is passed on as ".../patch/".
	/// </summary>
	private static string EnsureUrlEndsWithSlash(string url)
	{
		if (!url.EndsWith("/"))
		{
			return url + "/";
		}
		return url;
	}

	private static string CreateTimestampVersion()
	{
		// Milliseconds since the Unix epoch as a decimal string, used as the per-sequence version
		// value.
		return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
	}

	/// <summary>
	/// Requires an absolute URI that passes the catalog's ValidateBaseUri, and returns its
	/// normalized AbsoluteUri. Only ArgumentException is turned into false; other exceptions
	/// propagate.
	/// </summary>
	private static bool TryNormalizeSafeBaseUrl(string value, out string normalizedUrl)
	{
		normalizedUrl = null;
		if (!Uri.TryCreate(value, UriKind.Absolute, out var result))
		{
			return false;
		}
		try
		{
			normalizedUrl = DownloadMirrorCatalog.ValidateBaseUri(result).AbsoluteUri;
			return true;
		}
		catch (ArgumentException)
		{
			return false;
		}
	}

	/// <summary>
	/// Requires a 200 and a final request URI that the catalog accepts for this mirror and
	/// candidate; HttpClient updates that URI after redirects. A missing media type is accepted,
	/// but text/html is rejected.
	/// </summary>
	private static bool IsValidMetadataResponse(DownloadRequestCandidate candidate, HttpResponseMessage response)
	{
		if (response == null || response.StatusCode != HttpStatusCode.OK)
		{
			return false;
		}
		Uri requestUri = response.RequestMessage?.RequestUri;
		if (!DownloadMirrorCatalog.IsExpectedResponseUri(candidate.Mirror, candidate.Uri, requestUri))
		{
			return false;
		}
		string mediaType = response.Content.Headers.ContentType?.MediaType;
		if (!string.IsNullOrWhiteSpace(mediaType))
		{
			return !mediaType.Equals("text/html", StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}

	private static bool LooksLikeHtml(string content)
	{
		// Null counts as empty, and leading whitespace is skipped before the case-insensitive
		// checks for the four opening tags.
		string trimmed = (content ?? string.Empty).TrimStart();
		if (!trimmed.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase) && !trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase) && !trimmed.StartsWith("<head", StringComparison.OrdinalIgnoreCase))
		{
			return trimmed.StartsWith("<body", StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}
}
