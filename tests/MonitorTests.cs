/*
 * Der Alarmmonitor und die BMA: Job 9 (SetzeMonitorInfo übernimmt Besatzungen und Monitortext in
 * einem Vorgang und speichert beide), Job 10 (Sonne.Zeiten gibt für Cottbus zur Sommer- und
 * Wintersonnenwende Auf- und Untergang wie die Tabellen) und Job 13 (eingelaufene BMA-Meldungen
 * kommen die älteste zuerst heraus, eine leere Warteschlange gibt null).
 */
using ELSjugend.Models;
using ELSjugend.Services;
using Xunit;

namespace ELSjugend.Tests;

public class MonitorTests
{
    [Fact]
    public void Monitorinfo_setzt_Besatzungen_und_Text_und_speichert_beide()
    {
        var s = Lage.Setze(Lage.Wache(6, "FW Monitor", null, null, "HLF 6:LF/HLF", "RTW 6:RTW"));
        var (hlf, rtw) = (s.FahrzeugMitId(61)!, s.FahrzeugMitId(62)!);
        rtw.Besatzung = "0/2";
        s.SpeichereStammdaten();
        int gemeldet = 0;
        void Zaehle() => gemeldet++;
        s.MonitorTextGeaendert += Zaehle;
        try { s.SetzeMonitorInfo(new Dictionary<int, string> { [61] = " 1/8 " }, "  Übungsabend  "); }
        finally { s.MonitorTextGeaendert -= Zaehle; }

        Assert.Equal(("1/8", "0/2", "Übungsabend", 1), (hlf.Besatzung, rtw.Besatzung, s.MonitorText, gemeldet));
        Assert.Equal(["1/8", "0/2"], Datenbank.LadeWachen().Single(w => w.Id == 6).Fahrzeuge.Select(f => f.Besatzung));
        Assert.Equal("Übungsabend", Datenbank.LadeEinstellungen()["MonitorText"]);
        // Ein Text aus Leerzeichen nimmt die feste Mitteilung weg.
        s.SetzeMonitorInfo(new Dictionary<int, string>(), "   ");
        Assert.Equal(("", ""), (s.MonitorText, Datenbank.LadeEinstellungen()["MonitorText"]));
    }

    [Fact]
    public void Sonne_geht_in_Cottbus_wie_in_den_Tabellen_auf_und_unter()
    {
        // Cottbus (51,76° N, 14,33° O) am 21. Juni und 21. Dezember 2025, in UTC verglichen.
        static void Pruefe(int monat, string aufgang, string untergang)
        {
            var tag = new DateTime(2025, monat, 21);
            var (auf, unter) = Sonne.Zeiten(tag, 51.76, 14.33);
            Assert.InRange((auf.ToUniversalTime() - tag.Add(TimeSpan.Parse(aufgang))).TotalMinutes, -2, 2);
            Assert.InRange((unter.ToUniversalTime() - tag.Add(TimeSpan.Parse(untergang))).TotalMinutes, -2, 2);
        }

        Pruefe(6, "02:44", "19:25");
        Pruefe(12, "07:07", "14:54");
    }

    [Fact]
    public void BMA_Meldungen_kommen_die_aelteste_zuerst()
    {
        var s = AppState.Aktuell;
        while (s.NimmBma() is not null) { }
        var (a, b) = (new BmaMeldung { Req = "1" }, new BmaMeldung { Req = "2" });
        int gemeldet = 0;
        void Zaehle() => gemeldet++;
        s.BmaGeaendert += Zaehle;
        try
        {
            s.BmaEingelaufen(a);
            s.BmaEingelaufen(b);
            Assert.Same(a, s.NimmBma());
            Assert.Same(b, s.NimmBma());
            Assert.Null(s.NimmBma());
        }
        finally { s.BmaGeaendert -= Zaehle; }

        Assert.Equal(4, gemeldet);
    }
}
