/*
 * Stand-in for the AvalonDock library: the resource keys of the VS2013 theme that the program
 * overrides. Each key is a ComponentResourceKey usable in any resource dictionary; the stand-in's
 * panes look their caption and border brushes up through them.
 */
using System.Windows;

namespace AvalonDock.Themes.VS2013.Themes;

/// <summary>
/// Schlüssel für die Pinsel der Tool-Fenster-Leisten, ihrer Schaltflächen, schwebender Fenster
/// und der Bereichsrahmen.
/// </summary>
public static class ResourceKeys
{
    private static ComponentResourceKey S(string name) => new(typeof(ResourceKeys), name);

    public static readonly ComponentResourceKey ToolWindowCaptionActiveBackground = S(nameof(ToolWindowCaptionActiveBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionInactiveBackground = S(nameof(ToolWindowCaptionInactiveBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionActiveText = S(nameof(ToolWindowCaptionActiveText));
    public static readonly ComponentResourceKey ToolWindowCaptionInactiveText = S(nameof(ToolWindowCaptionInactiveText));
    public static readonly ComponentResourceKey ToolWindowCaptionActiveGrip = S(nameof(ToolWindowCaptionActiveGrip));
    public static readonly ComponentResourceKey ToolWindowCaptionInactiveGrip = S(nameof(ToolWindowCaptionInactiveGrip));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActiveGlyph = S(nameof(ToolWindowCaptionButtonActiveGlyph));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveGlyph = S(nameof(ToolWindowCaptionButtonInactiveGlyph));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActiveHoveredGlyph = S(nameof(ToolWindowCaptionButtonActiveHoveredGlyph));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveHoveredGlyph = S(nameof(ToolWindowCaptionButtonInactiveHoveredGlyph));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActivePressedGlyph = S(nameof(ToolWindowCaptionButtonActivePressedGlyph));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactivePressedGlyph = S(nameof(ToolWindowCaptionButtonInactivePressedGlyph));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActiveHoveredBackground = S(nameof(ToolWindowCaptionButtonActiveHoveredBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveHoveredBackground = S(nameof(ToolWindowCaptionButtonInactiveHoveredBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActivePressedBackground = S(nameof(ToolWindowCaptionButtonActivePressedBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactivePressedBackground = S(nameof(ToolWindowCaptionButtonInactivePressedBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActiveHoveredBorder = S(nameof(ToolWindowCaptionButtonActiveHoveredBorder));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveHoveredBorder = S(nameof(ToolWindowCaptionButtonInactiveHoveredBorder));
    public static readonly ComponentResourceKey FloatingToolWindowBackground = S(nameof(FloatingToolWindowBackground));
    public static readonly ComponentResourceKey FloatingToolWindowBorder = S(nameof(FloatingToolWindowBorder));
    public static readonly ComponentResourceKey PanelBorderBrush = S(nameof(PanelBorderBrush));
}
