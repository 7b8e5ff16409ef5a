// Stand-in for Projektanker.Icons.Avalonia (not served by any registry here).
// Icons are art: the control keeps the size of its font and draws a blank placeholder.
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia;

public interface IIconProvider
{
}

public sealed class IconProvider
{
    public static IconProvider Current { get; } = new();

    private readonly List<IIconProvider> _providers = new();

    public IconProvider Register<TProvider>() where TProvider : IIconProvider, new()
    {
        _providers.Add(new TProvider());
        return this;
    }
}

public class Icon : TemplatedControl
{
    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Value));

    static Icon()
    {
        AffectsMeasure<Icon>(ValueProperty, FontSizeProperty);
    }

    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        return string.IsNullOrEmpty(Value) ? default : new Size(FontSize, FontSize);
    }
}
