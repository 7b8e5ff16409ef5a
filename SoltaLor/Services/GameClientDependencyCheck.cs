/*
 * Works out which libraries the game client's executable imports and which of them cannot be found
 * or read, so that a failed start can be explained. Inspect reads the import table straight from
 * the file bytes through ReadImports, which maps each relative virtual address to a file offset
 * with ToFileOffset. It then looks for each library in the game folder and win64 and, on Windows
 * only, in the system folder, sorting each failure into the report's lists and flags. Format turns
 * a report into one semicolon-separated diagnostics line.
 */
using System.Reflection.PortableExecutable;
using System.Text;

namespace SoltaLor.Services;

/// <summary>
/// The libraries client.exe imports that Windows could not supply: game files missing or damaged
/// in the game folder, Windows components missing from the system, and the Visual C++ 2005
/// runtime.
/// </summary>
internal sealed class GameClientDependencyReport
{
    /// <summary>
    /// Each list defaults to empty rather than null, so Format can test Count directly.
    /// </summary>
    public IReadOnlyCollection<string> MissingFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> DamagedFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> MissingWindowsComponents { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Set when an api-ms- or ext-ms- library is absent from the system folder; those names also go
    /// into MissingWindowsComponents.
    /// </summary>
    public bool NeedsNewerWindows { get; init; }
    public bool VisualCpp2005Missing { get; init; }
}

/// <summary>
/// Holds no state; every Inspect call reads the files again.
/// </summary>
internal static class GameClientDependencyCheck
{
    /// <summary>
    /// Reads client.exe's import table and looks for each library in the game folder, win64 and
    /// the system folder. The system side is only checked on Windows.
    /// </summary>
    internal static GameClientDependencyReport Inspect(string clientExe, string gameDir, string win64Dir)
    {
        var missing = new List<string>();
        var damaged = new List<string>();
        var missingWindows = new List<string>();
        bool needsNewerWindows = false;
        bool visualCpp2005Missing = false;

        IReadOnlyList<string> imports;
        try
        {
            imports = ReadImports(clientExe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or BadImageFormatException or ArgumentException or InvalidOperationException)
        {
            // When the import table can't be read, the report names only the executable. It is
            // missing if the file doesn't exist, damaged if the file exists but is a bad image,
            // and the report is empty for other caught errors such as access denied, so Format
            // then returns null.
            Console.WriteLine($"[GameClientDependencyCheck] Could not read {Path.GetFileName(clientExe)}: {ex.Message}");
            if (!File.Exists(clientExe))
            {
                missing.Add(Path.GetFileName(clientExe));
            }
            else if (ex is BadImageFormatException)
            {
                damaged.Add(Path.GetFileName(clientExe));
            }

            return new GameClientDependencyReport { MissingFiles = missing, DamagedFiles = damaged };
        }

        // Names that differ only in case are checked once, so KERNEL32.dll and kernel32.dll count
        // as one library.
        foreach (var library in imports.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The game folder is searched before win64, and only the first existing copy is
            // checked for damage.
            var local = new[] { gameDir, win64Dir }
                .Select(folder => Path.Combine(folder, library))
                .FirstOrDefault(File.Exists);
            if (local != null)
            {
                // A local copy without readable PE headers is reported as damaged and is not
                // looked for anywhere else.
                if (!IsReadablePortableExecutable(local))
                {
                    damaged.Add(library);
                }

                continue;
            }

            // Off Windows there is no system folder to compare with, so only local copies are
            // judged.
            if (!OperatingSystem.IsWindows())
            {
                continue;
            }

            var lower = library.ToLowerInvariant();
            // The Visual C++ 2005 runtime is looked for in the side-by-side store instead of the
            // system folder; once any such import finds it absent, the flag stays set.
            if (lower.StartsWith("msvcr80") || lower.StartsWith("msvcp80"))
            {
                visualCpp2005Missing |= !IsVisualCpp2005Installed();
                continue;
            }

            if (File.Exists(Path.Combine(Environment.SystemDirectory, library)))
            {
                continue;
            }

            // Libraries that are in neither place are sorted by name prefix. Runtime libraries are
            // left out of every list, graphics and input libraries count as Windows components,
            // and any other library counts as a missing game file.
            if (lower.StartsWith("api-ms-") || lower.StartsWith("ext-ms-"))
            {
                needsNewerWindows = true;
                missingWindows.Add(library);
            }
            else if (lower.StartsWith("msvc") || lower.StartsWith("vcruntime") || lower.StartsWith("ucrtbase") || lower.StartsWith("mfc"))
            {
                // The C++ runtimes come from the libraries page, which the advice offers when no
                // other cause is named.
            }
            else if (lower.StartsWith("d3d") || lower.StartsWith("dxgi") || lower.StartsWith("xinput") || lower.StartsWith("x3daudio") || lower.StartsWith("xaudio"))
            {
                missingWindows.Add(library);
            }
            else
            {
                missing.Add(library);
            }
        }

        return new GameClientDependencyReport
        {
            MissingFiles = missing,
            DamagedFiles = damaged,
            MissingWindowsComponents = missingWindows,
            NeedsNewerWindows = needsNewerWindows,
            VisualCpp2005Missing = visualCpp2005Missing
        };
    }

    /// <summary>
    /// One line for the diagnostics; null when nothing is missing or damaged.
    /// </summary>
    internal static string? Format(GameClientDependencyReport? report)
    {
        if (report is null)
        {
            return null;
        }

        var parts = new List<string>();
        // Example: a missing a.dll plus the newer-Windows flag gives
        // "missing=a.dll;needs_newer_windows".
        if (report.MissingFiles.Count > 0) parts.Add("missing=" + string.Join(",", report.MissingFiles));
        if (report.DamagedFiles.Count > 0) parts.Add("damaged=" + string.Join(",", report.DamagedFiles));
        if (report.MissingWindowsComponents.Count > 0) parts.Add("windows=" + string.Join(",", report.MissingWindowsComponents));
        if (report.NeedsNewerWindows) parts.Add("needs_newer_windows");
        if (report.VisualCpp2005Missing) parts.Add("vc2005_missing");
        return parts.Count == 0 ? null : string.Join(";", parts);
    }

    private static IReadOnlyList<string> ReadImports(string path)
    {
        var image = File.ReadAllBytes(path);
        using var reader = new PEReader(new MemoryStream(image));
        var headers = reader.PEHeaders;
        // An image without an optional header has no import directory, so it is treated as a bad
        // image.
        var directory = headers.PEHeader?.ImportTableDirectory
                        ?? throw new BadImageFormatException("No optional header.");
        var names = new List<string>();
        // A zero directory address means nothing is imported, which gives an empty list.
        if (directory.RelativeVirtualAddress == 0)
        {
            return names;
        }

        int descriptor = ToFileOffset(headers, directory.RelativeVirtualAddress);
        // Each import descriptor is 20 bytes long, with its name's RVA at offset 12. The loop ends
        // at a descriptor whose name RVA is zero, or when no full descriptor fits before the end
        // of the file.
        while (descriptor + 20 <= image.Length)
        {
            int nameRva = BitConverter.ToInt32(image.AsSpan(descriptor + 12));
            if (nameRva == 0)
            {
                break;
            }

            int nameOffset = ToFileOffset(headers, nameRva);
            int end = nameOffset;
            // The name is a zero-terminated ASCII string; the scan stops at the terminator or at
            // the end of the image.
            while (end < image.Length && image[end] != 0)
            {
                end++;
            }

            names.Add(Encoding.ASCII.GetString(image.AsSpan(nameOffset, end - nameOffset)));
            descriptor += 20;
        }

        return names;
    }

    private static int ToFileOffset(PEHeaders headers, int rva)
    {
        foreach (var section in headers.SectionHeaders)
        {
            // A section spans the larger of its virtual and raw sizes. Example: with
            // VirtualAddress 0x2000 and PointerToRawData 0x600, RVA 0x2150 maps to file offset
            // 0x750.
            if (rva >= section.VirtualAddress && rva < section.VirtualAddress + Math.Max(section.VirtualSize, section.SizeOfRawData))
            {
                return rva - section.VirtualAddress + section.PointerToRawData;
            }
        }

        // Inspect treats this exception as a damaged executable when the file exists.
        throw new BadImageFormatException($"RVA 0x{rva:X} lies in no section.");
    }

    private static bool IsReadablePortableExecutable(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new PEReader(stream);
            return reader.PEHeaders.PEHeader != null;
        }
        catch (Exception ex) when (ex is BadImageFormatException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool IsVisualCpp2005Installed()
    {
        try
        {
            var sideBySide = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS");
            // Any folder matching the 64-bit VC80 CRT pattern counts as installed; without a
            // WinSxS folder the runtime counts as absent.
            return Directory.Exists(sideBySide) && Directory
                .EnumerateDirectories(sideBySide, "amd64_microsoft.vc80.crt_*")
                .Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If WinSxS can't be read, the runtime is assumed present, so no flag is raised.
            return true;
        }
    }
}
