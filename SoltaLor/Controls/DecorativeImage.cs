using Avalonia.Controls;

namespace SoltaLor.Controls;

/// <summary>
/// An Image that is only decoration: it takes no pointer input and no focus.
/// </summary>
public class DecorativeImage : Image
{
    public DecorativeImage()
    {
        IsHitTestVisible = false;
        Focusable = false;
    }
}
