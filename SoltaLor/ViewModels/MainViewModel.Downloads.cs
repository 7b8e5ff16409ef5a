/*
 * Downloads one patch file into a temporary path, resuming and switching mirrors when it can, and
 * accepts the file only after an MD5 check. Download candidates are tried in order, with the
 * provider that last succeeded placed first, and each candidate gets one attempt. A partial file
 * is resumed only when its ".resume" sidecar JSON records the same expected MD5 and either the
 * same provider or an equal strong ETag; otherwise the partial is deleted and the download
 * restarts from zero. The sidecar is written before the body is streamed, so an interrupted
 * download stays resumable for the next attempt. When every candidate fails, the code can show an
 * error dialog, disables auto-update for the session and throws; CleanupDownload later removes
 * each registered temp file and its sidecar.
 */
using System.IO;
using System.Text;
using SoltaLor.Services;

namespace SoltaLor.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Weak ETags give null because, under HTTP rules, they do not promise byte-identical content,
    /// so they cannot prove that a resumed range continues the same file.
    /// </summary>
    static string? GetStrongEtag(System.Net.Http.Headers.EntityTagHeaderValue? eTag)
    {
        return eTag is not null && !eTag.IsWeak ? eTag.Tag : null;
    }

    static bool IsHtmlContentType(HttpResponseMessage? response)
    {
        // A null response, content or Content-Type header gives a null media type, which matches
        // neither string, so the result is false.
        var mediaType = response?.Content?.Headers.ContentType?.MediaType;
        return string.Equals(mediaType, "text/html", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mediaType, "application/xhtml+xml", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null means the partial cannot be trusted for resume: the sidecar is missing, unparsable,
    /// names an undefined or Custom provider, or was written for a different MD5. Read and parse
    /// errors are logged and also give null.
    /// </summary>
    static PatchResumeMetadata? TryReadPatchResumeMetadata(string metadataPath, string expectedMd5)
    {
        try
        {
            if (!File.Exists(metadataPath))
            {
                return null;
            }

            var metadata = Newtonsoft.Json.JsonConvert
                .DeserializeObject<PatchResumeMetadata>(File.ReadAllText(metadataPath));
            // Enum.IsDefined rejects numeric provider values from the JSON that map to no named
            // DownloadProvider member.
            return metadata is not null
                && Enum.IsDefined(typeof(AlteRio.Downloads.DownloadProvider), metadata.Provider)
                && metadata.Provider != AlteRio.Downloads.DownloadProvider.Custom
                && string.Equals(metadata.ExpectedMd5, expectedMd5, StringComparison.OrdinalIgnoreCase)
                    ? metadata
                    : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not read patch resume metadata: {ex.Message}");
            return null;
        }
    }

    static void WritePatchResumeMetadata(string metadataPath, PatchResumeMetadata metadata)
    {
        // GetDirectoryName returns null or empty for a bare file name, and CreateDirectory would
        // fail on that, hence the check.
        var directory = Path.GetDirectoryName(metadataPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The JSON is written as UTF-8 without a byte-order mark, and any existing sidecar is
        // overwritten.
        File.WriteAllText(
            metadataPath,
            Newtonsoft.Json.JsonConvert.SerializeObject(metadata),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// Removes the partial and its sidecar and drops the partial from tempFiles using a
    /// case-insensitive match. DeleteFileIfExists swallows errors, so the File.Exists checks are
    /// the only sign that deletion failed; true means both files are gone.
    /// </summary>
    static bool DeletePatchPartial(
        string tempFile,
        string metadataPath,
        List<string> tempFiles)
    {
        DeleteFileIfExists(tempFile);
        DeleteFileIfExists(metadataPath);
        tempFiles.RemoveAll(path =>
            string.Equals(path, tempFile, StringComparison.OrdinalIgnoreCase));
        return !File.Exists(tempFile) && !File.Exists(metadataPath);
    }

    static void DeleteFileIfExists(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        // Attributes are reset first because File.Delete refuses read-only files on Windows.
        // Failures are only logged, so callers must check File.Exists to learn whether the file is
        // gone.
        try
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not delete temporary patch file '{path}': {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the path of the temp file once its MD5 matches (or once MD5 checking is turned off
    /// by the test flag). currentProgress is the byte offset from which progress is reported. A
    /// retry on the same candidate after a validator mismatch does not use up an attempt.
    /// </summary>
    private async Task<string> DownloadSingleFile(
        string file, 
        string directory, 
        List<string> tempFiles, 
        long totalBytes, 
        long currentProgress,
        Action<long, long> progressCallback,
        string expectedMd5,
        bool reportErrors)
    {
        // Each override applies only when it is positive; otherwise a stall lasts 60 seconds and a
        // slow speed is 1024 bytes per second.
        var stallSeconds = TestOverrideStallSeconds > 0 ? TestOverrideStallSeconds : 60;
        var slowThreshold = TestOverrideSlowBytesPerSec > 0 ? TestOverrideSlowBytesPerSec : 1024L;
        var attemptCount = 0;
        int maxAttempts = 0;
        string? lastActualMd5 = null;
        var htmlContentDetected = false;
        var slowHintShown = false;
        // The file name is replaced with the resolved one, so candidates, logs and diagnostics all
        // use the same name as the temp path.
        var filePaths = PatchUpdateSafeguard.ResolvePatchFilePaths(directory, file);
        file = filePaths.FileName;
        var tempFile = filePaths.TemporaryPath;
        var resumeMetadataFile = tempFile + ".resume";
        var resumeMetadata = TryReadPatchResumeMetadata(resumeMetadataFile, expectedMd5);
        // Reconciles state before the first attempt. A partial without valid metadata is deleted,
        // because it cannot be verified. A sidecar without a partial is deleted. Only a partial
        // paired with valid metadata survives for resume.
        if (File.Exists(tempFile) && resumeMetadata is null)
        {
            DeletePatchPartial(tempFile, resumeMetadataFile, tempFiles);
        }
        else if (!File.Exists(tempFile))
        {
            DeleteFileIfExists(resumeMetadataFile);
            resumeMetadata = null;
        }

        // OrderBy is stable, so the preferred provider moves to the front and the others keep the
        // service's order. For example, with candidates A, B, C and preferred B, the order becomes
        // B, A, C.
        var downloadCandidates = _patchUrlService.GetDownloadCandidates(file, expectedMd5)
            .OrderBy(candidate =>
                _preferredPatchProvider is { } preferred && candidate.Mirror.Provider == preferred ? 0 : 1)
            .ToArray();
        // With no candidates the loop never runs and control goes straight to the failure path,
        // which reports zero attempts.
        maxAttempts = downloadCandidates.Length;
        var diagnostics = new UpdateOperationDiagnostics("patch_download")
        {
            FileName = file,
            ExpectedMd5 = expectedMd5,
            LauncherVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(),
            ClientVersion = GetClientExeVersion(),
            Attempts = 0
        };

        var patchBenchmarkRun = (_patchBenchmarkLogClient ?? DownloadBenchmarkLogClient.Shared).StartRun(
            "Patch",
            InstallLogClient.ReadLogModeFromMelroTraIni(directory) != InstallLogMode.Local);

        // expectedBytes is 0 because the size is unknown until a response arrives.
        using var patchBenchmark = patchBenchmarkRun?.BeginFile(file, expectedBytes: 0);

        Exception? lastDownloadException = null;
        string? recoveredFromStage = null;
        while (attemptCount < maxAttempts)
        {
            attemptCount++;
            // Decides whether the catch blocks keep the partial. It is true when verified metadata
            // already exists, and it becomes true further down once fresh metadata is written
            // before streaming.
            var preservePartialForFallback = resumeMetadata is not null && File.Exists(tempFile);
            diagnostics.Attempts = attemptCount;
            if (attemptCount > 1)
            {
                // Keeps the stage that failed on the previous attempt, so a later success can be
                // reported as recovered from it.
                recoveredFromStage = diagnostics.FailureStage;
            }
            try
            {
                // The index follows attemptCount, so the attemptCount decrement on a validator
                // mismatch makes the next pass reuse this same candidate.
                var candidate = downloadCandidates[attemptCount - 1];
                var downloadUrl = candidate.Uri.AbsoluteUri;
                diagnostics.Host = UpdateOperationDiagnostics.HostFromUrl(downloadUrl);
                diagnostics.AlternateServerUsed = attemptCount > 1;
                diagnostics.FailureStage = "patch_download";
                Console.WriteLine($"Downloading from {candidate.ProviderName}: {downloadUrl}");
                
                // Try to resume if partial download exists
                long resumeFrom = 0;
                // Whatever partial is still on disk sets the resume offset. An error reading its
                // length falls back to 0, which means a full download.
                if (File.Exists(tempFile))
                {
                    try
                    {
                        var existing = new FileInfo(tempFile);
                        resumeFrom = existing.Length;
                    }
                    catch { resumeFrom = 0; }
                }

                patchBenchmark?.BeginAttempt(
                    candidate.ProviderName,
                    candidate.Uri.Host,
                    fallback: attemptCount > 1,
                    resumeFrom: resumeFrom,
                    expectedBytes: 0);

                using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                // Disable backend compression to guarantee byte-accurate resume offsets
                request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                if (resumeFrom > 0)
                {
                    try
                    {
                        // Sends an open-ended range "bytes=resumeFrom-". If this fails, the
                        // request goes without Range, a 200 comes back, and the file is
                        // overwritten from the start because append stays false.
                        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeFrom, null);
                        Console.WriteLine($"Resuming download from byte {resumeFrom}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Could not set Range header: {ex.Message}");
                    }
                }
                // Only the headers are awaited here; the body is streamed later by
                // DownloadFileWithProgressOffUiThreadAsync.
                using var response = await SendPatchRequestAsync(request, file);

                Console.WriteLine($"Response received, status: {response.StatusCode}");
                patchBenchmark?.RecordResponse(response);
                diagnostics.HttpStatusCode = (int)response.StatusCode;
                if (response.Headers.TryGetValues("CF-Ray", out var cfRayValues))
                {
                    diagnostics.CloudflareRay = cfRayValues.FirstOrDefault();
                }
                diagnostics.FileSizeBytes = response.Content.Headers.ContentLength;

                // A redirect to a URI the mirror catalog does not expect throws, which moves on to
                // the next candidate.
                if (!AlteRio.Downloads.DownloadMirrorCatalog.IsExpectedResponseUri(
                    candidate.Mirror,
                    candidate.Uri,
                    response.RequestMessage?.RequestUri))
                {
                    throw new InvalidDataException("Patch response host changed unexpectedly.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidDataException($"Server returned unexpected status code {response.StatusCode} for file {file}");
                }
                
                // For resumed downloads, handle 206 (Partial Content) or 200 if server ignores Range
                var isValidContinue = resumeFrom > 0
                    ? (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                    : (response.StatusCode == System.Net.HttpStatusCode.OK);
                    
                if (!isValidContinue)
                {
                    Console.WriteLine($"Server returned unexpected status {response.StatusCode} for file {file}");
                    throw new InvalidDataException($"Server returned unexpected status code {response.StatusCode} for file {file}");
                }

                if (resumeFrom > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                {
                    // The range must start at the resume offset and run to the last byte, and the
                    // body length must match. For example, a 1000-byte partial of a 5000-byte file
                    // needs "bytes 1000-4999/5000" with a Content-Length of 4000.
                    var requestedRange = response.Content.Headers.ContentRange;
                    if (requestedRange is null
                        || requestedRange.From != resumeFrom
                        || requestedRange.To is not { } to
                        || to < requestedRange.From
                        || requestedRange.Length is not { } contentLength
                        || contentLength <= resumeFrom
                        || to != contentLength - 1
                        || (response.Content.Headers.ContentLength is { } bodyLength
                            && bodyLength != contentLength - resumeFrom))
                    {
                        throw new InvalidDataException("Patch server returned an invalid Content-Range response.");
                    }

                    var responseEtag = GetStrongEtag(response.Headers.ETag);
                    // The partial may be continued on the provider that wrote it, or on a
                    // different mirror only when both report the same non-empty strong ETag.
                    var metadataMatches = resumeMetadata is not null
                        && string.Equals(resumeMetadata.ExpectedMd5, expectedMd5, StringComparison.OrdinalIgnoreCase)
                        && (resumeMetadata.Provider == candidate.Mirror.Provider
                            || (!string.IsNullOrWhiteSpace(resumeMetadata.StrongEtag)
                                && !string.IsNullOrWhiteSpace(responseEtag)
                                && string.Equals(
                                    resumeMetadata.StrongEtag,
                                    responseEtag,
                                    StringComparison.Ordinal)));
                    // Rather than appending to data that cannot be verified, the partial is
                    // deleted; if it cannot be deleted, the IOException ends this attempt. After a
                    // successful delete, the same candidate is retried with resumeFrom 0, so this
                    // branch is not entered again on that pass.
                    if (!metadataMatches)
                    {
                        Console.WriteLine(
                            $"Patch partial cannot be verified on {candidate.ProviderName}; restarting clean on the same provider.");
                        if (!DeletePatchPartial(tempFile, resumeMetadataFile, tempFiles))
                        {
                            throw new IOException(
                                "The unverified patch partial could not be removed before a clean retry.");
                        }

                        resumeMetadata = null;
                        patchBenchmark?.MarkOutcome("ValidatorMismatch");
                        attemptCount--;
                        continue;
                    }
                }

                // Additional validation: check if this is actually HTML content
                if (file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !TestDisableExeValidation)
                {
                    var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
                    if (contentType.Contains("text/html") || contentType.Contains("text/plain"))
                    {
                        Console.WriteLine($"Invalid content type: {contentType} for executable file. Aborting download.");
                        htmlContentDetected = true;
                        throw new Exception("Received HTML or text content instead of executable file");
                    }
                    
                    // Check if the response is suspiciously small or has no length (less than 1KB for a game executable)
                    if (response.StatusCode != System.Net.HttpStatusCode.PartialContent && !(response.Content.Headers.ContentLength >= 1024))
                    {
                        Console.WriteLine($"Suspiciously small file size for executable: {response.Content.Headers.ContentLength} bytes. Aborting download.");
                        htmlContentDetected = true;
                        throw new Exception("File size too small for executable file");
                    }
                }

                // Add temp file to list before downloading
                if (!tempFiles.Contains(tempFile, StringComparer.OrdinalIgnoreCase))
                {
                    tempFiles.Add(tempFile);
                }

                // Download the file and report progress
                var wasResumed = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                // Recording this candidate's provider and ETag before streaming lets an
                // interrupted partial be resumed later; from here on the catch blocks keep the
                // partial.
                resumeMetadata = new PatchResumeMetadata(
                    candidate.Mirror.Provider,
                    expectedMd5,
                    GetStrongEtag(response.Headers.ETag));
                WritePatchResumeMetadata(resumeMetadataFile, resumeMetadata);
                preservePartialForFallback = true;
                await DownloadFileWithProgressOffUiThreadAsync(response, tempFile, currentProgress, progressCallback,
                    enableStallDetection: true,
                    stallSecondsThreshold: stallSeconds,
                    slowSpeedThresholdBytesPerSec: slowThreshold,
                    onStallHint: () =>
                    {
                        if (!slowHintShown)
                        {
                            slowHintShown = true;
                            _playButtonManager.SetState(
                                PlayButtonState.Downloading,
                                Assets.Resources.Resources.ResourceManager.GetString("SwitchingServerEllipsis", Assets.Resources.Resources.Culture),
                                null, false, "DownloadSingleFile");
                        }
                    },
                    append: wasResumed,
                    resumeBaseBytes: wasResumed ? resumeFrom : 0);
                patchBenchmark?.RecordBytesFromFile(tempFile);

                Console.WriteLine($"File downloaded to {tempFile}");
                
                // Verify MD5
                var actualMd5 = await CalculateMd5OffUiThreadAsync(tempFile);
                lastActualMd5 = actualMd5;
                
                // On a match, the sidecar is removed because the file is final, the provider is
                // remembered for ordering later calls, and diagnostics are reported only when a
                // fallback was needed.
                if (string.Equals(actualMd5, expectedMd5, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"MD5 verification successful: {actualMd5.ToUpperInvariant()}");
                    patchBenchmark?.CompleteVerified();
                    patchBenchmarkRun?.Complete("OK");
                    DeleteFileIfExists(resumeMetadataFile);
                    _preferredPatchProvider = downloadCandidates[attemptCount - 1].Mirror.Provider;
                    diagnostics.ActualMd5 = actualMd5;
                    diagnostics.Outcome = attemptCount > 1 ? "recovered" : "success";
                    // FailureStage was set to "patch_download" at the start of this attempt, so
                    // the earlier failing stage is restored for the recovered report.
                    if (!string.IsNullOrWhiteSpace(recoveredFromStage))
                    {
                        diagnostics.FailureStage = recoveredFromStage;
                    }
                    if (attemptCount > 1)
                    {
                        await UpdateOperationDiagnosticsReporter.ReportAsync(diagnostics).ConfigureAwait(false);
                    }
                    return tempFile;
                }
                
                diagnostics.ActualMd5 = actualMd5;
                diagnostics.FailureStage = "checksum";
                patchBenchmark?.MarkOutcome("Md5Mismatch");
                Console.WriteLine($"MD5 verification failed. Expected: {expectedMd5.ToUpperInvariant()}, Actual: {actualMd5.ToUpperInvariant()}. Attempt {attemptCount} of {maxAttempts}");
                
                // If we're in test mode and MD5 check is disabled, accept the file
                if (TestDisableMd5Check)
                {
                    Console.WriteLine("MD5 verification disabled in test mode - accepting file");
                    DeleteFileIfExists(resumeMetadataFile);
                    return tempFile;
                }
                
                // A mismatched partial is never resumed, so the next candidate starts from zero
                // instead of appending to corrupt bytes.
                DeletePatchPartial(tempFile, resumeMetadataFile, tempFiles);
                resumeMetadata = null;
                if (attemptCount < maxAttempts)
                {
                    _playButtonManager.SetState(PlayButtonState.Downloading,
                        string.Format(SoltaLor.Assets.Resources.Resources.DownloadingRetrying, attemptCount, maxAttempts),
                        null, false, "DownloadSingleFile");
                    await Task.Delay(2000); // Wait before retry
                }
            }
            catch (Exception ex) when (DownloadBenchmarkFile.ObserveFailure(
                patchBenchmark,
                ex,
                tempFile))
            {
                throw;
            }
            catch (OperationCanceledException) when (LifetimeToken.IsCancellationRequested)
            {
                throw;
            }
            catch (DownloadStallException dse)
            {
                lastDownloadException = dse;
                diagnostics.FailureStage = "download_stall";
                diagnostics.CaptureException(dse);
                Console.WriteLine("Download stalled due to very low speed.");
                // The partial survives only if verified metadata exists for it; the next candidate
                // then resumes it only if the provider or strong-ETag check passes.
                if (!preservePartialForFallback)
                {
                    DeletePatchPartial(tempFile, resumeMetadataFile, tempFiles);
                    resumeMetadata = null;
                }
                _playButtonManager.SetState(PlayButtonState.Downloading,
                    SoltaLor.Assets.Resources.Resources.ResourceManager.GetString("SwitchingEllipsis", SoltaLor.Assets.Resources.Resources.Culture),
                    null, false, "DownloadSingleFile");
                // After the last candidate the loop breaks without the 1.5-second pause.
                if (attemptCount >= maxAttempts) break;
                await Task.Delay(1500);
            }
            catch (Exception ex)
            {
                lastDownloadException = ex;
                diagnostics.CaptureException(ex);
                // Once htmlContentDetected is set, every later failure of this call is staged as
                // an invalid response.
                diagnostics.FailureStage = htmlContentDetected
                    ? "invalid_response"
                    : "patch_download";
                Console.WriteLine($"Error downloading file: {ex.Message}");
                
                // Keep a verifiable partial file so the download can resume.
                if (!preservePartialForFallback)
                {
                    DeletePatchPartial(tempFile, resumeMetadataFile, tempFiles);
                    resumeMetadata = null;
                }
                
                if (attemptCount < maxAttempts)
                {
                    _playButtonManager.SetState(PlayButtonState.Downloading,
                        string.Format(SoltaLor.Assets.Resources.Resources.DownloadingRetrying, attemptCount, maxAttempts),
                        null, false, "DownloadSingleFile");
                    await Task.Delay(2000); // Wait before retry
                }
            }
        }

        // Reached only when every candidate has failed.
        _playButtonManager.SetState(PlayButtonState.Error, SoltaLor.Assets.Resources.Resources.DownloadFailed,
            null, false, "DownloadSingleFile");
        // The message category is chosen by precedence: an invalid response first, then a checksum
        // mismatch from any attempt, then a transport or generic failure.
        if (reportErrors)
        {
            var failedDownloadUrl = GetDownloadUrlForFile(file);
            var diagnostic =
                $"file={file}{Environment.NewLine}" +
                $"url={failedDownloadUrl}{Environment.NewLine}" +
                $"html_content={htmlContentDetected}{Environment.NewLine}" +
                $"expected_md5={expectedMd5 ?? "missing"}{Environment.NewLine}" +
                $"actual_md5={lastActualMd5 ?? "not_available"}{Environment.NewLine}" +
                $"attempts={maxAttempts}";
            var title = SoltaLor.Assets.Resources.Resources.ResourceManager.GetString("DownloadErrorTitle", SoltaLor.Assets.Resources.Resources.Culture);
            string category;
            string userMessage;
            if (htmlContentDetected)
            {
                category = "PatchDownloadInvalidResponse";
                userMessage = SoltaLor.Assets.Resources.Resources.ResourceManager.GetString("DownloadInvalidFileFormatMessage", SoltaLor.Assets.Resources.Resources.Culture) + "\n\n" + SoltaLor.Assets.Resources.Resources.PleaseTryAgainLaterOrContactSupport;
            }
            else if (lastActualMd5 is not null)
            {
                category = "PatchDownloadChecksumMismatch";
                userMessage = GetLocalizedString(
                    "DownloadVerificationFailedUserMessage",
                    "The downloaded update file did not pass the safety check. The launcher discarded it and will download a fresh copy when you try again. If the problem continues, contact support.");
            }
            else
            {
                category = "PatchDownloadFailed";
                var transport = TransportFailureClassifier.DescribeLocalBlock(
                    lastDownloadException);
                // The ?? operator binds more loosely than +, so the result is either the transport
                // description alone or the full generic message with its suffix.
                userMessage = transport ?? SoltaLor.Assets.Resources.Resources.ResourceManager.GetString("DownloadCouldNotBeCompletedMessage", SoltaLor.Assets.Resources.Resources.Culture) + "\n\n" + SoltaLor.Assets.Resources.Resources.PleaseTryAgainLaterOrContactSupport;
            }

            diagnostics.Outcome = "failed";
            // Keeps the last attempt's stage unless invalid content was seen on any attempt.
            diagnostics.FailureStage = htmlContentDetected
                ? "invalid_response"
                : diagnostics.FailureStage;
            diagnostics.ActualMd5 = lastActualMd5;
            await UpdateOperationDiagnosticsReporter.ReportAsync(
                diagnostics,
                lastDownloadException ?? new IOException("Patch download or verification failed.")).ConfigureAwait(false);
            RememberUpdateDiagnostic(diagnostics);
            // Stores the context that RetryUpdateOperationAsync uses when the user chooses retry
            // in the dialog.
            SetUpdateRetryContext(
                diagnostics,
                _activeUpdateTargetVersion,
                enableAutoUpdate: true,
                blocking: true);
            UserFacingErrorService.Default.ShowDialog(
                new UserFacingErrorRequest(
                    Category: category,
                    Title: title,
                    Message: userMessage,
                    Exception: new IOException("Patch download or verification failed."),
                    DiagnosticEntryPrefix: "patch_download",
                    DiagnosticText: diagnostic,
                    RetryAction: RetryUpdateOperationAsync,
                    Diagnostics: diagnostics),
                GetCurrentWindow);
        }
        // Auto-update is turned off for the rest of this session.
        _disableAutoUpdateForSession = true;
        // The benchmark run is marked failed before the exception propagates to the caller.
        patchBenchmark?.Dispose();
        patchBenchmarkRun?.Complete("Failed");
        // The MD5 pair appears only if some attempt reached verification; otherwise the message
        // says the file could not be downloaded.
        throw new Exception($"Failed to download and verify file after {maxAttempts} attempts: {file}. " +
                           (lastActualMd5 != null ? $"Expected MD5: {expectedMd5.ToUpperInvariant()}, Actual MD5: {lastActualMd5.ToUpperInvariant()}" : "File could not be downloaded from the server."));
    }
    
    /// <summary>
    /// Used only for diagnostic text, so when URL generation fails the bare file name stands in as
    /// the URL.
    /// </summary>
    private string GetDownloadUrlForFile(string file)
    {
        try
        {
            return _patchUrlService.GetDownloadUrl(file);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error generating download URL: {ex.Message}");
            return file; // Fallback to file name
        }
    }
    
    /// <summary>
    /// Each temp file is removed together with its ".resume" sidecar. Deletion failures are logged
    /// inside DeleteFileIfExists, so the loop still visits every entry.
    /// </summary>
    private async Task CleanupDownload(List<string> tempFiles)
    {
        foreach (var tempFile in tempFiles)
        {
            try
            {
                DeleteFileIfExists(tempFile);
                DeleteFileIfExists(tempFile + ".resume");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error cleaning up temp file {tempFile}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The linked token cancels after PatchResponseHeaderTimeout or when LifetimeToken cancels.
    /// Only the timeout case becomes a TimeoutException, which DownloadSingleFile handles by moving
    /// to the next candidate.
    /// </summary>
    private async Task<HttpResponseMessage> SendPatchRequestAsync(
        HttpRequestMessage request,
        string file)
    {
        using var headerCts = CancellationTokenSource.CreateLinkedTokenSource(
            LifetimeToken);
        headerCts.CancelAfter(PatchResponseHeaderTimeout);
        try
        {
            // ResponseHeadersRead limits the timeout to the headers; the body is then governed by
            // stall detection instead.
            return await NetworkService.Instance.HttpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                headerCts.Token);
        }
        catch (OperationCanceledException ex) when (!LifetimeToken.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"The download server did not return response headers for '{file}' within " +
                $"{PatchResponseHeaderTimeout.TotalSeconds:0} seconds.",
                ex);
        }
    }

    /// <summary>
    /// Runs the blocking download on the thread pool and relays progress to the caller's
    /// SynchronizationContext.
    /// </summary>
    private async Task DownloadFileWithProgressOffUiThreadAsync(
        HttpResponseMessage response,
        string tempFile,
        long currentProgress,
        Action<long, long> progressCallback,
        bool enableStallDetection = true,
        int stallSecondsThreshold = 60,
        long slowSpeedThresholdBytesPerSec = 1024L,
        Action? onStallHint = null,
        bool append = false,
        long resumeBaseBytes = 0)
    {
        var progress = new DownloadProgressRelay(
            SynchronizationContext.Current,
            progressCallback);
        // The stall hint is only flagged on the worker thread and is invoked later on the caller's
        // context.
        var stallHintRaised = false;
        try
        {
            await Task.Run(() => DownloadFileWithProgress(
                response,
                tempFile,
                currentProgress,
                progress.Report,
                enableStallDetection,
                stallSecondsThreshold,
                slowSpeedThresholdBytesPerSec,
                () => stallHintRaised = true,
                append,
                resumeBaseBytes));
        }
        finally
        {
            // This runs even when the download throws, such as on a stall, so the hint appears
            // before DownloadSingleFile's catch block runs.
            progress.Complete();
            if (stallHintRaised)
            {
                onStallHint?.Invoke();
            }
        }

        // An error raised inside a progress update is rethrown only after the download itself has
        // succeeded.
        progress.ThrowIfUpdateFailed();
    }
}
