/*
 * One row of the dispatch and alarm grids in the incident mask: the vehicle, its station, the
 * routed distance and the time it was alarmed. A row without an alarm time is marked for the alarm.
 */
namespace ELSjugend.Models;

/// <summary>Eine Zeile der Disposition in der Einsatzmaske.</summary>
public class DispoZeile
{
    public Fahrzeug Fahrzeug { get; init; } = null!;
    public string WacheName { get; init; } = "";
    public string EntfernungText { get; init; } = "";
    public DateTime? AlarmZeit { get; init; }

    /// <summary>Zum Alarm vorgemerkt, solange das Fahrzeug noch nicht alarmiert ist.</summary>
    public bool Vorgemerkt => AlarmZeit is null;
}
