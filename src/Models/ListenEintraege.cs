/*
 * Small display entries for incident logs, documentation and vehicle status times, each stamped
 * with its creation time and offering a formatted time text.
 */
namespace ELSjugend.Models;

public class ProtokollEintrag
{
    public DateTime Zeit { get; set; } = DateTime.Now;
    public string ZeitText => Zeit.ToString("HH:mm:ss");
    public string Text { get; set; } = "";
}

public class DokuEintrag
{
    public DateTime Zeit { get; init; } = DateTime.Now;
    /// <summary>
    /// Unlike the other entries, this time text includes the date.
    /// </summary>
    public string ZeitText => Zeit.ToString("dd.MM.yy HH:mm:ss");
    public string Text { get; init; } = "";
}

public class StatusEintrag
{
    public DateTime Zeit { get; set; } = DateTime.Now;
    public string ZeitText => Zeit.ToString("HH:mm:ss");
    public int Status { get; set; }
    /// <summary>
    /// Status 3 reads as "3  Einsatz übernommen", with two spaces between symbol and text.
    /// </summary>
    public string StatusText => $"{Fms.Anzeige(Status)}  {Fms.Text(Status)}";
    public string Fahrzeug { get; set; } = "";
}
