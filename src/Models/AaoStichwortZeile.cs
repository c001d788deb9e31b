/*
 * One keyword row of the AAO dialog with the rules edited for it, and the station choice offered
 * in its combo boxes.
 */
namespace ELSjugend.Models;

/// <summary>Ein Stichwort im AAO-Fenster mit seinen (noch nicht gespeicherten) Regeln.</summary>
public class AaoStichwortZeile
{
    public Stichwort Stichwort { get; init; } = null!;
    public string Code => Stichwort.Code;
    public string Beispiel => Stichwort.Beispiel;
    public List<AaoRegel> Regeln { get; } = new();
    public bool HatAao => Regeln.Count > 0;

    /// <summary>Die Regeln als Text mit den Namen der Wachen, wie sie gerade heißen.</summary>
    public string AaoText { get; private set; } = "";

    /// <summary>Baut den Text der Regeln neu, etwa nach einer Änderung oder umbenannten Wachen.</summary>
    public void Auffrischen(IEnumerable<Wache> wachen) =>
        AaoText = string.Join(", ", Regeln.Select(r => r.Text(wachen)));
}

/// <summary>Eine Wache zur Auswahl; <c>Id</c> null steht für alle Wachen.</summary>
public record AaoWacheWahl(int? Id, string Name);
