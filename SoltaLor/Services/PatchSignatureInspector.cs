/*
 * Reports the Authenticode signing state of a patch file as a status string plus certificate
 * details. Inspect first parses the PE headers itself to see whether a certificate table exists,
 * and stops early when it definitely does not. It then reads the signer certificate best-effort
 * and, on Windows, asks WinVerifyTrust for a verdict that GetStatus maps to a short status name.
 * Failures along the way become statuses rather than exceptions, and the raw verification code is
 * kept in hex.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SoltaLor.Services;

internal static partial class PatchSignatureInspector
{
    /// <summary>
    /// HRESULT codes that WinVerifyTrust can return, matched by GetStatus; the unchecked casts let
    /// the high-bit values fit in an int.
    /// </summary>
    private const int TrustSuccess = 0x00000000;
    private const int TrustENoSignature = unchecked((int)0x800B0100);
    private const int TrustEBadDigest = unchecked((int)0x80096010);
    private const int TrustEExplicitDistrust = unchecked((int)0x800B0111);
    private const int TrustESubjectNotTrusted = unchecked((int)0x800B0004);
    private const int CertEExpired = unchecked((int)0x800B0101);
    private const int CertEUntrustedRoot = unchecked((int)0x800B0109);
    private const int CertERevoked = unchecked((int)0x800B010C);
    private const int CryptESecuritySettings = unchecked((int)0x80092026);

    /// <summary>
    /// Action identifier passed to WinVerifyTrust to select the generic verification policy.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    internal static PatchSignatureInfo Inspect(string filePath)
    {
        // A missing file returns early with every detail null, before any header or certificate
        // work.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return new PatchSignatureInfo("file_missing", null, null, null, null, null, null, null);

        bool? certificateTablePresent;
        try
        {
            certificateTablePresent = HasCertificateTable(filePath);
        }
        catch
        {
            // Any parse error, such as a file shorter than the headers (EndOfStreamException from
            // ReadExactly), leaves the table state unknown rather than false, so the file still
            // goes on to the certificate and trust checks.
            certificateTablePresent = null;
        }

        // Only a definite false short-circuits; an unknown (null) state continues.
        if (certificateTablePresent == false)
        {
            return new PatchSignatureInfo(
                "not_signed", false, "certificate_table_missing", null, null, null, null, null);
        }

        string? subject = null;
        string? issuer = null;
        string? thumbprint = null;
        string? notBeforeUtc = null;
        string? notAfterUtc = null;
        try
        {
            using var certificate = X509Certificate.CreateFromSignedFile(filePath);
            using var certificate2 = new X509Certificate2(certificate);
            subject = certificate2.Subject;
            issuer = certificate2.Issuer;
            thumbprint = certificate2.Thumbprint;
            // ToUniversalTime with the "O" format gives an ISO 8601 round-trip string ending in Z,
            // independent of the machine's time zone.
            notBeforeUtc = certificate2.NotBefore.ToUniversalTime().ToString("O");
            notAfterUtc = certificate2.NotAfter.ToUniversalTime().ToString("O");
        }
        catch (Exception)
        {
            // A missing or unreadable certificate is handled by WinVerifyTrust below
            // on Windows. On other platforms we can only report the file-level status.
        }

        // Off Windows, a table known to be present yields signed_unverified, while an unknown
        // table state yields inspection_unavailable.
        if (!OperatingSystem.IsWindows())
        {
            return new PatchSignatureInfo(
                certificateTablePresent == true ? "signed_unverified" : "inspection_unavailable",
                certificateTablePresent,
                "winverifytrust_not_available",
                subject,
                issuer,
                thumbprint,
                notBeforeUtc,
                notAfterUtc);
        }

        int result;
        try
        {
            result = VerifyEmbeddedSignature(filePath);
        }
        catch
        {
            // An exception from the native call is reported as inspection_failed, but the
            // certificate details already read are kept.
            return new PatchSignatureInfo(
                "inspection_failed",
                certificateTablePresent,
                "winverifytrust_call_failed",
                subject,
                issuer,
                thumbprint,
                notBeforeUtc,
                notAfterUtc);
        }

        var status = GetStatus(result, certificateTablePresent);
        return new PatchSignatureInfo(
            status,
            certificateTablePresent,
            $"0x{unchecked((uint)result):X8}",
            subject,
            issuer,
            thumbprint,
            notBeforeUtc,
            notAfterUtc);
    }

    /// <summary>
    /// Reads the PE headers: MZ, e_lfanew at 0x3C, "PE\0\0", the optional header magic (PE32 or
    /// PE32+), then the size of data directory 4 (the certificate table).
    /// </summary>
    internal static bool HasCertificateTable(string filePath)
    {
        // The ReadWrite and Delete sharing flags let this open a file that another process still
        // holds open for writing or deleting.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        Span<byte> dosHeader = stackalloc byte[64];
        ReadExactly(stream, dosHeader);
        if (dosHeader[0] != (byte)'M' || dosHeader[1] != (byte)'Z')
            return false;

        var peOffset = BitConverter.ToInt32(dosHeader[0x3C..]);
        // e_lfanew must leave room for the 4-byte signature and the 20-byte COFF header. Zero or
        // negative offsets are treated as not being a PE file.
        if (peOffset <= 0 || peOffset > stream.Length - 24)
            return false;

        stream.Position = peOffset;
        // Signature (4) and COFF file header (20).
        Span<byte> fileHeader = stackalloc byte[24];
        ReadExactly(stream, fileHeader);
        if (fileHeader[0] != (byte)'P' || fileHeader[1] != (byte)'E' || fileHeader[2] != 0 || fileHeader[3] != 0)
            return false;

        Span<byte> magicBytes = stackalloc byte[2];
        ReadExactly(stream, magicBytes);
        // Reading the magic advances the stream, but the next position is set absolutely, so this
        // read does not shift the offset arithmetic.
        var magic = BitConverter.ToUInt16(magicBytes);
        // The data directories start at 96 bytes into a PE32 optional header and 112 into PE32+;
        // each entry is 8 bytes (address, size), and the certificate table is entry 4.
        int dataDirectoryOffset = magic switch
        {
            0x10B => 96,
            0x20B => 112,
            _ => -1
        };
        if (dataDirectoryOffset < 0)
            return false;

        // Example for PE32 with e_lfanew 128: 128 + 24 + 96 + 32 = 280. At that offset, the 8-byte
        // entry holds the table's address and then its size.
        stream.Position = peOffset + 24 + dataDirectoryOffset + 4 * 8;
        Span<byte> entry = stackalloc byte[8];
        ReadExactly(stream, entry);
        // Only the size field is tested, and any non-zero size counts as present. A file that ends
        // before this entry throws from ReadExactly instead.
        return BitConverter.ToUInt32(entry[4..]) > 0;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested. A zero-byte read means the
    /// file ended early and throws, which Inspect turns into an unknown table state.
    /// </summary>
    private static void ReadExactly(Stream stream, Span<byte> buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var bytesRead = stream.Read(buffer[offset..]);
            if (bytesRead == 0)
                throw new EndOfStreamException();

            offset += bytesRead;
        }
    }

    private static string GetStatus(int verificationResult, bool? certificateTablePresent)
    {
        // The header check splits NoSignature: with a table known to be present it becomes
        // signature_unreadable, otherwise (false or unknown) not_signed. CryptESecuritySettings
        // shares explicitly_distrusted with explicit distrust, and any unlisted code becomes
        // verification_failed.
        var signedPresent = certificateTablePresent == true;
        return verificationResult switch
        {
            TrustSuccess => "valid",
            TrustENoSignature when !signedPresent => "not_signed",
            TrustENoSignature => "signature_unreadable",
            TrustEBadDigest => "bad_digest",
            TrustEExplicitDistrust => "explicitly_distrusted",
            TrustESubjectNotTrusted or CertEUntrustedRoot => "untrusted",
            CertEExpired => "expired",
            CertERevoked => "revoked",
            CryptESecuritySettings => "explicitly_distrusted",
            _ => "verification_failed"
        };
    }

    /// <summary>
    /// Builds WINTRUST_FILE_INFO and WINTRUST_DATA in unmanaged memory and calls WinVerifyTrust
    /// with no window and no UI. Revocation checking is off and URL retrieval is limited to the
    /// cache. Because StateAction is ignore, no verification state is kept that would need a
    /// closing call.
    /// </summary>
    private static int VerifyEmbeddedSignature(string filePath)
    {
        var filePathMemory = IntPtr.Zero;
        var fileInfoMemory = IntPtr.Zero;
        var trustDataMemory = IntPtr.Zero;

        try
        {
            filePathMemory = Marshal.StringToCoTaskMemUni(filePath);
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePathMemory
            };
            fileInfoMemory = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoMemory, false);

            var trustData = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                RevocationChecks = 0, // WTD_REVOKE_NONE
                UnionChoice = 1, // WTD_CHOICE_FILE
                FileInfo = fileInfoMemory,
                StateAction = 0, // WTD_STATEACTION_IGNORE
                ProviderFlags = 0x00001000, // WTD_CACHE_ONLY_URL_RETRIEVAL
                UiContext = 0 // WTD_UICONTEXT_EXECUTE
            };

            trustDataMemory = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(trustData, trustDataMemory, false);

            return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, trustDataMemory);
        }
        finally
        {
            // Each block is freed only if its allocation happened, so an exception partway through
            // leaves no unset pointer freed. The string uses FreeCoTaskMem to match
            // StringToCoTaskMemUni.
            if (trustDataMemory != IntPtr.Zero)
                Marshal.FreeHGlobal(trustDataMemory);
            if (fileInfoMemory != IntPtr.Zero)
                Marshal.FreeHGlobal(fileInfoMemory);
            if (filePathMemory != IntPtr.Zero)
                Marshal.FreeCoTaskMem(filePathMemory);
        }
    }

    /// <summary>
    /// The int returned is the verification code itself, which Inspect formats and GetStatus maps.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true)]
    private static extern int WinVerifyTrust(
        IntPtr windowHandle,
        [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
        IntPtr trustData);

    /// <summary>
    /// Sequential layout and field order must match the native WINTRUST_FILE_INFO. FileHandle and
    /// KnownSubject stay zero, so the path alone identifies the file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        internal uint StructSize;
        internal IntPtr FilePath;
        internal IntPtr FileHandle;
        internal IntPtr KnownSubject;
    }

    /// <summary>
    /// Must match the native WINTRUST_DATA field order; StructSize tells the native side which
    /// layout size it was given. Pointers not set by VerifyEmbeddedSignature stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        internal uint StructSize;
        internal IntPtr PolicyCallbackData;
        internal IntPtr SipClientData;
        internal uint UiChoice;
        internal uint RevocationChecks;
        internal uint UnionChoice;
        internal IntPtr FileInfo;
        internal uint StateAction;
        internal IntPtr StateData;
        internal IntPtr UrlReference;
        internal uint ProviderFlags;
        internal uint UiContext;
    }
}

/// <summary>
/// Status is one of the short names produced by Inspect and GetStatus. CertificateTablePresent is
/// null when the headers could not be parsed, and the certificate fields are null when no
/// certificate could be read.
/// </summary>
internal sealed record PatchSignatureInfo(
    string Status,
    bool? CertificateTablePresent,
    string? VerificationResult,
    string? Subject,
    string? Issuer,
    string? Thumbprint,
    string? NotBeforeUtc,
    string? NotAfterUtc);
