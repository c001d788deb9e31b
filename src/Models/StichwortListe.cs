/*
 * Holds the fixed catalogue of alarm keywords and parses each entry's vehicle text into type
 * counts. `Erzeuge` builds every entry once through `S`, which splits a text such as "2 LF/HLF, 1
 * RTW" into a dictionary of vehicle type to count. `Alle` keeps that list in declaration order.
 * `Finde` searches it by code. Because the list is built in a static initializer, a malformed
 * vehicle text fails the first access to the class rather than a later lookup.
 */
namespace ELSjugend.Models;

/// <summary>Stichworte und Alarmierungsumfang nach CYMEVEL.</summary>
public static class StichwortListe
{
    /// <summary>
    /// Built once, on first use of the class. The order is exactly the order of the entries in
    /// `Erzeuge`, and `Finde` scans it in that order.
    /// </summary>
    public static IReadOnlyList<Stichwort> Alle { get; } = Erzeuge();

    /// <summary>
    /// Trims the input and compares it case-insensitively and ordinally, so " r1n1 " finds "R1N1"
    /// but not "R1N1 p". A null code matches nothing and returns null, as does an unknown code. If
    /// two entries shared a code, the first one in the list would win.
    /// </summary>
    public static Stichwort? Finde(string code)
        => Alle.FirstOrDefault(s => string.Equals(s.Code, code?.Trim(),
               StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every call in `Erzeuge` passes all seven arguments positionally, so the defaults are never
    /// used there. `te`, `lm`, `agt` and `manuell` are copied unchanged into `TaktischeEinheit`,
    /// `Loeschmittel`, `Atemschutz` and `Manuell`. The extinguishing agent stays text such as
    /// "2.000 l", not a number.
    /// </summary>
    private static Stichwort S(string code, string beispiel, string fahrzeuge,
        string te = "", string lm = "", int agt = 0, bool manuell = false)
    {
        // Keyed by vehicle type, with the count as value. An empty vehicle text leaves it empty,
        // so entries without an automatic vehicle list get a dictionary with no entries rather
        // than null.
        var f = new Dictionary<string, int>();
        // Splitting on commas with trimming turns "2 LF/HLF, 1 ELW 1, 1 RTW" into "2 LF/HLF", "1
        // ELW 1" and "1 RTW". Empty pieces, such as those from a trailing comma, are dropped.
        foreach (var teil in fahrzeuge.Split(
                     ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only the first space separates count from type, so a type containing spaces keeps
            // them. In "1 ELW 1", p is 1, giving type "ELW 1" and count 1.
            int p = teil.IndexOf(' ');
            // A type listed twice is overwritten, not summed, so the last count wins. A piece
            // without a space gives p = -1, and the slice `..p` then throws. A non-numeric count
            // makes `int.Parse` throw.
            f[teil[(p + 1)..]] = int.Parse(teil[..p]);
        }
        // Traced for "B:Lkw", the resulting entry has `Fahrzeuge` {LF/HLF: 2, ELW 1: 1, RTW: 1},
        // tactical unit "Zug", agent "2.000 l" and breathing-apparatus count 8.
        return new Stichwort
        {
            Code = code,
            Beispiel = beispiel,
            Fahrzeuge = f,
            TaktischeEinheit = te,
            Loeschmittel = lm,
            Atemschutz = agt,
            Manuell = manuell
        };
    }

    /// <summary>
    /// The collection expression yields a `List` in the order written, grouped by the section
    /// comments. Entries flagged `manuell` here have either no vehicles or only one DLK. Codes must
    /// stay unique for `Finde` to reach every entry.
    /// </summary>
    private static List<Stichwort> Erzeuge() =>
    [
        // ---- Brände ----
        S("B:Klein","Papierkorb, Container, Kontrolle nach Brand",
            "1 LF/HLF","Staffel","500 l" ,2,false),
        S("B:Pkw","Pkw, Motorrad","1 LF/HLF","Gruppe","1.000 l" ,4,false),
        S("B:Lkw","Lkw, Bus, Traktor, Campinganhänger",
            "2 LF/HLF, 1 ELW 1, 1 RTW","Zug","2.000 l" ,8,false),
        S("B:Schornstein","Schornstein, Kamin, Esse","1 LF/HLF, 1 DLK","Gruppe","500 l" ,4,false),
        S("B:Gebäude klein","Garage, Schuppen, Bungalow, elektrische Anlage, Trafo",
            "2 LF/HLF, 1 ELW 1, 1 DLK, 1 RTW","Zug","1.000 l" ,8,false),
        S("B:Gebäude groß","Zimmerbrand, Kellerbrand, Dachstuhlbrand, Wohnung",
            "4 LF/HLF, 1 ELW 1, 1 DLK, 1 RTW","2 Züge","4.000 l" ,16,false),
        S("B:Sonderobjekt","Sonderobjekt mit Objekt-AAO","1 DLK","","" ,0,true),
        S("B:BMA","Brandmeldeanlage, örtliche Festlegung","1 DLK","","" ,0,true),
        S("B:Fläche","Ödland, Wiese","1 LF/HLF, 1 TLF, 1 RTW","Gruppe","2.000 l" ,0,false),
        S("B:Wald","Wald, Bahndamm","1 LF/HLF, 1 TLF, 1 RTW","Zug","2.000 l" ,0,false),
        S("B:Wald groß","Wald, Getreidefeld",
            "2 LF/HLF, 3 TLF, 1 ELW 1, 1 RTW","Zug","6.000 l" ,0,false),
        S("B:Schiene","Brand an Bahnanlagen",
            "2 LF/HLF, 1 RW, 1 ELW 1, 1 RTW","Zug","2.000 l" ,8,false),
        S("B:Boot","Sport- und Freizeitboote","1 LF/HLF, 1 RTW","Gruppe","1.000 l" ,4,false),
        S("B:Schiff","Schiff, Transportschiff, Fahrgastschiff",
            "4 LF/HLF, 1 ELW 1, 1 RTW","2 Züge","1.000 l" ,16,false),
        S("B:Gefahrgut","Brand mit Gefahrgut",
            "2 LF/HLF, 1 RW, 1 ELW 1, 1 RTW","Zug","2.000 l" ,16,false),
        S("B:Kleinflugzeug","Brand Kleinflugzeug","1 LF/HLF, 1 TLF, 1 RTW","Zug","2.000 l" ,8,false),
        S("B:Großflugzeug","Brand Großflugzeug",
            "4 LF/HLF, 1 RW, 1 ELW 1, 1 DLK, 1 RTW","2 Züge","4.000 l" ,16,false),
        S("B:Explosion","Explosion","4 LF/HLF, 1 RW, 1 ELW 1, 1 DLK, 1 RTW","2 Züge","1.000 l" ,16,false),

        // ---- Hilfeleistungen ----
        S("H:klein","Wasser in Keller, Baum auf Straße","1 LF/HLF","Staffel","" ,0,false),
        S("H:Natur","Schäden durch witterungsbedingte Ereignisse","1 LF/HLF","Staffel","" ,0,false),
        S("H:Hilfeleistung","Ausleuchten, Tragehilfe Rettungsdienst, Hubschrauberlandung",
            "1 LF/HLF","Staffel","" ,0,false),
        S("H:Türnotöffnung","Hilflose Person","1 LF/HLF, 1 RTW","Staffel","" ,0,false),
        S("H:VU ohne P","Unfall mit Blechschaden, auslaufende Flüssigkeiten",
            "1 LF/HLF","Gruppe","" ,0,false),
        S("H:VU mit P","Unfall mit Verletzten, nicht eingeklemmt",
            "1 LF/HLF, 1 RTW","Gruppe","500 l" ,0,false),
        S("H:VU Klemm","Eingeklemmte Person","2 LF/HLF, 1 RTW","Zug","2.000 l" ,0,false),
        S("H:VU LKW/Bus","Lkw-/Busunfall, Lkw gegen Pkw/Lkw/Bus",
            "2 LF/HLF, 1 ELW 1, 1 RTW, 1 NEF","Zug","2.000 l" ,0,false),
        S("H:VU Schiene","Pkw gegen Zug, entgleister Zug",
            "4 LF/HLF, 1 RW, 1 ELW 1, 1 RTW","2 Züge","2.000 l" ,0,false),
        S("H:VU Schiff","Schiffskollision, leckgeschlagenes Schiff",
            "1 LF/HLF, 1 RW, 1 ELW 1, 1 RTW","Zug","" ,0,false),
        S("H:Flugzeugunfall klein","Absturz Kleinflugzeug",
            "2 LF/HLF, 1 ELW 1, 1 RTW","Zug","2.000 l" ,0,false),
        S("H:Flugzeugunfall groß","Unfall mit Großflugzeug",
            "2 LF/HLF, 2 RW, 1 ELW 1, 1 RTW, 1 NEF","2 Züge","2.000 l" ,0,false),
        S("H:Person auf Schiene","Person im Gleisbereich","1 LF/HLF","Gruppe","" ,0,false),
        S("H:Person im Wasser/Eis","Wasserrettung, eingebrochene Person",
            "1 LF/HLF, 1 RTW","Gruppe","" ,0,false),
        S("H:Rettung aus Höhen und Tiefen","Bauunfall, Rettung aus Höhe oder Schacht",
            "1 LF/HLF, 1 DLK, 1 RTW","Gruppe","" ,0,false),
        S("H:Gas","Gasgeruch, Gasaustritt","2 LF/HLF, 1 RW, 1 ELW 1, 1 RTW","Zug","1.000 l" ,8,false),
        S("H:Gefahrgut klein","Gefahrgut bis Körperschutzform 1",
            "2 LF/HLF, 1 RW, 1 ELW 1, 1 RTW","Zug","2.000 l" ,16,false),
        S("H:Gefahrgut groß","Gefahrgut, AAO durch Landkreis",
            "2 LF/HLF, 1 RW, 1 ELW 1, 1 RTW","Zug","2.000 l" ,16,false),
        S("H:Einsturz","Gebäudeeinsturz","2 LF/HLF, 1 RW, 1 ELW 1, 1 RTW","Zug","" ,0,false),
        S("H:Öl Land","Ölspur, Öl auf Land","","Gruppe","" ,0,true),
        S("H:Öl auf Wasser","Öl auf Gewässer","","Zug","" ,0,true),
        S("H:Tier in Not","Tier in Not, Not durch Tier","","Staffel","" ,0,true),
        S("H:Kommunal","Einsätze im Auftrag des Trägers, Amtshilfe","","","" ,0,true),
        S("H:Person-TMR","Person in Not, technische Menschenrettung",
            "2 LF/HLF, 1 RTW","Zug","2.000 l" ,0,false),

        // ---- Krankentransport ----
        S("K1:KTW","Krankentransport sitzend, liegend, Sauerstoff","1 KTW","","" ,0,false),
        S("K2:KTW-Infektionsfahrt","Spezielle Situation, z. B. MRSA","1 KTW","","" ,0,false),

        // ---- Rettungsdienst ----
        S("R1N0 nt","Notfalltransport ohne Sondersignal","1 RTW","","" ,0,false),
        S("R1N0","Notfall ohne Notarzt","1 RTW","","" ,0,false),
        S("R2N0","Notfall, 2 RTW","2 RTW","","" ,0,false),
        S("R3N0","Notfall, 3 RTW","3 RTW","","" ,0,false),
        S("R1N1","Notfall mit Notarzt","1 RTW, 1 NEF","","" ,0,false),
        S("R2N1","2 RTW mit Notarzt","2 RTW, 1 NEF","","" ,0,false),
        S("R3N1","3 RTW mit Notarzt","3 RTW, 1 NEF","","" ,0,false),
        S("R4N1","4 RTW mit Notarzt","4 RTW, 1 NEF","","" ,0,false),
        S("R2N2","2 RTW, 2 Notärzte","2 RTW, 2 NEF","","" ,0,false),
        S("R3N2","3 RTW, 2 Notärzte","3 RTW, 2 NEF","","" ,0,false),
        S("R4N2","4 RTW, 2 Notärzte","4 RTW, 2 NEF","","" ,0,false),
        S("R3N3","3 RTW, 3 Notärzte","3 RTW, 3 NEF","","" ,0,false),
        S("R4N3","4 RTW, 3 Notärzte","4 RTW, 3 NEF","","" ,0,false),
        S("R1N1 p","Polytrauma, RTH wird informatorisch vorgeschlagen","1 RTW, 1 NEF","","" ,0,false),
        S("R1N1 f","Mit Alarmierung von First-Responder-Einheiten","1 RTW, 1 NEF","","" ,0,false),

        // ---- Verlegung ----
        S("V1R","Primärtransport bodengebunden","1 RTW","","" ,0,false),
        S("V1N","Primärtransport bodengebunden mit Notarzt","1 RTW, 1 NEF","","" ,0,false),
        S("V2R","Sekundärtransport bodengebunden","1 RTW","","" ,0,false),
        S("V2N","Sekundärtransport bodengebunden mit Notarzt","1 RTW, 1 NEF","","" ,0,false),
        S("V3N","Sekundärtransport mit Luftrettungsmittel","","","" ,0,true),
        S("V4N","Primärtransport mit Luftrettungsmittel","","","" ,0,true),
        S("V5R","Genehmigter Sekundärtransport, z. B. Rücktransport","1 RTW","","" ,0,false),

        // ---- Sonderlagen ----
        S("MANV-Klein","5–9 Verletzte / Erkrankte","","","" ,0,true),
        S("MANV-Mittel","10–19 Verletzte / Erkrankte","","","" ,0,true),
        S("MANV-Groß","Mehr als 20 Verletzte / Erkrankte","","","" ,0,true),
        S("ÜMANV-Sofort","Eigene Maßnahmen bei MANV anderer Träger","","","" ,0,true),
        S("MAN-E","Größere Zahl von Erkrankten","","","" ,0,true),
        S("S1:Baby-NAW/Inkubator","Baby-Notarztwagen, Fahrt mit Inkubator","","","" ,0,true),
        S("S2:Notfallseelsorge","Notfallseelsorge nach Einsatzgeschehen","","","" ,0,true),
        S("S3:Org-Fahrten","Werkstattfahrten","","","" ,0,true),
        S("S4:Polizeiliche-Einsatzlage","Einsatz wird durch Polizei geführt","","","" ,0,true),
        S("S5:Ausnahmelage","Information über Ausnahmelage, z. B. Unwetter","","","" ,0,true),
        S("S6:Polizei-übergeben","Einsatz an Polizei übergeben","","","" ,0,true),
        S("S7:Einsatz-Ablehnung","Ablehnung von Einsätzen ITH/RTH/V-NEF","","","" ,0,true),
        S("S8:Anforderung-Rettungshundestaffel","Anforderung von Rettungshunden","","","" ,0,true),
        S("I:Information","Hinweis ohne Alarmierung","","","" ,0,false)
    ];
}
