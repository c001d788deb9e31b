/*
 * Stand-in for the AvalonDock library: the layout serializer. It writes the star sizes of every
 * panel of a DockingManager, with the panel structure and pane ids, as a small XML document, and
 * reads such a document back. A document that does not match the current tree throws before any
 * size is changed.
 */
using System.IO;
using System.Xml.Linq;

namespace AvalonDock.Layout.Serialization;

/// <summary>Speichert und lädt die Größen der Bereiche eines <see cref="DockingManager"/>.</summary>
public class XmlLayoutSerializer
{
    private readonly DockingManager _verwalter;

    /// <summary>Arbeitet auf der Aufteilung von <paramref name="manager"/>.</summary>
    public XmlLayoutSerializer(DockingManager manager) => _verwalter = manager;

    private LayoutPanel Wurzel => _verwalter.Layout?.RootPanel ?? throw new InvalidOperationException("Keine Fensteraufteilung vorhanden.");

    /// <summary>Schreibt die aktuelle Aufteilung als XML.</summary>
    public void Serialize(TextWriter writer) => new XDocument(Wurzel.Speichere()).Save(writer);

    /// <summary>
    /// Liest eine gespeicherte Aufteilung; wirft, ohne etwas zu ändern, wenn sie nicht passt.
    /// </summary>
    public void Deserialize(TextReader reader)
    {
        var schritte = new List<Action>();
        Wurzel.Pruefe(XDocument.Load(reader).Root!, schritte);
        schritte.ForEach(s => s());
    }
}
