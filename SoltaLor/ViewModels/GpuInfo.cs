/*
 * Holds one GPU adapter's identity and driver details, shows as its Name when listed, and turns
 * hex ID text into an integer.
 */
using System.Globalization;

namespace SoltaLor.ViewModels;

public class GpuInfo
{
    public string Name { get; set; }
    public int AdapterIndex { get; set; }
    public int VendorId { get; set; }
    public int DeviceId { get; set; }
    public uint LUIDLow { get; set; }
    public uint LUIDHigh { get; set; }
    public string DriverVersion { get; set; }

    public override string ToString() => Name;
    
    /// <summary>
    /// Strips an optional 0x or 0X prefix, then parses as hex: "0x1A" and "1a" both give 26, while
    /// null, empty or unparseable text gives 0.
    /// </summary>
    public static int ParseHexString(string hexString)
    {
        if (string.IsNullOrEmpty(hexString)) return 0;

        if (hexString.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
        {
            hexString = hexString.Substring(2);
        }

        if (int.TryParse(hexString, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int result))
        {
            return result;
        }

        return 0;
    }
}
