using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SoltaLor.Controls;

/// <summary>
/// An Image whose picture is given as OriginalSource; the control shows it at the size the layout
/// gives it.
/// </summary>
public class CrispImage : Image
{
    public static readonly StyledProperty<IImage?> OriginalSourceProperty =
        AvaloniaProperty.Register<CrispImage, IImage?>(nameof(OriginalSource));

    static CrispImage()
    {
        OriginalSourceProperty.Changed.AddClassHandler<CrispImage>((image, e) => image.Source = e.NewValue as IImage);
    }

    public IImage? OriginalSource
    {
        get => GetValue(OriginalSourceProperty);
        set => SetValue(OriginalSourceProperty, value);
    }
}
