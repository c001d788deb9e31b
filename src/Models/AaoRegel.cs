/*
 * Describes one dispatch rule for an Einsatzstichwort, either a whole station or a number of
 * vehicles from a category, and its display text.
 */
namespace ELSjugend.Models;

// Wen man für ein Einsatzstichwort alarmieren will: ganze Wachen aus der Alarm- und
// Ausrückeordnung, oder einzelne Fahrzeugkategorien mit Anzahl.

public class AaoRegel
{
    public AaoArt Art { get; set; }
    public int? WacheId { get; set; }          // bei Art == Fahrzeugtyp optional
    public string Stichwort { get; set; } = "";
    public string Kategorie { get; set; } = "";
    public int Anzahl { get; set; } = 1;

    /// <summary>
    /// A shallow copy is enough because every field is a value type or a string.
    /// </summary>
    public AaoRegel Kopie() => (AaoRegel)MemberwiseClone();

    // Für die Anzeige in der Liste am Einsatz.
    public string Text(IEnumerable<Wache> wachen)
    {
        // A WacheId with no matching station shows "gelöschte Wache".
        var wache = WacheId.HasValue
            ? wachen.FirstOrDefault(w => w.Id == WacheId)?.Name ?? "gelöschte Wache"
            : null;
        // A Wache rule without a station shows "? (alle Fahrzeuge)". A Fahrzeugtyp rule with Anzahl
        // 2, Kategorie "LF" and no station shows "2× LF".
        return Art == AaoArt.Wache
            ? $"{wache ?? "?"} (alle Fahrzeuge)"
            : $"{Anzahl}× {Kategorie}" + (wache is not null ? " aus " + wache : "");
    }
}
