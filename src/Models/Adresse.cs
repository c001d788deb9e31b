/*
 * Holds an incident address as separate text fields plus optional coordinates, and builds display
 * text from them. The display properties build on each other. Anzeige stacks Objekt,
 * StrasseMitNummer, OrtZeile and Land/Kreis on separate lines and drops the blank ones. OrtZeile
 * leaves out an Ortsteil that equals the Gemeinde.
 */
namespace ELSjugend.Models;

// Eine Einsatzadresse, zerlegt in Bundesland, Kreis, Postleitzahl, Gemeinde,
// Ortsteil, Ortslage, Straße, Hausnummer, Objekt und Unterobjekt.
public class Adresse
{
    /// <summary>
    /// Land has a non-empty default, so Anzeige keeps at least this line unless Land is cleared.
    /// </summary>
    public string Land { get; set; } = "DE-Brandenburg";
    public string Kreis { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Gemeinde { get; set; } = "";
    public string Ortsteil { get; set; } = "";
    public string Ortslage { get; set; } = "";
    public string Strasse { get; set; } = "";
    public string Hausnummer { get; set; } = "";
    public string Objekt { get; set; } = "";
    public string Unterobjekt { get; set; } = "";

    // Koordinaten, sofern bekannt.
    public double? Lat { get; set; }
    public double? Lon { get; set; }

    // Straße und Hausnummer für die Anzeige, ohne zusätzliche Leerstelle,
    // wenn die Hausnummer fehlt.
    public string StrasseMitNummer =>
        string.IsNullOrWhiteSpace(Hausnummer) ? Strasse : $"{Strasse} {Hausnummer}";

    // Postleitzahl, Gemeinde und Ortsteil in einer Zeile.
    public string OrtZeile =>
        (Plz + " " + Gemeinde).Trim()
        + (!string.IsNullOrWhiteSpace(Ortsteil) && Ortsteil != Gemeinde
            ? " / " + Ortsteil : "");

    // Der Adressblock einschließlich Objekt.
    public string Anzeige =>
        string.Join(Environment.NewLine,
            new[]
            {
                string.IsNullOrWhiteSpace(Objekt) ? null : Objekt,
                string.IsNullOrWhiteSpace(StrasseMitNummer) ? null : StrasseMitNummer,
                string.IsNullOrWhiteSpace(OrtZeile) ? null : OrtZeile,
                string.Join(" / ", new[] { Land, Kreis }.Where(s => !string.IsNullOrWhiteSpace(s)))
            }.Where(s => !string.IsNullOrWhiteSpace(s)));

    // Für den Vorschlag unter dem Eingabefeld.
    public string Vorschlag => $"{StrasseMitNummer}   {OrtZeile}".Trim();

    /// <summary>
    /// The clone is shallow. Every field is a string or a nullable double, so changing the copy
    /// never changes the original.
    /// </summary>
    public Adresse Kopie() => (Adresse)MemberwiseClone();
}
