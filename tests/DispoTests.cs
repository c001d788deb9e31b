/*
 * Job 4, die Disposition: Vorschlag aus den Fahrzeugen des Stichworts und aus AAO-Regeln (Regel für
 * eine Wache, Fahrzeugtyp an eine Wache gebunden, Wache gibt es nicht mehr, Fehlmengen), Routing mit
 * den nächsten freien Fahrzeugen nach Luftlinie samt Hinweis auf Wachen ohne Standort, und die
 * Nachdisposition nach Kategorie, Bezeichnung und Wache ohne schon disponierte Fahrzeuge.
 */
using ELSjugend.Models;
using Xunit;

namespace ELSjugend.Tests;

public class DispoTests
{
    /// <summary>Zielort 0,7 km von FW Ost, 11 km von FW Mitte.</summary>
    private static readonly (double Lat, double Lon) Ziel = (51.76, 14.49);

    /// <summary>
    /// FW Mitte: HLF 1 (11), HLF 2 (12, Status 3), DLK 1 (13); FW Ost: LF 2 (21), RTW 2 (22);
    /// FW Land ohne Standort: LF 3 (31). Keine AAO.
    /// </summary>
    private static AppState Aufbau()
    {
        var mitte = Lage.Wache(1, "FW Mitte", 51.76, 14.33, "HLF 1:LF/HLF", "HLF 2:LF/HLF", "DLK 1:DLK");
        mitte.Fahrzeuge[0].Bezeichnung = mitte.Fahrzeuge[1].Bezeichnung = "HLF 20";
        mitte.Fahrzeuge[1].Status = 3;
        var s = Lage.Setze(mitte, Lage.Wache(2, "FW Ost", 51.76, 14.50, "LF 2:LF/HLF", "RTW 2:RTW"),
                           Lage.Wache(3, "FW Land", null, null, "LF 3:LF/HLF"));
        s.SpeichereAao([]);
        return s;
    }

    [Fact]
    public void Vorschlag_nimmt_die_Fahrzeuge_des_Stichworts()
    {
        var s = Aufbau();

        // B:Lkw: 2 LF/HLF, 1 ELW 1, 1 RTW – in der Reihenfolge der Wachen, HLF 2 ist nicht frei.
        var v = s.Vorschlag(StichwortListe.Finde("B:Lkw")!);

        Assert.Equal([11, 21, 22], v.Ids);
        Assert.Equal(["1× ELW 1"], v.Fehlt);
        Assert.False(v.AusAao);
    }

    [Fact]
    public void Vorschlag_folgt_den_AAO_Regeln()
    {
        var s = Aufbau();
        s.SpeichereAao([
            new AaoRegel { Stichwort = "B:Klein", Art = AaoArt.Wache, WacheId = 2 },
            new AaoRegel { Stichwort = "B:Klein", Kategorie = "LF/HLF", Anzahl = 2, WacheId = 1 },
            new AaoRegel { Stichwort = "B:Klein", Art = AaoArt.Wache, WacheId = 99 },
            new AaoRegel { Stichwort = "B:Klein", Kategorie = " dlk " },
            new AaoRegel { Stichwort = "B:Klein", Art = AaoArt.Wache, WacheId = 1 }]);

        var v = s.Vorschlag(StichwortListe.Finde("B:Klein")!);

        Assert.True(v.AusAao);
        Assert.Equal([21, 22, 11, 13], v.Ids);
        Assert.Equal(["1× LF/HLF aus FW Mitte", "gelöschte Wache (alle Fahrzeuge) (Wache gibt es nicht mehr)",
                      "HLF 2 (FW Mitte) nicht frei"], v.Fehlt);
    }

    [Fact]
    public void Routing_nimmt_die_naechsten_freien_Fahrzeuge()
    {
        var s = Aufbau();

        // B:Gebäude groß: 4 LF/HLF, 1 ELW 1, 1 DLK, 1 RTW.
        var v = s.Routing(StichwortListe.Finde("B:Gebäude groß")!, Ziel.Lat, Ziel.Lon);

        Assert.True(v.Routing);
        Assert.Equal([21, 11, 31, 13, 22], v.Ids);
        Assert.Equal(["1× LF/HLF", "1× ELW 1"], v.Fehlt);
        Assert.Equal(["Wache ohne Standort, Entfernung unbekannt: LF 3"], v.Hinweise);
        Assert.Equal([11, 13, 21, 22], v.Entfernung.Keys.Order());
        Assert.InRange(v.Entfernung[21], 0.6, 0.8);
        Assert.InRange(v.Entfernung[11], 10.8, 11.2);
        // Ein Breitengrad auf demselben Meridian sind gut 111 km.
        Assert.Equal(111.2, AppState.EntfernungKm(new Wache { Lat = 51, Lon = 14 }, 52, 14)!.Value, 1);
        Assert.Null(AppState.EntfernungKm(new Wache { Lat = 51 }, 52, 14));
    }

    [Fact]
    public void Nachdispo_nach_Kategorie_und_Bezeichnung_laesst_Disponierte_aus()
    {
        var s = Aufbau();

        // LF 2 ist schon disponiert, HLF 2 nicht frei: übrig sind HLF 1 (11 km) und LF 3 (ohne Standort).
        var v = s.Nachdispo(NachdispoArt.Kategorie, "lf/hlf", 3, null, [21], Ziel);

        Assert.Equal([11, 31], v.Ids);
        Assert.Equal(["1× lf/hlf"], v.Fehlt);
        Assert.Equal(["Wache ohne Standort, Entfernung unbekannt: LF 3"], v.Hinweise);
        Assert.Equal([11], v.Entfernung.Keys);
        Assert.Equal([11], s.Nachdispo(NachdispoArt.Bezeichnung, "HLF 20", 2, null, [], null).Ids);
        Assert.Equal([13], s.Nachdispo(NachdispoArt.Bezeichnung, "DLK", 1, null, [], null).Ids);
        Assert.Equal(["1× HLF 20"], s.Nachdispo(NachdispoArt.Bezeichnung, "HLF 20", 1, null, [11], null).Fehlt);
    }

    [Fact]
    public void Nachdispo_einer_Wache_nennt_Belegte_und_schon_Disponierte()
    {
        var s = Aufbau();

        var mitte = s.Nachdispo(NachdispoArt.Wache, "", 0, 1, [11], null);
        var ost = s.Nachdispo(NachdispoArt.Wache, "", 0, 2, [21, 22], null);

        Assert.Equal([13], mitte.Ids);
        Assert.Equal(["HLF 2 nicht frei (Status 3)"], mitte.Fehlt);
        Assert.Empty(mitte.Hinweise);
        Assert.Empty(ost.Ids);
        Assert.Equal(["Alle Fahrzeuge von FW Ost sind schon im Einsatz disponiert."], ost.Hinweise);
        Assert.Equal(["keine Wache gewählt"], s.Nachdispo(NachdispoArt.Wache, "", 0, null, [], null).Fehlt);
    }
}
