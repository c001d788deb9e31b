/*
 * Testhilfe: baut Wachen mit Fahrzeugen und setzt sie als einzige Wachen in den gemeinsamen
 * AppState.Aktuell ein, so dass jeder Test seine eigene Lage hat, gleich in welcher Reihenfolge
 * die Tests laufen.
 */
using ELSjugend.Models;

namespace ELSjugend.Tests;

static class Lage
{
    /// <summary>
    /// Eine Wache mit Fahrzeugen aus „Funkrufname:Kategorie“; die Fahrzeuge bekommen die Ids
    /// id·10+1, id·10+2 und so weiter.
    /// </summary>
    public static Wache Wache(int id, string name, double? lat, double? lon, params string[] fahrzeuge)
    {
        var w = new Wache { Id = id, Name = name, Lat = lat, Lon = lon };
        for (int i = 0; i < fahrzeuge.Length; i++)
        {
            var teile = fahrzeuge[i].Split(':');
            w.Fahrzeuge.Add(new Fahrzeug { Id = id * 10 + i + 1, WacheId = id, Funkrufname = teile[0], Kategorie = teile[1] });
        }
        return w;
    }

    /// <summary>Setzt die Wachen als einzige in den Zustand ein und hängt ihn an ihre Fahrzeuge.</summary>
    public static AppState Setze(params Wache[] wachen)
    {
        var s = AppState.Aktuell;
        s.Wachen.Clear();
        foreach (var w in wachen) s.Wachen.Add(w);
        s.Verdrahten();
        return s;
    }
}
