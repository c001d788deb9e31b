/*
 * Builds a resource dictionary that overrides AvalonDock's VS2013 theme keys for tool-window
 * caption bars, their buttons, floating windows and panel borders with grey and near-black
 * brushes. The brushes are created once per call and frozen, and several keys share the same brush
 * instance. Active and inactive states get identical brushes, so focus does not change how a panel
 * looks.
 */
using AvalonDock.Themes.VS2013.Themes;
using System.Windows;
using System.Windows.Media;

namespace ELSjugend.Services
{
    /// <summary>
    /// Farben für das AvalonDock-VS2013-Thema: Tool-Fenster-Leisten, Schaltflächen und Rahmen
    /// in Hellgrau/Schwarz.
    /// </summary>
    public static class DockFarben
    {
        /// <summary>
        /// Each call returns a new dictionary with new brushes.
        /// </summary>
        public static ResourceDictionary Erzeuge()
        {
            // Vertical gradient from the first colour at the top to the second at the bottom, used
            // for both active and inactive caption bars.
            var hell = Verlauf("#F1F1F1", "#DCDCDC"); // Tableiste (aktiv = inaktiv)
            var schwarz = Farbe("#2B2B2B"); // Beschriftung
            var zeichen = Farbe("#5A5A5A"); // Steuerzeichen
            var flaeche = Farbe("#E3E3E3"); // schwebendes Fenster
            var rand = Farbe("#A9A9A9");

            // Transparent grips hide the caption bar's grip pattern in both states.
            return new ResourceDictionary
            {
                [ResourceKeys.ToolWindowCaptionActiveBackground] = hell,
                [ResourceKeys.ToolWindowCaptionInactiveBackground] = hell,
                [ResourceKeys.ToolWindowCaptionActiveText] = schwarz,
                [ResourceKeys.ToolWindowCaptionInactiveText] = schwarz,
                [ResourceKeys.ToolWindowCaptionActiveGrip] = Brushes.Transparent,
                [ResourceKeys.ToolWindowCaptionInactiveGrip] = Brushes.Transparent,

                [ResourceKeys.ToolWindowCaptionButtonActiveGlyph] = zeichen,
                [ResourceKeys.ToolWindowCaptionButtonInactiveGlyph] = zeichen,
                [ResourceKeys.ToolWindowCaptionButtonActiveHoveredGlyph] = schwarz,
                [ResourceKeys.ToolWindowCaptionButtonInactiveHoveredGlyph] = schwarz,
                [ResourceKeys.ToolWindowCaptionButtonActivePressedGlyph] = schwarz,
                [ResourceKeys.ToolWindowCaptionButtonInactivePressedGlyph] = schwarz,
                [ResourceKeys.ToolWindowCaptionButtonActiveHoveredBackground] = Farbe("#D0D0D0"),
                [ResourceKeys.ToolWindowCaptionButtonInactiveHoveredBackground] = Farbe("#D0D0D0"),
                [ResourceKeys.ToolWindowCaptionButtonActivePressedBackground] = Farbe("#BDBDBD"),
                [ResourceKeys.ToolWindowCaptionButtonInactivePressedBackground] = Farbe("#BDBDBD"),
                [ResourceKeys.ToolWindowCaptionButtonActiveHoveredBorder] = rand,
                [ResourceKeys.ToolWindowCaptionButtonInactiveHoveredBorder] = rand,

                [ResourceKeys.FloatingToolWindowBackground] = flaeche,
                [ResourceKeys.FloatingToolWindowBorder] = rand,

                // Rahmen der Dock-Panels.
                [ResourceKeys.PanelBorderBrush] = rand,
            };
        }

        /// <summary>
        /// Parses a "#RRGGBB" string into a solid brush; an unparsable string throws from
        /// ColorConverter.
        /// </summary>
        private static SolidColorBrush Farbe(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush immutable, so one instance can be shared by several
            // resource keys and used from any thread.
            b.Freeze();
            return b;
        }

        private static LinearGradientBrush Verlauf(string oben, string unten)
        {
            // An angle of 90 degrees runs the gradient from top to bottom, so oben is the top
            // colour and unten the bottom colour.
            var b = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(oben), (Color)ColorConverter.ConvertFromString(unten), 90);
            b.Freeze();
            return b;
        }
    }
}
