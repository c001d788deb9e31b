/*
 * Job 2, die Einstellungen: SpeichereStammdaten ersetzt Wachen und Fahrzeuge in der Datenbank (in der
 * Reihenfolge der Liste, Gelöschtes verschwindet) samt Einstellungen, SpeichereTermine übernimmt die
 * Termine nach Datum und Uhrzeit sortiert, SpeichereBmaObjekte landet als JSON in der Datenbank, und
 * AAO-Regeln zu einer gelöschten Wache fallen beim nächsten Speichern der Stammdaten weg.
 * Job 8, die AAO: SpeichereAao kommt mit beiden Regelarten, mit und ohne Wache, aus der Datenbank zurück.
 */
using ELSjugend.Models;
using ELSjugend.Services;
using Xunit;

namespace ELSjugend.Tests;

/// <summary>
/// Works on the shared AppState.Aktuell. Each test reads back through Datenbank, so it checks what
/// is persisted and not only the in-memory lists.
/// </summary>
public class EinstellungenTests
{
    /// <summary>
    /// An unset Kategorie or WacheId shows as an empty field, which gives the double space in
    /// "B:Pkw Wache  1 91" and the trailing space after a rule without a Wache.
    /// </summary>
    private static string Bild(AaoRegel r) => $"{r.Stichwort} {r.Art} {r.Kategorie} {r.Anzahl} {r.WacheId}";

    [Fact]
    public void Stammdaten_ersetzen_Wachen_und_Fahrzeuge_in_der_Datenbank()
    {
        // The Wachen are given out of Id order (82, 81, 83), so the loaded order proves that the
        // list order is stored.
        var s = Lage.Setze(Lage.Wache(82, "FW Zwei", 51.7, null, "LF 8:LF/HLF", "TLF 8:TLF"),
                           Lage.Wache(81, "FW Eins", null, null, "RTW 8:RTW"),
                           Lage.Wache(83, "FW Drei", null, null, "ELW 8:ELW 1"));
        // A first save puts all three Wachen in the database, so the second save has to remove FW
        // Drei and LF 8 rather than just never writing them.
        s.SpeichereStammdaten();
        s.Wachen.RemoveAt(2);
        s.Wachen[0].Fahrzeuge.RemoveAt(0);
        var neu = new Fahrzeug { Id = 812, WacheId = 81, Funkrufname = "KTW 8", Kategorie = "KTW" };
        s.Wachen[1].Fahrzeuge.Add(neu);
        s.LeitstellenName = "Leitstelle Zwei";
        int gemeldet = 0;
        void Zaehle() => gemeldet++;
        s.StammdatenGeaendert += Zaehle;
        try { s.SpeichereStammdaten(); }
        finally { s.StammdatenGeaendert -= Zaehle; }

        var db = Datenbank.LadeWachen();
        Assert.Equal(["82 FW Zwei: TLF 8", "81 FW Eins: RTW 8, KTW 8"],
                     db.Select(w => $"{w.Id} {w.Name}: " + string.Join(", ", w.Fahrzeuge.Select(f => f.Funkrufname))));
        // A null latitude survives the round trip as null and is not turned into 0.
        Assert.Equal([51.7, null], db.Select(w => w.Lat));
        Assert.Equal("Leitstelle Zwei", Datenbank.LadeEinstellungen()["LeitstellenName"]);
        // The whole replacement raises StammdatenGeaendert once, not once per Wache or vehicle.
        Assert.Equal(1, gemeldet);
        // Das neue Fahrzeug ist angehängt: seine Statusänderung erreicht die Sammelliste.
        neu.Status = 5;
        Assert.Contains(neu, s.Sprechwunsch);
    }

    [Fact]
    public void Termine_werden_nach_Datum_und_Uhrzeit_sortiert_gespeichert()
    {
        // Only the Termine matter here, so the shared state is used without Lage.Setze.
        var s = AppState.Aktuell;
        // The Titel repeats the day and time, so the sorted order can be read straight from the
        // titles.
        static Termin T(int tag, string uhr) => new() { Datum = new DateTime(2025, 3, tag), Uhrzeit = uhr, Titel = $"{tag} {uhr}" };
        int gemeldet = 0;
        void Zaehle() => gemeldet++;
        s.MonitorTextGeaendert += Zaehle;
        // The two entries on day 2 come in reverse time order, so the sort has to use the time as
        // well as the date: "09:00" must come before "18:00".
        try { s.SpeichereTermine([T(2, "18:00"), T(1, "20:00"), T(2, "09:00")]); }
        finally { s.MonitorTextGeaendert -= Zaehle; }

        string[] erwartet = ["1 20:00", "2 09:00", "2 18:00"];
        Assert.Equal(erwartet, s.Termine.Select(t => t.Titel));
        Assert.Equal(erwartet, Datenbank.LadeTermine().Select(t => t.Titel));
        Assert.Equal(1, gemeldet);
    }

    [Fact]
    public void BMA_Objekte_landen_in_der_Datenbank()
    {
        var s = AppState.Aktuell;
        List<BmaObjekt> liste = [new BmaObjekt { Id = 9, Name = "Halle", Nummer = "12", Gruppen = [new BmaGruppe { Nr = "2" }] }];
        int gemeldet = 0;
        void Zaehle() => gemeldet++;
        s.BmaObjekteGeaendert += Zaehle;
        try { s.SpeichereBmaObjekte(liste); }
        finally { s.BmaObjekteGeaendert -= Zaehle; }

        // The passed list itself becomes BmaObjekte, so later changes to it are visible in the
        // state.
        Assert.Same(liste, s.BmaObjekte);
        Assert.Equal(1, gemeldet);
        // The objects are stored as one JSON text under the "BmaObjekte" setting, and
        // BmaObjekt.AusJson reads them back.
        var o = Assert.Single(BmaObjekt.AusJson(Datenbank.LadeEinstellungen()["BmaObjekte"]));
        // The display form of a group with Nr "2" is "MG 2". A missing address comes back as null.
        Assert.Equal((9, "Halle", "12", (Adresse?)null, "MG 2"), (o.Id, o.Name, o.Nummer, o.Adresse, o.Gruppen.Single().Anzeige));
        // Kaputtes JSON gibt eine leere Liste statt eines Fehlers beim Start.
        Assert.Empty(BmaObjekt.AusJson("[{kaputt"));
    }

    [Fact]
    public void AAO_Regeln_zu_geloeschter_Wache_fallen_beim_Speichern_weg()
    {
        // Only Wache 91 exists. Both rules naming Wache 92 must go, whatever their Art, and the
        // rule without a WacheId stays.
        var s = Lage.Setze(Lage.Wache(91, "FW Bleibt", null, null));
        s.SpeichereAao([new AaoRegel { Stichwort = "B:Pkw", Art = AaoArt.Wache, WacheId = 91 },
                        new AaoRegel { Stichwort = "B:Pkw", Art = AaoArt.Wache, WacheId = 92 },
                        new AaoRegel { Stichwort = "B:Pkw", Kategorie = "DLK", WacheId = 92 },
                        new AaoRegel { Stichwort = "B:Pkw", Kategorie = "RTW" }]);

        // The rules are pruned by the Stammdaten save, not by SpeichereAao. The expected strings
        // also show that a rule with no Art set counts as Fahrzeugtyp, with Anzahl 1.
        s.SpeichereStammdaten();

        string[] erwartet = ["B:Pkw Wache  1 91", "B:Pkw Fahrzeugtyp RTW 1 "];
        Assert.Equal(erwartet, s.Aao.Select(Bild));
        Assert.Equal(erwartet, Datenbank.LadeAao().Select(Bild));
    }

    [Fact]
    public void AAO_kommt_mit_beiden_Regelarten_aus_der_Datenbank_zurueck()
    {
        var s = Lage.Setze(Lage.Wache(5, "FW Süd", null, null));
        // "H:klein" is given first, so the loaded order shows sorting by Stichwort. The Anzahl of
        // 0 checks the lower bound.
        List<AaoRegel> regeln = [
            new() { Stichwort = "H:klein", Art = AaoArt.Fahrzeugtyp, Kategorie = "RW", Anzahl = 2, WacheId = 5 },
            new() { Stichwort = "B:Pkw", Art = AaoArt.Wache, WacheId = 5 },
            new() { Stichwort = "B:Pkw", Art = AaoArt.Fahrzeugtyp, Kategorie = "LF/HLF", Anzahl = 0 }];

        s.SpeichereAao(regeln);

        Assert.Same(regeln, s.Aao);
        // Nach Stichwort, darin in der gespeicherten Reihenfolge; eine Anzahl unter 1 wird 1.
        Assert.Equal(["B:Pkw Wache  1 5", "B:Pkw Fahrzeugtyp LF/HLF 1 ", "H:klein Fahrzeugtyp RW 2 5"],
                     Datenbank.LadeAao().Select(Bild));
    }
}
