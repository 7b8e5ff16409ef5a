/*
 * Supplies built-in copies of five ini files that an update.inf archive must contain, read from
 * embedded assembly resources. Callers can list which required names are absent from a set of
 * names, a zip archive or an extracted folder. They can also append every default to an open zip
 * stream, or write only the absent ones into a folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
namespace SoltaLor.Services;internal static class UpdateInfDefaults
{
    private const string ResourcePrefix = "SoltaLor.Assets.UpdateInf.";
    internal static IReadOnlyList<string> RequiredEntryNames { get; } = new[]
    {"install.ini","localization.ini","serverlist.ini","update.ini","ImageSwitch.ini"};
    /// <summary>
    /// Reads the whole resource named by the prefix plus the entry name into memory. A name with no
    /// embedded resource throws InvalidOperationException instead of returning null.
    /// </summary>
    internal static byte[] GetEntry(string entryName)
    {
        using var stream=typeof(UpdateInfDefaults).Assembly.GetManifestResourceStream(ResourcePrefix+entryName)??throw new InvalidOperationException("Embedded update.inf default '"+entryName+"' is missing.");using var destination=new MemoryStream();stream.CopyTo(destination);return destination.ToArray();
    }
    internal static IReadOnlyList<string> FindMissingEntries(IEnumerable<string> presentEntryNames)
    {
        // Comparison ignores case, so "UPDATE.INI" counts as present. The result keeps the order
        // of RequiredEntryNames and is empty when all five are found.
        var present=new HashSet<string>(presentEntryNames,StringComparer.OrdinalIgnoreCase);return RequiredEntryNames.Where(name=>!present.Contains(name)).ToArray();
    }
    internal static IReadOnlyList<string> FindMissingEntriesInArchive(string updateInfPath)
    {
        // Only file entries are collected, and their full in-archive names are compared, so an ini
        // stored inside a folder of the archive is reported as missing.
        using var archive=new ZipFile(updateInfPath);var names=new List<string>();foreach(ZipEntry entry in archive) if(entry.IsFile) names.Add(entry.Name);return FindMissingEntries(names);
    }
    /// <summary>
    /// Adds all five defaults whether or not the stream already holds them. Finishing and closing
    /// the zip stream is left to the caller.
    /// </summary>
    internal static void AddAllEntriesToZip(ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipStream)
    {
        foreach(var name in RequiredEntryNames)
        {
            var bytes=GetEntry(name);zipStream.PutNextEntry(new ZipEntry(name){CompressionMethod=ICSharpCode.SharpZipLib.Zip.CompressionMethod.Deflated,DateTime=DateTime.Now,Size=bytes.Length});zipStream.Write(bytes,0,bytes.Length);zipStream.CloseEntry();
        }
    }
    internal static IReadOnlyList<string> WriteMissingEntries(string extractDirectory)
    {
        // Only top-level files of the folder are checked, since GetFiles is not recursive.
        // Existing files are never overwritten, and the returned list names exactly the files
        // written.
        var missing=FindMissingEntries(Directory.GetFiles(extractDirectory).Select(file=>Path.GetFileName(file)));
        foreach(var name in missing) File.WriteAllBytes(Path.Combine(extractDirectory,name),GetEntry(name));return missing;
    }
}
