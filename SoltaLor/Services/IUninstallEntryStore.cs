/*
 * Abstracts a store of named entries: list the entry names, read or write one entry as
 * name-to-value pairs with nullable values, and delete one entry.
 */
using System.Collections.Generic;

namespace SoltaLor.Services;

internal interface IUninstallEntryStore
{
    IReadOnlyList<string> GetEntryNames();
    IReadOnlyDictionary<string, object?> ReadEntry(string entryName);
    void WriteEntry(string entryName, IReadOnlyDictionary<string, object?> values);
    void DeleteEntry(string entryName);
}
