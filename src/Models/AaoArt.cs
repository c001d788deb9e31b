namespace ELSjugend.Models;

/// <summary>Art einer Zusatz-AAO im Einsatz.</summary>
public enum AaoArt
{
    /// <summary>Anforderung nach Fahrzeugtyp.</summary>
    Fahrzeugtyp,

    /// <summary>Anforderung aller Fahrzeuge einer benannten Wache.</summary>
    Wache
}
