/*
 * Drives a display-only window that switches between a rest view and an alarm view, each drawn in
 * a simple layout and a control-room layout picked by the shared state's display mode. Three
 * repeating timers keep the rest view current: the clock every second, a rebuild of stations, sun
 * times, crest, vehicles and info area every five minutes, and the weather every fifteen minutes.
 * A fourth timer returns the window to rest after an alarm. ZeigeAlarm fills both alarm layouts
 * from the given incident, shows the alarm view, queues the map point, starts the announcement and
 * arms that return timer. The map is a WebView2 page started after Loaded, and a point queued
 * before the page is ready is sent once navigation completes.
 */
using ELSjugend.Models;
using ELSjugend.Services;
using ELSjugend.Services.Bildschirme;
using Microsoft.Web.WebView2.Core;
using Application = System.Windows.Application;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Globalization;

namespace ELSjugend;

/// <summary>
/// Der Alarmmonitor. Er zeigt nur an: in Ruhe Uhr, Wachen, Fahrzeuge, Wetter,
/// Sonnenstand, Besatzung, Monitortext und Termine, im Alarm AppState-unabhängig
/// den übergebenen Einsatz mit Karte. Beides gibt es in zwei Darstellungen:
/// der einfachen und der Leitstellenansicht.
/// </summary>
public partial class AlarmMonitor : Window
{
    /// <summary>
    /// Null while at rest. ZeigeAlarm sets it and ZeigeRuhe clears it; it decides whether the clock
    /// updates the duration field and which view StammdatenNeu restores.
    /// </summary>
    public Einsatz? AktuellerAlarm { get; private set; }

    /// <summary>
    /// Read on every refresh rather than kept in local fields, so changed stations, settings or
    /// monitor text show up at the next rebuild.
    /// </summary>
    private readonly AppState _state = AppState.Aktuell;
    private readonly DispatcherTimer _uhr = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _auffrischen = new() { Interval = TimeSpan.FromMinutes(5) };
    private readonly DispatcherTimer _wetter = new() { Interval = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Has no fixed interval; ZeigeAlarm sets it before each start, and every new alarm restarts
    /// it, so rest returns only after the configured minutes since the latest alarm.
    /// </summary>
    private readonly DispatcherTimer _rueckkehr = new();

    public AlarmMonitor()
    {
        InitializeComponent();

        _uhr.Tick += (_, _) => AktualisiereUhr();
        // Die Ruheansicht alle fünf Minuten neu aufbauen und dabei leicht versetzen.
        _auffrischen.Tick += (_, _) => FrischeRuheansichtAuf();
        _wetter.Tick += async (_, _) => await LadeWetterAsync();
        _rueckkehr.Tick += (_, _) => ZeigeRuhe();

        // Monitortext geändert: Infofläche sofort neu.
        _state.MonitorTextGeaendert += InfoNeu;
        // The shared state outlives this window, so the handler is removed on close; otherwise a
        // closed monitor would keep receiving text changes.
        Closed += (_, _) => _state.MonitorTextGeaendert -= InfoNeu;
        // The timers would otherwise keep ticking, fetching weather and holding the closed window.
        Closed += (_, _) => { _uhr.Stop(); _auffrischen.Stop(); _wetter.Stop(); _rueckkehr.Stop(); };

        // Filled once before the timers start, so the first second and the first five minutes
        // don't show empty fields.
        AktualisiereUhr();
        FrischeRuheansichtAuf();
        ZeigeAnsicht(false);
        _uhr.Start();
        _auffrischen.Start();
        _wetter.Start();

        // Maximizing only after Loaded lets the window first appear at the Left/Top set in
        // PlatziereAuf, so it fills that screen; the map starts only after the first weather fetch
        // has returned.
        Loaded += async (_, _) =>
        {
            if (_vollbild) WindowState = WindowState.Maximized;
            await LadeWetterAsync();
            await StarteKarteAsync();
        };
    }

    /// <summary>
    /// Set only by PlatziereAuf; read on Loaded and when a minimized window is restored for an
    /// alarm. F11 doesn't change it.
    /// </summary>
    private bool _vollbild;

    /// <summary>
    /// Legt das Fenster auf den gewählten Bildschirm und schaltet auf Vollbild;
    /// ohne Bildschirm geht es zurück in den Fenstermodus.
    /// </summary>
    public void PlatziereAuf(Bildschirm? ziel)
    {
        // Ohne Vorgabe: Modus zurück auf Fenster.
        if (ziel == null)
        {
            // Only the frame changes; position and window state stay as they are.
            _vollbild = false;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            return;
        }

        // Der Bildschirm rechnet in Pixeln, Left/Top erwarten aber device-unabhängige
        // Einheiten (sonst sitzt das Fenster bei 150 % Anzeigeskalierung scharf daneben).
        var dpi = Application.Current.MainWindow is { } m
            ? VisualTreeHelper.GetDpi(m)
            : new DpiScale(1, 1);
        _vollbild = true;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Pixels are divided by the main window's scale and moved 20 units inward, e.g. a screen
        // starting at pixel 2880 with scale 1.5 gives Left = 1920 + 20 = 1940, inside that screen.
        Left = ziel.Pixel.Left / dpi.DpiScaleX + 20;
        Top = ziel.Pixel.Top / dpi.DpiScaleY + 20;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: // Alarm aus
                Durchsage.Stopp();
                ZeigeRuhe();
                break;
            case Key.W:
                // Repeats the announcement with the vehicle list from the latest ZeigeAlarm call;
                // at rest there is nothing to repeat.
                if (AktuellerAlarm != null)
                    Durchsage.SprichAlarm(AktuellerAlarm, _zuletztAlarmiert);
                break;
            case Key.F11: // Vollbild/Fenster umschalten
                // voll is true when the window still has a border, so F11 goes to borderless full
                // screen. Setting Normal first and maximizing after the style change gives the
                // maximized window the new frame's size.
                var voll = WindowStyle != WindowStyle.None;
                WindowState = WindowState.Normal;
                WindowStyle = voll ? WindowStyle.None : WindowStyle.SingleBorderWindow;
                ResizeMode = voll ? ResizeMode.NoResize : ResizeMode.CanResize;
                if (voll) WindowState = WindowState.Maximized;
                break;
        }
    }

    /// <summary>
    /// Evaluated on every use, so a changed display mode applies at the next ZeigeAnsicht or
    /// PositioniereKarte call.
    /// </summary>
    private bool Leitstelle => _state.MonitorDarstellung == MonitorDarstellung.Leitstelle;

    // ---------------------------------------------------------------- Uhr

    private static readonly CultureInfo De = new("de-DE");

    /// <summary>
    /// Runs every second and writes both layouts, whichever is visible, so a mode switch never
    /// shows a stale time.
    /// </summary>
    private void AktualisiereUhr()
    {
        var jetzt = DateTime.Now;
        RuheUhr.Text = jetzt.ToString("HH:mm:ss");
        RuheDatum.Text = jetzt.ToString("dddd, d. MMMM yyyy", De);

        LUhr.Text = jetzt.ToString("HH:mm:ss");
        LDatum.Text = jetzt.ToString("dddd, dd.MM.yyyy", De);
        LFussRuhe.Text = LFussAlarm.Text = jetzt.ToString("dd.MM.yyyy HH:mm:ss");
        LUhrAlarm.Text = jetzt.ToString("HH:mm:ss");

        // Die Dauer des Alarms: Alarmzeit gegen die jetzige Uhrzeit.
        if (AktuellerAlarm?.Alarmzeit is { } a)
        {
            var d = jetzt - a;
            // TotalHours is not wrapped at 24, and negative parts are clamped to zero: alarm at
            // 10:00:00, now 11:05:07 gives "01:05:07"; 26 h 3 min gives "26:03:00".
            LDauer.Text = $"{(int)Math.Max(0, d.TotalHours):00}:{Math.Max(0, d.Minutes):00}:{Math.Max(0, d.Seconds):00}";
        }

        // The status column is only checked while the control-room alarm view shows; its key
        // comparison keeps the once-per-second call from redrawing the table.
        if (AlarmL.Visibility == Visibility.Visible) AktualisiereStatusSpalte();
    }

    /// <summary>Die im Monitor angewählten Wachen; ohne Auswahl zählen alle.</summary>
    private List<Wache> GewaehlteWachen()
    {
        var gewaehlt = _state.MonitorWachen;
        // An empty selection keeps every station; with {3} only the station with Id 3 remains, and
        // ids matching no station drop out silently.
        return _state.Wachen.Where(w => gewaehlt.Count == 0 || gewaehlt.Contains(w.Id)).ToList();
    }

    private readonly Random _zufall = new();

    /// <summary>
    /// Frischt beide Ruheansichten auf: Versatz, Wachen, Sonnenstand,
    /// Wetterüberschrift, Wappen, Fahrzeuge und die Infofläche.
    /// </summary>
    private void FrischeRuheansichtAuf()
    {
        // Next's upper bound is exclusive, so X lies in −8…8 and Y in −6…6; both layouts share the
        // same offset.
        Versatz.X = VersatzL.X = _zufall.Next(-8, 9);
        Versatz.Y = VersatzL.Y = _zufall.Next(-6, 7);

        var wachen = GewaehlteWachen();
        RuheWachen.ItemsSource = wachen;

        // Uses the same coordinates as the weather fetch, for today's date.
        var (auf, unter) = Sonne.Zeiten(DateTime.Now, _state.SuchLat, _state.SuchLon);
        SonnenAufgang.Text = LSonneAuf.Text = $"{auf:HH:mm} Uhr";
        SonnenUntergang.Text = LSonneUnter.Text = $"{unter:HH:mm} Uhr";
        WetterTitel.Text = $"Wetter {_state.WetterOrt}";
        LWetterTitel.Text = $"Wetter · {_state.WetterOrt}";

        // Loaded once per rebuild and shared by both image controls.
        var wappen = LadeWappen();
        Wappen.Source = wappen;
        LLogo.Source = wappen;

        // Fahrzeugliste der Leitstellenansicht: ab sechs Fahrzeugen zweispaltig.
        var fahrzeuge = wachen.SelectMany(w => w.Fahrzeuge.Select(f => new
        {
            F = f,
            FwSichtbar = w.Art == WachenArt.Feuerwache ? Visibility.Visible : Visibility.Collapsed,
            RdSichtbar = w.Art == WachenArt.Rettungswache ? Visibility.Visible : Visibility.Collapsed
        })).ToList();
        // Five vehicles stay in one column, six switch to two.
        LFahrzeuge.ItemsPanel = (ItemsPanelTemplate)FindResource(
            fahrzeuge.Count > 5 ? "ZweiSpalten" : "EineSpalte");
        LFahrzeuge.ItemsSource = fahrzeuge;

        // The info area is also rebuilt alone whenever the monitor text changes.
        InfoNeu();
    }

    /// <summary>
    /// Die Infofläche, einzeln auffrischbar: Besatzung, Monitortext und Termine.
    /// Sie wird sofort neu aufgebaut, wenn sich der Monitortext ändert.
    /// </summary>
    private void InfoNeu()
    {
        // Besatzung je Fahrzeug, darunter der Monitortext, jeweils eine Zeile.
        var besatzung = GewaehlteWachen()
            .SelectMany(w => w.Fahrzeuge)
            .Where(f => !string.IsNullOrWhiteSpace(f.Besatzung))
            .Select(f => new { Name = f.BezeichnungAnzeige.Length > 0 ? f.BezeichnungAnzeige : f.Funkrufname, Text = f.Besatzung })
            .ToList();

        // One line per vehicle with a crew, as "Name: crew"; the display name is used when set,
        // otherwise the radio call name.
        var zeilen = besatzung.Select(b => $"{b.Name}: {b.Text}").ToList();
        if (!string.IsNullOrWhiteSpace(_state.MonitorText)) zeilen.Add(_state.MonitorText);
        Freitext.Text = string.Join("\n", zeilen);
        // Hidden only when there is neither a crew line nor monitor text.
        FreitextFeld.Visibility = zeilen.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The control-room layout shows crew and monitor text in separate controls instead of one
        // joined block.
        LBesatzung.ItemsSource = besatzung;
        LFreitext.Text = _state.MonitorText;

        var heute = DateTime.Today;
        // Keeps entries from today's midnight on and takes the first six in the list's existing
        // order; nothing is sorted here.
        var termine = _state.Termine.Where(t => t.Datum >= heute).Take(6).Select(t => new
        {
            Tag = t.Datum.ToString("dd"),
            Kurz = t.Datum.ToString("ddd · MMM", De).Replace(".", ""),
            t.Titel,
            Zeile = string.Join(" · ", new[] { UhrzeitText(t.Uhrzeit), t.Zusatz }
                .Where(x => !string.IsNullOrWhiteSpace(x)))
        }).ToList();
        LTermine.ItemsSource = termine;
        // The placeholder replaces the empty list.
        LKeineTermine.Visibility = termine.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Endet die Uhrzeitangabe auf eine Ziffer und enthält sie noch kein „Uhr“,
    /// kommt „ Uhr“ dazu; Angaben wie „Abend“ bleiben unangetastet.
    /// </summary>
    private static string UhrzeitText(string uhrzeit)
    {
        // "18:30" becomes "18:30 Uhr", "18:30 Uhr" and "abends" stay as given, and an all-blank
        // input returns an empty string that the caller's filter then drops.
        uhrzeit = uhrzeit.Trim();
        if (uhrzeit.Length == 0 || uhrzeit.Contains("Uhr", StringComparison.OrdinalIgnoreCase))
            return uhrzeit;
        return char.IsDigit(uhrzeit[^1]) ? uhrzeit + " Uhr" : uhrzeit;
    }

    private ImageSource LadeWappen()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_state.WappenDatei) && File.Exists(_state.WappenDatei))
            {
                var bild = new BitmapImage();
                bild.BeginInit();
                // OnLoad reads the whole file at EndInit, so the file isn't kept open and read
                // errors surface inside the try.
                bild.CacheOption = BitmapCacheOption.OnLoad;
                bild.UriSource = new Uri(_state.WappenDatei);
                bild.EndInit();
                return bild;
            }
        }
        catch { /* kaputte Datei → eingebautes Logo */ }
        // Used when no path is set, the file is missing or loading fails.
        return new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"));
    }

    /// <summary>
    /// Wetterfelder beider Ansichten: Lampe, Temperatur, Wind, Lage,
    /// Niederschlag. Fehlt eine Zahl, bleibt "–".
    /// </summary>
    private async Task LadeWetterAsync()
    {
        // A null result turns the lamp red and returns early, so the fields keep their last
        // values.
        Wetter.Messwerte? m = await Wetter.AktuellAsync(_state.SuchLat, _state.SuchLon);
        var licht = m == null ? Brushes.IndianRed : Brushes.LimeGreen;
        LWetterLampe.Fill = licht;
        if (m == null) return;

        // Math.Round rounds halves to even, e.g. 12.5 gives "12°".
        var temp = m.Temperatur is { } t ? $"{Math.Round(t):0}°" : "–";
        WetterTemperatur.Text = temp;
        LTemperatur.Text = temp;
        // Trim drops the leading space when the direction is empty, e.g. 14.6 with no direction
        // gives "15 km/h".
        var wind = m.WindKmh is { } w ? $"{m.WindRichtung} {Math.Round(w):0} km/h".Trim() : "–";
        WetterWind.Text = wind;
        LWind.Text = wind;
        LLage.Text = m.Lage;
        // de-DE gives a decimal comma, e.g. 0.4 shows as "0,4 mm".
        LNiederschlag.Text = m.NiederschlagMm is { } n ? n.ToString("0.0", De) + " mm" : "–";
    }

    // ------------------------------------------------------------------ Ansichten

    public void StammdatenNeu()
    {
        // Rebuilds rest data, starts a weather fetch without waiting, and re-applies the view for
        // the current mode; alarm fields are not refilled.
        FrischeRuheansichtAuf();
        _ = LadeWetterAsync();
        ZeigeAnsicht(AktuellerAlarm != null);
    }

    public void ZeigeRuhe()
    {
        // Stopping first keeps a pending return from firing again; clearing the alarm also stops
        // the duration updates.
        _rueckkehr.Stop();
        AktuellerAlarm = null;
        FrischeRuheansichtAuf();
        ZeigeAnsicht(false);
    }

    private void ZeigeAnsicht(bool alarm)
    {
        // Exactly one of the four panels is visible for any combination of alarm and mode.
        Ruhe.Visibility = !alarm && !Leitstelle ? Visibility.Visible : Visibility.Collapsed;
        RuheL.Visibility = !alarm && Leitstelle ? Visibility.Visible : Visibility.Collapsed;
        Alarm.Visibility = alarm && !Leitstelle ? Visibility.Visible : Visibility.Collapsed;
        AlarmL.Visibility = alarm && Leitstelle ? Visibility.Visible : Visibility.Collapsed;

        KartenFeld.Visibility = alarm ? Visibility.Visible : Visibility.Collapsed;
        // Forced so a new alarm or mode switch redraws even when the status key hasn't changed.
        if (alarm && Leitstelle) AktualisiereStatusSpalte(erzwingen: true);
        // Größe und Ort der Karte passen sich der Fenstergröße an.
        PositioniereKarte();
    }

    /// <summary>Die Statusspalte: nur nach Änderung anfassen, sonst flimmert die Tabelle.</summary>
    private string _statusSchluessel = "";

    private void AktualisiereStatusSpalte(bool erzwingen = false)
    {
        // Fahrzeuge der gewählten Wachen und des laufenden Einsatzes.
        var ids = GewaehlteWachen().SelectMany(w => w.Fahrzeuge).Select(f => f.Id).ToHashSet();
        // Alarmed vehicles are added even when their station is not selected.
        if (AktuellerAlarm != null) ids.UnionWith(AktuellerAlarm.FahrzeugIds);

        // Status 2 bleibt außen vor; die zehn jüngsten Statuswechsel zuerst.
        var zeilen = _state.AlleFahrzeuge
            .Where(f => ids.Contains(f.Id) && f.Status != 2)
            .OrderByDescending(f => f.StatusSeit)
            .Take(10)
            .ToList();
        // The key lists id and status in display order, e.g. "4:3,7:6"; a new status or a new
        // order triggers a redraw.
        var schluessel = string.Join(",", zeilen.Select(f => $"{f.Id}:{f.Status}"));
        if (!erzwingen && schluessel == _statusSchluessel) return;
        _statusSchluessel = schluessel;

        LStatus.ItemsSource = zeilen.Select(f => new
        {
            Status = f.Status,
            Anzeige = f.StatusAnzeige,
            Name = f.Funkrufname,
            Zeile = $"{f.BezeichnungAnzeige} · {f.StatusSeit:HH:mm}",
            Warnung = f.Status is 0 or 5
                ? Visibility.Visible : Visibility.Collapsed
        }).ToList();
    }

    /// <summary>
    /// The list from the latest alarm, kept for the repeat on W.
    /// </summary>
    private List<int> _zuletztAlarmiert = new();

    public void ZeigeAlarm(Einsatz e, List<int> neu)
    {
        AktuellerAlarm = e;
        _zuletztAlarmiert = neu;

        // Der Monitortext des Stichworts, Zeichen für Zeichen.
        var stw = StichwortListe.Finde(e.Stichwort);
        // Each character becomes one item; an unknown keyword gives an empty list.
        AlarmArt.ItemsSource = (stw?.MonitorText ?? "").Select(c => c.ToString()).ToList();

        // Spaces become hyphens, e.g. "B 2" shows as "B-2".
        AlarmStichwort.Text = e.Stichwort.Replace(' ', '-');
        AlarmEreignis.Text = e.Ereignis;
        AlarmEreignis.Visibility = string.IsNullOrWhiteSpace(e.Ereignis)
            ? Visibility.Collapsed : Visibility.Visible;

        AlarmNr.Text = e.Nr.ToString();
        // The fallback is for display only: with no alarm time the duration field stays at
        // "00:00:00", because the clock skips it.
        var alarmZeit = e.Alarmzeit ?? DateTime.Now;
        AlarmZeit.Text = alarmZeit.ToString("dd.MM.yy - HH:mm");
        AlarmOrt.Text = e.EinsatzAdresse == null ? "" :
            e.EinsatzAdresse.StrasseMitNummer + "\n" + e.EinsatzAdresse.Gemeinde;
        // Alarmings with an unknown vehicle id are skipped; a vehicle alarmed twice appears twice
        // here but once in the control-room line, which uses Distinct.
        AlarmFahrzeuge.ItemsSource = e.Alarmierungen
            .Select(a => new { Ziel = _state.FahrzeugMitId(a.FahrzeugId), a.Zeit })
            .Where(x => x.Ziel != null)
            .Select(x => new { Name = x.Ziel!.Funkrufname, Zeit = x.Zeit.ToString("HH:mm") })
            .ToList();

        // Leitstellenansicht: Fahrzeuge, Stichwort, Ort und Meldung
        LAlarmFahrzeuge.Text = string.Join(" · ",
            e.Alarmierungen.Select(a => _state.FahrzeugMitId(a.FahrzeugId)?.Funkrufname)
                .OfType<string>().Distinct());
        LAlarmStichwort.Text = e.Stichwort;
        // " / " in the place line becomes a space, and blank parts are left out of the joined
        // address.
        LAlarmOrt.Text = e.EinsatzAdresse == null ? "" :
            string.Join(", ", new[] { e.EinsatzAdresse.StrasseMitNummer,
                e.EinsatzAdresse.OrtZeile.Replace(" / ", " ") }
                .Where(t => !string.IsNullOrWhiteSpace(t)));
        LAlarmMeldung.Text = e.Ereignis;

        // Die Dauer beginnt bei null. Ist die Historie ausgeblendet,
        // nimmt das Zeitfeld den frei gewordenen Platz.
        LDauer.Text = "00:00:00";
        var historie = _state.MonitorLetzteEinsaetze;
        LHistorieFeld.Visibility = historie ? Visibility.Visible : Visibility.Collapsed;
        // Without history the time panel grows from 122 to 310 units to fill the space.
        LZeitFeld.Height = historie ? 122 : 310;
        // A failing history load only empties the list; the alarm view still shows.
        try
        {
            // die letzten vier Einsätze: Zeit · Fahrzeug (sonst Stichwort)
            // · Ortsteil · Straße
            LHistorie.ItemsSource = historie ? Datenbank.LadeHistorie().Take(4).Select(h => new
            {
                Zeit = h.Zeit.ToString("dd.MM.yy · HH:mm:ss"),
                Fahrzeug = string.IsNullOrWhiteSpace(h.Fahrzeug) ? h.Stichwort : h.Fahrzeug,
                h.Ortsteil,
                h.Strasse
            }).ToList() : null;
        }
        catch { LHistorie.ItemsSource = null; }

        ZeigeAnsicht(true);
        // A minimized monitor returns to full screen when it was placed on a screen, otherwise to
        // a normal window.
        if (WindowState == WindowState.Minimized)
            WindowState = _vollbild ? WindowState.Maximized : WindowState.Normal;
        Activate();

        // Only an address with both coordinates updates the queued point; without them the
        // previous incident's point and marker are dropped.
        if (e.EinsatzAdresse?.Lat is { } lat && e.EinsatzAdresse?.Lon is { } lon)
        {
            // Kept so that, if the page isn't ready yet, the NavigationCompleted handler sends it.
            _offenerKartenpunkt = (lat, lon);
            ZeigeKartenpunkt();
        }
        else
        {
            _offenerKartenpunkt = null;
            if (_karteBereit) _ = MonitorKarte.ExecuteScriptAsync("if (typeof ebene === 'object') ebene.clearLayers();");
        }

        // The announcement is started without awaiting, so the return timer is armed right away.
        Durchsage.AlarmAsync(e, neu);

        _rueckkehr.Stop();
        // Values below one minute, including zero or negative ones, become one minute.
        _rueckkehr.Interval = TimeSpan.FromMinutes(Math.Max(1, _state.MonitorRueckkehrMinuten));
        _rueckkehr.Start();
    }

    // --------------------------------------------------------------- Karte im Monitor

    private bool _karteBereit;
    private (double Lat, double Lon)? _offenerKartenpunkt;

    private void Wurzel_SizeChanged(object sender, SizeChangedEventArgs e) => PositioniereKarte();

    /// <summary>
    /// Legt das Kartenfeld auf die Entwurfsfläche 1920×1080, die auf die
    /// Fenstergröße skaliert und waagrecht zentriert wird.
    /// </summary>
    private void PositioniereKarte()
    {
        double bw = Wurzel.ActualWidth, bh = Wurzel.ActualHeight;
        // Before the first layout both sizes are zero, and nothing is placed.
        if (bw <= 0 || bh <= 0) return;
        const double Ref = 1920, RefH = 1080;   // Entwurfsmaß
        // 1280×1024 gives f = min(0.667, 0.948) = 0.667 and no side margin; 2560×1080 gives f = 1
        // and a 320-unit margin on each side.
        double f = Math.Min(bw / Ref, bh / RefH);
        double spalteLinks = (bw - Ref * f) / 2; // waagrecht zentriert

        AlarmBalkenGrund.Height = 85 * f;       // Alarmbalken skaliert mit

        double links, oben, breit, hoch;
        if (!Leitstelle)
        {
            // unter dem Alarmbalken
            links = 753; oben = 130; breit = 940; hoch = 763;
        }
        else
        {
            // oben links
            links = 10; oben = 10; breit = 1400; hoch = 708;
        }

        // Design positions are in 1920×1080 units, shifted by the centering margin and scaled by
        // f.
        KartenFeld.Margin = new Thickness(spalteLinks + links * f, oben * f, 0, 0);
        KartenFeld.Width = breit * f;
        KartenFeld.Height = hoch * f;

        // Die Karte zoomt mit.
        if (MonitorKarte.CoreWebView2 != null) MonitorKarte.ZoomFactor = f;
    }

    private async Task StarteKarteAsync()
    {
        try
        {
            // The WebView2 user data lives under the user's local application data folder.
            var daten = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ELSjugend", "WebView2");
            var umgebung = await CoreWebView2Environment.CreateAsync(null, daten);
            await MonitorKarte.EnsureCoreWebView2Async(umgebung);
            MonitorKarte.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "els.local", Path.Combine(AppContext.BaseDirectory, "Karte"), CoreWebView2HostResourceAccessKind.Allow);
            MonitorKarte.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            MonitorKarte.CoreWebView2.NavigationCompleted += (_, _) =>
            {
                _karteBereit = true;
                LKarteLampe.Fill = Brushes.LimeGreen;
                PositioniereKarte();
                MonitorKarteHinweis.Visibility = Visibility.Collapsed;
                ZeigeKartenpunkt();
            };
            MonitorKarte.CoreWebView2.Navigate("https://els.local/karte.html?monitor");
        }
        catch (Exception ex)
        {
            // Any setup failure hides the map and shows the message; _karteBereit stays false, so
            // points are never sent.
            MonitorKarteHinweis.Text = "Karte nicht verfügbar: " + ex.Message;
            LKarteLampe.Fill = Brushes.IndianRed;
            MonitorKarte.Visibility = Visibility.Collapsed;
        }
    }

    private void ZeigeKartenpunkt()
    {
        // Does nothing before the page is ready or without a point; the point is kept after
        // sending, so a reload sends it again.
        if (!_karteBereit || _offenerKartenpunkt is not { } punkt) return;
        var (lat, lon) = punkt;
        // Invariant culture keeps a decimal point; de-DE would write a comma and split the
        // script's argument list.
        var la = lat.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var lo = lon.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The typeof check avoids a script error when the page lacks the function; the call isn't
        // awaited.
        _ = MonitorKarte.ExecuteScriptAsync($"if (typeof elsMonitor === 'function') elsMonitor({la}, {lo});");
    }
}
