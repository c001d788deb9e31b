/*
 * Holds the outcome of a vehicle suggestion: chosen vehicle ids, categories left unfilled, routed
 * distances and notes. The flags record how the suggestion was made.
 */
namespace ELSjugend.Models;

// Fahrzeugvorschlag für einen Einsatz: vorgeschlagene Fahrzeuge, fehlende Kategorien
// und Hinweise.

public class FahrzeugVorschlag
{
    public bool AusAao { get; init; }      // aus der Alarm- und Ausrückeordnung
    public bool Routing { get; init; }      // gerechnet ab Wache
    /// <summary>
    /// These collections are get-only and start empty, so they are filled with Add and never
    /// replaced.
    /// </summary>
    public List<int> Ids { get; } = new();
    public List<string> Fehlt { get; } = new();       // Kategorien ohne freies Fahrzeug
    public Dictionary<int, double> Entfernung { get; } = new(); // Fahrzeug-Id → m, nur beim Routing
    public List<string> Hinweise { get; } = new();    // Stichwortliste nicht gefunden u.ä.

    /// <summary>
    /// For example, Fehlt ["LF", "RW"] gives "Fehlt: LF, RW", and an empty list gives "".
    /// </summary>
    public string FehltText => Fehlt.Count > 0 ? "Fehlt: " + string.Join(", ", Fehlt) : "";
}
