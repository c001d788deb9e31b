/*
 * Job 1, der Start: Was gespeichert wurde (Einstellungen, Wachen mit Fahrzeugen, AAO, Termine,
 * BMA-Objekte), liest ein frisch gebauter AppState aus der Datenbank zurück. Dazu die Regeln beim
 * Einlesen der Einstellungen (Begrenzen, Verwerfen, Vorgaben) und eine unlesbare Datenbankdatei,
 * die LadeFehler statt eines Absturzes gibt.
 */
using ELSjugend.Models;
using ELSjugend.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ELSjugend.Tests;

public class StartTests
{
    /// <summary>Ein neuer AppState, wie ihn das Programm beim Start baut.</summary>
    private static AppState Frisch() => (AppState)Activator.CreateInstance(typeof(AppState), nonPublic: true)!;

    private static string Bild(Wache w) => $"{w.Id} {w.Name} {w.Art} {w.Adresse} {w.Lat} {w.Lon}: "
        + string.Join(", ", w.Fahrzeuge.Select(f => $"{f.Id} {f.WacheId} {f.Funkrufname} {f.Kategorie} {f.Bezeichnung} {f.Ansage} {f.Besatzung}"));

    [Fact]
    public void Neustart_liest_alles_Gespeicherte_zurueck()
    {
        // The first station has coordinates and one vehicle entry; the second has null
        // coordinates, so both the filled and the null position must survive the round trip.
        var nord = Lage.Wache(71, "FW Nord", 51.8, 14.3, "HLF 1:LF/HLF");
        nord.Adresse = "Ring 1";
        nord.Fahrzeuge[0].Bezeichnung = "HLF 20";
        nord.Fahrzeuge[0].Ansage = "Florian Nord eins";
        nord.Fahrzeuge[0].Besatzung = "1/8";
        var sued = Lage.Wache(72, "RW Süd", null, null, "RTW 1:RTW");
        sued.Art = WachenArt.Rettungswache;
        var s = Lage.Setze(nord, sued);
        s.LeitstellenName = "Test-Leitstelle"; s.NaechsteNr = 4711; s.SuchLat = 51.5; s.SuchLon = 14.1;
        s.WetterOrt = "Forst"; s.MonitorRueckkehrMinuten = 7; s.MonitorWachen = [72, 71]; s.MonitorBildschirm = 2;
        s.WappenDatei = "wappen.png"; s.Stimme = "Thorsten (mitgeliefert)"; s.SprechTempo = 3; s.Tonhoehe = -2;
        s.UpdatePruefen = false; s.TonFeuerwehr = "fw.wav"; s.TonRettungsdienst = null;
        s.MonitorDarstellung = MonitorDarstellung.Leitstelle; s.MonitorLetzteEinsaetze = false;
        // All settings are assigned before SpeichereStammdaten runs, while the monitor text goes
        // through its own setter afterwards, so both storage paths are covered by the reload
        // below.
        s.SpeichereStammdaten();
        s.SetzeMonitorText("Übung heute");
        s.SpeichereAao([new AaoRegel { Stichwort = "B:Klein", Art = AaoArt.Wache, WacheId = 71 },
                        new AaoRegel { Stichwort = "B:Klein", Kategorie = "RTW", Anzahl = 2 }]);
        s.SpeichereTermine([new Termin { Datum = new DateTime(2025, 5, 3), Uhrzeit = "10:00", Titel = "Dienst", Zusatz = "Halle" }]);
        s.SpeichereBmaObjekte([new BmaObjekt { Id = 3, Name = "Schule", Nummer = "7",
            Adresse = new Adresse { Strasse = "Weg", Hausnummer = "2", Gemeinde = "Cottbus" },
            Gruppen = [new BmaGruppe { Nr = "1.2", Text = "Flur" }] }]);

        // Frisch builds a second instance through the non-public constructor, so every value
        // asserted below has to come back from the database rather than from the object that saved
        // it.
        var f = Frisch();

        Assert.Null(f.LadeFehler);
        Assert.Equal(("Test-Leitstelle", 4711, 51.5, 14.1, "Forst", 7, 2, "wappen.png", "Thorsten (mitgeliefert)", 3, -2, false),
                     (f.LeitstellenName, f.NaechsteNr, f.SuchLat, f.SuchLon, f.WetterOrt, f.MonitorRueckkehrMinuten,
                      f.MonitorBildschirm, f.WappenDatei, f.Stimme, f.SprechTempo, f.Tonhoehe, f.UpdatePruefen));
        Assert.Equal(("fw.wav", (string?)null, "Übung heute", MonitorDarstellung.Leitstelle, false),
                     (f.TonFeuerwehr, f.TonRettungsdienst, f.MonitorText, f.MonitorDarstellung, f.MonitorLetzteEinsaetze));
        // The saved order 72, 71 comes back as stored, not sorted.
        Assert.Equal([72, 71], f.MonitorWachen);
        // Stations are compared as Bild strings because the reloaded objects are new instances;
        // this checks every stored field of each station and vehicle, in order.
        Assert.Equal(s.Wachen.Select(Bild), f.Wachen.Select(Bild));
        // Nach dem Start ist jedes Fahrzeug erst einmal nicht einsatzbereit (Status 6).
        Assert.Equal(f.AlleFahrzeuge, f.NichtEinsatzbereit);
        // The expected strings show the defaults: the first rule has no Kategorie and Anzahl 1,
        // and the second, with no Art set, reads back as Fahrzeugtyp with an empty WacheId.
        Assert.Equal(["B:Klein Wache  1 71", "B:Klein Fahrzeugtyp RTW 2 "],
                     f.Aao.Select(r => $"{r.Stichwort} {r.Art} {r.Kategorie} {r.Anzahl} {r.WacheId}"));
        Assert.Equal(["2025-05-03 10:00 Dienst Halle"], f.Termine.Select(t => $"{t.Datum:yyyy-MM-dd} {t.Uhrzeit} {t.Titel} {t.Zusatz}"));
        var bma = Assert.Single(f.BmaObjekte);
        // Anzeige joins the group as "MG " + Nr + " – " + Text, so Nr "1.2" and Text "Flur" give
        // "MG 1.2 – Flur".
        Assert.Equal((3, "Schule", "7", "Weg 2", "Cottbus", "MG 1.2 – Flur"),
                     (bma.Id, bma.Name, bma.Nummer, bma.Adresse!.StrasseMitNummer, bma.Adresse.Gemeinde, bma.Gruppen.Single().Anzeige));
    }

    [Fact]
    public void Neustart_begrenzt_und_verwirft_unbrauchbare_Einstellungen()
    {
        _ = AppState.Aktuell; // legt die Datenbank an
        // Each value is written straight into the stored settings, bypassing the properties, so
        // only the rules applied while loading can repair it.
        foreach (var (k, v) in new[] { ("SprechTempo", "9"), ("Tonhoehe", "-8"), ("MonitorWachen", "3,x,,-2,5"),
                     ("MonitorBildschirm", ""), ("NaechsteNr", "viel"), ("SuchLat", "52,5"), ("Stimme", "  "),
                     ("MonitorDarstellung", "2"), ("UpdatePruefen", "ja"), ("MonitorLetzteEinsaetze", "") })
            Datenbank.SpeichereEinstellung(k, v);

        var f = Frisch();

        // Traced values: 9 is capped to 5 and -8 to -5; the empty monitor screen becomes null;
        // "viel" falls back to 1000; "52,5" does not parse and gives 51.7563; a blank voice
        // becomes null; "2" gives Klassisch; "ja" and "" both give true.
        Assert.Equal((5, -5, (int?)null, 1000, 51.7563, (string?)null, MonitorDarstellung.Klassisch, true, true),
                     (f.SprechTempo, f.Tonhoehe, f.MonitorBildschirm, f.NaechsteNr, f.SuchLat, f.Stimme,
                      f.MonitorDarstellung, f.UpdatePruefen, f.MonitorLetzteEinsaetze));
        // From "3,x,,-2,5" the letter, the empty entry and the negative number are dropped,
        // leaving 3 and 5.
        Assert.Equal([3, 5], f.MonitorWachen);
    }

    [Fact]
    public void Unlesbare_Datenbank_gibt_LadeFehler_statt_Absturz()
    {
        _ = AppState.Aktuell;
        // The current database bytes are kept so the finally block can put them back for the other
        // tests.
        var vorher = File.ReadAllBytes(Datenbank.Datei);
        // Pooled connections are released so the file can be overwritten and the next load cannot
        // reuse a connection that still reads the old content.
        SqliteConnection.ClearAllPools();
        try
        {
            // 4096 repeated bytes replace the file, so it is no longer a readable database.
            File.WriteAllBytes(Datenbank.Datei, Enumerable.Repeat((byte)0x5A, 4096).ToArray());

            var f = Frisch();

            Assert.StartsWith("Die Datenbank konnte nicht gelesen werden:\n" + Datenbank.Datei, f.LadeFehler);
            // After the failed load, the station list is empty.
            Assert.Empty(f.Wachen);
        }
        finally
        {
            // The pool is cleared again so that no connection to the unreadable file is still open
            // when the saved bytes are written back.
            SqliteConnection.ClearAllPools();
            File.WriteAllBytes(Datenbank.Datei, vorher);
        }
    }
}
