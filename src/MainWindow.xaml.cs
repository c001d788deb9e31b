/*
 * Code-behind of the main dispatch window. It ties the shared AppState's events to UI refreshes:
 * the incident counters, the tableau columns, the map and the alarm monitor. Tableau tiles are
 * marked by a click, get a status by Ctrl+digit or a context menu, open their incident on a double
 * click, and can be dragged out as a Fahrzeug data object. At most one EinsatzMaske, FunkFenster
 * and AlarmMonitor are alive at a time; each field is cleared in that window's Closed handler, so
 * the next request creates a new one. On load the map WebView2 starts and the dock layout is
 * restored from a file, after the built-in layout has been captured; the layout is written back on
 * closing. The map page gets JSON snapshots through script calls and sends an incident number back
 * to have it opened.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Media;
using AvalonDock.Layout.Serialization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ELSjugend.Models;
using ELSjugend.Services;
using Microsoft.Web.WebView2.Core;

namespace ELSjugend;

/// <summary>
/// Die Leitstelle: Tableau (alle Fahrzeuge oder gefiltert),
/// Einsatzübersicht und Karte. Layout frei einteilbar (Menü »Ansicht«).
/// Doppelklick auf ein Fahrzeug öffnet seinen Einsatz, Strg+0…9 setzt
/// den Status der markierten Kachel.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The layout file lives under the roaming application data folder; Window_Loaded reads it and
    /// Window_Closing writes it.
    /// </summary>
    private static readonly string LayoutDatei = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ELSjugend", "layout.xml");

    /// <summary>
    /// Every window works on this one AppState instance; the handlers attached in the constructor
    /// are never detached here.
    /// </summary>
    private readonly AppState _state = AppState.Aktuell;
    private readonly DispatcherTimer _uhrTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Becomes true only after the map page has finished navigating; until then SendeKartendaten
    /// and the map recentering in StammdatenNeu do nothing.
    /// </summary>
    private bool _karteBereit;
    /// <summary>
    /// The XAML layout, serialized before the saved file is applied; the reset menu item and a
    /// failed load of the saved file both fall back to it.
    /// </summary>
    private string _standardLayout = "";

    // Fahrzeugkachel: Markieren per Klick, Öffnen per Doppelklick
    private Fahrzeug? _ziehFahrzeug;
    /// <summary>
    /// Mouse position relative to the window at button-down; a drag starts only once the mouse has
    /// moved beyond the system drag distance from here.
    /// </summary>
    private Point _ziehStart;

    /// <summary>
    /// The tile that Ctrl+digit acts on; its Markiert flag drives the thick blue border trigger in
    /// the XAML, and Markiere keeps at most one vehicle flagged.
    /// </summary>
    private Fahrzeug? _markiert;
    /// <summary>
    /// Used by the "einsatz" tableau filter only while no mask is open, because an open mask's
    /// number takes precedence.
    /// </summary>
    private Einsatz? _markierterEinsatz;   // der zuletzt angeklickte Einsatz in der Liste

    /// <summary>
    /// The single open incident mask, or null; OeffneMaske and Bma_Click ask it to close before
    /// another incident is shown.
    /// </summary>
    private EinsatzMaske? _maske;
    private FunkFenster? _funkFenster;
    /// <summary>
    /// Exists only while BMA messages are pending: BmaAktualisieren creates it on the first message
    /// and stops and drops it once the list is empty.
    /// </summary>
    private DispatcherTimer? _bmaBlinker;
    /// <summary>
    /// Tick counter of the blinker; an even value before the increment paints the button red, an
    /// odd one restores the style.
    /// </summary>
    private int _bmaTakt;
    private AlarmMonitor? _monitor;
    /// <summary>
    /// Screen setting the current monitor was placed with; StammdatenNeu compares it to the new
    /// setting to decide whether to recreate the monitor.
    /// </summary>
    private int? _monitorBildschirm;
    /// <summary>
    /// Last reported update, kept so the download button knows which download to open.
    /// </summary>
    private UpdatePruefung.Neuigkeit? _update;
    /// <summary>
    /// Tag of the checked filter radio button: "alle", "einsatz", "fw" or "rd"; any other value is
    /// built like "alle".
    /// </summary>
    private string _tableauFilter = "alle";

    public MainWindow()
    {
        InitializeComponent();
        DockManager.Theme = new AvalonDock.Themes.Vs2013LightTheme();
        DockManager.Resources.MergedDictionaries.Add(DockFarben.Erzeuge());
        // Both panels bind to AppState: the tableau gets its ItemsSource set in code, while the
        // two DataGrids bind to OffeneEinsaetze and AlarmierteEinsaetze.
        TableauRoot.DataContext = _state;
        EinsaetzeRoot.DataContext = _state;

        LeitstellenText.Text = _state.LeitstellenName;
        AktualisiereZaehler();
        // Incident changes refresh the counters and the map, and vehicle changes refresh the map.
        _state.EinsaetzeGeaendert += AktualisiereZaehler;
        _state.EinsaetzeGeaendert += SendeKartendaten;
        _state.FahrzeugeGeaendert += SendeKartendaten;
        // Monitor() recreates the alarm monitor if it has been closed, so every alarm is shown on
        // an open monitor.
        _state.Alarmiert += (einsatz, neu) => Monitor().ZeigeAlarm(einsatz, neu);
        _state.StammdatenGeaendert += StammdatenNeu;
        _state.StatusGesetzt += StatusGemeldet;

        // Tableau jederzeit passend halten: neues Fahrzeug, Einsatz geöffnet usw.
        _state.FahrzeugeGeaendert += () => { if (_tableauFilter == "einsatz") BaueTableau(); };
        // Only the "einsatz" view depends on which vehicles are assigned; the other filters are
        // rebuilt only on a filter change or new master data.
        _state.EinsaetzeGeaendert += () => { if (_tableauFilter == "einsatz") BaueTableau(); };
        BaueTableau();
        // Remembered so StammdatenNeu can tell whether the monitor screen setting changed.
        _monitorBildschirm = _state.MonitorBildschirm;

        // The clock ticks every second on the UI thread; the text is also set once right away, so
        // the field is not empty for the first second.
        _uhrTimer.Tick += (_, _) => Uhr.Text = DateTime.Now.ToString("HH:mm:ss");
        Uhr.Text = DateTime.Now.ToString("HH:mm:ss");
        _uhrTimer.Start();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        StarteKarte();
        // Opens the alarm monitor right at startup instead of waiting for the first alarm.
        Monitor();
        // A load error takes precedence: then neither the first-run settings nor the news are
        // shown.
        if (_state.LadeFehler != null)
        {
            Meldung.Show(this, _state.LadeFehler, "Daten konnten nicht geladen werden",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else if (!_state.IstEingerichtet)
        {
            Neuigkeiten.ZeigeNachUpdate(this);
            // News first; the settings dialog in first-run mode is deferred to ApplicationIdle, so
            // it opens only after the main window has finished loading and rendering.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => OeffneEinstellungen(true)));
        }
        else
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => Neuigkeiten.ZeigeNachUpdate(this)));
        }

        // The update check runs as a discarded task and does not block loading.
        if (_state.UpdatePruefen) _ = SucheUpdateAsync();

        // The BMA and radio handlers are attached only here; the lamp is refreshed once so it
        // shows the radio state at once.
        _state.BmaGeaendert += BmaAktualisieren;
        Funk.Aktuell.Geaendert += FunkLampeAktualisieren;
        Funk.Aktuell.Start();
        FunkLampeAktualisieren();

        // Must be captured before the saved file is applied; otherwise the reset would bring back
        // the user's own layout instead of the XAML one.
        _standardLayout = LayoutAlsText();
        if (File.Exists(LayoutDatei))
        {
            try
            {
                using var reader = new StreamReader(LayoutDatei);
                new XmlLayoutSerializer(DockManager).Deserialize(reader);
            }
            catch
            {
                // An unreadable or incompatible saved layout falls back to the captured default.
                LadeLayout(_standardLayout);
            }
        }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        try
        {
            // Creates the ELSjugend folder if it is missing; any failure is swallowed, so closing
            // is never blocked.
            Directory.CreateDirectory(Path.GetDirectoryName(LayoutDatei)!);
            using var writer = new StreamWriter(LayoutDatei);
            new XmlLayoutSerializer(DockManager).Serialize(writer);
        }
        catch
        {
            // Layout nicht gespeichert – beim nächsten Start gilt der Standard
        }
        // The radio is stopped even when saving the layout failed.
        Funk.Aktuell.Stopp();
    }

    // ---------------------------------------------------------------------
    // Fahrzeug-Kacheln im Tableau: Klick = markieren, Doppelklick = Einsatz,
    // Ziehen auf eine Einsatzzeile = alarmieren
    // ---------------------------------------------------------------------
    private void Kachel_MausRunter(object sender, MouseButtonEventArgs e)
    {
        // The sender is the tile's Border from the FahrzeugKachel template, and its DataContext is
        // the vehicle.
        if (sender is not FrameworkElement element || element.DataContext is not Fahrzeug fahrzeug) return;

        // On the second press of a double click, any pending drag is disarmed, so a small movement
        // afterwards does not start a drag.
        if (e.ClickCount == 2)
        {
            _ziehFahrzeug = null;
            FahrzeugDoppelklick(fahrzeug);
            e.Handled = true;
            return;
        }
        // A single press marks the tile and arms a possible drag.
        Markiere(fahrzeug);
        _ziehFahrzeug = fahrzeug;
        _ziehStart = e.GetPosition(this);
    }

    private void Kachel_MausBewegt(object sender, MouseEventArgs e)
    {
        // Acts only while a drag is armed and the left button is still held.
        if (_ziehFahrzeug == null || e.LeftButton != MouseButtonState.Pressed || sender is not FrameworkElement element) return;
        var weg = e.GetPosition(this) - _ziehStart;
        // Both axes must stay below their thresholds to remain a click; with a 4 px threshold, a
        // move of (3, 2) stays a click and (5, 0) starts the drag.
        if (Math.Abs(weg.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(weg.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        var fahrzeug = _ziehFahrzeug;
        // Disarmed before DoDragDrop, which blocks until the drop ends, so later MouseMove events
        // cannot start a second drag; the data is keyed by the Fahrzeug type.
        _ziehFahrzeug = null;
        DragDrop.DoDragDrop(element, new DataObject(typeof(Fahrzeug), fahrzeug), DragDropEffects.Copy);
    }

    /// <summary>
    /// A release without enough movement ends the armed drag.
    /// </summary>
    private void Kachel_MausHoch(object sender, MouseButtonEventArgs e) => _ziehFahrzeug = null;

    /// <summary>
    /// Doppelklick: direkt den Einsatz des Fahrzeugs öffnen, falls es einem
    /// Einsatz zugeordnet ist – sonst der offenen Einsatzmaske übergeben.
    /// </summary>
    private void FahrzeugDoppelklick(Fahrzeug fahrzeug)
    {
        // A vehicle whose incident number still resolves opens that incident; an unknown number
        // falls through to the mask or the hint.
        if (fahrzeug.EinsatzNr is { } nr)
        {
            if (_state.EinsatzMitNr(nr) is { } einsatz)
            {
                OeffneMaske(einsatz, false);
                return;
            }
        }

        // Otherwise the vehicle goes to the open mask, which is brought to the front.
        if (_maske != null)
        {
            _maske.NimmFahrzeug(fahrzeug);
            _maske.Activate();
            return;
        }
        // With no incident and no open mask, the only effect is the status bar hint.
        StatusText.Text = $"{fahrzeug.Funkrufname} ist keinem Einsatz zugeordnet";
    }

    private void Markiere(Fahrzeug? fahrzeug)
    {
        // The old flag is cleared first, so only one tile shows the border; passing null just
        // unmarks.
        if (_markiert != null) _markiert.Markiert = false;
        _markiert = fahrzeug;
        if (fahrzeug == null) return;
        fahrzeug.Markiert = true;
        StatusText.Text = $"{fahrzeug.Funkrufname} markiert (Status {fahrzeug.StatusAnzeige}) · " +
                          "Strg+0…9 setzt den Status, Rechtsklick zeigt alle";
    }

    /// <summary>Rechtsklick auf die Kachel: alle Status als Menü.</summary>
    private void Kachel_RechtsKlick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not Fahrzeug fahrzeug) return;
        _ziehFahrzeug = null;
        Markiere(fahrzeug);
        ZeigeStatusMenue(element);
        e.Handled = true;
    }

    /// <summary>
    /// Strg+0…9 setzt den Status des markierten Fahrzeugs (0 = Sprechwunsch) –
    /// das Tableau kann komplett mit der Tastatur fahren.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Without a marked vehicle every key passes through untouched, Esc included.
        if (_markiert == null) return;
        // Esc gibt die Markierung frei
        if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            Markiere(null);
            StatusText.Text = "Markierung aufgehoben";
            return;
        }
        // Exactly Ctrl is required; Ctrl+Shift+digit or Alt combinations are ignored.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // The digit keys are consecutive enum values, so Ctrl+D7 gives 7 and Ctrl+NumPad3 gives 3;
        // any other key gives -1.
        var status = e.Key switch
        {
            >= Key.D0 and <= Key.D9 => (int)e.Key - (int)Key.D0,
            >= Key.NumPad0 and <= Key.NumPad9 => (int)e.Key - (int)Key.NumPad0,
            _ => -1
        };
        if (status < 0) return;
        // e.Handled is set only when a status was set, so other Ctrl shortcuts still reach the
        // focused control.
        SetzeStatus(_markiert, status);
        e.Handled = true;
    }

    /// <summary>
    /// The source "Tableau" ends up in StatusGemeldet, which marks only the source "Funk"
    /// specially.
    /// </summary>
    private void SetzeStatus(Fahrzeug fahrzeug, int status) => _state.SetzeStatus(fahrzeug, status, "Tableau");

    /// <summary>Statusmeldung – ob vom Tableau oder per Funk vom Handy.</summary>
    private void StatusGemeldet(Fahrzeug fahrzeug, int status, string quelle)
    {
        // Called for every status set, whatever its source, so the status bar always shows the
        // latest report.
        var von = quelle == "Funk" ? "  (über Funk)" : "";
        StatusText.Text = $"{DateTime.Now:HH:mm:ss}  {fahrzeug.Funkrufname}: " +
                          $"Status {status} ({Fms.Text(status)}){von}";
        // Status 0 is the speech request; it also plays the system exclamation sound.
        if (status == 0) SystemSounds.Exclamation.Play();   // Sprechwunsch hörbar
    }

    private void ZeigeStatusMenue(FrameworkElement element)
    {
        if (element.DataContext is not Fahrzeug fahrzeug) return;
        // A fresh menu is built on each right click and opened at the tile, not attached to it, so
        // its entries reflect the current status.
        var menue = new ContextMenu { PlacementTarget = element };
        var kopf = new MenuItem { Header = fahrzeug.Funkrufname, IsEnabled = false, FontWeight = FontWeights.Bold };
        menue.Items.Add(kopf);
        menue.Items.Add(new Separator());
        // Entries follow Fms.Reihenfolge, and the vehicle's current status is checked.
        foreach (var status in Fms.Reihenfolge)
        {
            var punkt = new MenuItem
            {
                Header = $"{status}   {Fms.Text(status)}   (Strg+{status})",
                IsChecked = fahrzeug.Status == status
            };
            // Each item's closure captures its own loop status, since foreach gives a new variable
            // per iteration.
            punkt.Click += (_, _) => SetzeStatus(fahrzeug, status);
            menue.Items.Add(punkt);
        }
        menue.IsOpen = true;
    }

    private void TableauFilter_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton radio || radio.Tag is not string tag) return;
        _tableauFilter = tag;
        // The default radio button raises Checked while XAML is parsed, before the window is
        // initialized; the guard skips building then, and the constructor builds afterwards.
        if (IsInitialized && TableauSpalten != null) BaueTableau();
    }

    /// <summary>Die Einsatznummer, die im Tableau der Filter »Fahrzeuge des Einsatzes« gilt.</summary>
    private int? AktuellerEinsatzNr() => _maske?.Nr ?? _markierterEinsatz?.Nr;

    /// <summary>
    /// Baut die Fahrzeug-Spalten neu – es gibt keine festen Einsatzwachen-Reiter
    /// mehr, sondern alle angelegten Wachen oder gefiltert.
    /// </summary>
    private void BaueTableau()
    {
        // Guards against calls before the named elements exist.
        if (TableauSpalten == null) return;
        var spalten = new List<TableauSpalte>();
        string leer = "";

        // Was im Tableau angezeigt wird
        switch (_tableauFilter)
        {
            // With no open mask and no selected row, nr is null and every vehicle assigned to any
            // incident is shown. With mask 5 open and vehicles on 5, 5 and 7, two tiles are shown.
            // Stations without a match get no column.
            case "einsatz":
                int? nr = AktuellerEinsatzNr();
                foreach (var wache in _state.Wachen)
                {
                    var fahrzeuge = wache.Fahrzeuge.Where(f => nr == null ? f.EinsatzNr != null : f.EinsatzNr == nr).ToList();
                    if (fahrzeuge.Count > 0) spalten.Add(new TableauSpalte { Name = wache.Name, Fahrzeuge = fahrzeuge });
                }
                // The empty hint names the incident number when one is set.
                leer = nr == null
                    ? "Zurzeit ist kein Fahrzeug in einem Einsatz. Einen Einsatz öffnen oder in der Einsatzübersicht markieren."
                    : $"Im Einsatz {nr} ist noch kein Fahrzeug alarmiert.";
                break;
            case "fw":
            case "rd":
                // Unlike "einsatz", fw/rd shows every station of that kind, even one with no
                // vehicles, as a column.
                var art = _tableauFilter == "fw" ? WachenArt.Feuerwache : WachenArt.Rettungswache;
                foreach (var wache in _state.Wachen.Where(w => w.Art == art))
                    spalten.Add(new TableauSpalte { Name = wache.Name, Fahrzeuge = wache.Fahrzeuge });
                leer = art == WachenArt.Feuerwache ? "Keine Feuerwache angelegt." : "Keine Rettungswache angelegt.";
                break;
            default:
                foreach (var wache in _state.Wachen)
                    spalten.Add(new TableauSpalte { Name = wache.Name, Fahrzeuge = wache.Fahrzeuge });
                leer = "Noch keine Wache angelegt (Einstellungen → Wachen).";
                break;
        }

        // A new list each time, so the ItemsControl rebuilds all columns.
        TableauSpalten.ItemsSource = spalten;
        // Ein gemerktes Fahrzeug, das nicht mehr sichtbar ist, darf nicht per
        // Strg+Status weiterschalten.
        if (_markiert != null && spalten.All(sp => !sp.Fahrzeuge.Contains(_markiert)))
            Markiere(null);
        TableauLeer.Text = leer;
        // The placeholder shows only when there are no columns at all; an empty station column
        // counts as a column.
        TableauLeer.Visibility = spalten.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Eine Spalte des Tableaus: der Titel und die anzuzeigenden Fahrzeuge.</summary>
    public sealed class TableauSpalte
    {
        public string Name { get; init; } = "";
        /// <summary>
        /// Defaults to an empty sequence, so the tile ItemsControl never binds to null.
        /// </summary>
        public IEnumerable<Fahrzeug> Fahrzeuge { get; init; } = [];
    }

    /// <summary>Merkt die Zeile, die zuletzt angeklickt wurde.</summary>
    private void Einsatz_Auswahl(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection does not reset _markierterEinsatz; the last clicked incident
        // stays in effect.
        if (sender is DataGrid grid && grid.SelectedItem is Einsatz einsatz)
        {
            _markierterEinsatz = einsatz;
            if (_tableauFilter == "einsatz") BaueTableau();
        }
    }

    private void AktualisiereZaehler()
    {
        // The total is the sum of the open and alarmed lists; the filter label is fixed text.
        int gesamt = _state.OffeneEinsaetze.Count + _state.AlarmierteEinsaetze.Count;
        EinsaetzeZaehler.Text = $"Filter: Alle Einsätze  ·  angezeigt oben / unten: " +
                                $"{_state.OffeneEinsaetze.Count} / {_state.AlarmierteEinsaetze.Count}";
        EinsaetzeGesamt.Text = $"Einsätze gesamt: {gesamt}";
    }

    private void Alarmierte_RechtsKlick(object sender, MouseButtonEventArgs e)
    {
        // Die rechte Maustaste soll die Zeile unter dem Zeiger auswählen
        if (ItemsControl.ContainerFromElement(AlarmierteGrid, e.OriginalSource as DependencyObject) is not DataGridRow zeile
            || zeile.Item is not Einsatz einsatz) return;
        // Selecting the row raises Einsatz_Auswahl, so this also updates _markierterEinsatz.
        AlarmierteGrid.SelectedItem = einsatz;
        // Marks the right click as handled, so it goes no further once the menu is shown.
        e.Handled = true;

        var menue = new ContextMenu { PlacementTarget = zeile };
        menue.Items.Add(new MenuItem { Header = $"Einsatz {einsatz.Nr} · {einsatz.Stichwort}", IsEnabled = false, FontWeight = FontWeights.Bold });
        menue.Items.Add(new Separator());
        var oeffnen = new MenuItem { Header = "Öffnen" };
        oeffnen.Click += (_, _) => OeffneMaske(einsatz, false);
        menue.Items.Add(oeffnen);

        // KannAbschliessen enables the close entry; when it is disabled, a grey line lists the
        // vehicles still blocking it.
        bool darf = _state.KannAbschliessen(einsatz);
        var abschliessen = new MenuItem { Header = "Einsatz abschließen", IsEnabled = darf };
        abschliessen.Click += (_, _) =>
        {
            // If this incident's mask is open, it must agree to close first; if it refuses, the
            // incident stays open.
            if (_maske is { Nr: var nr } && nr == einsatz.Nr)       // ist die Maske offen?
            {
                if (!_maske.DarfSchliessen()) return;
                _maske.Close();
            }
            // Closing the mask has already cleared _maske through its Closed handler before the
            // incident is closed in AppState. Saving there replaced the stored incident, so close
            // the one stored under this number.
            _state.Abschliessen(_state.EinsatzMitNr(einsatz.Nr) ?? einsatz);
            StatusText.Text = $"{DateTime.Now:HH:mm:ss}  Einsatz {einsatz.Nr} abgeschlossen";
        };
        menue.Items.Add(abschliessen);
        if (!darf)
        {
            var nochImEinsatz = _state.FahrzeugeNochImEinsatz(einsatz);
            // Each blocking vehicle is listed as "Funkrufname (Status)", for example "LF 1 (4),
            // RTW 2 (3)".
            menue.Items.Add(new MenuItem
            {
                Header = "Erst möglich, wenn alle Fahrzeuge auf Status 2 sind:  " +
                         string.Join(", ", nochImEinsatz.Select(f => $"{f.Funkrufname} ({f.Status})")),
                IsEnabled = false,
                FontSize = 11
            });
        }
        menue.IsOpen = true;
    }

    private void Einsatz_DoppelKlick(object sender, MouseButtonEventArgs e)
    {
        // Uses the grid's current selection, so a double click on an empty area reopens the
        // selected row.
        if (sender is DataGrid grid && grid.SelectedItem is Einsatz einsatz)
            OeffneMaske(einsatz, false);
    }

    /// <summary>
    /// Eine Einsatzmaske je Einsatz – ein bereits offener Einsatz wird
    /// in seiner Maske aktiviert statt ein zweites Mal geöffnet.
    /// </summary>
    private void OeffneMaske(Einsatz einsatz, bool neu)
    {
        // Same incident and not new: the mask is just activated. A different incident: the current
        // mask must agree to close, and a refusal aborts the opening.
        if (_maske != null)
        {
            if (!neu && _maske.Nr == einsatz.Nr) { _maske.Activate(); return; }
            if (!_maske.DarfSchliessen()) return;       // den offenen Einsatz zuerst schließen
            _maske.Close();
        }
        _maske = new EinsatzMaske(einsatz, neu) { Owner = this };
        // The Closed handler frees the slot, refreshes the counters and the tableau, and brings
        // the main window back to the front.
        _maske.Closed += (_, _) =>
        {
            _maske = null;
            AktualisiereZaehler();
            if (_tableauFilter == "einsatz") BaueTableau();
            Activate();
        };
        _maske.Show();
        // Rebuilt at once, so the "einsatz" filter follows the number of the mask just opened.
        if (_tableauFilter == "einsatz") BaueTableau();
    }

    // ---------------------------------------------------------------------
    // Symbolleiste / Menüs
    // ---------------------------------------------------------------------
    private void NeuerEinsatz_Click(object sender, RoutedEventArgs e) => OeffneMaske(_state.NeuerEinsatz(), true);

    /// <summary>
    /// The button only explains the keyboard and menu operation; it does not change any state.
    /// </summary>
    private void Fms_Click(object sender, RoutedEventArgs e) =>
        StatusText.Text = "FMS: Fahrzeug im Tableau anklicken, dann " +
                          "Strg+0…9 oder Rechtsklick für das Statusmenü";

    private void Sprechwunsch_Click(object sender, RoutedEventArgs e)
    {
        // das erste Fahrzeug mit offenem Sprechwunsch
        var fahrzeug = _state.Sprechwunsch.FirstOrDefault();
        // Shows only the first vehicle in the speech request list, even when several are waiting.
        StatusText.Text = fahrzeug == null
            ? "Kein offener Sprechwunsch"
            : $"Sprechwunsch: {fahrzeug.Funkrufname}";
    }

    private void Alarmmonitor_Click(object sender, RoutedEventArgs e)
    {
        var monitor = Monitor();
        // A minimized monitor is restored before it is activated.
        if (monitor.WindowState == WindowState.Minimized) monitor.WindowState = WindowState.Normal;
        monitor.Activate();
    }

    private void Funk_Click(object sender, RoutedEventArgs e)
    {
        // A single radio window: a second click brings the existing one to the front.
        if (_funkFenster == null)
        {
            _funkFenster = new FunkFenster { Owner = this };
            _funkFenster.Closed += (_, _) => _funkFenster = null;
            _funkFenster.Show();
        }
        else _funkFenster.Activate();
    }

    /// <summary>Die FMS-Lampe spiegelt die Funkverbindung wider (aus / verbindet / verbunden).</summary>
    private void FunkLampeAktualisieren()
    {
        var funk = Funk.Aktuell;
        // Grey when off; when on, green if connected, red if there is an error, otherwise yellow
        // while connecting.
        FunkLampe.Fill = (Brush)(funk.Aktiv
            ? new BrushConverter().ConvertFromString(funk.Verbunden ? "#2E8C3B" : funk.Fehler != null ? "#C8141C" : "#C9A514")!
            : new BrushConverter().ConvertFromString("#9AA0A6")!);
        // The tooltip follows the same cases, showing the error text or the code and the number of
        // connected phones.
        FunkLampe.ToolTip = !funk.Aktiv ? "Funk aus"
            : !funk.Verbunden ? funk.Fehler ?? "Funk verbindet …"
            : $"Funk verbunden · Code {funk.CodeAnzeige} · {funk.VerbundeneFahrzeuge.Count} Handy(s)";
    }

    /// <summary>BMA-Knopf: blinkt, sobald eine BMA eingeht, bis keine mehr offen ist.</summary>
    private void BmaAktualisieren()
    {
        int anzahl = _state.BmaMeldungen.Count;
        // The count appears only from two messages up; a single one shows "BMA".
        BmaText.Text = anzahl > 1 ? $"BMA ({anzahl})" : "BMA";
        if (anzahl > 0)
        {
            // The timer and the status text start only with the first pending message; later ones
            // while it is blinking only update the label.
            if (_bmaBlinker == null)
            {
                _bmaTakt = 0;
                _bmaBlinker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _bmaBlinker.Tick += (_, _) => BmaBlinken();
                _bmaBlinker.Start();
                BmaBlinken();
                // The last list entry is announced as the newest message.
                var neueste = _state.BmaMeldungen[^1];
                StatusText.Text = $"{neueste.Zeit:HH:mm:ss}  BMA eingelaufen: " +
                                  $"{neueste.Objekt.Name}" +
                                  $"{(neueste.Gruppe != null ? " · " + neueste.Gruppe.Anzeige : "")}" +
                                  " – Knopf „BMA“ drücken";
            }
        }
        else if (_bmaBlinker != null)
        {
            // When no message is left, the timer stops and the local values are cleared, so the
            // button falls back to its style.
            _bmaBlinker.Stop();
            _bmaBlinker = null;
            BmaKnopf.ClearValue(BackgroundProperty);
            BmaKnopf.ClearValue(ForegroundProperty);
            BmaKnopf.ClearValue(BorderBrushProperty);
        }
    }

    /// <summary>500-ms-Wechsel: rot/weiß, mit kurzem Ton.</summary>
    private void BmaBlinken()
    {
        // Post-increment: the value before the increment picks the color. The first call turns 0
        // into 1, so the button goes red and the sound plays at once.
        if (_bmaTakt++ % 2 == 0)
        {
            BmaKnopf.Background = BmaRot;
            BmaKnopf.BorderBrush = BmaRot;
            BmaKnopf.Foreground = Brushes.White;
        }
        else
        {
            BmaKnopf.ClearValue(BackgroundProperty);
            BmaKnopf.ClearValue(BorderBrushProperty);
            BmaKnopf.ClearValue(ForegroundProperty);
        }
        // The sound plays when the counter reaches 1, 9, 17 and so on, so every 8 ticks, or every
        // 4 s at 500 ms.
        if (_bmaTakt % 8 == 1) SystemSounds.Hand.Play();
    }

    /// <summary>
    /// One static brush is shared by every blink.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush BmaRot =
        new(System.Windows.Media.Color.FromRgb(200, 20, 28));

    /// <summary>
    /// BMA übernehmen: aus der BMA wird ein Einsatz mit Stichwort B:BMA. Die
    /// Adresse kommt vom BMA-Objekt, die ausgelöste Gruppe steht im Ereignis.
    /// </summary>
    private void Bma_Click(object sender, RoutedEventArgs e)
    {
        // With nothing pending, the hint depends on whether any BMA objects exist at all.
        if (_state.BmaMeldungen.Count == 0)
        {
            StatusText.Text = _state.BmaObjekte.Count == 0
                ? "BMA: Noch keine BMA-Objekte angelegt (Einstellungen → BMA-Objekte). " +
                  "Ausgelöst wird per Handy über „Funk“."
                : "BMA: Zurzeit ist keine BMA eingelaufen.";
            return;
        }
        // Asked before a message is taken, so a mask that refuses to close leaves the BMA pending.
        if (_maske != null && !_maske.DarfSchliessen()) return;     // vor neuem Einsatz schließen

        var meldung = _state.NimmBma();
        var objekt = meldung.Objekt;
        var einsatz = _state.NeuerEinsatz();
        einsatz.Stichwort = "B:BMA";
        // The incident address comes from the object's Kopie(), or is a new empty Adresse; the
        // object name is written into it.
        var adresse = objekt.Adresse?.Kopie() ?? new Adresse();
        adresse.Objekt = objekt.Name;
        einsatz.EinsatzAdresse = adresse;
        einsatz.Ereignis = $"BMA ausgelöst" +
                           $"{(meldung.Gruppe != null ? " – " + meldung.Gruppe.Anzeige : "")}" +
                           $" ({meldung.Zeit:HH:mm:ss} Uhr)";
        // The caller is "Brandmeldeanlage" without an object number, otherwise "BMA" plus the
        // number; the first-name field holds the object name.
        einsatz.MeldenderName = string.IsNullOrWhiteSpace(objekt.Nummer) ? "Brandmeldeanlage" : $"BMA {objekt.Nummer}";
        einsatz.MeldenderVorname = objekt.Name;
        // The mask already agreed to close above; clearing the field stops OeffneMaske from asking
        // a second time.
        if (_maske != null) { _maske.Close(); _maske = null; }
        OeffneMaske(einsatz, true);
        // Reports the taken message and the new incident number back to the radio.
        Funk.Aktuell.BmaUebernommen(meldung, einsatz.Nr);
    }

    private void Monitortext_Click(object sender, RoutedEventArgs e)
    {
        var fenster = new MonitorTextFenster { Owner = this };
        // The status text is shown only when the dialog returns true.
        if (fenster.ShowDialog() == true) StatusText.Text = $"{DateTime.Now:HH:mm:ss}  Monitortext und Besatzung gespeichert";
    }

    private void Aao_Click(object sender, RoutedEventArgs e)
    {
        var fenster = new AaoFenster { Owner = this };
        if (fenster.ShowDialog() == true)
        {
            // Counts distinct keywords in the AAO, so several rules for one keyword count once; 1
            // gives "Stichwort", 3 gives "Stichworte".
            int eigene = _state.Aao.Select(r => r.Stichwort).Distinct().Count();
            StatusText.Text = $"{DateTime.Now:HH:mm:ss}  AAO gespeichert " +
                              $"({eigene} {(eigene == 1 ? "Stichwort" : "Stichworte")} mit eigener AAO)";
        }
    }

    private AlarmMonitor Monitor()
    {
        // Created on demand and placed on the screen Bildschirme picks for the setting; Activate
        // afterwards takes the focus back to the main window.
        if (_monitor != null) return _monitor;
        _monitor = new AlarmMonitor();
        _monitor.PlatziereAuf(Bildschirme.StandardFuerMonitor(_state.MonitorBildschirm));
        _monitor.Closed += (_, _) => _monitor = null;
        _monitor.Show();
        Activate();
        return _monitor;
    }

    private void Einstellungen_Click(object sender, RoutedEventArgs e) => OeffneEinstellungen(false);

    private void OeffneEinstellungen(bool erststart)
    {
        // The status message appears only when the dialog returns true.
        if (new EinstellungenFenster(erststart) { Owner = this }.ShowDialog() == true)
            StatusText.Text = $"{DateTime.Now:HH:mm:ss}  Einstellungen gespeichert";
    }

    private void StammdatenNeu()
    {
        LeitstellenText.Text = _state.LeitstellenName;
        BaueTableau();
        SendeKartendaten();
        // Recenters the map at zoom 13. Invariant culture gives 52.5 rather than 52,5, which in
        // the script would split into two array elements.
        if (_karteBereit && Karte.CoreWebView2 != null)
        {
            var lat = _state.SuchLat.ToString(CultureInfo.InvariantCulture);
            var lon = _state.SuchLon.ToString(CultureInfo.InvariantCulture);
            _ = Karte.ExecuteScriptAsync($"if (typeof karte !== 'undefined') karte.setView([{lat}, {lon}], 13);");
        }
        // Bei einem anderen Bildschirm den Alarmmonitor schließen und dort neu aufmachen.
        if (_monitor != null && _monitorBildschirm != _state.MonitorBildschirm)
        {
            // On a changed screen the monitor is closed and created again on the new one;
            // otherwise it only refreshes its master data.
            _monitor.Close();
            _monitor = null;
            Monitor();
        }
        else _monitor?.StammdatenNeu();
        // Stored after the comparison, so the next change is measured against the current screen.
        _monitorBildschirm = _state.MonitorBildschirm;
    }

    // ---------------------------------------------------------------------
    // Layout & Meldungen
    // ---------------------------------------------------------------------
    private string LayoutAlsText()
    {
        // Serializes the current dock layout into a string.
        using var writer = new StringWriter();
        new XmlLayoutSerializer(DockManager).Serialize(writer);
        return writer.ToString();
    }

    private void LadeLayout(string xml)
    {
        // An empty string is ignored, for example a reset before the default layout was captured.
        if (string.IsNullOrEmpty(xml)) return;
        using var reader = new StringReader(xml);
        new XmlLayoutSerializer(DockManager).Deserialize(reader);
    }

    private void AnsichtZuruecksetzen_Click(object sender, RoutedEventArgs e)
    {
        LadeLayout(_standardLayout);
        StatusText.Text = "Fensteraufteilung auf Standard zurückgesetzt";
    }

    // ---------------------------------------------------------------------
    // Karte (WebView2, Inhalte aus dem Programmordner »Karte«)
    // ---------------------------------------------------------------------
    private async void StarteKarte()
    {
        try
        {
            // The browser user data goes into the local application data folder.
            var daten = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ELSjugend", "WebView2");
            var umgebung = await CoreWebView2Environment.CreateAsync(null, daten);
            await Karte.EnsureCoreWebView2Async(umgebung);

            var inhalt = Path.Combine(AppContext.BaseDirectory, "Karte");
            // Maps the virtual host name onto the program's Karte folder, so the page and its
            // files load from there.
            Karte.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "els.local", inhalt, CoreWebView2HostResourceAccessKind.Allow);
            // The default context menus are turned off, and WebMessageReceived routes the page's
            // messages to Karte_Nachricht.
            Karte.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            Karte.CoreWebView2.WebMessageReceived += Karte_Nachricht;
            // Fires after every navigation: it marks the map ready, hides the hint and sends the
            // first data.
            Karte.CoreWebView2.NavigationCompleted += (_, _) =>
            {
                _karteBereit = true;
                KarteHinweis.Visibility = Visibility.Collapsed;
                SendeKartendaten();
            };
            Karte.CoreWebView2.Navigate("https://els.local/karte.html");
        }
        catch (Exception ex)
        {
            // Any start failure replaces the map with a hint and the exception text.
            KarteHinweis.Text = "Die Karte konnte nicht gestartet werden.\n" +
                                "Bitte die „Microsoft Edge WebView2 Runtime“ installieren.\n\n" + ex.Message;
            Karte.Visibility = Visibility.Collapsed;
        }
    }

    private void SendeKartendaten()
    {
        // Does nothing until the map is ready.
        if (!_karteBereit || Karte.CoreWebView2 == null) return;
        // The payload holds the centre as [lat, lon] and the stations with kind "FW" or "RD". Only
        // incidents whose address has a Lat are included, each with the vehicles whose EinsatzNr
        // matches its number.
        string json = JsonSerializer.Serialize(new
        {
            zentrum = new[] { _state.SuchLat, _state.SuchLon },
            wachen = _state.Wachen.Select(w => new { name = w.Name, art = w.Art == WachenArt.Feuerwache ? "FW" : "RD", lat = w.Lat, lon = w.Lon }),
            einsaetze = _state.AlleEinsaetze.Where(e => e.EinsatzAdresse?.Lat != null).Select(e => new
            {
                nr = e.Nr,
                stichwort = e.Stichwort,
                ort = e.EinsatzAdresse!.StrasseMitNummer + ", " + e.EinsatzAdresse.Gemeinde,
                lat = e.EinsatzAdresse.Lat,
                lon = e.EinsatzAdresse.Lon,
                alarmiert = e.Alarmzeit.HasValue,
                fahrzeuge = _state.AlleFahrzeuge.Where(f => f.EinsatzNr == e.Nr)
                                .Select(f => new { name = f.Funkrufname, status = f.Status })
            })
        });
        // The JSON is inlined as a JavaScript literal; elsDaten is called only if the page defines
        // it, and the result is discarded.
        _ = Karte.ExecuteScriptAsync($"if (typeof elsDaten === 'function') elsDaten({json});");
    }

    private void Karte_Nachricht(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The page sends an incident number as a string; non-numeric text or an unknown number is
        // ignored.
        if (int.TryParse(e.TryGetWebMessageAsString(), out int nr) &&
            _state.EinsatzMitNr(nr) is { } einsatz)
            OeffneMaske(einsatz, false);
    }

    private async System.Threading.Tasks.Task SucheUpdateAsync()
    {
        // Waits three seconds after startup before checking.
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(3));
        var neu = await UpdatePruefung.PruefeAsync();
        if (neu != null) ZeigeUpdate(neu);
    }

    /// <summary>Das Update-Band oben einblenden (auch per Knopf »Nach Updates suchen«).</summary>
    public void ZeigeUpdate(UpdatePruefung.Neuigkeit neu)
    {
        // Kept for the download button.
        _update = neu;
        UpdateTitel.Text = $"ELSjugend {neu.VersionText} ist verfügbar (installiert: {UpdatePruefung.AktuellText}).";
        // Lists the news separated by " · "; the tooltip puts each one on its own line with a
        // bullet.
        UpdateNeu.Text = neu.Neu.Count > 0
            ? "Neu: " + string.Join(" · ", neu.Neu)
            : "Einfach herunterladen und installieren – Wachen, Fahrzeuge und Einstellungen bleiben erhalten.";
        UpdateNeu.ToolTip = neu.Neu.Count > 0 ? string.Join("\n", neu.Neu.Select(t => "• " + t)) : null;
        UpdateLeiste.Visibility = Visibility.Visible;
    }

    private void UpdateLaden_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while no update has been reported.
        if (_update != null) UpdatePruefung.OeffneDownload(_update.Download);
    }

    /// <summary>
    /// Only hides the bar until the next update check shows it again.
    /// </summary>
    private void UpdateSpaeter_Click(object sender, RoutedEventArgs e) => UpdateLeiste.Visibility = Visibility.Collapsed;

    private void Info_Click(object sender, RoutedEventArgs e) =>
        Meldung.Show(this,
            "Einsatzleitsystem mit Alarmmonitor für Jugendfeuerwehren.\n" +
            $"Version {UpdatePruefung.AktuellText} · kostenlos · BeldeZa\n" +
            "beldeza.de",
            "Über ELSjugend",
            MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Closing raises Window_Closing, which saves the layout and stops the radio.
    /// </summary>
    private void Beenden_Click(object sender, RoutedEventArgs e) => Close();
}
