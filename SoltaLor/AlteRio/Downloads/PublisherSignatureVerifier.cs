/*
 * Decides whether a file carries an embedded signature that Windows accepts and whose signer
 * subject names ExpectedPublisher. IsFromExpectedPublisher works in order: platform check, then
 * WinVerifyTrust through VerifyEmbeddedSignature on marshaled native structs, then reading the
 * signer certificate and matching its subject in HasExpectedPublisher. Failures return false with
 * a short reason in problem rather than throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace AlteRio.Downloads;

internal static class PublisherSignatureVerifier
{
    internal const string ExpectedPublisher = "AlteRio Games";

    private static readonly Guid WinTrustActionGenericVerifyV2 =
        new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    private const int TrustSuccess = 0;
    private const uint UiNone = 2;
    private const uint RevokeNone = 0;
    private const uint ChoiceFile = 1;

    /// <summary>
    /// Sequential layouts give the native structures field for field; each StructSize is set from
    /// Marshal.SizeOf, so the callee sees the size this layout produces.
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

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        internal uint StructSize;
        internal IntPtr FilePath;
        internal IntPtr FileHandle;
        internal IntPtr KnownSubject;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern int WinVerifyTrust(
        IntPtr windowHandle,
        [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
        IntPtr trustData);

    internal static bool IsFromExpectedPublisher(string filePath, out string problem)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            problem = "signature check is only available on Windows";
            return false;
        }
        int status;
        try
        {
            status = VerifyEmbeddedSignature(filePath);
        }
        catch (Exception ex)
        {
            problem = "signature check failed: " + ex.GetType().Name;
            return false;
        }
        if (status != TrustSuccess)
        {
            // The unchecked cast prints a negative status as eight hex digits, so a status of -1
            // shows as 0xFFFFFFFF.
            problem = string.Format("no trusted signature (0x{0:X8})", unchecked((uint)status));
            return false;
        }
        try
        {
            // The signer certificate is read from the same path only after trust succeeds, and
            // both certificate objects are disposed when the check ends.
            using (var signer = X509Certificate.CreateFromSignedFile(filePath))
            using (var certificate = new X509Certificate2(signer))
            {
                return HasExpectedPublisher(certificate.SubjectName, out problem);
            }
        }
        catch (Exception ex)
        {
            problem = "signer certificate unreadable: " + ex.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// Decoding with one component per line and no quotes lets each CN= or O= line be taken as it
    /// stands. To pass, the subject needs exactly one CN and one O, both equal to ExpectedPublisher
    /// ordinally, so a subject with two CN entries fails even if one of them matches.
    /// </summary>
    internal static bool HasExpectedPublisher(X500DistinguishedName subject, out string problem)
    {
        var decoded = subject.Decode(
            X500DistinguishedNameFlags.DoNotUseQuotes |
            X500DistinguishedNameFlags.UseNewLines);
        string commonName = string.Empty;
        string organization = string.Empty;
        int commonNameCount = 0, organizationCount = 0;
        foreach (var rawPart in decoded.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var part = rawPart.Trim();
            if (part.StartsWith("CN=", StringComparison.Ordinal))
            {
                commonName = part.Substring(3);
                commonNameCount++;
            }
            else if (part.StartsWith("O=", StringComparison.Ordinal))
            {
                organization = part.Substring(2);
                organizationCount++;
            }
        }
        if (commonNameCount == 1 &&
            organizationCount == 1 &&
            string.Equals(commonName, ExpectedPublisher, StringComparison.Ordinal) &&
            string.Equals(organization, ExpectedPublisher, StringComparison.Ordinal))
        {
            problem = string.Empty;
            return true;
        }
        // The reason includes subject.Name, the signer's whole distinguished name.
        problem = "signed by an unexpected publisher: " + subject.Name;
        return false;
    }

    /// <summary>
    /// Allocates the path string and both structs in unmanaged memory and links fileInfo into
    /// trustData through its pointer. It then returns WinVerifyTrust's raw status, called with no
    /// window handle and the UiNone choice.
    /// </summary>
    private static int VerifyEmbeddedSignature(string filePath)
    {
        IntPtr filePathPointer = IntPtr.Zero;
        IntPtr fileInfoPointer = IntPtr.Zero;
        IntPtr trustDataPointer = IntPtr.Zero;
        try
        {
            filePathPointer = Marshal.StringToCoTaskMemUni(filePath);
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePathPointer
            };
            fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            // false for fDeleteOld: the target block is freshly allocated and holds no earlier
            // structure.
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var trustData = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = UiNone,
                RevocationChecks = RevokeNone,
                UnionChoice = ChoiceFile,
                FileInfo = fileInfoPointer
            };
            trustDataPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(trustData, trustDataPointer, false);
            return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, trustDataPointer);
        }
        finally
        {
            // Pointers start as zero, so only blocks that were allocated before any failure are
            // freed, each by its own allocator: CoTaskMem for the string, HGlobal for the structs.
            if (trustDataPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(trustDataPointer);
            }
            if (fileInfoPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(fileInfoPointer);
            }
            if (filePathPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(filePathPointer);
            }
        }
    }
}
