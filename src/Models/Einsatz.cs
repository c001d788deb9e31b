/*
 * Describes an incident and the alerting of vehicles to it. FahrzeugIds lists every assigned
 * vehicle, while Alarmierungen records which of them were actually alerted and when. The
 * difference between the two is the set still pending. Kopie makes a draft whose collections can
 * change without touching the original.
 */
namespace ELSjugend.Models;

public class Alarmierung
{
    public int FahrzeugId { get; set; }
    public DateTime Zeit { get; set; } = DateTime.Now;
}

public class Einsatz
{
    public int Nr { get; set; }
    public Adresse? EinsatzAdresse { get; set; }   // „Einsatzort" im Editor
    public Adresse? ZielAdresse { get; set; }      // „Transport" → „Zieladresse"

    public string Stichwort { get; set; } = "";
    public string Ereignis { get; set; } = "";

    public string Zusatzinfo { get; set; } = "";
    public string Querstrasse { get; set; } = "";

    public string MeldenderName { get; set; } = "";
    public string MeldenderVorname { get; set; } = "";
    public string MeldenderTelefon { get; set; } = "";

    public string PatientName { get; set; } = "";
    public string PatientVorname { get; set; } = "";
    public string PatientAlter { get; set; } = "";
    public string PatientGeschlecht { get; set; } = "";

    public string Erkrankung { get; set; } = "";

    public string Zielobjekt { get; set; } = "";

    public List<int> FahrzeugIds { get; set; } = new();
    public List<Alarmierung> Alarmierungen { get; set; } = new();

    public bool IstAlarmiert(int fahrzeugId) => Alarmierungen.Any(a => a.FahrzeugId == fahrzeugId);
    /// <summary>
    /// Recomputed as a new list on each read: with FahrzeugIds [4, 7] and one alerting for 4, the
    /// result is [7].
    /// </summary>
    public List<int> Vorgemerkt => FahrzeugIds.Where(id => !IstAlarmiert(id)).ToList();

    public List<ProtokollEintrag> Protokoll { get; set; } = new();
    public List<StatusEintrag> Statuszeiten { get; set; } = new();
    public List<DokuEintrag> Dokumentation { get; set; } = new();

    public string Einsatzmittel { get; set; } = "";

    public DateTime Angelegt { get; set; } = DateTime.Now;
    public DateTime? Abgeschlossen { get; set; }
    public DateTime? Alarmzeit { get; set; }

    /// <summary>
    /// Read-only shortcuts for list columns; a missing address yields empty text instead of null.
    /// </summary>
    public string Patient => PatientName;
    public string Ort => EinsatzAdresse?.Gemeinde ?? "";
    public string Strasse => EinsatzAdresse?.Strasse ?? "";
    public string Hausnummer => EinsatzAdresse?.Hausnummer ?? "";
    public string Zielort => ZielAdresse?.Gemeinde ?? "";

    // Kopien für den Entwurf, damit Änderungen bis zur Alarm-Übernahme durch Abbrechen verfallen
    public Einsatz Kopie()
    {
        // MemberwiseClone copies the strings, numbers and dates; every reference member is then
        // replaced below, so the draft shares no list with the original.
        var e = (Einsatz)MemberwiseClone();
        e.EinsatzAdresse = EinsatzAdresse?.Kopie();
        e.ZielAdresse = ZielAdresse?.Kopie();
        e.FahrzeugIds = new List<int>(FahrzeugIds);
        e.Alarmierungen = Alarmierungen.Select(a => new Alarmierung { FahrzeugId = a.FahrzeugId, Zeit = a.Zeit }).ToList();
        // The log lists are new, but their entries are the same objects, so only adding or
        // removing entries stays separate from the original.
        e.Protokoll = new List<ProtokollEintrag>(Protokoll);
        e.Statuszeiten = new List<StatusEintrag>(Statuszeiten);
        e.Dokumentation = new List<DokuEintrag>(Dokumentation);
        return e;
    }
}
