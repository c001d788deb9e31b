namespace ELSjugend.Models;

/// <summary>Wie der Alarmmonitor die Einsatzmittel zeigt.</summary>
public enum MonitorDarstellung
{
    /// <summary>Klassisch: Wachenkacheln, nach Status gefärbt.</summary>
    Klassisch,

    /// <summary>Leitstelle: flache Kacheln in den Farben der Leitstellen-Ansicht.</summary>
    Leitstelle
}
