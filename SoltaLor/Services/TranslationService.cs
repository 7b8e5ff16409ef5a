/*
 * Reads files out of a packed archive and turns them into translation dictionaries. The archive is
 * read in a fixed order: first a header giving the file count, then the table of 16-byte entry
 * records, then each entry's name length, then the null-terminated names. After that,
 * ReadFdbFilePayload seeks to an entry's block, skips that block's own header and inflates the
 * bytes if needed. LoadTranslations parses a .resx from launcher.fdb, and LoadGameTranslations
 * parses Lua-style `KEY = "VALUE"` lines from a disk override or from data.fdb.
 * DynamicResourceManager puts a loaded dictionary in front of a fallback ResourceManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Resources;
using System.Globalization;
using System.Linq;
using Ionic.Zlib;
using SoltaLor.Assets.Resources;

namespace SoltaLor.Services
{
    // Service to manage application translations from FDB
    public class TranslationService
    {
        // FDB archive format constants (reverse engineered)
        private const string MagicKeyPlain = "BDF";
        /// <summary>
        /// With this magic, only the file count and the entry table are run through Decode. The
        /// name lengths, the names and the payloads are read as stored.
        /// </summary>
        private const string MagicKeyEncrypted = "D3F";

        // FDB archive header size
        private const int FileDataBaseHeaderSize = 16;

        // Encryption keys
        private const int CountDecodeKey = 32;
        /// <summary>
        /// The file count is decoded with key 32 and the entry table with key 12. Using the wrong
        /// key yields garbage counts or addresses.
        /// </summary>
        private const int HeaderDecodeKey = 12;

        // Toggle detailed login string definition dumping. Keep false in production to avoid log spam.
        private const bool EnableLoginStringDump = false;
        // Path to the FDB file containing translations
        private static readonly string FdbPath = Path.Combine(
            Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "fdb", "launcher.fdb");

        // Language to culture mapping for .NET ResourceManager
        private static readonly Dictionary<string, string> LanguageCultureMap = new()
        {
            { "de", "de-DE" },
            { "es", "es-ES" },
            { "fr", "fr-FR" },
            { "pl", "pl-PL" },
            { "it", "it-IT" },
            { "pt", "pt-PT" },
            { "kr", "ko-KR" },
            { "jp", "ja-JP" },
            { "ru", "ru-RU" },
            { "tr", "tr-TR" }
        };

        // Class to represent file entries within the FDB archive
        private class FdbFileEntry
        {
            public uint FileType { get; set; }
            /// <summary>
            /// Converted with DateTime.FromFileTime, so the stored FILETIME comes back as local
            /// time.
            /// </summary>
            public DateTime LastModificationTime { get; set; }
            /// <summary>
            /// An absolute offset in the archive stream where this entry's block header starts, not
            /// where its payload bytes start.
            /// </summary>
            public uint BlockAddressPosition { get; set; }
            public uint FileNameSize { get; set; }
            public string FileName { get; set; } = null!;
        }

        /// <summary>
        /// Returns the UTF-8 text of the first entry whose name matches, ignoring case. It returns
        /// null when the archive is missing, no entry matches, or any read or parse step throws;
        /// each of these cases is logged.
        /// </summary>
        public static string? ReadFileFromFdb(string fdbFilePath, string targetFileName)
        {
            try
            {
                if (!File.Exists(fdbFilePath))
                {
                    Console.WriteLine($"FDB file not found at: {fdbFilePath}");
                    return null;
                }

                using var reader = new BinaryReader(File.OpenRead(fdbFilePath));
                // The header must be consumed first, because the entry reader continues from the
                // stream position the header leaves behind.
                ReadFdbArchiveHeader(reader, out _, out _, out var encrypted, out var filesCount);

                var fileEntries = ReadFdbFileEntries(reader, encrypted, filesCount);
                foreach (var entry in fileEntries)
                {
                    // Only case is ignored, so path separators must match the stored names exactly
                    // (for example "data\\x.lua" differs from "data/x.lua").
                    if (!entry.FileName.Equals(targetFileName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The payload read seeks away from the name table. Returning at once avoids
                    // reading further entries from a moved position.
                    var buffer = ReadFdbFilePayload(reader, entry);
                    return Encoding.UTF8.GetString(buffer);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading file '{targetFileName}' from FDB: {ex.Message}");
                return null;
            }

            Console.WriteLine($"File '{targetFileName}' not found in FDB archive.");
            return null!;
        }

        /// <summary>
        /// Lists all files in the FDB archive structure
        /// </summary>
        public static void ListFdbStructure(string fdbFilePath)
        {
            try
            {
                if (!File.Exists(fdbFilePath))
                {
                    Console.WriteLine($"FDB file not found at: {fdbFilePath}");
                    return;
                }

                Console.WriteLine($"=== FDB Structure: {fdbFilePath} ===");

                using (BinaryReader reader = new BinaryReader(File.OpenRead(fdbFilePath)))
                {
                    // The version and magic are shown here only; the loaders discard them.
                    ReadFdbArchiveHeader(reader, out byte version, out string magicKey, out bool encrypted, out uint filesCount);

                    Console.WriteLine($"Version: {version}");
                    Console.WriteLine($"Magic Key: {magicKey}");
                    Console.WriteLine($"Encrypted Index: {encrypted}");
                    Console.WriteLine($"Total Files: {filesCount}");
                    Console.WriteLine();

                    // Read all file entries
                    var fileEntries = ReadFdbFileEntries(reader, encrypted, filesCount);

                    // Group by directory
                    var filesByDirectory = new Dictionary<string, List<string>>();

                    foreach (var entry in fileEntries)
                    {
                        // Backslashes are turned into '/'. Names without a directory get "" and
                        // print as ROOT.
                        string directory = Path.GetDirectoryName(entry.FileName)?.Replace("\\", "/") ?? "";
                        if (!filesByDirectory.ContainsKey(directory))
                        {
                            filesByDirectory[directory] = new List<string>();
                        }
                        filesByDirectory[directory].Add(Path.GetFileName(entry.FileName));
                    }

                    // Display results
                    Console.WriteLine("=== Files by Directory ===");
                    // Directories and then the file names inside each one are sorted with the
                    // default string comparer; the full-path list below keeps archive order.
                    foreach (var kvp in filesByDirectory.OrderBy(d => d.Key))
                    {
                        Console.WriteLine($"\n[{(string.IsNullOrEmpty(kvp.Key) ? "ROOT" : kvp.Key)}] ({kvp.Value.Count} files):");
                        foreach (var fileName in kvp.Value.OrderBy(f => f))
                        {
                            Console.WriteLine($"  - {fileName}");
                        }
                    }

                    // Also list full paths
                    Console.WriteLine($"\n=== All Files (full paths) ===");
                    for (int i = 0; i < fileEntries.Count; i++)
                    {
                        Console.WriteLine($"{i + 1}. {fileEntries[i].FileName}");
                    }

                    Console.WriteLine($"\nTotal directories: {filesByDirectory.Count}");
                    Console.WriteLine("=== End of FDB Structure ===\n");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading FDB structure: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Loads translations from data/loginstring_{languageCode}.lua
        /// Returns a dictionary of key-value pairs (e.g., "CANCEL" -> "가소...")
        /// </summary>
        public static Dictionary<string, string>? LoadGameTranslations(string languageCode)
        {
            try
            {
                // Both the override file and data.fdb are looked up relative to the executable's
                // folder, not the working directory.
                string baseDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
                string fdbPath = Path.Combine(baseDir, "fdb", "data.fdb");
                // For "de" this gives data\loginstring_de.lua; it uses a backslash separator
                // because the match in ReadFileFromFdb is exact apart from case.
                string targetFile = $"data\\loginstring_{languageCode}.lua";

                Console.WriteLine($"[TranslationService] Loading game translations from: {targetFile}");

                // Check if a local override file exists in /data/
                string overridePath = Path.Combine(baseDir, "data", $"loginstring_{languageCode}.lua");
                string luaContent = null;

                // A file on disk takes precedence over the archive copy. If reading it fails,
                // luaContent stays null and the archive is tried next.
                if (File.Exists(overridePath))
                {
                    try
                    {
                        luaContent = File.ReadAllText(overridePath, System.Text.Encoding.UTF8);
                        Console.WriteLine($"[TranslationService] Using override file from disk: {overridePath}");
                    }
                    catch (Exception readEx)
                    {
                        Console.WriteLine($"[TranslationService] Failed reading override file '{overridePath}': {readEx.Message}. Falling back to FDB.");
                        luaContent = null;
                    }
                }

                if (luaContent == null)
                {
                    luaContent = ReadFileFromFdb(fdbPath, targetFile);
                }

                if (luaContent == null)
                {
                    Console.WriteLine($"[TranslationService] Failed to load {targetFile}");
                    return null;
                }

                // Parse Lua file and extract key-value pairs
                var translations = new Dictionary<string, string>();
                // Every physical line is parsed on its own, so a value cannot span several lines.
                // Blank lines vanish at the split.
                var lines = luaContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];
                    var trimmed = line.Trim();
                    // Skip comments and empty lines
                    if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("--"))
                        continue;

                    // Parse: KEY = "VALUE"
                    int eqIndex = trimmed.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped. The split is at the
                    // first '=', so `A = "x=y"` yields key A and value x=y.
                    if (eqIndex > 0)
                    {
                        string key = trimmed.Substring(0, eqIndex).Trim();
                        string value = trimmed.Substring(eqIndex + 1).Trim();

                        // Remove quotes
                        if (value.StartsWith("\"") && value.EndsWith("\""))
                        {
                            // Quotes are stripped only when the value both starts and ends with
                            // one. For example, `"Cancel"` becomes Cancel.
                            value = value.Substring(1, value.Length - 2);
                        }

                        // Handle escape sequences
                        value = value.Replace("\\n", "").Replace("\\r", "")
                                   .Replace("\\t", " ").Trim();

                        // A key that appears twice keeps the later value.
                        translations[key] = value;
                    }
                }

                Console.WriteLine($"[TranslationService] Loaded {translations.Count} translations from {targetFile}");
                return translations;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TranslationService] Error loading game translations: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Loads all translations for a given language code from the FDB archive
        /// </summary>
        public Dictionary<string, string> LoadTranslations(string languageCode)
        {
            // Codes missing from LanguageCultureMap (for example "en") get the empty dictionary,
            // so every lookup then uses the fallback resources.
            if (!LanguageCultureMap.TryGetValue(languageCode, out string? cultureCode))
            {
                return LoadDefaultEnglishTranslations();
            }

            // For example, "kr" maps to ko-KR, giving launcher/Resources.ko-KR.resx.
            string targetFile = $"launcher/Resources.{cultureCode}.resx";

            try
            {
                // Every failure path below also ends in the empty dictionary instead of throwing.
                if (!File.Exists(FdbPath))
                {
                    Console.WriteLine($"FDB file not found at: {FdbPath}");
                    return LoadDefaultEnglishTranslations();
                }

                using (BinaryReader reader = new BinaryReader(File.OpenRead(FdbPath)))
                {
                    ReadFdbArchiveHeader(reader, out _, out _, out var encrypted, out var filesCount);

                    var fileEntries = ReadFdbFileEntries(reader, encrypted, filesCount);

                    foreach (var entry in fileEntries)
                    {
                        if (entry.FileName.Equals(targetFile, StringComparison.OrdinalIgnoreCase))
                        {
                            // Found the target file
                            byte[] buffer = ReadFdbFilePayload(reader, entry);
                            string resxContent = Encoding.UTF8.GetString(buffer);

                            // Find the index of the XML declaration and remove anything before it
                            int xmlStart = resxContent.IndexOf("<?xml", StringComparison.OrdinalIgnoreCase);
                            // Bytes before the declaration, such as a decoded BOM, are cut off.
                            // When "<?xml" is absent (-1), nothing is cut and the check below
                            // throws.
                            if (xmlStart > 0)
                            {
                                Console.WriteLine($"Found extraneous characters before XML declaration. Removing them.");
                                resxContent = resxContent.Substring(xmlStart);
                            }

                            Console.WriteLine($"DEBUG: First 100 chars of resxContent: {(resxContent.Length > 100 ? resxContent.Substring(0, 100) : resxContent)}");

                            // Basic validation of resxContent
                            if (!resxContent.TrimStart().StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
                            {
                                throw new Exception("Decompressed data does not appear to be valid XML.");
                            }

                            // Returns straight from inside the loop, so only the first matching
                            // entry is parsed.
                            return ParseResx(resxContent);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading FDB file: {ex.Message}");
                return LoadDefaultEnglishTranslations();
            }

            // Reached when the archive has no entry for the culture.
            return LoadDefaultEnglishTranslations(); // Fallback
        }

        /// <summary>
        /// Each data element's name attribute becomes a key, and the text of its value child
        /// becomes the value. A later duplicate name overwrites an earlier one.
        /// </summary>
        internal static Dictionary<string, string> ParseResx(string resxContent)
        {
            Dictionary<string, string> translations = new Dictionary<string, string>();

            using (var stringReader = new StringReader(resxContent))
            using (var reader = XmlReader.Create(stringReader))
            {
                while (reader.Read())
                {
                    // Only the element name is compared, so a data element anywhere in the
                    // document counts, not only under root.
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "data")
                    {
                        string key = reader.GetAttribute("name")!;
                        reader.ReadToDescendant("value");
                        string value = reader.ReadElementContentAsString();
                        translations[key!] = value;
                    }
                }
            }
            return translations;
        }

        /// <summary>
        /// Returns an empty dictionary
        /// </summary>
        private Dictionary<string, string> LoadDefaultEnglishTranslations()
        {
            // Passing this empty dictionary to DynamicResourceManager makes every key resolve
            // through its fallback.
            return new Dictionary<string, string>();
        }

        // --- FDB helper methods ---

        private static void ReadFdbArchiveHeader(BinaryReader reader, out byte version, out string magicKey, out bool encrypted, out uint filesCount)
        {
            // The header is 8 bytes: a version byte, a 3-byte ASCII magic, then the 4-byte file
            // count.
            version = reader.ReadByte();
            magicKey = Encoding.ASCII.GetString(reader.ReadBytes(3));

            if (!TryReadMagicKey(magicKey, out encrypted))
                throw new Exception("Invalid FDB file (wrong magic key).");

            // The count is decoded only when the magic says encrypted; otherwise the raw bytes are
            // used.
            filesCount = ReadEncryptedUInt32(reader, encrypted, CountDecodeKey);
        }

        /// <summary>
        /// The match is ordinal and case-sensitive. Any other magic makes the header reader throw,
        /// which the public callers catch.
        /// </summary>
        private static bool TryReadMagicKey(string magicKey, out bool encrypted)
        {
            if (magicKey == MagicKeyPlain)
            {
                encrypted = false;
                return true;
            }

            if (magicKey == MagicKeyEncrypted)
            {
                encrypted = true;
                return true;
            }

            encrypted = false;
            return false;
        }

        private static uint ReadEncryptedUInt32(BinaryReader reader, bool encrypted, int decodeKey)
        {
            var bytes = reader.ReadBytes(4);
            if (encrypted)
                Decode(bytes, 0, bytes.Length, decodeKey);
            // BitConverter uses the machine's byte order, so the bytes are read in that order
            // after any decoding.
            return BitConverter.ToUInt32(bytes, 0);
        }

        private static List<FdbFileEntry> ReadFdbFileEntries(BinaryReader reader, bool encrypted, uint filesCount)
        {
            var entries = new List<FdbFileEntry>((int)filesCount);
            if (filesCount == 0)
                return entries;

            // The checked context makes a count whose table would exceed int range throw
            // OverflowException; for example, 200,000,000 × 16 exceeds int.MaxValue.
            var headerSize = checked((int)filesCount * FileDataBaseHeaderSize);
            // A truncated archive returns fewer bytes here, and the record loop below then throws
            // EndOfStreamException.
            var headerBuffer = reader.ReadBytes(headerSize);
            if (encrypted)
                Decode(headerBuffer, 0, headerSize, HeaderDecodeKey);

            using (var headerReader = new BinaryReader(new MemoryStream(headerBuffer)))
            {
                for (int i = 0; i < filesCount; i++)
                {
                    entries.Add(new FdbFileEntry
                    {
                        FileType = headerReader.ReadUInt32(),
                        LastModificationTime = DateTime.FromFileTime(headerReader.ReadInt64()),
                        BlockAddressPosition = headerReader.ReadUInt32()
                    });
                }
            }

            // The name lengths form one run of uints in table order, read from the main reader
            // right after the table.
            foreach (var entry in entries)
                entry.FileNameSize = reader.ReadUInt32();

            // Skip phantom filename size
            reader.ReadUInt32();

            // Names follow in the same order as the records, so entries[i] gets the i-th string.
            foreach (var entry in entries)
                entry.FileName = ReadNullTerminatedString(reader);

            return entries;
        }

        private static byte[] ReadFdbFilePayload(BinaryReader reader, FdbFileEntry entry)
        {
            // An absolute seek, so payloads can be read in any order once the entry list is built.
            reader.BaseStream.Position = entry.BlockAddressPosition;

            // The block header is five uints, an int64 and a name-length uint (32 bytes), followed
            // by that many name bytes and then the payload.
            reader.ReadUInt32(); // blur
            reader.ReadUInt32(); // magic
            var compressionType = reader.ReadUInt32();
            reader.ReadUInt32(); // phantom
            var compressedDataLength = reader.ReadUInt32();
            reader.ReadInt64();  // timestamp
            var fileNameLength = reader.ReadUInt32();
            reader.ReadBytes((int)fileNameLength); // file name bytes

            var payload = reader.ReadBytes((int)compressedDataLength);
            // Compression type 3 is inflated with ZlibStream; any other type is returned as
            // stored.
            return compressionType == 3 ? DecompressData(payload) : payload;
        }

        /// <summary>
        /// Works in place on buffer[offset..offset+size).
        /// </summary>
        private static void Decode(byte[] buffer, int offset, int size, int code)
        {
            for (int i = 0; i < size; i++)
            {
                int value = buffer[offset + i];
                // Because + binds tighter than ^, this computes (((~v & 0xFF) + code) ^ 3 ^ code)
                // truncated to a byte. For example, v = 0 with code 12 gives 255+12=267,
                // 267^3=264, 264^12=260, and 260 as a byte is 4.
                buffer[offset + i] = (byte)((~value & 0xFF) + code ^ 3 ^ code);
            }
        }

        private static string ReadNullTerminatedString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            byte b;
            // Reads until a zero byte. A name without a terminator runs into the next data or
            // throws EndOfStreamException at the end of the stream.
            while ((b = reader.ReadByte()) != 0)
            {
                bytes.Add(b);
            }
            // With ASCII decoding, any byte above 0x7F becomes '?', which can stop a name lookup
            // from matching.
            return Encoding.ASCII.GetString(bytes.ToArray());
        }

        /// <summary>
        /// ZlibStream expects zlib framing (a 2-byte header and an Adler-32 trailer), not a raw
        /// deflate stream.
        /// </summary>
        private static byte[] DecompressData(byte[] data)
        {
            using (var input = new MemoryStream(data))
            using (var deflateStream = new ZlibStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                deflateStream.CopyTo(output);
                return output.ToArray();
            }
        }
        // Dynamic ResourceManager that checks FDB translations first, then falls back to standard .resx
        public class DynamicResourceManager : ResourceManager
        {
            /// <summary>
            /// The dictionary is consulted first; no copy is made, so later changes by the caller
            /// are seen on lookup.
            /// </summary>
            private readonly Dictionary<string, string> _translations;
            private readonly ResourceManager _fallback;

            public DynamicResourceManager(Dictionary<string, string> translations, ResourceManager fallback)
            {
                _translations = translations;
                _fallback = fallback;
            }

            /// <summary>
            /// The key match uses the dictionary's comparer, which is ordinal and case-sensitive
            /// for both loaders.
            /// </summary>
            public override string? GetString(string name, CultureInfo? culture)
            {
                if (_translations.TryGetValue(name, out string? dynamicValue))
                {
                    // Only treat as a miss if the value is missing or empty.
                    if (!string.IsNullOrWhiteSpace(dynamicValue))
                        return dynamicValue;

                    // Otherwise fall through to the fallback resource manager.
                }

                // A missing or blank entry is resolved by the fallback, with the caller's culture
                // passed on.
                return _fallback.GetString(name, culture!);
            }
        }
    }
}
