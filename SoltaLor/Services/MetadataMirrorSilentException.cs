using System;

namespace SoltaLor.Services;

/// <summary>
/// A metadata mirror stopped answering while another mirror was still left to ask. It is a
/// TimeoutException, not a cancellation, so callers can tell it from the player's own cancel.
/// </summary>
internal class MetadataMirrorSilentException : TimeoutException
{
    internal MetadataMirrorSilentException(string message)
        : base(message)
    {
    }

    internal string? Host { get; init; }
}

/// <summary>
/// The mirror sent no response headers within the deadline.
/// </summary>
internal sealed class MetadataHeadersTimeoutException : MetadataMirrorSilentException
{
    internal MetadataHeadersTimeoutException(string? host, TimeSpan deadline)
        : base($"No response headers from '{host}' within {deadline.TotalSeconds:0.#} s.")
    {
        Host = host;
        Deadline = deadline;
    }

    internal TimeSpan Deadline { get; }
}

/// <summary>
/// The body stopped arriving; the bytes received so far and the Last-Modified header are kept so
/// the transfer can be resumed with range requests.
/// </summary>
internal sealed class MetadataTransferStalledException : MetadataMirrorSilentException
{
    internal MetadataTransferStalledException(
        string? host,
        long receivedBytes,
        TimeSpan deadline,
        byte[] receivedBody,
        DateTimeOffset? lastModified)
        : base($"The transfer from '{host}' stalled after {receivedBytes} bytes for {deadline.TotalSeconds:0.#} s.")
    {
        Host = host;
        ReceivedBytes = receivedBytes;
        Deadline = deadline;
        ReceivedBody = receivedBody ?? Array.Empty<byte>();
        LastModified = lastModified;
    }

    internal long ReceivedBytes { get; }

    internal TimeSpan Deadline { get; }

    internal byte[] ReceivedBody { get; }

    internal DateTimeOffset? LastModified { get; }
}
