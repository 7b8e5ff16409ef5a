using System;
using Avalonia.Controls;

namespace SoltaLor.Views;

/// <summary>
/// An image that is only decoration: it draws like an Image and takes no pointer input.
/// </summary>
public class DecorativeImage : Image
{
    protected override Type StyleKeyOverride => typeof(Image);

    public DecorativeImage()
    {
        IsHitTestVisible = false;
    }
}
