/*
 * Stand-in for the AvalonDock library: the layout tree written in XAML (root, panels, panes,
 * anchorables). Each panel builds a Grid whose children sit side by side or stacked, with a
 * GridSplitter between neighbours; each pane builds a bordered caption bar over its content, or
 * tabs when it holds several anchorables. Caption and border brushes are looked up through the
 * VS2013 resource keys, and the caption switches to the active brushes while focus is inside.
 * Panels also write their star sizes to XML and check a read XML against the tree before any
 * size is applied.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Linq;
using AvalonDock.Themes.VS2013.Themes;

namespace AvalonDock.Layout;

/// <summary>Wurzel der Aufteilung; trägt das äußerste Panel.</summary>
[ContentProperty(nameof(RootPanel))]
public class LayoutRoot
{
    /// <summary>Äußerstes Panel.</summary>
    public LayoutPanel? RootPanel { get; set; }
}

/// <summary>
/// Gemeinsame Basis von Panels und Bereichen: baut die Oberfläche und liest/schreibt die Größen.
/// </summary>
public abstract class LayoutTeil
{
    internal abstract UIElement Baue();

    internal abstract XElement Speichere();

    /// <summary>
    /// Wirft, wenn <paramref name="xml"/> nicht zu diesem Teil passt; sonst merkt es sich in
    /// <paramref name="schritte"/>, was zu übernehmen ist.
    /// </summary>
    internal abstract void Pruefe(XElement xml, List<Action> schritte);

    private protected static InvalidDataException Unpassend() => new("Gespeichertes Layout passt nicht zur Fensteraufteilung.");
}

/// <summary>Ordnet seine Kinder nebeneinander (Horizontal) oder untereinander (Vertical) an.</summary>
[ContentProperty(nameof(Children))]
public class LayoutPanel : LayoutTeil
{
    /// <summary>
    /// Sternspalten bzw. -zeilen der Kinder, in Reihenfolge; gefüllt von <see cref="Baue"/>.
    /// </summary>
    private readonly List<DefinitionBase> _spuren = new();
    private readonly Grid _raster = new();

    /// <summary>Richtung, in der die Kinder aufgereiht werden.</summary>
    public Orientation Orientation { get; set; }

    /// <summary>Unterpanels und Bereiche.</summary>
    public Collection<LayoutTeil> Children { get; } = new();

    internal override UIElement Baue()
    {
        bool waagerecht = Orientation == Orientation.Horizontal;
        for (int i = 0; i < Children.Count; i++)
        {
            if (i > 0)
                Fuege(new GridSplitter
                {
                    ResizeDirection = waagerecht ? GridResizeDirection.Columns : GridResizeDirection.Rows,
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    Width = waagerecht ? 5 : double.NaN,
                    Height = waagerecht ? double.NaN : 5,
                    Background = Brushes.Transparent,
                }, GridLength.Auto);
            _spuren.Add(Fuege(Children[i].Baue(), new GridLength(1, GridUnitType.Star)));
        }
        return _raster;
    }

    private DefinitionBase Fuege(UIElement kind, GridLength groesse)
    {
        int index = _raster.Children.Count;
        _raster.Children.Add(kind);
        if (Orientation == Orientation.Horizontal)
        {
            Grid.SetColumn(kind, index);
            var spalte = new ColumnDefinition { Width = groesse };
            _raster.ColumnDefinitions.Add(spalte);
            return spalte;
        }
        Grid.SetRow(kind, index);
        var zeile = new RowDefinition { Height = groesse };
        _raster.RowDefinitions.Add(zeile);
        return zeile;
    }

    internal override XElement Speichere() => new("Panel",
        new XAttribute("Orientation", Orientation),
        new XAttribute("Sizes", string.Join(";", _spuren.Select(s =>
            (s is ColumnDefinition c ? c.Width : ((RowDefinition)s).Height).Value.ToString("R", CultureInfo.InvariantCulture)))),
        Children.Select(k => k.Speichere()));

    internal override void Pruefe(XElement xml, List<Action> schritte)
    {
        var teile = xml.Elements().ToList();
        // Der GridLength-Konstruktor wirft schon hier bei ungültigen Zahlen, also vor jeder Änderung.
        var groessen = ((string?)xml.Attribute("Sizes") ?? "").Split(';')
            .Select(s => new GridLength(double.Parse(s, CultureInfo.InvariantCulture), GridUnitType.Star)).ToList();
        if (xml.Name != "Panel" || (string?)xml.Attribute("Orientation") != Orientation.ToString()
            || teile.Count != Children.Count || groessen.Count != _spuren.Count)
            throw Unpassend();
        for (int i = 0; i < Children.Count; i++) Children[i].Pruefe(teile[i], schritte);
        schritte.Add(() =>
        {
            for (int i = 0; i < _spuren.Count; i++)
            {
                if (_spuren[i] is ColumnDefinition c) c.Width = groessen[i];
                else ((RowDefinition)_spuren[i]).Height = groessen[i];
            }
        });
    }
}

/// <summary>Bereich mit Titelleiste; bei mehreren Inhalten als Reiter.</summary>
[ContentProperty(nameof(Children))]
public class LayoutAnchorablePane : LayoutTeil
{
    /// <summary>Die Inhalte dieses Bereichs.</summary>
    public Collection<LayoutAnchorable> Children { get; } = new();

    internal override UIElement Baue()
    {
        var titel = new TextBlock { Margin = new Thickness(6, 3, 6, 3) };
        var leiste = new Border { Child = titel };
        DockPanel.SetDock(leiste, Dock.Top);
        UIElement inhalt;
        if (Children.Count == 1)
        {
            titel.Text = Children[0].Title;
            inhalt = new ContentControl { Content = Children[0].Content, Focusable = false };
        }
        else
        {
            var reiter = new TabControl { TabStripPlacement = Dock.Bottom };
            foreach (var a in Children) reiter.Items.Add(new TabItem { Header = a.Title, Content = a.Content });
            // Die Titelleiste zeigt den Titel des gewählten Reiters.
            reiter.SelectionChanged += (_, _) => titel.Text = (reiter.SelectedItem as TabItem)?.Header as string;
            reiter.SelectedIndex = 0;
            inhalt = reiter;
        }
        var rahmen = new Border { BorderThickness = new Thickness(1), Child = new DockPanel { Children = { leiste, inhalt } } };
        rahmen.SetResourceReference(Border.BorderBrushProperty, ResourceKeys.PanelBorderBrush);
        void Faerbe(bool aktiv)
        {
            leiste.SetResourceReference(Border.BackgroundProperty,
                aktiv ? ResourceKeys.ToolWindowCaptionActiveBackground : ResourceKeys.ToolWindowCaptionInactiveBackground);
            titel.SetResourceReference(TextBlock.ForegroundProperty,
                aktiv ? ResourceKeys.ToolWindowCaptionActiveText : ResourceKeys.ToolWindowCaptionInactiveText);
        }
        Faerbe(false);
        rahmen.IsKeyboardFocusWithinChanged += (_, e) => Faerbe((bool)e.NewValue);
        return rahmen;
    }

    internal override XElement Speichere() =>
        new("Pane", new XAttribute("Ids", string.Join(";", Children.Select(a => a.ContentId))));

    internal override void Pruefe(XElement xml, List<Action> schritte)
    {
        if (xml.Name != "Pane" || (string?)xml.Attribute("Ids") != string.Join(";", Children.Select(a => a.ContentId)))
            throw Unpassend();
    }
}

/// <summary>Ein Inhalt mit Titel; die Kennung ordnet gespeicherte Layouts zu.</summary>
[ContentProperty(nameof(Content))]
public class LayoutAnchorable
{
    /// <summary>Text der Titelleiste bzw. des Reiters.</summary>
    public string Title { get; set; } = "";

    /// <summary>Kennung, mit der ein gespeichertes Layout seinen Bereich wiederfindet.</summary>
    public string ContentId { get; set; } = "";

    /// <summary>Wird nur mitgeführt: der Ersatz bietet kein Schließen an.</summary>
    public bool CanClose { get; set; } = true;

    /// <summary>Der angezeigte Inhalt.</summary>
    public object? Content { get; set; }
}
