/*
 * Holds the program's shared state in one static instance, built once and read through Aktuell.
 * The constructor loads settings, stations, alarm rules, appointments and fire-alarm objects from
 * Datenbank, and a load failure only sets LadeFehler. Verdrahten subscribes to every vehicle, so
 * status changes are logged on the running incident and the collected status lists are rebuilt. An
 * incident is numbered by NeuerEinsatz, stored by Speichere, moved to the alarmed list by
 * Alarmiere and to the closed list by Abschliessen. Vehicle proposals come from Ermittle and
 * Nachdispo. The save methods write to the database before replacing memory and raising their
 * events.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using ELSjugend.Services;

namespace ELSjugend.Models;

/// <summary>
/// Der gemeinsame Zustand der ganzen Anwendung in einer Hand.
///
/// Wer eine neue Funktion baut, fragt <see cref="Aktuell"/>. Wer neue Daten dazu-
/// fügt, fügt sie hier hinzu und in <see cref="Datenbank"/> – sonst gehen sie beim
/// Neustart verloren.
/// </summary>
public class AppState
{
    /// <summary>Das mitgelieferte Ansagetempo.</summary>
    public const int StandardTempo = -1;

    /// <summary>Der Name der Leitstelle.</summary>
    public string LeitstellenName { get; set; } = "Übungsleitstelle Jugendfeuerwehr";

    /// <summary>Der Fehler beim Laden der Datenbank, falls es einen gab.</summary>
    public string? LadeFehler { get; private set; }

    /// <summary>Gibt es schon mindestens eine Wache?</summary>
    public bool IstEingerichtet => Wachen.Count > 0;

    /// <summary>Die Datei des eigenen Wappens.</summary>
    public string WappenDatei { get; set; }

    /// <summary>Der eingestellte Alarmton für die Feuerwehr.</summary>
    public string TonFeuerwehr { get; set; }

    /// <summary>Der eingestellte Alarmton für den Rettungsdienst.</summary>
    public string? TonRettungsdienst { get; set; }

    /// <summary>Die feste Mitteilung für den Monitor. Leer, solange der Monitor selbst zeigt.</summary>
    public string MonitorText { get; private set; } = "";

    /// <summary>Welche Wachen der Monitor zeigt: die angehakten in den Monitordaten.</summary>
    public List<int> MonitorWachen { get; set; } = new();

    /// <summary>Wie der Monitor die gewählten Wachen zeigt.</summary>
    public MonitorDarstellung MonitorDarstellung { get; set; }

    /// <summary>Ob der Monitor die letzten Einsätze zeigt.</summary>
    public bool MonitorLetzteEinsaetze { get; set; } = true;

    /// <summary>Die Bildschirmnummer für den Monitor; leer, wenn keine gewählt ist.</summary>
    public int? MonitorBildschirm { get; set; }

    /// <summary>Die Rückkehrzeit in Minuten für den Monitor.</summary>
    public int MonitorRueckkehrMinuten { get; set; } = 10;

    // ── Alarmtöne und Sprache ────────────────────────────────────────────

    /// <summary>Die Stimme für die Ansagen. Leer bedeutet: die Standard-Stimme.</summary>
    public string? Stimme { get; set; }

    /// <summary>Wie schnell die Stimme spricht, von -5 bis +5.</summary>
    public int SprechTempo { get; set; } = StandardTempo;

    /// <summary>Der Ort für die Wettervorhersage.</summary>
    public string WetterOrt { get; set; } = "Cottbus";

    /// <summary>
    /// Wie hoch oder tief die Stimme spricht – unabhängig vom Tempo: -5 bis +5,
    /// 0 ist der mitgelieferte Ton.
    /// </summary>
    public int Tonhoehe { get; set; }

    /// <summary>Soll über das Internet nach einem neuen Programm gesucht werden?</summary>
    public bool UpdatePruefen { get; set; } = true;

    // ── Termine und BMA-Objekte ──────────────────────────────────────────

    public System.Collections.Generic.List<Termin> Termine { get; private set; } = new();

    /// <summary>
    /// Replaced as a whole by SpeichereBmaObjekte; the constructor reads it from the JSON stored
    /// under the setting "BmaObjekte".
    /// </summary>
    public List<BmaObjekt> BmaObjekte { get; private set; } = new();

    /// <summary>Speichert die BMA-Objekte und meldet die Änderung.</summary>
    public void SpeichereBmaObjekte(List<BmaObjekt> liste)
    {
        // The database write comes first, so if it throws, the in-memory list and the listeners
        // keep the old state.
        Datenbank.SpeichereEinstellung("BmaObjekte", BmaObjekt.AlsJson(liste));
        BmaObjekte = liste;
        BmaObjekteGeaendert?.Invoke();
    }

    /// <summary>
    /// Raised only by SpeichereBmaObjekte, after the new list is in place.
    /// </summary>
    public event Action? BmaObjekteGeaendert;

    /// <summary>Speichert die Termine und übernimmt sie nach Datum und Uhrzeit sortiert.</summary>
    public void SpeichereTermine(List<Termin> termine)
    {
        // The database gets the list in the caller's order; only the in-memory copy is sorted.
        Datenbank.SpeichereTermine(termine);
        // Sorts by date, then by time within a date: two appointments on the same day at 18:00 and
        // 09:00 end up as 09:00 first.
        Termine = termine.OrderBy(t => t.Datum).ThenBy(t => t.Uhrzeit).ToList();
        // The monitor event fires here because MonitorTextGeaendert also covers appointment
        // changes.
        MonitorTextGeaendert?.Invoke();
    }

    // ── BMA ──────────────────────────────────────────────────────────

    /// <summary>Eingelaufene BMA-Meldungen, die älteste zuerst.</summary>
    public List<BmaMeldung> BmaMeldungen { get; } = new();

    /// <summary>Eine BMA-Meldung ist eingelaufen oder abgeholt worden.</summary>
    public event Action? BmaGeaendert;

    /// <summary>Nimmt eine eingelaufene BMA-Meldung auf.</summary>
    public void BmaEingelaufen(BmaMeldung m)
    {
        // Appends at the end, so index 0 always holds the oldest report, which NimmBma relies on.
        BmaMeldungen.Add(m);
        BmaGeaendert?.Invoke();
    }

    /// <summary>Holt die älteste BMA-Meldung ab, oder <c>null</c>, wenn keine da ist.</summary>
    public BmaMeldung? NimmBma()
    {
        // An empty queue returns null and raises no event.
        if (BmaMeldungen.Count == 0) return null;

        // Takes from the front, so reports come out first in, first out.
        var m = BmaMeldungen[0];
        BmaMeldungen.RemoveAt(0);
        BmaGeaendert?.Invoke();
        return m;
    }

    // ── Einsätze ─────────────────────────────────────────────────────────

    public ObservableCollection<Einsatz> OffeneEinsaetze { get; } = new();

    /// <summary>Alarmiert, aber noch nicht abgeschlossen.</summary>
    public ObservableCollection<Einsatz> AlarmierteEinsaetze { get; } = new();

    /// <summary>Abgeschlossene Einsätze, der neueste oben.</summary>
    public ObservableCollection<Einsatz> AbgeschlosseneEinsaetze { get; } = new();

    /// <summary>Der Mittelpunkt der Suche auf der Karte.</summary>
    public double SuchLat { get; set; } = 51.7563;

    /// <summary>
    /// Saved and loaded through Datenbank.Zahl together with SuchLat.
    /// </summary>
    public double SuchLon { get; set; } = 14.3329;

    /// <summary>Die Nummer des nächsten neuen Einsatzes.</summary>
    public int NaechsteNr { get; set; } = 1000;

    /// <summary>
    /// IstEingerichtet and AlleFahrzeuge are both computed live from this collection.
    /// </summary>
    public ObservableCollection<Wache> Wachen { get; } = new();

    /// <summary>Die Stammdaten sind gespeichert worden.</summary>
    public event Action? StammdatenGeaendert;

    /// <summary>
    /// Übernimmt die Besatzungen aus den Monitordaten und schreibt den eigenen
    /// Monitortext – in <b>einem</b> Vorgang.
    /// </summary>
    public void SetzeMonitorInfo(IReadOnlyDictionary<int, string> besatzung, string text)
    {
        // A vehicle whose Id is missing from the dictionary keeps its crew text; a listed one gets
        // the trimmed value, so " A " becomes "A".
        foreach (var f in AlleFahrzeuge)
            f.Besatzung = besatzung.TryGetValue(f.Id, out var s) ? s.Trim() : f.Besatzung;

        // Writes the crews of all vehicles, not only the changed ones.
        Datenbank.SpeichereBesatzungen(AlleFahrzeuge);
        // Runs last, so listeners get a single MonitorTextGeaendert for crews and text together.
        SetzeMonitorText(text);
    }

    /// <summary>Schreibt den eigenen Monitortext. Leer entfernt ihn.</summary>
    public void SetzeMonitorText(string text)
    {
        // Trimming turns a whitespace-only text into an empty string, which removes the fixed
        // message.
        MonitorText = text.Trim();
        Datenbank.SpeichereEinstellung("MonitorText", MonitorText);
        MonitorTextGeaendert?.Invoke();
    }

    /// <summary>Tritt ein, wenn sich der Monitortext oder die Termine ändern.</summary>
    public event Action? MonitorTextGeaendert;

    /// <summary>Eine Alarmierung ist angekommen.</summary>
    public event Action<Einsatz, List<int>>? Alarmiert;

    // ── Einsatzleitung ───────────────────────────────────────────────────

    /// <summary>Die Einsatzlisten haben sich geändert.</summary>
    public event Action? EinsaetzeGeaendert;

    /// <summary>Alle Fahrzeuge aller Wachen.</summary>
    public IEnumerable<Fahrzeug> AlleFahrzeuge => Wachen.SelectMany(w => w.Fahrzeuge);

    /// <summary>Status oder Einsatznummer eines Fahrzeugs hat sich geändert.</summary>
    public event Action? FahrzeugeGeaendert;

    /// <summary>
    /// Closed incidents are not included, so EinsatzMitNr cannot find them, and status changes of
    /// vehicles still pointing at a closed incident are not logged.
    /// </summary>
    public IEnumerable<Einsatz> AlleEinsaetze => OffeneEinsaetze.Concat(AlarmierteEinsaetze);

    /// <summary>Die eine Instanz für das ganze Programm.</summary>
    public static AppState Aktuell { get; } = new();

    // ── Lage ─────────────────────────────────────────────────────────────

    /// <summary>Fahrzeuge mit Sprechwunsch (Status 0 oder 5).</summary>
    public ObservableCollection<Fahrzeug> Sprechwunsch { get; } = new();
    /// <summary>
    /// Vehicles in status 3 that have no incident number; rebuilt by AktualisiereSammelfelder.
    /// </summary>
    public ObservableCollection<Fahrzeug> Status3OhneEinsatz { get; } = new();
    /// <summary>
    /// Vehicles in status 6; rebuilt by AktualisiereSammelfelder.
    /// </summary>
    public ObservableCollection<Fahrzeug> NichtEinsatzbereit { get; } = new();

    // ── Alarmordnung (AAO) ───────────────────────────────────────────────

    public List<AaoRegel> Aao { get; private set; } = new();

    /// <summary>
    /// Einmaliges Vorbereiten und Laden. Fängt den Fehler ab, falls die Datenbank gar nicht
    /// geht (Schreibschutz, kaputte Datei) – dann ist das Programm trotzdem offen.
    /// </summary>
    private AppState()
    {
        // The first step that throws skips all later ones: stations already added stay, but for
        // example Termine and BmaObjekte remain empty if loading Aao fails.
        try
        {
            Datenbank.Vorbereiten();
            // Settings are applied before stations are loaded, and missing keys leave the
            // initializer defaults in place.
            UebernimmEinstellungen(Datenbank.LadeEinstellungen());
            foreach (var wache in Datenbank.LadeWachen()) Wachen.Add(wache);
            Aao     = Datenbank.LadeAao();
            Termine = Datenbank.LadeTermine();
            // Reads the settings a second time; a missing "BmaObjekte" key passes null to AusJson.
            BmaObjekte = BmaObjekt.AusJson(Datenbank.LadeEinstellungen().GetValueOrDefault("BmaObjekte"));
        }
        catch (Exception ex)
        {
            // The exception is turned into text for the user and not rethrown, so the single
            // instance always exists.
            LadeFehler = "Die Datenbank konnte nicht gelesen werden:\n"
                       + Datenbank.Datei + "\n\n" + ex.Message;
        }

        // Runs after a failure too, so the collected lists are built from whatever did load.
        Verdrahten();
    }

    /// <summary>Hängt sich an jedes Fahrzeug, um Statusänderungen mitzubekommen.</summary>
    public void Verdrahten()
    {
        // Called again after every master-data save, so vehicles added in the meantime also get
        // the handler.
        foreach (var f in AlleFahrzeuge)
        {
            // Removing before adding keeps exactly one subscription per vehicle on repeated calls;
            // removing a handler that was never attached does nothing.
            f.PropertyChanged -= Fahrzeug_PropertyChanged;
            f.PropertyChanged += Fahrzeug_PropertyChanged;
        }
        AktualisiereSammelfelder();
    }

    /// <summary>
    /// Some fields fall back to their defaults only when the key is missing or cannot be parsed
    /// (name, number, coordinates, speed, pitch); others are always overwritten, with null or a
    /// fixed value when the key is missing.
    /// </summary>
    private void UebernimmEinstellungen(Dictionary<string, string> e)
    {
        string? Wert(string k) => e.TryGetValue(k, out var v) ? v : null;

        if (Wert("LeitstellenName") is { } n) LeitstellenName = n;
        if (int.TryParse(Wert("NaechsteNr"), out var nr)) NaechsteNr = nr;
        if (Datenbank.Zahl(Wert("SuchLat")) is { } lat) SuchLat = lat;
        if (Datenbank.Zahl(Wert("SuchLon")) is { } lon) SuchLon = lon;
        if (Wert("WetterOrt") is { } ort) WetterOrt = ort;
        if (int.TryParse(Wert("MonitorRueckkehrMinuten"), out var rm)) MonitorRueckkehrMinuten = rm;

        // Parts that cannot be parsed become -1 and are dropped together with zero and negative
        // ids: "3,x,,5" gives [3, 5].
        MonitorWachen = (Wert("MonitorWachen") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => int.TryParse(t, out var id) ? id : -1)
            .Where(id => id > 0)
            .ToList();
        // An empty or non-numeric value means no screen is chosen.
        MonitorBildschirm = int.TryParse(Wert("MonitorBildschirm"), out var b) ? b : null;
        WappenDatei = Leer(Wert("WappenDatei"));
        Stimme = Leer(Wert("Stimme"));
        // Stored values outside the range are clamped: "9" becomes 5, "-8" becomes -5.
        if (int.TryParse(Wert("SprechTempo"), out var tempo)) SprechTempo = Math.Clamp(tempo, -5, 5);
        if (int.TryParse(Wert("Tonhoehe"), out var hoehe)) Tonhoehe = Math.Clamp(hoehe, -5, 5);
        // Any stored value other than "0" switches the check on.
        if (Wert("UpdatePruefen") is { } nachUpdate) UpdatePruefen = nachUpdate != "0";
        TonFeuerwehr = Leer(Wert("TonFeuerwehr"));
        TonRettungsdienst = Leer(Wert("TonRettungsdienst"));

        MonitorText = Wert("MonitorText") ?? "";
        // Only the exact text "1" selects Leitstelle; a missing or other value selects
        // Klassisch.
        MonitorDarstellung = Wert("MonitorDarstellung") == "1" ? MonitorDarstellung.Leitstelle : MonitorDarstellung.Klassisch;
        // A missing key counts as on, the same as "1".
        MonitorLetzteEinsaetze = Wert("MonitorLetzteEinsaetze") != "0";
    }


    /// <summary>
    /// Turns empty or whitespace-only settings into null, so callers only have to test for null.
    /// </summary>
    private static string? Leer(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Mirrors UebernimmEinstellungen: null is written as "" and flags as "1"/"0", which loading
    /// turns back through Leer and the "0" tests.
    /// </summary>
    private Dictionary<string, string> EinstellungenAlsWerte() => new()
    {
        ["LeitstellenName"]           = LeitstellenName,
        ["NaechsteNr"]                = NaechsteNr.ToString(),
        ["SuchLat"]                   = Datenbank.Zahl(SuchLat),
        ["SuchLon"]                   = Datenbank.Zahl(SuchLon),
        ["WetterOrt"]                 = WetterOrt,
        ["MonitorRueckkehrMinuten"]   = MonitorRueckkehrMinuten.ToString(),
        ["MonitorWachen"]             = string.Join(",", MonitorWachen),
        ["MonitorBildschirm"]         = MonitorBildschirm?.ToString() ?? "",
        ["WappenDatei"]               = WappenDatei ?? "",
        ["Stimme"]                    = Stimme ?? "",
        ["SprechTempo"]               = SprechTempo.ToString(),
        ["Tonhoehe"]                  = Tonhoehe.ToString(),
        ["UpdatePruefen"]             = UpdatePruefen ? "1" : "0",
        ["TonFeuerwehr"]              = TonFeuerwehr ?? "",
        ["TonRettungsdienst"]         = TonRettungsdienst ?? "",
        ["MonitorText"]               = MonitorText,
        ["MonitorDarstellung"]        = ((int)MonitorDarstellung).ToString(),
        ["MonitorLetzteEinsaetze"]    = MonitorLetzteEinsaetze ? "1" : "0",
    };

    /// <summary>Schreibt Wachen <i>und</i> Einstellungen weg.</summary>
    public void SpeichereStammdaten()
    {
        // Stations and settings are handed over together in one call.
        Datenbank.SpeichereStammdaten(Wachen, EinstellungenAlsWerte());

        // AAO-Regeln, die auf eine gelöschte Wache zeigen, verschwinden mit dem Speichern.
        var wacheIds = Wachen.Select(w => w.Id).ToHashSet();
        // The rules are rewritten only when at least one points to a station that no longer
        // exists; rules without a WacheId are always kept.
        if (Aao.Any(r => r.WacheId is { } id && !wacheIds.Contains(id)))
            SpeichereAao(Aao.Where(r => r.WacheId is not { } id || wacheIds.Contains(id)).ToList());

        // Attaches the handler to newly added vehicles and refreshes the collected lists before
        // listeners run.
        Verdrahten();

        StammdatenGeaendert?.Invoke();
    }

    /// <summary>
    /// Der Alarmton. Eine nicht mehr vorhandene eigene Datei fällt still auf den mitgelieferten
    /// Ton zurück.
    /// </summary>
    public string TonDatei(bool feuerwehr)
    {
        // If TonFeuerwehr names a deleted file, the result is BaseDirectory\Sounds\alarm.wav; the
        // rescue-service tone falls back to RD_Gong.wav.
        var eigene = feuerwehr ? TonFeuerwehr : TonRettungsdienst;
        if (!string.IsNullOrEmpty(eigene) && File.Exists(eigene)) return eigene;

        return Path.Combine(AppContext.BaseDirectory, "Sounds",
                            feuerwehr ? "alarm.wav" : "RD_Gong.wav");
    }

    /// <summary>Findet ein Fahrzeug über alle Wachen hinweg.</summary>
    public Fahrzeug? FahrzeugMitId(int id) => AlleFahrzeuge.FirstOrDefault(f => f.Id == id);

    /// <summary>Die Wache, zu der ein Fahrzeug gehört.</summary>
    public Wache? WacheVon(Fahrzeug f) => Wachen.FirstOrDefault(w => w.Id == f.WacheId);

    /// <summary>Findet einen Einsatz zu einer Einsatznummer.</summary>
    public Einsatz? EinsatzMitNr(int nr) => AlleEinsaetze.FirstOrDefault(e => e.Nr == nr);

    /// <summary>
    /// Receives PropertyChanged from every vehicle wired in Verdrahten.
    /// </summary>
    private void Fahrzeug_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not Fahrzeug f) return;

        // Jede Statusänderung im laufenden Einsatz festhalten.
        if (e.PropertyName == nameof(Fahrzeug.Status) && f.EinsatzNr is int nr)
            EinsatzMitNr(nr)?.Statuszeiten.Add(new StatusEintrag { Fahrzeug = f.Funkrufname, Status = f.Status });

        // Changes to other properties, such as Besatzung, do not rebuild the lists.
        if (e.PropertyName is nameof(Fahrzeug.Status) or nameof(Fahrzeug.EinsatzNr))
        {
            AktualisiereSammelfelder();
            FahrzeugeGeaendert?.Invoke();
        }
    }

    /// <summary>
    /// Setzt den Status und meldet ihn weiter. Ein freier Status löst das Fahrzeug
    /// vom Einsatz.
    /// </summary>
    public void SetzeStatus(Fahrzeug fahrzeug, int status, string quelle)
    {
        // The status is set while EinsatzNr is still in place, so the handler can still log the
        // change under the running incident before a free status clears the number.
        fahrzeug.Status = status;
        // The incident number is cleared only when Fms.IstFrei returns true for the new status.
        if (Fms.IstFrei(status)) fahrzeug.EinsatzNr = null;
        StatusGesetzt?.Invoke(fahrzeug, status, quelle);
    }

    /// <summary>
    /// Raised only through SetzeStatus, with the source text given by the caller; status values
    /// assigned directly to a vehicle do not raise it.
    /// </summary>
    public event Action<Fahrzeug, int, string>? StatusGesetzt;

    /// <summary>Egal woher der Status kommt: Die Sammelliste für die Einsatzleitung ist immer aktuell.</summary>
    public void AktualisiereSammelfelder()
    {
        // Sorting by status puts requests in status 0 before those in status 5.
        Fuelle(Sprechwunsch, AlleFahrzeuge.Where(f => f.Status is 0 or 5).OrderBy(f => f.Status));
        Fuelle(Status3OhneEinsatz, AlleFahrzeuge.Where(f => f.Status == 3 && f.EinsatzNr is null));
        Fuelle(NichtEinsatzbereit, AlleFahrzeuge.Where(f => f.Status == 6));
    }

    /// <summary>
    /// Clears and refills the same collection instances, so bindings to them stay valid.
    /// </summary>
    private static void Fuelle(ObservableCollection<Fahrzeug> ziel, IEnumerable<Fahrzeug> quelle)
    {
        ziel.Clear();
        foreach (var f in quelle) ziel.Add(f);
    }

    /// <summary>Ein neues, leeres Einsatzobjekt mit der nächsten freien Nummer.</summary>
    public Einsatz NeuerEinsatz()
    {
        // The post-increment hands out the current number: with 1000 the incident gets 1000, and
        // 1001 is stored as the next one.
        var e = new Einsatz { Nr = NaechsteNr++, Angelegt = DateTime.Now };
        // If saving fails, the counter has still moved on in memory, so numbers are not handed out
        // twice during this run.
        try { Datenbank.SpeichereEinstellung("NaechsteNr", NaechsteNr.ToString()); }
        catch { /* Datenbank nicht verfügbar */ }
        return e;
    }

    // ── Dispositionsvorschlag ────────────────────────────────────────────

    /// <summary>Die AAO-Regeln zu einem Stichwort.</summary>
    public List<AaoRegel> AaoFuer(string code) =>
        Aao.Where(r => string.Equals(r.Stichwort, code, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Speichert die AAO.</summary>
    public void SpeichereAao(List<AaoRegel> regeln)
    {
        // Written to the database before the in-memory rules are replaced.
        Datenbank.SpeichereAao(regeln);
        Aao = regeln;
    }

    /// <summary>Die Fahrzeuge zu einem Stichwort als Text: aus der AAO, sonst vom Stichwort.</summary>
    public string FahrzeugText(Stichwort s)
    {
        var regeln = AaoFuer(s.Code);
        // Rules for the keyword take precedence; the keyword's own vehicle text is used only when
        // no rule matches its code.
        if (regeln.Count != 0)
            return "AAO: " + string.Join(", ", regeln.Select(r => r.Text(Wachen)));
        return s.FahrzeugText;
    }

    /// <summary>Fahrzeugvorschlag zum Stichwort, ohne Entfernungen.</summary>
    public FahrzeugVorschlag Vorschlag(Stichwort stichwort) => Vorschlag(stichwort, AaoFuer(stichwort.Code));

    /// <summary>Fahrzeugvorschlag mit den angegebenen AAO-Regeln, ohne Entfernungen.</summary>
    public FahrzeugVorschlag Vorschlag(Stichwort stichwort, List<AaoRegel> aao) => Ermittle(stichwort, aao, null);

    /// <summary>Fahrzeugvorschlag zum Stichwort, die nächsten Fahrzeuge zum Einsatzort zuerst.</summary>
    public FahrzeugVorschlag Routing(Stichwort stichwort, double lat, double lon) =>
        Ermittle(stichwort, AaoFuer(stichwort.Code), (lat, lon));

    /// <summary>
    /// Without a target, rules are served in order from station order; with a target, the demand is
    /// summed per category and filled with the nearest free vehicles.
    /// </summary>
    private FahrzeugVorschlag Ermittle(Stichwort stichwort, List<AaoRegel> aao, (double Lat, double Lon)? ziel)
    {
        // Ignores case and surrounding spaces: " hlf " matches "HLF".
        static bool Gleich(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        // Ohne AAO gelten die Fahrzeugtypen des Stichworts.
        var regeln = aao.Count > 0
            ? aao
            : stichwort.Fahrzeuge.Select(p => new AaoRegel { Art = AaoArt.Fahrzeugtyp, Kategorie = p.Key, Anzahl = p.Value }).ToList();

        // AusAao is true only when real rules were found; the list built from the keyword's
        // vehicle types does not count.
        var ergebnis = new FahrzeugVorschlag { AusAao = aao.Count > 0, Routing = ziel is not null };

        // Excluding ids already in the result keeps one vehicle from being proposed for two rules.
        bool Frei(Fahrzeug f) => Fms.IstFrei(f.Status) && f.EinsatzNr is null && !ergebnis.Ids.Contains(f.Id);

        if (ziel is { } z)
        {
            var (zLat, zLon) = z;

            // Bedarf je Kategorie zusammenzählen, Wachen in ihre Fahrzeugkategorien aufgelöst.
            var bedarf = new List<(string Kategorie, int Anzahl)>();
            // Merges the demand for the same category: rules for 1× LF and 2× lf become one entry
            // (LF, 3).
            void Dazu(string kategorie, int anzahl)
            {
                var nr = bedarf.FindIndex(x => Gleich(x.Kategorie, kategorie));
                if (nr < 0)
                {
                    bedarf.Add((kategorie.Trim(), anzahl));
                    return;
                }
                bedarf[nr] = (bedarf[nr].Kategorie, bedarf[nr].Anzahl + anzahl);
            }

            foreach (var r in regeln)
            {
                if (r.Art == AaoArt.Fahrzeugtyp)
                {
                    Dazu(r.Kategorie, r.Anzahl);
                    continue;
                }

                // Any rule that is not a vehicle-type rule needs an existing station; without one
                // it is reported as missing.
                var wache = Wachen.FirstOrDefault(w => w.Id == r.WacheId);
                if (wache is null)
                {
                    ergebnis.Fehlt.Add(r.Text(Wachen) + " (Wache gibt es nicht mehr)");
                    continue;
                }

                // A station rule becomes its category counts, skipping vehicles without a
                // category: 2 LF and 1 DLK add LF 2 and DLK 1, which are then filled by the
                // nearest free vehicles of any station.
                foreach (var gruppe in wache.Fahrzeuge.Where(f => f.Kategorie.Trim().Length > 0)
                                                      .GroupBy(f => f.Kategorie.Trim(), StringComparer.OrdinalIgnoreCase))
                    Dazu(gruppe.Key, gruppe.Count());
            }

            foreach (var (kategorie, anzahl) in bedarf)
            {
                // Vehicles whose station has no coordinates are sorted last through
                // double.MaxValue but can still be picked.
                var treffer = AlleFahrzeuge
                    .Where(f => Gleich(f.Kategorie, kategorie) && Frei(f))
                    .Select(f => (Fahrzeug: f, Km: EntfernungKm(WacheVon(f), zLat, zLon)))
                    .OrderBy(x => x.Km ?? double.MaxValue)
                    .Take(anzahl)
                    .ToList();

                foreach (var (fahrzeug, km) in treffer)
                {
                    ergebnis.Ids.Add(fahrzeug.Id);
                    // A distance is recorded only when it is known; the check after the loop
                    // relies on this.
                    if (km is { } d) ergebnis.Entfernung[fahrzeug.Id] = d;
                }

                // A shortfall is reported as a count: 3 needed and 1 found gives "2× LF".
                if (treffer.Count < anzahl)
                    ergebnis.Fehlt.Add($"{anzahl - treffer.Count}× {kategorie}");
            }

            // Proposed ids without a distance entry are exactly the vehicles whose station has no
            // coordinates.
            var ohneStandort = ergebnis.Ids.Where(id => !ergebnis.Entfernung.ContainsKey(id))
                                           .Select(FahrzeugMitId)
                                           .OfType<Fahrzeug>()
                                           .ToList();
            if (ohneStandort.Count > 0)
                ergebnis.Hinweise.Add("Wache ohne Standort, Entfernung unbekannt: "
                                      + string.Join(", ", ohneStandort.Select(f => f.Funkrufname)));
            return ergebnis;
        }

        // Rules are handled in order, so earlier rules take the free vehicles first.
        foreach (var r in regeln)
        {
            var wache = r.WacheId is int wacheId ? Wachen.FirstOrDefault(w => w.Id == wacheId) : null;

            // A rule with a WacheId that no longer exists, or a station rule without any WacheId,
            // is reported as missing and skipped.
            if ((r.WacheId is not null || r.Art == AaoArt.Wache) && wache is null)
            {
                ergebnis.Fehlt.Add(r.Text(Wachen) + " (Wache gibt es nicht mehr)");
                continue;
            }

            if (r.Art == AaoArt.Wache)
            {
                // Takes every vehicle of the station not yet proposed; busy ones are listed by
                // name instead of being skipped silently.
                var offen = wache!.Fahrzeuge.Where(f => !ergebnis.Ids.Contains(f.Id)).ToList();
                // The note is added only when the station has no vehicles at all, not when all of
                // them were already taken.
                if (offen.Count == 0 && wache.Fahrzeuge.Count == 0)
                    ergebnis.Fehlt.Add(wache.Name + ": keine Fahrzeuge angelegt");

                foreach (var f in offen)
                {
                    if (Frei(f))
                        ergebnis.Ids.Add(f.Id);
                    else
                        ergebnis.Fehlt.Add(f.Funkrufname + " (" + wache.Name + ") nicht frei");
                }
                continue;
            }

            // A category rule tied to a station searches only that station; otherwise it takes the
            // first matches in station order.
            var quelle = wache is null ? AlleFahrzeuge : wache.Fahrzeuge.AsEnumerable();
            var ids = quelle.Where(f => Gleich(f.Kategorie, r.Kategorie) && Frei(f))
                            .Take(r.Anzahl)
                            .Select(f => f.Id)
                            .ToList();
            ergebnis.Ids.AddRange(ids);

            // The shortfall names the station when the rule is tied to one: "1× DLK aus " followed
            // by the station name.
            if (ids.Count < r.Anzahl)
                ergebnis.Fehlt.Add($"{r.Anzahl - ids.Count}× {r.Kategorie}" + (wache is not null ? " aus " + wache.Name : ""));
        }

        return ergebnis;
    }

    /// <summary>
    /// Nachalarmierung: eine ganze Wache, oder eine Anzahl Fahrzeuge nach Kategorie oder
    /// Bezeichnung – mit Ziel die nächsten zuerst. Schon disponierte Fahrzeuge zählen nicht.
    /// </summary>
    public FahrzeugVorschlag Nachdispo(NachdispoArt art, string wert, int anzahl, int? wacheId,
                                       IEnumerable<int> schonDisponiert, (double Lat, double Lon)? ziel)
    {
        // Same comparison as in Ermittle: case and surrounding spaces are ignored.
        static bool Gleich(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        var ergebnis = new FahrzeugVorschlag { Routing = ziel is not null };
        // The already-dispatched ids are read once into a set for the repeated lookups in Frei.
        var schon = schonDisponiert.ToHashSet();

        bool Frei(Fahrzeug f) =>
            Fms.IstFrei(f.Status) && f.EinsatzNr is null && !schon.Contains(f.Id) && !ergebnis.Ids.Contains(f.Id);

        // Records the distance only when there is a target and the station has coordinates.
        void Nimm(Fahrzeug f)
        {
            ergebnis.Ids.Add(f.Id);
            if (ziel is { } z && EntfernungKm(WacheVon(f), z.Lat, z.Lon) is { } km)
                ergebnis.Entfernung[f.Id] = km;
        }

        if (art == NachdispoArt.Wache)
        {
            // A null wacheId finds no station and leads to "keine Wache gewählt".
            var wache = Wachen.FirstOrDefault(w => w.Id == wacheId);
            if (wache is null)
            {
                ergebnis.Fehlt.Add("keine Wache gewählt");
                return ergebnis;
            }

            // Already-dispatched vehicles are skipped silently; the others are taken or listed as
            // not free with their status.
            foreach (var f in wache.Fahrzeuge.Where(v => !schon.Contains(v.Id)))
            {
                if (Frei(f))
                    Nimm(f);
                else
                    ergebnis.Fehlt.Add($"{f.Funkrufname} nicht frei (Status {f.Status})");
            }

            // All returns true for a station without vehicles, so such a station also gets this
            // note.
            if (wache.Fahrzeuge.All(f => schon.Contains(f.Id)))
                ergebnis.Hinweise.Add("Alle Fahrzeuge von " + wache.Name + " sind schon im Einsatz disponiert.");
            return ergebnis;
        }

        // The index from Select is the position among the matches and breaks ties: without a
        // target every Km is null, so the order stays as found. With 2 needed and matches at 4.1
        // km, unknown and 2.0 km, the picks are 2.0 and 4.1.
        var treffer = AlleFahrzeuge
            .Where(f => (art == NachdispoArt.Kategorie ? Gleich(f.Kategorie, wert) : Gleich(f.BezeichnungAnzeige, wert)) && Frei(f))
            .Select((f, reihenfolge) => (Fahrzeug: f,
                                         Reihenfolge: reihenfolge,
                                         Km: ziel is { } z ? EntfernungKm(WacheVon(f), z.Lat, z.Lon) : null))
            .OrderBy(x => x.Km ?? double.MaxValue)
            .ThenBy(x => x.Reihenfolge)
            .Take(anzahl)
            .ToList();

        foreach (var t in treffer)
            Nimm(t.Fahrzeug);

        // A shortfall is reported with the search value: 3 wanted and 1 found gives "2× " followed
        // by that value.
        if (treffer.Count < anzahl)
            ergebnis.Fehlt.Add($"{anzahl - treffer.Count}× {wert}");

        // Only vehicles that were actually picked are listed, and only when a target was given.
        var ohneStandort = treffer.Where(t => ziel is not null && t.Km is null)
                                  .Select(t => t.Fahrzeug.Funkrufname)
                                  .ToList();
        if (ohneStandort.Count > 0)
            ergebnis.Hinweise.Add("Wache ohne Standort, Entfernung unbekannt: " + string.Join(", ", ohneStandort));

        return ergebnis;
    }

    /// <summary>Die Luftlinie von der Wache zum Einsatzort in km, oder <c>null</c> ohne Standort.</summary>
    public static double? EntfernungKm(Wache? wache, double lat, double lon)
    {
        static double Rad(double g) => g * Math.PI / 180d;

        // Returns null for a missing station or for a station lacking either coordinate.
        if (wache?.Lat is not double wLat || wache.Lon is not double wLon) return null;

        // Worked example: one degree of latitude apart on the same meridian gives dLat ≈ 0.017453,
        // h ≈ 7.615e-5, and 12742 × asin(0.0087266) ≈ 111.2 km.
        var dLat = Rad(lat - wLat);
        var dLon = Rad(lon - wLon);
        var h = Math.Sin(dLat / 2d) * Math.Sin(dLat / 2d)
              + Math.Cos(Rad(wLat)) * Math.Cos(Rad(lat)) * Math.Sin(dLon / 2d) * Math.Sin(dLon / 2d);

        // Haversine mit dem Erddurchmesser in km.
        return 12742d * Math.Asin(Math.Sqrt(h));
    }

    /// <summary>Text für die Einsatzmittel-Spalte aus einer Liste von Fahrzeug-IDs.</summary>
    public string EinsatzmittelText(IEnumerable<int> ids) => string.Join(", ", ids.Select(FahrzeugMitId).Where(f => f != null).Select(f => f!.Funkrufname));

    /// <summary>Speichert einen Einsatz, so wie er im Formular steht.</summary>
    public void Speichere(Einsatz bearbeitet)
    {
        // Die Spalte zeigt die Funkrufnamen der Fahrzeuge.
        bearbeitet.Einsatzmittel = EinsatzmittelText(bearbeitet.FahrzeugIds);

        // Only open and alarmed incidents are found, so saving a number that is already closed
        // adds a new entry instead of replacing it.
        var vorhanden = EinsatzMitNr(bearbeitet.Nr);
        if (vorhanden is not null)
        {
            // Status entries are logged on the stored instance by the vehicle handler; without
            // this the edited object would drop them.
            bearbeitet.Statuszeiten = vorhanden.Statuszeiten; // sonst geht der Verlauf verloren
            // Removed from both lists because an edit can move the incident from open to alarmed.
            OffeneEinsaetze.Remove(vorhanden);
            AlarmierteEinsaetze.Remove(vorhanden);
        }

        // Which list it goes into depends only on whether an alarm time is set.
        if (bearbeitet.Alarmzeit is null)
            OffeneEinsaetze.Insert(0, bearbeitet);
        else
            AlarmierteEinsaetze.Insert(0, bearbeitet); // neueste oben

        EinsaetzeGeaendert?.Invoke();
    }

    /// <summary>Alarmiert die vorgemerkten Fahrzeuge; sie bekommen Status 10.</summary>
    public List<int> Alarmiere(Einsatz einsatz)
    {
        // Returns the Vorgemerkt list itself; an empty list returns at once and changes nothing.
        var ids = einsatz.Vorgemerkt;
        if (ids.Count == 0) return ids;

        var jetzt       = DateTime.Now;
        // A second alarm keeps the first alarm time, because ??= only fills an empty value, and
        // the log says "Nachalarmiert".
        var nachalarmierung = einsatz.Alarmzeit is not null;

        einsatz.Alarmzeit ??= jetzt;

        // Every call adds entries, even for a vehicle that was already alarmed for this incident.
        foreach (var id in ids)
            einsatz.Alarmierungen.Add(new Alarmierung { FahrzeugId = id, Zeit = jetzt });

        einsatz.Protokoll.Add(new ProtokollEintrag
        {
            Zeit = jetzt,
            Text = (nachalarmierung ? "Nachalarmiert" : "Alarmiert") + ": " + EinsatzmittelText(ids),
        });

        // Stores the result of Kopie, so the lists hold a different instance from the one passed
        // in; the stored instance is fetched again below.
        Speichere(einsatz.Kopie());

        // The incident number is set before status 10, so the status handler logs the change under
        // this incident, which Speichere has just put into the lists.
        foreach (var id in ids)
        {
            var f = FahrzeugMitId(id);
            // Ids without a matching vehicle are skipped.
            if (f is null) continue;
            f.EinsatzNr = einsatz.Nr;
            f.Status    = Fms.C;
        }

        MerkeFuerHistorie(einsatz);

        // Die Zuhörer bekommen den gespeicherten Einsatz, nicht das übergebene Objekt.
        var original = EinsatzMitNr(einsatz.Nr);
        if (original is not null)
            Alarmiert?.Invoke(original, ids);

        return ids;
    }

    /// <summary>
    /// Schreibt den Alarm in eine eigene Historie, damit nichts verloren geht,
    /// wenn jemand den Einsatz wieder löscht.
    /// </summary>
    private void MerkeFuerHistorie(Einsatz e)
    {
        // Any failure while writing the history is swallowed, so the alarm itself still succeeds.
        try
        {
            // Vehicles that no longer exist are dropped and repeated alarms of the same vehicle
            // are counted once.
            var fahrzeuge = e.Alarmierungen.Select(a => FahrzeugMitId(a.FahrzeugId)?.Funkrufname)
                .OfType<string>().Distinct().ToList();
            var ort = e.EinsatzAdresse;

            // The vehicle field shows one name plus a count: none gives "", one gives its name,
            // three give "first +2". The district joins Gemeinde and Ortsteil unless they are
            // equal ("A","A" gives "A"; "A","B" gives "A B").
            Datenbank.MerkeAlarm(new HistorienEintrag
            {
                Nr        = e.Nr,
                Zeit      = e.Alarmzeit ?? DateTime.Now,
                Fahrzeug  = fahrzeuge.Count switch { 0 => "", 1 => fahrzeuge[0], _ => $"{fahrzeuge[0]} +{fahrzeuge.Count - 1}" },
                Stichwort = e.Stichwort,
                Ortsteil  = ort is null ? "" : string.Join(" ", new[] { ort.Gemeinde, ort.Ortsteil == ort.Gemeinde ? "" : ort.Ortsteil }
                                                                  .Where(t => !string.IsNullOrWhiteSpace(t))),
                Strasse   = ort?.Strasse ?? "",
            });
        }
        catch { /* die Historie ist Nebensache */ }
    }

    // ── Einsatz abschließen ──────────────────────────────────────────────

    /// <summary>Lässt sich der Einsatz abschließen?</summary>
    public bool KannAbschliessen(Einsatz e)
    {
        // Incidents that were never alarmed, or are already closed, cannot be closed.
        if (e.Alarmzeit is null || e.Abgeschlossen is not null) return false;

        // Each alarmed vehicle must be deleted, or no longer on this incident and either in status
        // 2 or on another incident. A vehicle still carrying this number blocks, and so does one
        // freed into a status other than 2.
        return e.Alarmierungen.All(a =>
        {
            var f = FahrzeugMitId(a.FahrzeugId);
            return f is null || (f.EinsatzNr != e.Nr && (f.Status == 2 || f.EinsatzNr is not null));
        });
    }

    /// <summary>Noch nicht rückgemeldete Fahrzeuge – für die Meldung, warum es nicht geht.</summary>
    public List<Fahrzeug> FahrzeugeNochImEinsatz(Einsatz e) =>
        e.Alarmierungen.Select(a => FahrzeugMitId(a.FahrzeugId))
            .OfType<Fahrzeug>()
            .Where(f => f.EinsatzNr == e.Nr || (f.EinsatzNr is null && f.Status != 2))
            .ToList();

    /// <summary>Schließt den Einsatz ab und schreibt den Abschluss ins Protokoll.</summary>
    public void Abschliessen(Einsatz e)
    {
        // Returns without any change or message when closing is not allowed;
        // FahrzeugeNochImEinsatz gives the reason.
        if (!KannAbschliessen(e)) return;

        e.Abgeschlossen = DateTime.Now;
        // Unlike the alarm entries, no time is set explicitly here.
        e.Protokoll.Add(new ProtokollEintrag { Text = "Einsatz abgeschlossen" });
        // Closing is only possible after an alarm, so the alarmed list is the only one to remove
        // it from.
        AlarmierteEinsaetze.Remove(e);
        // Inserted at the top so the newest closed incident comes first.
        AbgeschlosseneEinsaetze.Insert(0, e);
        EinsaetzeGeaendert?.Invoke();
    }

    /// <summary>Frischt die Ansicht einer Einsatzliste auf.</summary>
    public static void Aktualisiere(System.Collections.Generic.IEnumerable<Einsatz> liste) =>
        System.Windows.Data.CollectionViewSource.GetDefaultView(liste)?.Refresh();
}
