namespace ELSjugend.Models;

/// <summary>Art einer Nachdisposition.</summary>
public enum NachdispoArt
{
    /// <summary>Mehrere Fahrzeuge eines Typs, z. B. 2 weitere LF.</summary>
    Kategorie,

    /// <summary>Ein einzelnes Fahrzeugrufnamen-Muster.</summary>
    Bezeichnung,

    /// <summary>Alle Fahrzeuge einer benannten Wache.</summary>
    Wache
}
