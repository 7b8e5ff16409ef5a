// Stand-in for Projektanker.Icons.Avalonia.FontAwesome (not served by any registry here).
namespace Projektanker.Icons.Avalonia.FontAwesome;

public sealed class FontAwesomeIconProvider : IIconProvider
{
}
