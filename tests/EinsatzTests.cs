/*
 * Der Weg eines Einsatzes: Job 3 (NeuerEinsatz vergibt die Nummer, Speichere legt ihn offen ab und
 * behält den Statusverlauf), Job 5 (Alarmiere gibt Status C, verschiebt den Einsatz, meldet ihn und
 * schreibt die Historie der zehn neuesten Alarme; ein zweiter Alarm ist eine Nachalarmierung; die
 * gesprochenen Texte der Durchsage), Job 6 (SetzeStatus protokolliert am laufenden Einsatz, ein freier
 * Status löst das Fahrzeug, die Sammellisten folgen) und Job 7 (Abschließen erst, wenn alle wieder
 * auf 2 sind).
 */
using ELSjugend.Models;
using ELSjugend.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ELSjugend.Tests;

/// <summary>
/// Every test here works on the shared AppState.Aktuell and its database, so most assertions pick
/// entries by the test's own Nr. Event handlers are also removed in finally blocks so that they do
/// not stay attached for later tests.
/// </summary>
public class EinsatzTests
{
    /// <summary>FW Mitte mit HLF 1 (11), RTW 1 (12), DLK 1 (13) und ELW 1 (14).</summary>
    private static AppState Aufbau() =>
        Lage.Setze(Lage.Wache(1, "FW Mitte", 51.76, 14.33, "HLF 1:LF/HLF", "RTW 1:RTW", "DLK 1:DLK", "ELW 1:ELW 1"));

    /// <summary>Ein neuer Einsatz mit den Fahrzeugen, durch AppState alarmiert.</summary>
    private static Einsatz Alarmiert(AppState s, params int[] ids)
    {
        var e = s.NeuerEinsatz();
        e.Stichwort = "B:Klein";
        e.EinsatzAdresse = new Adresse { Gemeinde = "Cottbus", Ortsteil = "Cottbus", Strasse = "Hauptstr." };
        e.FahrzeugIds.AddRange(ids);
        // Alarmiere gets the unsaved mask object here, with no Speichere call first. Tests that
        // check stored state therefore fetch the stored entry with EinsatzMitNr.
        s.Alarmiere(e);
        return e;
    }

    /// <summary>
    /// Turns the status history into "Funkrufname Anzeige" strings. For example, an alarm with
    /// vehicle 11 appears as "HLF 1 C", and status 3 appears as "HLF 1 3".
    /// </summary>
    private static string[] Verlauf(Einsatz e) => e.Statuszeiten.Select(z => $"{z.Fahrzeug} {Fms.Anzeige(z.Status)}").ToArray();

    [Fact]
    public void Neuer_Einsatz_bekommt_die_naechste_Nummer_und_liegt_offen()
    {
        var s = Aufbau();
        var nr = s.NaechsteNr;

        var e = s.NeuerEinsatz();
        e.FahrzeugIds.Add(11);
        // A copy is saved, as the mask would save it, so e stays a separate object that the test
        // can keep editing.
        s.Speichere(e.Kopie());

        Assert.Equal(nr, e.Nr);
        Assert.Equal(nr + 1, s.NaechsteNr);
        // The advanced counter is also written to the settings table as text, so the next number
        // is read from the database rather than only from memory.
        Assert.Equal((nr + 1).ToString(), Datenbank.LadeEinstellungen()["NaechsteNr"]);
        var gespeichert = s.OffeneEinsaetze[0];
        // Einsatzmittel is built from the vehicle ids: 11 becomes the Funkrufname "HLF 1".
        Assert.Equal((nr, "HLF 1"), (gespeichert.Nr, gespeichert.Einsatzmittel));
        Assert.DoesNotContain(s.AlarmierteEinsaetze, x => x.Nr == nr);

        // Den Statusverlauf schreibt der Zustand am gespeicherten Einsatz; ein erneutes Speichern
        // aus der Maske behält ihn und ersetzt den alten Eintrag.
        gespeichert.Statuszeiten.Add(new StatusEintrag { Fahrzeug = "HLF 1", Status = 3 });
        // The second copy carries no status history of its own. The assertions below show that the
        // stored entry is a new object that keeps the old entry's "HLF 1 3" and does not sit in
        // the list twice.
        s.Speichere(e.Kopie());
        Assert.NotSame(gespeichert, s.OffeneEinsaetze[0]);
        Assert.Equal(["HLF 1 3"], Verlauf(s.OffeneEinsaetze[0]));
        Assert.Single(s.OffeneEinsaetze, x => x.Nr == nr);
    }

    [Fact]
    public void Alarm_gibt_Status_C_und_verschiebt_den_Einsatz()
    {
        var s = Aufbau();
        var e = s.NeuerEinsatz();
        // Saving first puts the Einsatz in OffeneEinsaetze, so the alarm can be seen moving it out
        // of that list and into AlarmierteEinsaetze.
        s.Speichere(e.Kopie());
        e.Stichwort = "B:Klein";
        e.EinsatzAdresse = new Adresse { Gemeinde = "Cottbus", Ortsteil = "Sandow", Strasse = "Hauptstr.", Hausnummer = "5" };
        e.FahrzeugIds.AddRange([11, 12]);
        (Einsatz E, List<int> Ids)? gemeldet = null;
        void Merke(Einsatz x, List<int> ids) => gemeldet = (x, ids);
        s.Alarmiert += Merke;
        List<int> ids;
        try { ids = s.Alarmiere(e); }
        finally { s.Alarmiert -= Merke; }

        // Alarmiere returns the ids it alarmed now, and these are the same ids passed to the
        // Alarmiert event.
        Assert.Equal([11, 12], ids);
        Assert.All(ids.Select(s.FahrzeugMitId), f => Assert.Equal((Fms.C, e.Nr), (f!.Status, f.EinsatzNr)));
        var gespeichert = s.EinsatzMitNr(e.Nr)!;
        Assert.Contains(gespeichert, s.AlarmierteEinsaetze);
        Assert.DoesNotContain(s.OffeneEinsaetze, x => x.Nr == e.Nr);
        Assert.Same(gespeichert, gemeldet?.E);
        Assert.Equal(ids, gemeldet?.Ids);
        Assert.NotNull(gespeichert.Alarmzeit);
        Assert.Equal(["HLF 1 C", "RTW 1 C"], Verlauf(gespeichert));
        Assert.Equal("Alarmiert: HLF 1, RTW 1", gespeichert.Protokoll.Last().Text);
        var h = Datenbank.LadeHistorie().Single(x => x.Nr == e.Nr);
        // The history row condenses the vehicles to the first name plus a count of the others: two
        // vehicles give "HLF 1 +1". Gemeinde and Ortsteil are joined because they differ. The
        // house number is not part of Strasse.
        Assert.Equal((e.Nr, "HLF 1 +1", "B:Klein", "Cottbus Sandow", "Hauptstr."), (h.Nr, h.Fahrzeug, h.Stichwort, h.Ortsteil, h.Strasse));
    }

    [Fact]
    public void Zweiter_Alarm_ist_Nachalarmierung_mit_erster_Alarmzeit()
    {
        var s = Aufbau();
        var e = Alarmiert(s, 11);
        var erste = e.Alarmzeit;
        // The pause makes a second alarm time measurably different, so the equality check proves
        // that the first Alarmzeit is kept.
        Thread.Sleep(20);

        e.FahrzeugIds.AddRange([12, 13]);
        // Vehicle 11 is still in FahrzeugIds, yet only the newly added ids 12 and 13 come back and
        // are logged as "Nachalarmiert".
        var ids = s.Alarmiere(e);

        Assert.Equal([12, 13], ids);
        var gespeichert = s.EinsatzMitNr(e.Nr)!;
        Assert.Equal(erste, gespeichert.Alarmzeit);
        Assert.Equal(["Alarmiert: HLF 1", "Nachalarmiert: RTW 1, DLK 1"], gespeichert.Protokoll.Select(p => p.Text));
        Assert.Equal(["HLF 1 C", "RTW 1 C", "DLK 1 C"], Verlauf(gespeichert));
        Assert.Single(s.AlarmierteEinsaetze, x => x.Nr == e.Nr);
        // Single shows that a re-alarm updates the one history row for this Nr instead of adding a
        // second row. Three vehicles now read "HLF 1 +2".
        var h = Datenbank.LadeHistorie().Single(x => x.Nr == e.Nr);
        Assert.Equal(("HLF 1 +2", "Cottbus"), (h.Fahrzeug, h.Ortsteil)); // Ortsteil gleich Gemeinde: einmal
    }

    [Fact]
    public void Historie_behaelt_die_zehn_neuesten_Alarme()
    {
        _ = AppState.Aktuell; // legt die Datenbank an, wie beim Start des Programms
        Datenbank.LeereHistorie();
        // Eleven entries with times one minute apart. Only 901 to 910 should survive, with the
        // newest first, while 900 is dropped as the oldest.
        for (int i = 0; i < 11; i++)
            Datenbank.MerkeAlarm(new HistorienEintrag { Nr = 900 + i, Zeit = new DateTime(2001, 1, 1).AddMinutes(i) });

        Assert.Equal(Enumerable.Range(901, 10).Reverse(), Datenbank.LadeHistorie().Select(h => h.Nr));
        // Counting the table rows directly proves that old rows are deleted, not just left out
        // when LadeHistorie reads them.
        using var conn = new SqliteConnection($"Data Source={Datenbank.Datei}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Historie";
        Assert.Equal(10L, cmd.ExecuteScalar());
    }

    [Fact]
    public void Durchsage_nennt_Fahrzeuge_Ort_Patient_und_Stichwort()
    {
        // Wache 4 gives its vehicles the ids 41 (HLF 20/1) and 42 (RTW). Id 99 in the Einsatz
        // matches no vehicle and is not spoken.
        var s = Lage.Setze(Lage.Wache(4, "FW Süd", null, null, "HLF 20/1:LF/HLF", "RTW:RTW"));
        // The Ansage replaces the spoken name of vehicle 42 and is trimmed. Vehicle 41 has no
        // Ansage, so its name is spelled from "HLF 20/1" as "H L F 20 1".
        s.FahrzeugMitId(42)!.Ansage = " Florian Süd 83 1 ";
        var e = new Einsatz
        {
            Nr = 5, Stichwort = "H:VU mit P", PatientName = "Müller", PatientAlter = "42", PatientGeschlecht = "männlich",
            Ereignis = "Pkw gegen Baum", FahrzeugIds = [41, 42, 99],
            EinsatzAdresse = new Adresse { Gemeinde = "Cottbus", Strasse = "Hauptstr.", Hausnummer = "5" },
        };

        // Order of the announcement: vehicles, place, patient name, Stichwort, age, gender, event
        // and number. Items that are not set are left out entirely, with no empty gaps.
        Assert.Equal("Alarm für H L F 20 1, Florian Süd 83 1. Cottbus, Hauptstr. 5, Müller, Hilfeleistung, V U mit P, "
                     + "42 Jahre, männlich, Pkw gegen Baum, Einsatznummer 5.", Durchsage.AlarmText(e));
        // Ohne Adresse und Patient bleiben nur Stichwort und Nummer.
        Assert.Equal("Alarm für H L F 20 1. Brand, Klein, Einsatznummer 6.",
                     Durchsage.AlarmText(new Einsatz { Nr = 6, Stichwort = "B:Klein", FahrzeugIds = [41] }));
    }

    [Fact]
    public void Durchsage_spricht_Einsatzgrund_Stichwort_und_Rufname()
    {
        static string Grund(string code) => Durchsage.Einsatzgrund(new Einsatz { Stichwort = code });

        // Known prefixes map to a word. An unknown code is spelled out with its letters and digits
        // separated. For an S code, the part after the colon is spoken, with the hyphen turned
        // into a space and NAW spelled out.
        Assert.Equal("Brandeinsatz", Grund("B:Klein"));
        Assert.Equal("Rettungseinsatz", Grund("R1N1"));
        Assert.Equal("X Y Z 3", Grund("XYZ3"));                            // unbekannter Code
        Assert.Equal("S 1, Baby N A W/Inkubator", Grund("S1:Baby-NAW/Inkubator")); // ohne Monitortext
        Assert.Equal("Hilfeleistung, T H 1", Durchsage.StichwortGesprochen("H:TH1"));
        Assert.Equal("Information", Durchsage.StichwortGesprochen("I:Information"));
        Assert.Equal("M A N V Klein", Durchsage.StichwortGesprochen("MANV-Klein"));
        Assert.Equal("", Durchsage.StichwortGesprochen(" "));
        // A slash or hyphen in a radio name becomes a space, and "RTW" is spelled out. "HLF20
        // ABCDE" is returned unchanged.
        Assert.Equal("R T W 3 83 1", Durchsage.Rufname("RTW 3/83-1"));
        Assert.Equal("HLF20 ABCDE", Durchsage.Rufname("HLF20 ABCDE"));
    }

    [Fact]
    public void Status_wird_am_laufenden_Einsatz_protokolliert_und_frei_loest_das_Fahrzeug()
    {
        var s = Aufbau();
        var e = Alarmiert(s, 11);
        var hlf = s.FahrzeugMitId(11)!;
        var gemeldet = new List<string>();
        void Merke(Fahrzeug f, int status, string quelle) => gemeldet.Add($"{f.Funkrufname} {status} {quelle}");
        s.StatusGesetzt += Merke;
        try
        {
            // Status 3 leaves the vehicle bound to its Einsatz. Status 1 counts as free and clears
            // EinsatzNr.
            s.SetzeStatus(hlf, 3, "Funk");
            Assert.Equal(e.Nr, hlf.EinsatzNr);
            s.SetzeStatus(hlf, 1, "Funk");
            Assert.Null(hlf.EinsatzNr);
            // Once released, the vehicle's status 4 no longer enters that Einsatz's history. The
            // StatusGesetzt event still fires for it, as the two assertions below show.
            s.SetzeStatus(hlf, 4, "Tableau");
        }
        finally { s.StatusGesetzt -= Merke; }

        Assert.Equal(["HLF 1 C", "HLF 1 3", "HLF 1 1"], Verlauf(s.EinsatzMitNr(e.Nr)!));
        Assert.Equal(["HLF 1 3 Funk", "HLF 1 1 Funk", "HLF 1 4 Tableau"], gemeldet);
    }

    [Fact]
    public void Sammellisten_folgen_dem_Status()
    {
        var s = Aufbau();
        var (hlf, rtw, dlk, elw) = (s.FahrzeugMitId(11)!, s.FahrzeugMitId(12)!, s.FahrzeugMitId(13)!, s.FahrzeugMitId(14)!);
        // With an EinsatzNr set, the HLF's status 3 counts as belonging to an Einsatz, so only the
        // ELW appears in Status3OhneEinsatz.
        hlf.EinsatzNr = 77;

        s.SetzeStatus(rtw, 5, "Funk");
        s.SetzeStatus(dlk, 0, "Funk");
        s.SetzeStatus(hlf, 3, "Funk");
        s.SetzeStatus(elw, 3, "Funk");

        // Status 5 and status 0 both count as a Sprechwunsch. The DLK comes first even though the
        // RTW asked first.
        Assert.Equal([dlk, rtw], s.Sprechwunsch);
        Assert.Equal([elw], s.Status3OhneEinsatz);
        Assert.Empty(s.NichtEinsatzbereit);
        // Status 6 moves the RTW out of Sprechwunsch and into NichtEinsatzbereit.
        s.SetzeStatus(rtw, 6, "Funk");
        Assert.Equal([dlk], s.Sprechwunsch);
        Assert.Equal([rtw], s.NichtEinsatzbereit);
    }

    [Fact]
    public void Abschluss_erst_wenn_alle_Fahrzeuge_wieder_auf_2_sind()
    {
        var s = Aufbau();
        var nr = Alarmiert(s, 11, 12).Nr;
        var e = s.EinsatzMitNr(nr)!;
        var (hlf, rtw) = (s.FahrzeugMitId(11)!, s.FahrzeugMitId(12)!);
        Assert.False(s.KannAbschliessen(e));
        Assert.Equal([hlf, rtw], s.FahrzeugeNochImEinsatz(e));

        s.SetzeStatus(hlf, 2, "Funk");
        // Status 1 frees the RTW, but KannAbschliessen still refuses, because only status 2 counts
        // as done.
        s.SetzeStatus(rtw, 1, "Funk");       // frei, aber nicht auf der Wache
        // While KannAbschliessen is false, Abschliessen changes nothing: there is no close time
        // and the Einsatz stays in the alarmed list.
        s.Abschliessen(e);
        Assert.False(s.KannAbschliessen(e));
        Assert.Equal([rtw], s.FahrzeugeNochImEinsatz(e));
        Assert.Null(e.Abgeschlossen);
        Assert.Contains(e, s.AlarmierteEinsaetze);

        s.SetzeStatus(rtw, 2, "Funk");
        Assert.True(s.KannAbschliessen(e));
        Assert.Empty(s.FahrzeugeNochImEinsatz(e));
        s.Abschliessen(e);

        Assert.NotNull(e.Abgeschlossen);
        Assert.Same(e, s.AbgeschlosseneEinsaetze[0]);
        Assert.DoesNotContain(e, s.AlarmierteEinsaetze);
        Assert.Equal("Einsatz abgeschlossen", e.Protokoll.Last().Text);
        // A closed Einsatz cannot be closed again, and a new one that was never alarmed cannot be
        // closed either.
        Assert.False(s.KannAbschliessen(e));
        Assert.False(s.KannAbschliessen(s.NeuerEinsatz())); // nie alarmiert
    }
}
