/*
 * Renders a single icon-font glyph into a bitmap and wraps it as a window icon. The glyph is laid
 * out in a TextBlock inside a fontSize × fontSize square and drawn to a bitmap sized from the
 * TextBlock's arranged bounds. The bitmap is then saved as an image into memory and read back by
 * WindowIcon.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.IO;

namespace SoltaLor.Converters
{
    public static class IconUtilities
    {
        public static WindowIcon CreateWindowIconFromFontAwesomeIcon(string fontAwesomeIcon, string fontFamily, double fontSize, Color color)
        {
            // Create a TextBlock with the glyph
            var textBlock = new TextBlock
            {
                Text = fontAwesomeIcon,
                FontFamily = FontFamily.Parse(fontFamily),
                FontSize = fontSize,
                Foreground = new SolidColorBrush(color)
            };

            // Measure and arrange the TextBlock
            var size = new Avalonia.Size(fontSize, fontSize);
            // Measure and Arrange have to run before rendering so that Bounds holds a size; the
            // pixel size is truncated from those bounds.
            textBlock.Measure(size);
            textBlock.Arrange(new Rect(size));

            // Render to bitmap
            var bitmap = new RenderTargetBitmap(
                new PixelSize((int)textBlock.Bounds.Width, (int)textBlock.Bounds.Height)
            );
            bitmap.Render(textBlock);

            // Convert to Stream for WindowIcon
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            // The stream is rewound so that WindowIcon reads from the start of the saved image.
            stream.Seek(0, SeekOrigin.Begin);

            return new WindowIcon(stream);
        }


    }
}
