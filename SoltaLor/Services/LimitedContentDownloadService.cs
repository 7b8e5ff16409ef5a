using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

/// <summary>
/// Reads a response body into memory, refusing bodies larger than the caller's cap: an announced
/// Content-Length over the cap fails before reading, and a body without one fails as soon as the
/// bytes read pass the cap.
/// </summary>
public static class LimitedContentDownloadService
{
    public static async Task<byte[]> ReadAsByteArrayAsync(HttpContent content, long maxBytes, string description, CancellationToken cancellationToken = default)
    {
        var announcedLength = content.Headers.ContentLength;
        if (announcedLength > maxBytes)
        {
            throw new InvalidDataException($"{description} is {announcedLength} bytes, over the {maxBytes} byte limit.");
        }

        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream(announcedLength is > 0 ? (int)announcedLength.Value : 0);
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maxBytes)
            {
                throw new InvalidDataException($"{description} is over the {maxBytes} byte limit.");
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
