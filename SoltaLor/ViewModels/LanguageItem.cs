/*
 * Holds one selectable language entry: its display name, code and an optional flag bitmap.
 */
using Avalonia.Media.Imaging;

namespace SoltaLor.ViewModels
{
    public class LanguageItem
    {
        public string LanguageName { get; set; } = string.Empty;
        public string LanguageCode { get; set; } = string.Empty;
        public Bitmap? FlagImage { get; set; }
    }
}
