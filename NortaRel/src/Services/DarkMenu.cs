using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace NortaRel.Services;

/// <summary>
/// The dark drop-down menus of the main window's buttons (language, audio): a ContextMenu placed
/// under its button, with checkable-looking items and thin dividers.
/// </summary>
internal static class DarkMenu
{
    private static readonly Brush Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E));
    private static readonly Brush Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6));
    private static readonly Brush Border = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C));

    /// <summary>An empty menu that opens under <paramref name="placementTarget"/>.</summary>
    public static ContextMenu Create(UIElement placementTarget) => new()
    {
        PlacementTarget = placementTarget,
        Placement = PlacementMode.Bottom,
        Background = Background,
        Foreground = Foreground,
        BorderBrush = Border,
    };

    /// <summary>
    /// An item; <paramref name="isChecked"/> marks the current or enabled choice with a check and
    /// bold text.
    /// </summary>
    public static MenuItem Item(string header, bool isChecked, RoutedEventHandler onClick, string? toolTip = null)
    {
        var item = new MenuItem
        {
            Header = header,
            IsChecked = isChecked,
            FontWeight = isChecked ? FontWeights.SemiBold : FontWeights.Normal,
            Background = Background,
            Foreground = Foreground,
        };
        if (!string.IsNullOrEmpty(toolTip)) item.ToolTip = toolTip;
        item.Click += onClick;
        return item;
    }

    public static Separator Divider() => new() { Background = Border };
}
