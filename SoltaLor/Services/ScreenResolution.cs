using System.Runtime.InteropServices;

namespace SoltaLor.Services;

#pragma warning disable CA1416 // platform guarded through operating-system checks

/// <summary>
/// Display sizes for the settings screen and the window layout. Windows asks the display driver;
/// other systems get FallbackResolution and the common sizes that fit in it.
/// </summary>
public static class ScreenResolution
{
    private const int EnumCurrentSettings = -1;
    private static readonly (int Width, int Height) FallbackResolution = (1920, 1080);

    private static readonly (int Width, int Height)[] CommonResolutions =
    {
        (1024, 768), (1280, 720), (1280, 800), (1280, 1024), (1366, 768), (1440, 900),
        (1600, 900), (1680, 1050), (1920, 1080), (1920, 1200), (2560, 1080), (2560, 1440),
        (3440, 1440), (3840, 2160)
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    /// <summary>
    /// The current mode of the primary display; FallbackResolution when it cannot be read.
    /// </summary>
    public static (int Width, int Height) GetMainMonitorResolution()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var mode = NewDevMode();
                if (EnumDisplaySettings(null, EnumCurrentSettings, ref mode)
                    && mode.dmPelsWidth > 0 && mode.dmPelsHeight > 0)
                {
                    return (mode.dmPelsWidth, mode.dmPelsHeight);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ScreenResolution] Could not read the current display mode: {ex.Message}");
            }
        }

        return FallbackResolution;
    }

    /// <summary>
    /// Every size the primary display offers, as "WxH", without repeats.
    /// </summary>
    public static List<string> GetAvailableResolutionStrings()
    {
        var sizes = new List<(int Width, int Height)>();
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var mode = NewDevMode();
                for (var modeNum = 0; EnumDisplaySettings(null, modeNum, ref mode); modeNum++)
                {
                    if (mode.dmPelsWidth > 0 && mode.dmPelsHeight > 0)
                        sizes.Add((mode.dmPelsWidth, mode.dmPelsHeight));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ScreenResolution] Could not list the display modes: {ex.Message}");
            }
        }

        if (sizes.Count == 0)
        {
            var (maxWidth, maxHeight) = GetMainMonitorResolution();
            sizes.AddRange(CommonResolutions.Where(size => size.Width <= maxWidth && size.Height <= maxHeight));
            sizes.Add((maxWidth, maxHeight));
        }

        return sizes
            .Distinct()
            .Select(size => $"{size.Width}x{size.Height}")
            .ToList();
    }

    private static DEVMODE NewDevMode()
    {
        var mode = new DEVMODE();
        mode.dmSize = (short)Marshal.SizeOf<DEVMODE>();
        return mode;
    }
}
