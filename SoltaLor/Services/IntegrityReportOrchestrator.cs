namespace SoltaLor.Services;

/// <summary>
/// Identifies a report run. A server-announced task carries its request id and claim token;
/// a local interactive run carries neither.
/// </summary>
public sealed class IntegrityReportRunContext
{
    public int? RequestId { get; init; }
    public string? ClaimToken { get; init; }

    /// <summary>True for a server-announced task, false for a local interactive report.</summary>
    public bool IsRemote => RequestId != null;

    /// <summary>
    /// A local interactive run without request id or claim token.
    /// </summary>
    public static IntegrityReportRunContext Interactive() => new();
}

/// <summary>
/// Outcome of one report run: what was finished locally and what the server received.
/// </summary>
public sealed class IntegrityReportRunResult
{
    /// <summary>Generated and verified locally; false when the run stopped before/while generating.</summary>
    public bool Generated { get; init; }

    /// <summary>The server received the upload.</summary>
    public bool Uploaded { get; init; }

    /// <summary>
    /// A cancelled run never counts as successful, even if it was generated and uploaded.
    /// </summary>
    public bool Cancelled { get; init; }

    /// <summary>Another report is running; this run never started.</summary>
    public bool Busy { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// The report was generated and uploaded, and the run was neither cancelled nor refused
    /// as busy.
    /// </summary>
    public bool Success => Generated && Uploaded && !Cancelled && !Busy;
}
