/*
 * Plain data for appointments and for history rows listing incident number, time, vehicle, keyword
 * and location.
 */
namespace ELSjugend.Models;

public class Termin
{
    public DateTime Datum { get; set; } = DateTime.Today;
    public string Uhrzeit { get; set; } = "";
    public string Titel { get; set; } = "";
    public string Zusatz { get; set; } = "";

    /// <summary>
    /// A shallow copy is enough because every field is a value or an immutable string.
    /// </summary>
    public Termin Kopie() => (Termin)MemberwiseClone();
}

public class HistorienEintrag
{
    public int Nr { get; set; }
    public DateTime Zeit { get; set; }
    public string Fahrzeug { get; set; } = "";
    public string Stichwort { get; set; } = "";
    public string Ortsteil { get; set; } = "";
    public string Strasse { get; set; } = "";
}
