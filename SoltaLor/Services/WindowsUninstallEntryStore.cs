/*
 * Stores uninstall entries under the current user's Uninstall registry key, one subkey per entry.
 * Off Windows every method does nothing: reads return an empty list or null, and writes and
 * deletes return silently.
 */
using Microsoft.Win32;

namespace SoltaLor.Services;

internal sealed class WindowsUninstallEntryStore : IUninstallEntryStore
{
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    public IReadOnlyList<string> GetEntryNames()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<string>();
        }

        using RegistryKey? uninstallRoot = Registry.CurrentUser.OpenSubKey(UninstallKeyPath);
        // A missing Uninstall key gives an empty list instead of null.
        return uninstallRoot?.GetSubKeyNames() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Returns null when the entry does not exist; otherwise returns its non-null values, keyed
    /// case-insensitively as registry value names are.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? ReadEntry(string entryName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        using RegistryKey? key = Registry.CurrentUser.OpenSubKey($@"{UninstallKeyPath}\{entryName}");
        if (key == null)
        {
            return null;
        }

        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var valueName in key.GetValueNames())
        {
            var value = key.GetValue(valueName);
            if (value != null)
            {
                values[valueName] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// Creates or opens the entry's subkey and sets each given value, leaving other existing values
    /// in place. A null key from CreateSubKey becomes an IOException naming the full key path.
    /// </summary>
    public void WriteEntry(string entryName, IReadOnlyDictionary<string, object?> values)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using RegistryKey key = Registry.CurrentUser.CreateSubKey($@"{UninstallKeyPath}\{entryName}", true) ??
                                throw new IOException(
                                    $@"The installed-apps entry could not be created: HKCU\{UninstallKeyPath}\{entryName}");

        foreach (var (name, value) in values)
        {
            // The registry holds no null values, so a null value is skipped.
            if (value == null)
            {
                continue;
            }

            // Only int values are stored as DWORD numbers; every other value is written as its
            // string form.
            var valueKind = value is int
                ? RegistryValueKind.DWord
                : RegistryValueKind.String;
            key.SetValue(name, value, valueKind);
        }
    }

    public void DeleteEntry(string entryName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Removes the entry together with all its subkeys, and false means a missing entry is not
        // treated as an error.
        Registry.CurrentUser.DeleteSubKeyTree($@"{UninstallKeyPath}\{entryName}", false);
    }
}
