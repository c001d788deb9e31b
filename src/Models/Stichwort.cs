/*
 * Describes an alarm keyword with the vehicles it requires, and derives its category and display
 * texts from the code's first letter.
 */
namespace ELSjugend.Models;

public class Stichwort
{
    public string Code { get; init; } = "";              // B01
    public int Atemschutz { get; init; }
    public string Beispiel { get; init; } = "";          // D (= Beispiel 1)
    public Dictionary<string, int> Fahrzeuge { get; init; } = new();  // FLF = 1
    public string TaktischeEinheit { get; init; } = "";
    public string Loeschmittel { get; init; } = "";
    public bool Manuell { get; init; }

    public bool IstInformation => Kategorie == 'I';
    /// <summary>
    /// Codes starting with MAN or ÜMANV count as M, and an empty code as '?'. "B01" gives B, so it
    /// is a fire-service call shown as Brandeinsatz.
    /// </summary>
    public char Kategorie => Code.StartsWith("MAN") || Code.StartsWith("ÜMANV") ? 'M' : Code.Length > 0 ? Code[0] : '?';
    public bool IstFeuerwehr => Kategorie is 'B' or 'H';
    public string MonitorText => Kategorie switch
    {
        'B' => "Brandeinsatz",
        'H' => "Hilfeleistungseinsatz",
        'R' => "Rettungsdiensteinsatz",
        'K' => "Krankentransport",
        'V' => "Verlegung",
        'M' => "MANV",
        _ => "",
    };
    /// <summary>
    /// {"FLF": 1} becomes "1× FLF". With no vehicles, information keywords need no alerting and all
    /// others are assigned by hand.
    /// </summary>
    public string FahrzeugText => Fahrzeuge.Count == 0 ? (IstInformation ? "keine Alarmierung" : "von Hand zuweisen")
        : string.Join(", ", Fahrzeuge.Select(f => $"{f.Value}× {f.Key}"));
    public string AtemschutzText => Atemschutz > 0 ? Atemschutz.ToString() : "";
    public string TonText => IstInformation ? "–" : (IstFeuerwehr ? "Feuerwehr" : "Rettungsdienst");

    /// <summary>
    /// Lists and combo boxes show just the code.
    /// </summary>
    public override string ToString() => Code;
}
