/*
 * Stand-in for the AvalonDock library: themes. A theme supplies a resource dictionary with
 * default brushes for the resource keys the stand-in's panes look up; the VS2013 light theme
 * gives a blue active caption, a light grey inactive caption and grey panel borders.
 */
using System.Windows;
using System.Windows.Media;
using AvalonDock.Themes.VS2013.Themes;

namespace AvalonDock.Themes;

/// <summary>Basis aller Farbschemata.</summary>
public abstract class Theme
{
    /// <summary>Liefert ein neues Wörterbuch mit den Pinseln des Schemas.</summary>
    internal abstract ResourceDictionary Ressourcen();
}

/// <summary>Helles Schema im Stil von VS2013.</summary>
public class Vs2013LightTheme : Theme
{
    internal override ResourceDictionary Ressourcen() => new()
    {
        [ResourceKeys.ToolWindowCaptionActiveBackground] = new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xCC)),
        [ResourceKeys.ToolWindowCaptionActiveText] = Brushes.White,
        [ResourceKeys.ToolWindowCaptionInactiveBackground] = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xF2)),
        [ResourceKeys.ToolWindowCaptionInactiveText] = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
        [ResourceKeys.PanelBorderBrush] = new SolidColorBrush(Color.FromRgb(0xCC, 0xCE, 0xDB)),
    };
}
