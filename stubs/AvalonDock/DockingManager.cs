/*
 * Stand-in for the AvalonDock library: the DockingManager control. It maps the library's XAML
 * namespace to the stand-in's namespaces, takes a LayoutRoot as XAML content and, once the XAML
 * has been read, turns the layout tree into grids, splitters and panes as its only child. A theme
 * adds its brushes as the first merged resource dictionary, so dictionaries added later win.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using AvalonDock.Layout;
using AvalonDock.Themes;

[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock.Layout")]

namespace AvalonDock;

/// <summary>
/// Zeigt die Fensteraufteilung aus <see cref="Layout"/> als Raster mit verschiebbaren Trennern.
/// </summary>
[ContentProperty(nameof(Layout))]
public class DockingManager : Decorator
{
    private Theme? _thema;

    /// <summary>
    /// Die Aufteilung aus der XAML; sie wird beim Initialisieren einmal in Steuerelemente umgesetzt.
    /// </summary>
    public LayoutRoot? Layout { get; set; }

    /// <summary>Farbschema; seine Pinsel kommen vor alle anderen zusammengeführten Wörterbücher.</summary>
    public Theme? Theme
    {
        get => _thema;
        set
        {
            _thema = value;
            if (value != null) Resources.MergedDictionaries.Insert(0, value.Ressourcen());
        }
    }

    /// <summary>Baut nach dem Einlesen der XAML die Oberfläche aus dem Wurzel-Panel.</summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        Child = Layout?.RootPanel?.Baue();
    }
}
