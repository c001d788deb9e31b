/*
 * Describes a station with its type, address, optional coordinates and bound vehicle collection.
 */
using System.Collections.ObjectModel;

namespace ELSjugend.Models;

public enum WachenArt { Feuerwache, Rettungswache }

/// <summary>Eine Wache mit ihren Fahrzeugen.</summary>
public class Wache
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Adresse { get; set; } = "";
    public WachenArt Art { get; set; }
    /// <summary>
    /// Getter-only and never null, so callers add vehicles to this collection rather than replace
    /// it. Bound views see the changes.
    /// </summary>
    public ObservableCollection<Fahrzeug> Fahrzeuge { get; } = [];

    // Geokoordinaten der Wache
    public double? Lat { get; set; }
    /// <summary>
    /// Null means the station has no coordinates.
    /// </summary>
    public double? Lon { get; set; }
}
