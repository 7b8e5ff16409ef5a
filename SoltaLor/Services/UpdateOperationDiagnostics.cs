/*
 * Collects one update operation's diagnostics in a mutable record that callers fill in stage by
 * stage. It renders that record either as a line-based key=value log capped at 32 KiB or as a
 * smaller JSON metadata object. A SHA-256 fingerprint over the failure-shaping fields groups
 * repeat failures: kind, stage, host, service statuses, exception and error codes, signature
 * status, HTTP status and socket error. CaptureException and CapturePatchSignature recompute it
 * after changing those fields, and both renderers compute it when it is still unset. Free-text
 * values in the log pass through redaction and length caps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace SoltaLor.Services;

internal sealed class UpdateOperationDiagnostics
{
    /// <summary>
    /// Upper bound, in UTF-8 bytes, for the whole ToLogText result; Limit enforces it.
    /// </summary>
    internal const int MaximumLogBytes = 32 * 1024;

    internal UpdateOperationDiagnostics(string operationKind)
    {
        // The "N" format gives 32 hex digits without hyphens, which ShortOperationId slices down
        // to its first 8.
        OperationId = Guid.NewGuid().ToString("N");
        // The kind is reduced to letters, digits, '-', '.' and '_', up to 80 characters, so it can
        // be written unescaped into the log.
        OperationKind = SanitizeToken(operationKind, "unknown");
        StartedUtc = DateTimeOffset.UtcNow;
    }

    internal string OperationId { get; }
    internal string ShortOperationId => OperationId[..8];
    internal string OperationKind { get; }
    /// <summary>
    /// init lets a caller override the construction time. The reporter uses this value as the start
    /// point when it fills OverallDurationMs.
    /// </summary>
    internal DateTimeOffset StartedUtc { get; init; }
    internal int Attempts { get; set; }
    internal string? Host { get; set; }
    internal string? LauncherVersion { get; set; }
    /// <summary>
    /// Filled once at construction from the setup service's current build. A null result simply
    /// leaves launcher_build out of the log.
    /// </summary>
    internal long? LauncherBuild { get; set; } = SetupSelfUpdateService.ReadCurrentBuild();
    internal string? ClientVersion { get; set; }
    internal long? DnsDurationMs { get; set; }
    internal long? ConnectionDurationMs { get; set; }
    internal long? TtfbDurationMs { get; set; }
    internal long? OverallDurationMs { get; set; }
    internal int? HttpStatusCode { get; set; }
    internal string? CloudflareRay { get; set; }
    internal string? AddressFamilies { get; set; }
    internal string? ConnectAttempts { get; set; }
    internal bool AlternateServerUsed { get; set; }
    internal string? FileName { get; set; }
    internal long? FileSizeBytes { get; set; }
    internal string? ExpectedMd5 { get; set; }
    internal string? ActualMd5 { get; set; }
    internal string? SourceVersion { get; set; }
    internal string? TargetVersion { get; set; }
    internal string? Algorithm { get; set; }
    internal string? BaseHash { get; set; }
    internal string? PatchHash { get; set; }
    internal string? OutputHash { get; set; }
    internal int? ExitCode { get; set; }
    internal string? ExitStatus { get; set; }
    internal long? ClientAliveMs { get; set; }
    internal bool? ClientWindowSeen { get; set; }
    internal bool? CrashDumpWritten { get; set; }
    internal string? CrashCode { get; set; }
    internal string? CrashModule { get; set; }
    internal bool? ClientIntroSeen { get; set; }
    internal string? ClientMessages { get; set; }
    internal bool? ClientLogSessionFound { get; set; }
    internal string? RendererBefore { get; set; }
    internal string? RendererAfter { get; set; }
    internal string? Dependencies { get; set; }
    internal long? TotalRamMb { get; set; }
    internal long? AvailableRamMb { get; set; }
    internal long? CommitLimitMb { get; set; }
    internal long? CommitAvailableMb { get; set; }
    internal string? WindowsName { get; set; }
    internal string? WindowsBuild { get; set; }
    internal string? ReportedWindowsVersion { get; set; }
    internal bool? Is64BitWindows { get; set; }
    internal string? OsArchitecture { get; set; }
    internal string? LauncherCompatLayer { get; set; }
    internal string? ClientCompatLayer { get; set; }
    internal string? WineVersion { get; set; }
    internal string? Graphics { get; set; }
    internal string? SecurityProducts { get; set; }
    internal string? ProxyDlls { get; set; }
    internal string? PatchLogPhase { get; set; }
    internal string? PatchAttemptHistory { get; set; }
    internal string? PatcherPrompt { get; set; }
    internal string? ExceptionType { get; set; }
    internal string? ExceptionMessage { get; set; }
    internal int? ExceptionHResult { get; set; }
    internal int? NativeErrorCode { get; set; }
    internal string? SocketError { get; set; }
    internal string? WindowsPolicyResult { get; set; }
    internal string? SignatureStatus { get; set; }
    internal bool? CertificateTablePresent { get; set; }
    internal string? SignatureVerificationResult { get; set; }
    internal string? SignatureSubject { get; set; }
    internal string? SignatureIssuer { get; set; }
    internal string? SignatureThumbprint { get; set; }
    internal string? SignatureNotBeforeUtc { get; set; }
    internal string? SignatureNotAfterUtc { get; set; }
    /// <summary>
    /// Starts as "failed", so a caller that never sets an outcome reports a failure. The value is
    /// also part of the reporter's dedupe key.
    /// </summary>
    internal string Outcome { get; set; } = "failed";
    internal string? Fingerprint { get; set; }
    internal bool Important { get; set; }
    internal PatchSupportReason? SupportReason { get; set; }
    internal bool IsReported { get; set; }
    /// <summary>
    /// Stage names in insertion order; ToLogText writes them as stage_1, stage_2 and so on.
    /// </summary>
    internal IList<string> Stages { get; } = new List<string>();
    internal string FailureStage { get; set; } = "unknown";
    internal string? ApiStatus { get; set; }
    internal string? NetBridgeStatus { get; set; }
    internal string? GamePortStatus { get; set; }
    internal string? WebStatus { get; set; }
    internal int? ApiAttempts { get; set; }
    internal int? NetBridgeAttempts { get; set; }
    internal int? GamePortAttempts { get; set; }
    internal int? WebAttempts { get; set; }
    internal string? ApiResponseHeaders { get; set; }
    internal string? ApiResponseBody { get; set; }
    internal string? ResolvedAddresses { get; set; }
    internal string? TcpAttemptDetails { get; set; }
    internal string? NetBridgeRequestHex { get; set; }
    internal string? NetBridgeResponseHex { get; set; }
    internal string? NetBridgeParseDetails { get; set; }

    internal void CaptureException(Exception exception)
    {
        ExceptionType = exception.GetType().Name;
        ExceptionHResult = exception.HResult;
        // A Win32Exception anywhere in the inner chain wins. Otherwise the code comes from the
        // first HRESULT in the chain of the form 0x8007xxxx; for example, 0x80070005 gives 5.
        NativeErrorCode = FindWin32Exception(exception)?.NativeErrorCode
            ?? FindWin32ErrorCodeFromHResult(exception);
        // ??= keeps a policy result that was set earlier. Only the three codes listed map to a
        // label; any other code leaves it null.
        WindowsPolicyResult ??= NativeErrorCode switch
        {
            577 => "invalid_image_hash",
            1260 => "access_disabled_by_policy",
            4551 => "application_control_blocked",
            _ => null
        };
        SocketError = FindSocketException(exception)?.SocketErrorCode.ToString();
        // Recomputed because the exception type, native code, policy result and socket error all
        // feed the fingerprint.
        Fingerprint = CreateFingerprint();
    }

    internal void CapturePatchSignature(string filePath)
    {
        // Copies every signature field from the inspector result, so values from a previous
        // inspection are overwritten even when the new ones are null.
        var signature=PatchSignatureInspector.Inspect(filePath);
        SignatureStatus=signature.Status;CertificateTablePresent=signature.CertificateTablePresent;
        SignatureVerificationResult=signature.VerificationResult;SignatureSubject=signature.Subject;
        SignatureIssuer=signature.Issuer;SignatureThumbprint=signature.Thumbprint;
        SignatureNotBeforeUtc=signature.NotBeforeUtc;SignatureNotAfterUtc=signature.NotAfterUtc;
        // SignatureStatus is part of the fingerprint, so the fingerprint is recomputed after the
        // copy.
        Fingerprint=CreateFingerprint();
    }

    internal string CreateFingerprint()
    {
        // string.Join writes null fields as empty text, so missing values still hold their place
        // between the '|' separators. The operation id, timings and free text are left out, so
        // repeats of the same failure give the same fingerprint.
        var value = string.Join("|", OperationKind, FailureStage, Host, ApiStatus, NetBridgeStatus,
            GamePortStatus, WebStatus, ExceptionType, NativeErrorCode, WindowsPolicyResult,
            SignatureStatus, HttpStatusCode, SocketError);
        // Lowercase hex of the SHA-256 digest, cut to its first 16 characters (64 bits).
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..16];
    }

    internal string ToLogText(Exception? exception = null)
    {
        // Computed lazily here when neither capture method has run yet; an existing fingerprint is
        // reused as is.
        Fingerprint ??= CreateFingerprint();
        // These nine header lines appear in every log, using the given fallbacks when values are
        // empty. Attempts is clamped to the range 0..20.
        var values = new List<string>
        {
            "UPDATE_DIAGNOSTIC=v1",
            $"operation_id={SanitizeToken(OperationId, "unknown")}",
            $"operation_kind={SanitizeToken(OperationKind, "unknown")}",
            $"failure_stage={SanitizeToken(FailureStage, "unknown")}",
            $"outcome={SanitizeToken(Outcome, "failed")}",
            $"fingerprint={SanitizeToken(Fingerprint, "unknown")}",
            $"attempts={Math.Clamp(Attempts, 0, 20)}",
            $"important={(Important ? "true" : "false")}",
            $"started_utc={StartedUtc:O}"
        };
        // Each optional field is written only when its text is not null or blank. Booleans print
        // as True or False, so the non-nullable alternate_server line is always present.
        Add(values, "host", Host);
        Add(values, "launcher_version", LauncherVersion);
        Add(values, "launcher_build", LauncherBuild);
        Add(values, "client_version", ClientVersion);
        Add(values, "dns_ms", DnsDurationMs);
        Add(values, "connection_ms", ConnectionDurationMs);
        Add(values, "ttfb_ms", TtfbDurationMs);
        Add(values, "overall_ms", OverallDurationMs);
        Add(values, "http_status", HttpStatusCode);
        Add(values, "cf_ray", CloudflareRay);
        Add(values, "address_families", AddressFamilies);
        Add(values, "connect_attempts", ConnectAttempts);
        Add(values, "alternate_server", AlternateServerUsed);
        Add(values, "file", FileName);
        Add(values, "file_size_bytes", FileSizeBytes);
        Add(values, "expected_md5", ExpectedMd5);
        Add(values, "actual_md5", ActualMd5);
        Add(values, "source_version", SourceVersion);
        Add(values, "target_version", TargetVersion);
        Add(values, "algorithm", Algorithm);
        Add(values, "base_hash", BaseHash);
        Add(values, "patch_hash", PatchHash);
        Add(values, "output_hash", OutputHash);
        Add(values, "exit_code", ExitCode);
        Add(values, "exit_status", ExitStatus);
        Add(values, "client_alive_ms", ClientAliveMs);
        Add(values, "client_window_seen", ClientWindowSeen);
        Add(values, "crash_dump", CrashDumpWritten);
        Add(values, "crash_code", CrashCode);
        Add(values, "crash_module", CrashModule);
        Add(values, "client_intro_seen", ClientIntroSeen);
        // AddDetailed allows 4096 characters instead of 512 for the longer captured texts.
        AddDetailed(values, "client_messages", ClientMessages);
        Add(values, "client_log_session", ClientLogSessionFound);
        Add(values, "renderer_before", RendererBefore);
        Add(values, "renderer_after", RendererAfter);
        AddDetailed(values, "dependencies", Dependencies);
        Add(values, "ram_total_mb", TotalRamMb);
        Add(values, "ram_available_mb", AvailableRamMb);
        Add(values, "commit_limit_mb", CommitLimitMb);
        Add(values, "commit_available_mb", CommitAvailableMb);
        Add(values, "windows_name", WindowsName);
        Add(values, "windows_build", WindowsBuild);
        Add(values, "windows_reported_version", ReportedWindowsVersion);
        Add(values, "windows_64bit", Is64BitWindows);
        Add(values, "os_arch", OsArchitecture);
        Add(values, "launcher_compat_layer", LauncherCompatLayer);
        Add(values, "client_compat_layer", ClientCompatLayer);
        Add(values, "wine_version", WineVersion);
        Add(values, "graphics", Graphics);
        Add(values, "security_products", SecurityProducts);
        Add(values, "proxy_dlls", ProxyDlls);
        Add(values, "patchlog_phase", PatchLogPhase);
        Add(values, "patch_attempts", PatchAttemptHistory);
        Add(values, "patcher_prompt", PatcherPrompt);
        Add(values, "native_error_code", NativeErrorCode);
        Add(values, "windows_policy_result", WindowsPolicyResult);
        Add(values, "signature_status", SignatureStatus);
        Add(values, "certificate_table_present", CertificateTablePresent);
        Add(values, "signature_verification_result", SignatureVerificationResult);
        Add(values, "signature_subject", SignatureSubject);
        Add(values, "signature_issuer", SignatureIssuer);
        Add(values, "signature_thumbprint", SignatureThumbprint);
        Add(values, "signature_not_before_utc", SignatureNotBeforeUtc);
        Add(values, "signature_not_after_utc", SignatureNotAfterUtc);
        Add(values, "api_status", ApiStatus);
        Add(values, "netbridge_status", NetBridgeStatus);
        Add(values, "game_port_status", GamePortStatus);
        Add(values, "web_status", WebStatus);
        Add(values, "api_attempts", ApiAttempts);
        Add(values, "netbridge_attempts", NetBridgeAttempts);
        Add(values, "game_port_attempts", GamePortAttempts);
        Add(values, "web_attempts", WebAttempts);
        AddDetailed(values, "api_response_headers", ApiResponseHeaders);
        AddDetailed(values, "api_response_body", ApiResponseBody);
        AddDetailed(values, "resolved_addresses", ResolvedAddresses);
        AddDetailed(values, "tcp_attempt_details", TcpAttemptDetails);
        AddDetailed(values, "netbridge_request_hex", NetBridgeRequestHex);
        AddDetailed(values, "netbridge_response_hex", NetBridgeResponseHex);
        AddDetailed(values, "netbridge_parse_details", NetBridgeParseDetails);
        Add(values, "exception_type", ExceptionType);
        Add(values, "exception_hresult", ExceptionHResult);
        Add(values, "socket_error", SocketError);
        // Stages are numbered from 1 in the order they were added; blank stage names are skipped
        // but still use up their number.
        for (var index = 0; index < Stages.Count; index++) Add(values, $"stage_{index + 1}", Stages[index]);
        // A passed exception's message takes priority over a stored one. It is written last, after
        // the stages.
        Add(values, "exception_message", exception?.Message ?? ExceptionMessage);
        // Lines are joined with the platform newline, which SanitizeValue strips from values, so
        // each key stays on one line before the byte cap is applied.
        return Limit(string.Join(Environment.NewLine, values));
    }

    internal string ToMetadataJson()
    {
        Fingerprint ??= CreateFingerprint();
        // Unlike the log text, these values are not sanitized or truncated, nulls are serialized
        // as JSON null, and only this subset of fields is included.
        return System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["operation_id"] = OperationId, ["operation_kind"] = OperationKind,
            ["failure_stage"] = FailureStage, ["outcome"] = Outcome,
            ["fingerprint"] = Fingerprint, ["attempts"] = Attempts,
            ["important"] = Important, ["launcher_version"] = LauncherVersion,
            ["client_version"] = ClientVersion, ["host"] = Host,
            ["http_status"] = HttpStatusCode, ["api_status"] = ApiStatus,
            ["netbridge_status"] = NetBridgeStatus, ["game_port_status"] = GamePortStatus,
            ["web_status"] = WebStatus, ["api_attempts"] = ApiAttempts,
            ["netbridge_attempts"] = NetBridgeAttempts, ["game_port_attempts"] = GamePortAttempts,
            ["web_attempts"] = WebAttempts, ["file"] = FileName,
            ["expected_md5"] = ExpectedMd5, ["source_version"] = SourceVersion,
            ["target_version"] = TargetVersion, ["exit_code"] = ExitCode,
            ["patchlog_phase"] = PatchLogPhase, ["patch_attempts"] = PatchAttemptHistory,
            ["patcher_prompt"] = PatcherPrompt, ["exception_type"] = ExceptionType,
            ["exception_hresult"] = ExceptionHResult, ["native_error_code"] = NativeErrorCode,
            ["windows_policy_result"] = WindowsPolicyResult, ["signature_status"] = SignatureStatus,
            ["certificate_table_present"] = CertificateTablePresent,
            ["signature_verification_result"] = SignatureVerificationResult,
            ["signature_subject"] = SignatureSubject, ["signature_issuer"] = SignatureIssuer,
            ["signature_thumbprint"] = SignatureThumbprint,
            ["signature_not_before_utc"] = SignatureNotBeforeUtc,
            ["signature_not_after_utc"] = SignatureNotAfterUtc
        });
    }

    /// <summary>
    /// Returns an empty string for relative or unparsable URLs instead of throwing.
    /// </summary>
    internal static string HostFromUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;

    private static SocketException? FindSocketException(Exception exception)
    {
        // Walks only the InnerException chain, outermost first, and returns the first match.
        for (var current = exception; current is not null; current = current.InnerException)
            if (current is SocketException socketException) return socketException;
        return null;
    }

    private static Win32Exception? FindWin32Exception(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
            if (current is Win32Exception win32Exception) return win32Exception;
        return null;
    }

    private static int? FindWin32ErrorCodeFromHResult(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // The unchecked cast reinterprets negative HRESULTs as unsigned. A top half of 0x8007
            // marks a wrapped Win32 code held in the low 16 bits.
            var value = unchecked((uint)current.HResult);
            if ((value & 0xFFFF0000) == 0x80070000) return (int)(value & 0xFFFF);
        }
        return null;
    }

    private static void Add(ICollection<string> values, string key, object? value)
    {
        // Skips null and any value whose ToString is blank, so an empty string never produces a
        // bare "key=" line.
        if (value is null || string.IsNullOrWhiteSpace(value.ToString())) return;
        values.Add($"{key}={SanitizeValue(value.ToString()!)}");
    }

    private static void AddDetailed(ICollection<string> values, string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        values.Add($"{key}={SanitizeValue(value, 4096)}");
    }

    private static string SanitizeValue(string value, int maximumLength = 512)
    {
        // URLs keep only their scheme, host and path, dropping port, credentials, query and
        // fragment. Text that matches the pattern but fails to parse as a URL becomes
        // <redacted-url>.
        var sanitized = Regex.Replace(value,
            @"https?://[^\s]+",
            match => Uri.TryCreate(match.Value, UriKind.Absolute, out var uri)
                ? $"{uri.Scheme}://{uri.Host}{uri.AbsolutePath}" : "<redacted-url>",
            RegexOptions.IgnoreCase);
        // Windows drive paths and paths under /Users/ or /home/ are replaced, up to the next
        // whitespace, with <redacted-path>.
        sanitized = Regex.Replace(sanitized,
            @"(?:[A-Za-z]:\\|/Users/|/home/)[^\s]+",
            "<redacted-path>",
            RegexOptions.IgnoreCase);
        // Line breaks become spaces first so words stay apart. Any other control characters are
        // then dropped, which keeps every value on a single log line.
        sanitized = sanitized.Replace(Environment.NewLine, " ").Replace('\r', ' ').Replace('\n', ' ');
        sanitized = new string(sanitized.Where(character => !char.IsControl(character)).ToArray());
        // Truncation counts UTF-16 characters, not bytes; the byte cap is left to Limit.
        return sanitized.Length <= maximumLength ? sanitized : sanitized[..maximumLength];
    }

    private static string SanitizeToken(string? value, string fallback)
    {
        // For example, "patch install!" becomes "patchinstall". Null input, or input with no
        // allowed characters, yields the fallback.
        var sanitized = new string((value ?? string.Empty)
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
            .ToArray());
        // Tokens are capped at 80 characters.
        return string.IsNullOrWhiteSpace(sanitized) ? fallback : sanitized[..Math.Min(sanitized.Length, 80)];
    }

    private static string Limit(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length <= MaximumLogBytes) return value;
        // Reached only when the text is longer than MaximumLogBytes, so bytes[length] is in range.
        var length = MaximumLogBytes;
        while (length > 0 && (bytes[length] & 0b1100_0000) == 0b1000_0000) length--;
        return Encoding.UTF8.GetString(bytes, 0, length);
    }
}
