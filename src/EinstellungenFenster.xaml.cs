/*
 * Edits the application settings on drafts and writes them into the shared AppState only when
 * saving passes validation. The constructor fills the drafts and controls from AppState.Aktuell:
 * WacheEntwurf and FahrzeugEntwurf objects, the Kopie() results of appointments and BMA objects,
 * and the pending file fields. After that, the page handlers change only those drafts.
 * Speichern_Click first commits open grid edits and runs Pruefe, which returns the first error and
 * jumps to its page. Uebernehmen then maps the drafts back onto the existing Wache and Fahrzeug
 * objects by ID before SpeichereStammdaten persists them. Voice previews write into the state at
 * once, so cancelling restores the values captured at construction; clearing the incident history
 * also acts immediately.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using ELSjugend.Models;
using ELSjugend.Services;

namespace ELSjugend;

/// <summary>
/// Einstellungen – eingeteilt in Seiten. Alle Eingaben werden erst beim Speichern geprüft und übernommen.
/// </summary>
public partial class EinstellungenFenster : Window
{
    /// <summary>Die bekannten Fahrzeugarten.</summary>
    public static IReadOnlyList<string> Kategorien { get; } = StichwortListe.Alle
        .SelectMany(s => s.Fahrzeuge.Keys)
        .Concat(new[] { "ELW 1", "MTW", "TLF", "LF/HLF", "RTW", "NEF", "KTW", "DLK", "RW", "GW-L", "MZF" })
        .Distinct()
        .OrderBy(k => k)
        .ToList();

    /// <summary>
    /// The dialog works directly on the global state instance; everything except voice previews and
    /// the history clear reaches it only through Uebernehmen.
    /// </summary>
    private readonly AppState _state = AppState.Aktuell;
    /// <summary>
    /// Editable drafts of the stations, each with its own vehicle list. Pruefe and Uebernehmen read
    /// only these, so the order here becomes the saved order.
    /// </summary>
    private readonly ObservableCollection<WacheEntwurf> _wachen = new();
    /// <summary>
    /// BMA objects under edit, bound to BmaListe; the detail panel binds to the selected one.
    /// </summary>
    private readonly ObservableCollection<BmaObjekt> _bma = new();
    /// <summary>
    /// Appointments under edit, bound to TerminGrid; rows without a title are dropped on save.
    /// </summary>
    private readonly ObservableCollection<Termin> _termine = new();
    /// <summary>
    /// One counter shared by new stations and new vehicles, so an ID is never handed to both a
    /// station and a vehicle created in this dialog.
    /// </summary>
    private int _naechsteId;
    // Standortsuche für das Wetter
    private double _standortLat;
    /// <summary>
    /// Pending weather location; it is copied into SuchLat/SuchLon/WetterOrt only in Uebernehmen.
    /// </summary>
    private double _standortLon;
    private string? _standortName;
    // Änderungen an Wappen und Alarmton (null = unverändert, "" = Standard verwenden)
    private string? _wappenNeu;
    private string? _tonFwNeu;
    private string? _tonRdNeu;
    // Sprachausgabe: Stimme-Änderungen zurücknehmen, Probe nicht doppelt überlagern
    private readonly string? _stimmeVorher;
    /// <summary>
    /// Player of the last sound preview, kept so that a new preview and closing the window can stop
    /// it.
    /// </summary>
    private SoundPlayer? _vorhoeren;
    /// <summary>
    /// Speed and pitch at opening, restored by Abbrechen_Click and by closing without saving,
    /// because previews overwrite them in the state.
    /// </summary>
    private int _tempoVorher;
    private int _hoeheVorher;

    public EinstellungenFenster(bool erststart)
    {
        InitializeComponent();

        // The welcome banner is shown only when the caller passes erststart = true.
        Willkommen.Visibility = erststart ? Visibility.Visible : Visibility.Collapsed;

        LeitstellenName.Text = _state.LeitstellenName;
        // Shown as plain text; Pruefe later requires a whole number of at least 1 here.
        NaechsteNr.Text = _state.NaechsteNr.ToString();

        _standortLat = _state.SuchLat;
        _standortLon = _state.SuchLon;
        _standortName = _state.WetterOrt;
        // Shows the stored location before the user searches; the text line is rebuilt from the
        // three fields on every change.
        ZeigeStandort();
        // Address search for the weather location; a chosen suggestion changes only the pending
        // fields above, never the state directly.
        _ = new AdressFeld(this, StandortEingabe, StandortPopup, StandortListe, StandortHinweis,
            () => null,
            a =>
            {
                // Only suggestions with both coordinates are accepted, because the weather lookup
                // needs a map position; otherwise the hint asks for a list entry.
                if (a.Lat is { } lat && a.Lon is { } lon)
                {
                    _standortLat = lat;
                    _standortLon = lon;
                    // Prefers the municipality as display name and falls back to the street when
                    // the municipality is blank.
                    _standortName = string.IsNullOrWhiteSpace(a.Gemeinde) ? a.Strasse : a.Gemeinde;
                    ZeigeStandort();
                }
                else
                {
                    StandortHinweis.Text = "Für diesen Ort ist keine Kartenposition bekannt – " +
                        "bitte einen Vorschlag aus der Liste wählen.";
                }
            });

        foreach (var w in _state.Wachen)
        {
            // Each station is copied field by field into a draft, so edits stay off the stored
            // Wache until Uebernehmen.
            var entwurf = new WacheEntwurf
            {
                Id = w.Id, Name = w.Name, Art = w.Art, Adresse = w.Adresse,
                Lat = w.Lat, Lon = w.Lon,
                ImMonitor = _state.MonitorWachen.Count == 0 || _state.MonitorWachen.Contains(w.Id),
            };
            foreach (var f in w.Fahrzeuge)
            {
                // Vehicles keep their IDs in the draft; Uebernehmen uses them to reuse the
                // existing Fahrzeug objects that running incidents refer to.
                entwurf.Fahrzeuge.Add(new FahrzeugEntwurf
                {
                    Id = f.Id,
                    Funkrufname = f.Funkrufname,
                    Kategorie = f.Kategorie,
                    Bezeichnung = f.Bezeichnung,
                    Ansage = f.Ansage,
                });
            }
            _wachen.Add(entwurf);
        }

        // The next free ID is one above the highest station or vehicle ID. Example: stations up to
        // 3 and vehicles up to 12 give 13; with no data both maxima are 0 and the counter starts
        // at 1.
        _naechsteId = Math.Max(
            _state.Wachen.Select(w => w.Id).DefaultIfEmpty(0).Max(),
            _state.AlleFahrzeuge.Select(f => f.Id).DefaultIfEmpty(0).Max()) + 1;

        // The same collection feeds the station list, the vehicle page selector and the monitor
        // checkboxes, so additions and deletions show up on all three pages.
        WachenListe.ItemsSource = _wachen;
        FahrzeugWache.ItemsSource = _wachen;
        MonitorWachenListe.ItemsSource = _wachen;

        // Adresse der gewählten Wache
        _ = new AdressFeld(this, WacheAdresseEingabe, WachePopup, WacheAdresseListe, WacheAdresseHinweis,
            () => null,
            a =>
            {
                // Without a selected station the picked address is discarded.
                if (WachenListe.SelectedItem is not WacheEntwurf w) return;
                // Joins street with number and the town line by a newline and skips blank parts; a
                // suggestion with only a town line yields a single line.
                w.Adresse = string.Join("\n",
                    new[] { a.StrasseMitNummer, a.OrtZeile }.Where(t => !string.IsNullOrWhiteSpace(t)));
                // Coordinates are taken as given and may be null here, unlike the weather
                // location.
                w.Lat = a.Lat;
                w.Lon = a.Lon;
            });
        // Preselects the first station on both pages so the detail panel and the vehicle grid are
        // not empty on opening.
        if (_wachen.Count > 0)
        {
            WachenListe.SelectedIndex = 0;
            FahrzeugWache.SelectedIndex = 0;
        }
        ZeigeWacheDetail();

        // The first entry has a null Tag; Uebernehmen turns it into a null MonitorBildschirm,
        // meaning automatic placement.
        MonitorBildschirm.Items.Add(new ComboBoxItem { Content = "Automatisch (rechter bzw. zweiter Bildschirm)", Tag = null! });
        foreach (var b in Bildschirme.Alle())
        {
            MonitorBildschirm.Items.Add(new ComboBoxItem
            {
                Content = $"Bildschirm {b.Nummer} · {b.Pixel.Width:0} × {b.Pixel.Height:0}" +
                          (b.Haupt ? " (Hauptbildschirm)" : ""),
                Tag = b.Nummer,
            });
        }
        // Reselects the stored screen by number; if that screen is no longer listed, the automatic
        // entry is chosen.
        MonitorBildschirm.SelectedItem = MonitorBildschirm.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag is int n && n == _state.MonitorBildschirm)
            ?? MonitorBildschirm.Items[0];
        RueckkehrMinuten.Text = _state.MonitorRueckkehrMinuten.ToString();
        // Both radio buttons are set from the enum; a value matching neither leaves both
        // unchecked, and Uebernehmen then saves Klassisch.
        DarstellungKlassisch.IsChecked = _state.MonitorDarstellung == MonitorDarstellung.Klassisch;
        DarstellungLeitstelle.IsChecked = _state.MonitorDarstellung == MonitorDarstellung.Leitstelle;
        LetzteEinsaetze.IsChecked = _state.MonitorLetzteEinsaetze;
        ZeigeWappen();

        // Termine
        foreach (var t in _state.Termine) _termine.Add(t.Kopie());
        // The grid edits the Kopie() results; Uebernehmen hands new Termin objects to
        // SpeichereTermine instead of these rows.
        TerminGrid.ItemsSource = _termine;

        // BMA-Objekte
        foreach (var b in _state.BmaObjekte) _bma.Add(b.Kopie());
        // The BMA page edits the Kopie() results; Uebernehmen copies them again before handing
        // them to SpeichereBmaObjekte.
        BmaListe.ItemsSource = _bma;
        // Adresse wie bei der Eingabe
        _ = new AdressFeld(this, BmaAdresseEingabe, BmaPopup, BmaAdresseListe, BmaAdresseHinweis,
            () => null,
            a =>
            {
                // The address goes to the selected object, and the search box is emptied so the
                // bound address lines show the new value.
                if (BmaListe.SelectedItem is BmaObjekt o)
                {
                    o.Adresse = a.Kopie();
                    BmaAdresseEingabe.Clear();
                }
            });
        // Preselects the first object so the detail panel is filled; with no objects,
        // ZeigeBmaDetail shows the empty hint instead.
        if (_bma.Count > 0) BmaListe.SelectedIndex = 0;
        ZeigeBmaDetail();

        // Alarmtöne
        ZeigeToene();

        // Sprach-Ausgabe
        _stimmeVorher = _state.Stimme;
        // "Automatisch" is always the first entry and stands for no explicit voice (null).
        StimmeAuswahl.Items.Add("Automatisch");
        foreach (var s in Durchsage.InstallierteStimmen()) StimmeAuswahl.Items.Add(s);
        // A stored voice that is no longer installed falls back to "Automatisch", so saving
        // without changes then clears it.
        StimmeAuswahl.SelectedItem = _state.Stimme is { } gewaehlt && StimmeAuswahl.Items.Contains(gewaehlt)
            ? _state.Stimme : "Automatisch";
        // Shows whether the downloadable voice is already present and hides its download button
        // when it is.
        ZeigeThorsten();
        _tempoVorher = _state.SprechTempo;
        _hoeheVorher = _state.Tonhoehe;
        // Setting the sliders raises ValueChanged, but the labels are written once more right
        // after in case the value did not change.
        TempoRegler.Value = _state.SprechTempo;
        HoeheRegler.Value = _state.Tonhoehe;
        ZeigeReglerWerte();

        ZeigeStichworte();

        // Update & Hilfe
        VersionText.Text = "ELSjugend " + UpdatePruefung.AktuellText;
        UpdatePruefen.IsChecked = _state.UpdatePruefen;

        // Selecting the first navigation entry runs Navi_SelectionChanged, which leaves only the
        // first page visible.
        Navi.SelectedIndex = 0;
        // Stops a running sound preview whether the dialog was saved, cancelled or closed
        // otherwise; closed without saving (title bar), previewed voice settings are restored as
        // in Abbrechen_Click.
        Closed += (_, _) =>
        {
            _vorhoeren?.Stop();
            if (DialogResult == true || (_state.Stimme == _stimmeVorher &&
                _state.SprechTempo == _tempoVorher && _state.Tonhoehe == _hoeheVorher)) return;
            _state.Stimme = _stimmeVorher;
            _state.SprechTempo = _tempoVorher;
            _state.Tonhoehe = _hoeheVorher;
            Durchsage.StimmeNeuLaden();
        };
    }

    private void Navi_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The array order must match the item order of the Navi list, because the selected index
        // picks the page and Pruefe jumps by these indices (0 control centre, 1 stations, 2
        // vehicles, 3 monitor, 7 BMA).
        var seiten = new FrameworkElement[] { SeiteLeitstelle, SeiteWachen, SeiteFahrzeuge, SeiteMonitor,
            SeiteToene, SeiteStichworte, SeiteTermine, SeiteBma };
        for (var i = 0; i < seiten.Length; i++)
            seiten[i].Visibility = i == Navi.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
        // The "no station" hint on the monitor page is refreshed only when that page is opened.
        if (Navi.SelectedIndex == 3) MonitorWachenLeer.Visibility = _wachen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BmaListe_SelectionChanged(object sender, SelectionChangedEventArgs e) => ZeigeBmaDetail();

    /// <summary>
    /// Binds the detail panel to the selected object, or hides it when nothing is selected, and
    /// clears the address search left over from the previous object.
    /// </summary>
    private void ZeigeBmaDetail()
    {
        var o = BmaListe.SelectedItem as BmaObjekt;
        BmaDetail.DataContext = o;
        BmaDetail.Visibility = o is null ? Visibility.Collapsed : Visibility.Visible;
        BmaLeer.Visibility = _bma.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        BmaAdresseEingabe.Clear();
        BmaAdresseHinweis.Text = "";
    }

    private void BmaNeu_Click(object sender, RoutedEventArgs e)
    {
        // The new ID is one above the highest among saved and draft objects. Example: saved IDs 1
        // and 2 with object 2 deleted in the draft still give 3, so a deleted ID is not reused
        // before saving.
        var id = Math.Max(_state.BmaObjekte.Select(x => x.Id).DefaultIfEmpty(0).Max(),
                          _bma.Select(x => x.Id).DefaultIfEmpty(0).Max()) + 1;
        var b = new BmaObjekt { Id = id, Name = "Neues Objekt" };
        _bma.Add(b);
        BmaListe.SelectedItem = b;
        BmaListe.ScrollIntoView(b);
    }

    private void BmaLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (BmaListe.SelectedItem is not BmaObjekt o) return;
        if (Meldung.Show(this, $"BMA-Objekt „{o.Name}“ löschen?", "BMA-Objekte",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Removal affects only the draft list; the stored objects change on save.
        _bma.Remove(o);
        if (_bma.Count > 0) BmaListe.SelectedIndex = 0;
        ZeigeBmaDetail();
    }

    private void BmaGruppeNeu_Click(object sender, RoutedEventArgs e)
    {
        if (BmaListe.SelectedItem is not BmaObjekt o) return;
        // Finishes an open row edit first, so a half-typed value lands in its item before the
        // collection changes.
        BmaGruppenGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Number of a new group: one above the highest numeric Nr, with non-numeric numbers
        // counting as 0. Example: "1", "3" and "A" give 4; no groups give 1.
        var nr = o.Gruppen.Select(g => int.TryParse(g.Nr, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        var neu = new BmaGruppe { Nr = nr.ToString() };
        o.Gruppen.Add(neu);
        BmaGruppenGrid.SelectedItem = neu;
        // Places the cursor in the Text column (index 1), since the number is already filled in.
        BmaGruppenGrid.CurrentCell = new DataGridCellInfo(neu, BmaGruppenGrid.Columns[1]);
        BmaGruppenGrid.Focus();
        // Editing starts only after the grid has built the new row at background priority; called
        // at once, the cell would not exist yet.
        Dispatcher.BeginInvoke(() => BmaGruppenGrid.BeginEdit(), DispatcherPriority.Background);
    }

    private void BmaGruppeLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (BmaListe.SelectedItem is not BmaObjekt o) return;
        BmaGruppenGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // The selection is copied into a list first, because removing items while enumerating
        // SelectedItems would change it during the loop.
        foreach (BmaGruppe g in BmaGruppenGrid.SelectedItems.OfType<BmaGruppe>().ToList())
            o.Gruppen.Remove(g);
    }

    private void TerminNeu_Click(object sender, RoutedEventArgs e)
    {
        TerminGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // New appointments default to tomorrow at 18:00, and the cursor goes to the title column
        // (index 2), because untitled rows are not saved.
        var neu = new Termin { Datum = DateTime.Today.AddDays(1), Uhrzeit = "18:00" };
        _termine.Add(neu);
        TerminGrid.SelectedItem = neu;
        TerminGrid.ScrollIntoView(neu);
        TerminGrid.CurrentCell = new DataGridCellInfo(neu, TerminGrid.Columns[2]);
        TerminGrid.Focus();
        Dispatcher.BeginInvoke(() => TerminGrid.BeginEdit(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Unlike the rest of the dialog, this clears the stored history in the database immediately,
    /// and Abbrechen does not bring it back.
    /// </summary>
    private void HistorieLeeren_Click(object sender, RoutedEventArgs e)
    {
        if (Meldung.Show(this, "Die gespeicherten letzten Einsätze für den Alarmmonitor löschen?",
                "Letzte Einsätze", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // Errors are shown in the footer line instead of a message box, and the dialog stays
            // open.
            Datenbank.LeereHistorie();
            Fehlertext.Text = "Letzte Einsätze gelöscht.";
        }
        catch (Exception ex)
        {
            Fehlertext.Text = "Löschen fehlgeschlagen: " + ex.Message;
        }
    }

    private void TerminLoeschen_Click(object sender, RoutedEventArgs e)
    {
        TerminGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // The selection is copied before removing for the same reason as with the BMA groups.
        foreach (Termin t in TerminGrid.SelectedItems.OfType<Termin>().ToList())
            _termine.Remove(t);
    }

    private void TermineAufraeumen_Click(object sender, RoutedEventArgs e)
    {
        TerminGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Removes every appointment dated before today; today's appointments stay regardless of
        // their time.
        foreach (Termin t in _termine.Where(t => t.Datum < DateTime.Today).ToList())
            _termine.Remove(t);
    }

    private void StichwortSuche_TextChanged(object sender, TextChangedEventArgs e) => ZeigeStichworte();

    /// <summary>
    /// Filters the fixed keyword list, case-insensitively, on code, example, vehicle text or
    /// monitor text; blank or whitespace-only input shows everything.
    /// </summary>
    private void ZeigeStichworte()
    {
        var suche = StichwortSuche.Text.Trim();
        var gefiltert = StichwortListe.Alle
            .Where(s => suche.Length == 0
                     || s.Code.Contains(suche, StringComparison.OrdinalIgnoreCase)
                     || s.Beispiel.Contains(suche, StringComparison.OrdinalIgnoreCase)
                     || s.FahrzeugText.Contains(suche, StringComparison.OrdinalIgnoreCase)
                     || s.MonitorText.Contains(suche, StringComparison.OrdinalIgnoreCase))
            .ToList();
        StichwortGrid.ItemsSource = gefiltert;
        // The counter shows just the total when nothing is filtered out, otherwise e.g. "5 von 80
        // Stichworten".
        StichwortAnzahl.Text = gefiltert.Count == StichwortListe.Alle.Count
            ? $"{gefiltert.Count} Stichworte"
            : $"{gefiltert.Count} von {StichwortListe.Alle.Count} Stichworten";
    }

    // ---------- Standort für das Wetter ----------

    /// <summary>Aktuellen Standort anzeigen.</summary>
    private void ZeigeStandort()
    {
        // Coordinates are shown with four decimals; a null name leaves the name part empty.
        StandortAnzeige.Text = $"Standort: {_standortName}   ({_standortLat:0.0000}, {_standortLon:0.0000})";
    }

    // ---------- Wachen ----------

    private void WachenListe_SelectionChanged(object sender, SelectionChangedEventArgs e) => ZeigeWacheDetail();

    /// <summary>
    /// Rebinds the station detail panel to the current selection and clears the address search box,
    /// so text typed for one station is not carried over to the next.
    /// </summary>
    private void ZeigeWacheDetail()
    {
        var w = WachenListe.SelectedItem as WacheEntwurf;
        WacheDetail.DataContext = w;
        WacheDetail.Visibility = w is null ? Visibility.Collapsed : Visibility.Visible;
        WacheLeer.Visibility = _wachen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        WacheAdresseEingabe.Clear();
    }

    private void WacheNeu_Click(object sender, RoutedEventArgs e)
    {
        // A new station takes the next shared ID, a name numbered after the current count (third
        // station gets "Wache 3") and is shown on the monitor by default.
        var entwurf = new WacheEntwurf
        {
            Id = _naechsteId++,
            Name = $"Wache {_wachen.Count + 1}",
            ImMonitor = true,
        };
        _wachen.Add(entwurf);
        WachenListe.SelectedItem = entwurf;
        // When the vehicle page had no station yet, the new one becomes its selection too.
        if (FahrzeugWache.SelectedItem is null) FahrzeugWache.SelectedItem = entwurf;
    }

    private void WacheLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (WachenListe.SelectedItem is not WacheEntwurf w) return;
        var hinweis = w.Fahrzeuge.Count > 0
            ? $"Wache „{w.Name}“ mit {w.Fahrzeuge.Count} Fahrzeug(en) löschen?"
            : $"Wache „{w.Name}“ löschen?";
        if (Meldung.Show(this, hinweis, "Wache löschen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // After removal, the selection stays at the same position or moves to the new last item.
        // Example: deleting the last of three (index 2) selects index 1; deleting the only station
        // gives −1, i.e. no selection.
        var position = _wachen.IndexOf(w);
        _wachen.Remove(w);
        WachenListe.SelectedIndex = Math.Min(position, _wachen.Count - 1);
        // The vehicle page falls back to the first station when its selected station was the one
        // deleted.
        if (FahrzeugWache.SelectedItem is null && _wachen.Count > 0) FahrzeugWache.SelectedIndex = 0;
        ZeigeWacheDetail();
    }

    private void WacheHoch_Click(object sender, RoutedEventArgs e)
        => Verschiebe(_wachen, WachenListe.SelectedItem as WacheEntwurf, -1, x => WachenListe.SelectedItem = x);

    private void WacheRunter_Click(object sender, RoutedEventArgs e)
        => Verschiebe(_wachen, WachenListe.SelectedItem as WacheEntwurf, 1, x => WachenListe.SelectedItem = x);

    /// <summary>
    /// Moves an item one place up (−1) or down (+1) and does nothing at the ends. Example: the
    /// third of three items moved down gives 3, which is not below Count, so nothing happens. The
    /// callback reselects the moved item.
    /// </summary>
    private static void Verschiebe<T>(ObservableCollection<T> liste, T? eintrag, int richtung, Action<T> auswaehlen) where T : class
    {
        if (eintrag is null) return;
        var position = liste.IndexOf(eintrag);
        var neu = position + richtung;
        if (position < 0 || neu < 0 || neu >= liste.Count) return;
        liste.Move(position, neu);
        auswaehlen(eintrag);
    }

    // ---------- Fahrzeuge ----------

    private WacheEntwurf? GewaehlteFahrzeugWache => FahrzeugWache.SelectedItem as WacheEntwurf;

    /// <summary>
    /// Switching the station rebinds the grid to that station's own vehicle collection, so edits go
    /// straight into the draft.
    /// </summary>
    private void FahrzeugWache_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => FahrzeugGrid.ItemsSource = GewaehlteFahrzeugWache?.Fahrzeuge;

    private void FahrzeugNeu_Click(object sender, RoutedEventArgs e)
    {
        // Vehicles always belong to a station, so without one the user is sent to the stations
        // page.
        if (GewaehlteFahrzeugWache is not { } wache)
        {
            Meldung.Show(this, "Bitte zuerst unter „Wachen“ eine Wache anlegen.", "Neues Fahrzeug");
            return;
        }
        FahrzeugGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var entwurf = new FahrzeugEntwurf
        {
            Id = _naechsteId++,
            Funkrufname = "Neues Fahrzeug",
            Kategorie = wache.Art == WachenArt.Rettungswache ? "RTW" : "LF/HLF",
        };
        wache.Fahrzeuge.Add(entwurf);
        wache.FahrzeugzahlGeaendert();
        FahrzeugGrid.SelectedItem = entwurf;
        FahrzeugGrid.ScrollIntoView(entwurf);
        // Deferred to background priority so the new row exists before the cell is focused; the
        // selected text is then overwritten by typing.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            FahrzeugGrid.CurrentCell = new DataGridCellInfo(entwurf, FahrzeugGrid.Columns[0]);
            FahrzeugGrid.Focus();
            FahrzeugGrid.BeginEdit();
            if (Keyboard.FocusedElement is TextBox tb) tb.SelectAll();
        }), DispatcherPriority.Background);
    }

    private void FahrzeugLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (GewaehlteFahrzeugWache is not { } wache
            || FahrzeugGrid.SelectedItem is not FahrzeugEntwurf f) return;
        // Discards an open edit on the row, so a pending value is not committed into a vehicle
        // that is about to be deleted.
        FahrzeugGrid.CancelEdit();
        if (Meldung.Show(this, $"Fahrzeug „{f.Funkrufname}“ löschen?", "Fahrzeug löschen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        wache.Fahrzeuge.Remove(f);
        wache.FahrzeugzahlGeaendert();
    }

    private void FahrzeugHoch_Click(object sender, RoutedEventArgs e) => VerschiebeFahrzeug(-1);
    private void FahrzeugRunter_Click(object sender, RoutedEventArgs e) => VerschiebeFahrzeug(1);

    private void VerschiebeFahrzeug(int richtung)
    {
        if (GewaehlteFahrzeugWache is not { } wache) return;
        // Commits the open edit before moving, so the row does not move with an uncommitted value.
        FahrzeugGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Verschiebe(wache.Fahrzeuge, FahrzeugGrid.SelectedItem as FahrzeugEntwurf, richtung,
            x => FahrzeugGrid.SelectedItem = x);
    }

    // ---------- Wappen & Alarmtöne ----------

    /// <summary>Das Wappen mit der Änderung an dieser Stelle.</summary>
    private string? AktuellesWappen => _wappenNeu switch
    {
        null => _state.WappenDatei,
        "" => null,                     // Standard-Logo
        _ => _wappenNeu,
    };

    /// <summary>
    /// The preview falls back to the bundled logo when no crest is set or the file cannot be
    /// loaded.
    /// </summary>
    private void ZeigeWappen()
    {
        var datei = AktuellesWappen;
        WappenVorschau.Source = LadeBild(datei)
            ?? new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri("pack://application:,,,/Assets/logo.png"));
        // The label shows only the file name of the chosen or stored crest.
        WappenName.Text = datei is null ? "Standard: ELSjugend-Logo" : Path.GetFileName(datei);
    }

    private static System.Windows.Media.ImageSource? LadeBild(string? datei)
    {
        // A missing path or missing file returns null instead of throwing, so callers can fall
        // back to the default.
        if (string.IsNullOrEmpty(datei) || !File.Exists(datei)) return null;
        try
        {
            // ohne CacheOption OnLoad blieben Datei und Vorschau gesperrt – die Dateien werden
            // im Datenordner aber ersetzt oder gelöscht
            var bild = new System.Windows.Media.Imaging.BitmapImage();
            bild.BeginInit();
            bild.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bild.UriSource = new System.Uri(datei);
            bild.EndInit();
            return bild;
        }
        catch
        {
            // An exception while decoding returns null instead of passing the error on.
            return null;      // kaputte Datei: Standard-Logo bleibt
        }
    }

    private void WappenWaehlen_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Wappen wählen",
            Filter = "Bilder (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
        };
        if (dlg.ShowDialog(this) != true) return;
        // The picked image is test-loaded before it is accepted, so an unreadable file never
        // becomes the pending crest.
        if (LadeBild(dlg.FileName) is null)
        {
            Meldung.Show(this, "Dieses Bild kann nicht geöffnet werden.", "Wappen",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Only the pending field changes; the file is copied into the data folder on save.
        _wappenNeu = dlg.FileName;
        ZeigeWappen();
    }

    private void WappenStandard_Click(object sender, RoutedEventArgs e)
    {
        // The empty string marks "reset to default" and differs from null, which means unchanged.
        _wappenNeu = "";
        ZeigeWappen();
    }

    /// <summary>Ton mit der Änderung an dieser Stelle (Feuerwehr/Rettungsdienst).</summary>
    private string? AktuellerTon(bool fw) => fw
        ? (_tonFwNeu is null ? _state.TonFeuerwehr : _tonFwNeu == "" ? null : _tonFwNeu)
        : (_tonRdNeu is null ? _state.TonRettungsdienst : _tonRdNeu == "" ? null : _tonRdNeu);

    /// <summary>Gewählte Datei oder die mitgelieferte Datei.</summary>
    private string TonZumAbspielen(bool fw)
    {
        // Plays the chosen or stored sound if it still exists, otherwise the bundled file.
        // Example: a stored fire brigade sound deleted from disk plays Sounds/alarm.wav.
        var datei = AktuellerTon(fw);
        return datei is not null && File.Exists(datei)
            ? datei
            : Path.Combine(AppContext.BaseDirectory, "Sounds", fw ? "alarm.wav" : "RD_Gong.wav");
    }

    private void ZeigeToene()
    {
        // Shows the file name of the effective sound, or the default label when the effective
        // value is null.
        TonFwName.Text = AktuellerTon(true) is { } f ? Path.GetFileName(f) : "Standard (mitgeliefert)";
        TonRdName.Text = AktuellerTon(false) is { } r ? Path.GetFileName(r) : "Standard (mitgeliefert)";
    }

    /// <summary>WAV-Datei auswählen; sie muss sich laden lassen.</summary>
    private string? WaehleWav()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Alarmton wählen",
            Filter = "WAV-Dateien (*.wav)|*.wav",
        };
        if (dlg.ShowDialog(this) != true) return null;
        try
        {
            // Load() reads the file synchronously, so a file that is not valid WAV fails here and
            // is rejected with a warning instead of being accepted.
            using var probe = new SoundPlayer(dlg.FileName);
            probe.Load();
            return dlg.FileName;
        }
        catch
        {
            Meldung.Show(this, "Diese Datei lässt sich nicht als WAV abspielen.",
                "Alarmton", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    private void TonFwWaehlen_Click(object sender, RoutedEventArgs e)
    {
        if (WaehleWav() is { } datei) { _tonFwNeu = datei; ZeigeToene(); }
    }

    private void TonRdWaehlen_Click(object sender, RoutedEventArgs e)
    {
        if (WaehleWav() is { } datei) { _tonRdNeu = datei; ZeigeToene(); }
    }

    private void TonFwStandard_Click(object sender, RoutedEventArgs e)
    {
        _tonFwNeu = "";
        ZeigeToene();
    }

    private void TonRdStandard_Click(object sender, RoutedEventArgs e)
    {
        _tonRdNeu = "";
        ZeigeToene();
    }

    private void TonFwAnhoeren_Click(object sender, RoutedEventArgs e) => SpieleVor(TonZumAbspielen(true));
    private void TonRdAnhoeren_Click(object sender, RoutedEventArgs e) => SpieleVor(TonZumAbspielen(false));

    private void SpieleVor(string datei)
    {
        try
        {
            // Stops the previous preview first, so two sounds never play over each other.
            _vorhoeren?.Stop();
            _vorhoeren = new SoundPlayer(datei);
            // Play() returns at once; the player stays in the field so the Closed handler can stop
            // it.
            _vorhoeren.Play();
        }
        catch (Exception ex)
        {
            Meldung.Show(this, "Der Ton kann nicht abgespielt werden:\n" + ex.Message, "Alarmton");
        }
    }

    // ---------- Sprach-Ausgabe ----------

    private string? GewaehlteStimme => StimmeAuswahl.SelectedItem is string s && s != "Automatisch" ? s : null;

    private void Regler_Geaendert(object sender, RoutedPropertyChangedEventArgs<double> e) => ZeigeReglerWerte();

    private void ZeigeReglerWerte()
    {
        if (TempoWert is null || HoeheWert is null) return;     // noch nicht aufgebaut
        // The sliders snap to whole steps from −10 to 10, so the cast loses nothing.
        var tempo = (int)TempoRegler.Value;
        var hoehe = (int)HoeheRegler.Value;
        // The format puts a sign on non-zero values: 3 shows "+3", −1 shows "-1 (Standard)", 0
        // shows "0". HoeheWert marks 0 as unchanged instead.
        TempoWert.Text = tempo == AppState.StandardTempo ? $"{tempo:+0;-0;0} (Standard)" : $"{tempo:+0;-0;0}";
        HoeheWert.Text = hoehe == 0 ? "0 (unverändert)" : $"{hoehe:+0;-0;0}";
    }

    /// <summary>Stimme und Regler für die Proben global setzen (Probe spiegelt, was gerade in der Maske steht).</summary>
    private void ProbeWerteSetzen()
    {
        // Writes straight into the global state, which is why Abbrechen_Click and closing without
        // saving must restore these three values.
        _state.Stimme = GewaehlteStimme;
        _state.SprechTempo = (int)TempoRegler.Value;
        _state.Tonhoehe = (int)HoeheRegler.Value;
        Durchsage.StimmeNeuLaden();
    }

    private void StimmeStopp_Click(object sender, RoutedEventArgs e) => Durchsage.Stopp();

    /// <summary>
    /// Shows the download button while Piper.IsBereit is false, and a green confirmation once the
    /// voice is present.
    /// </summary>
    private void ZeigeThorsten()
    {
        var bereit = Piper.IstBereit;
        ThorstenLadenKnopf.Visibility = bereit ? Visibility.Collapsed : Visibility.Visible;
        ThorstenStatus.Text = bereit ? "✔ Thorsten-Stimme ist installiert." : "";
        ThorstenStatus.Foreground = bereit
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32))
            : (System.Windows.Media.Brush)FindResource("TextGedimmt");
    }

    /// <summary>
    /// The button is disabled during the download and turned back on only after a failure. Progress
    /// reports are written into the status line as they arrive.
    /// </summary>
    private async void ThorstenLaden_Click(object sender, RoutedEventArgs e)
    {
        ThorstenLadenKnopf.IsEnabled = false;
        var fortschritt = new Progress<string>(text => ThorstenStatus.Text = text);
        try
        {
            await Piper.LadeHerunterAsync(fortschritt);
            // After a successful download the speech output is reloaded, so the new voice can be
            // used at once.
            Durchsage.StimmeNeuLaden();
            ZeigeThorsten();
        }
        catch (Exception ex)
        {
            ThorstenStatus.Text = "";
            ThorstenLadenKnopf.IsEnabled = true;
            Meldung.Show(this, "Die Thorsten-Stimme konnte nicht geladen werden. " +
                "Besteht eine Internetverbindung?\n\n" + ex.Message,
                "Thorsten-Stimme", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Only moves the sliders; the state changes on the next preview or on save.
    /// </summary>
    private void StimmeStandard_Click(object sender, RoutedEventArgs e)
    {
        TempoRegler.Value = AppState.StandardTempo;
        HoeheRegler.Value = 0;
    }

    private void AnsageProbe_Click(object sender, RoutedEventArgs e)
    {
        // The preview button sits inside a grid row, so its DataContext is that row's vehicle.
        if (sender is not FrameworkElement fe || fe.DataContext is not FahrzeugEntwurf f) return;
        FahrzeugGrid.CommitEdit(DataGridEditingUnit.Row, true);     // frischer Name/Ansage in die Probe
        ProbeWerteSetzen();
        // Speaks the custom announcement text when one is set, otherwise the radio call name run
        // through Durchsage.Rufname.
        var rufname = string.IsNullOrWhiteSpace(f.Ansage) ? Durchsage.Rufname(f.Funkrufname) : f.Ansage.Trim();
        Durchsage.Sprich($"Achtung, Alarmeinsatz für. {rufname}.");
    }

    private void StimmeProbe_Click(object sender, RoutedEventArgs e)
    {
        // Applies the current voice, speed and pitch from the form before speaking the fixed
        // sample text.
        ProbeWerteSetzen();
        Durchsage.Sprich("Achtung, Alarmeinsatz für " +
                         "H L F 1 46 1. Einsatzort: Hauptstraße 1. Einsatzgrund: Brandeinsatz.");
    }

    private void Abbrechen_Click(object sender, RoutedEventArgs e)
    {
        // Restores the voice settings only if a preview changed them, so the voice is not reloaded
        // without need; all other edits live only in drafts and are dropped with the window.
        if (_state.Stimme != _stimmeVorher || _state.SprechTempo != _tempoVorher || _state.Tonhoehe != _hoeheVorher)
        {
            _state.Stimme = _stimmeVorher;
            _state.SprechTempo = _tempoVorher;
            _state.Tonhoehe = _hoeheVorher;
            Durchsage.StimmeNeuLaden();
        }
        DialogResult = false;
    }

    // ---------- Speichern ----------

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        // Commits open edits in all three grids, so values typed but not yet confirmed are both
        // validated and saved.
        FahrzeugGrid.CommitEdit(DataGridEditingUnit.Row, true);
        TerminGrid.CommitEdit(DataGridEditingUnit.Row, true);
        BmaGruppenGrid.CommitEdit(DataGridEditingUnit.Row, true);

        // On failure Pruefe has already switched to the page concerned; the message appears in the
        // footer and the dialog stays open.
        var fehler = Pruefe();
        if (fehler is not null)
        {
            Fehlertext.Text = fehler;
            return;
        }

        try
        {
            // Uebernehmen must run only after Pruefe returns null, because it parses the number
            // fields with int.Parse.
            Uebernehmen();
            _state.SpeichereStammdaten();
        }
        catch (Exception ex)
        {
            Fehlertext.Text = "Speichern fehlgeschlagen: " + ex.Message;
            return;
        }
        // Reloads the speech output so the saved voice settings take effect.
        Durchsage.StimmeNeuLaden();
        DialogResult = true;
    }

    /// <summary>
    /// Prüft alle Seiten. Liefert die Meldung (inkl. Seitensprung) oder null, wenn alles stimmt.
    /// </summary>
    private string? Pruefe()
    {
        // The checks run in a fixed order, and the first failure is the one reported.
        if (string.IsNullOrWhiteSpace(LeitstellenName.Text))
        {
            Navi.SelectedIndex = 0;
            return "Bitte einen Namen für die Leitstelle eintragen.";
        }
        // Accepts whole numbers of 1 or more after trimming; "0", "-5" and "abc" are rejected.
        if (!int.TryParse(NaechsteNr.Text.Trim(), out var nr) || nr < 1)
        {
            Navi.SelectedIndex = 0;
            return "Die nächste Vorgangsnummer muss eine Zahl größer 0 sein.";
        }
        // The return time must lie between 1 and 240 minutes inclusive.
        if (!int.TryParse(RueckkehrMinuten.Text.Trim(), out var rueckkehr) || rueckkehr < 1 || rueckkehr > 240)
        {
            Navi.SelectedIndex = 3;
            return "Rückkehr zur Ruheansicht: bitte 1 bis 240 Minuten.";
        }

        // BMA-Objekte: Name, Adresse, Gruppennummern eindeutig
        foreach (var o in _bma)
        {
            if (string.IsNullOrWhiteSpace(o.Name))
            {
                Navi.SelectedIndex = 7;
                BmaListe.SelectedItem = o;
                return "Jedes BMA-Objekt braucht einen Namen.";
            }
            // Only a missing address object blocks saving; a name is checked first so the message
            // can quote it.
            if (o.Adresse is null)
            {
                Navi.SelectedIndex = 7;
                BmaListe.SelectedItem = o;
                return $"Für das BMA-Objekt „{o.Name}“ fehlt die Adresse.";
            }
            // Group numbers are compared after trimming, so "1" and " 1" collide; two rows with
            // blank numbers also count as duplicates.
            if (o.Gruppen.GroupBy(g => g.Nr.Trim()).Any(x => x.Count() > 1))
            {
                Navi.SelectedIndex = 7;
                BmaListe.SelectedItem = o;
                return $"Beim BMA-Objekt „{o.Name}“ gibt es eine Meldergruppen-Nummer doppelt.";
            }
        }

        // Wachen: Namen eindeutig
        foreach (var w in _wachen)
        {
            if (string.IsNullOrWhiteSpace(w.Name))
            {
                Navi.SelectedIndex = 1;
                WachenListe.SelectedItem = w;
                return "Jede Wache braucht einen Namen.";
            }
            // Names are compared trimmed and case-insensitively, so "Wache 1" and " wache 1" count
            // as the same.
            if (_wachen.Count(x => x.Name.Trim().Equals(w.Name.Trim(), StringComparison.OrdinalIgnoreCase)) > 1)
            {
                Navi.SelectedIndex = 1;
                WachenListe.SelectedItem = w;
                return $"Den Wachennamen „{w.Name}“ gibt es doppelt.";
            }
        }

        // Fahrzeuge: Funkrufname eindeutig (unabhängig von der Wache) und nicht leer
        var alle = _wachen.SelectMany(w => w.Fahrzeuge.Select(f => (wache: w, fahrzeug: f))).ToList();
        foreach (var (wache, fahrzeug) in alle)
        {
            if (string.IsNullOrWhiteSpace(fahrzeug.Funkrufname))
            {
                Navi.SelectedIndex = 2;
                FahrzeugWache.SelectedItem = wache;
                return $"Ein Fahrzeug der Wache „{wache.Name}“ hat keinen Funkrufnamen.";
            }
            if (alle.Count(x => x.fahrzeug.Funkrufname.Trim().Equals(fahrzeug.Funkrufname.Trim(), StringComparison.OrdinalIgnoreCase)) > 1)
            {
                Navi.SelectedIndex = 2;
                FahrzeugWache.SelectedItem = wache;
                return $"Den Funkrufnamen „{fahrzeug.Funkrufname}“ gibt es doppelt.";
            }
        }

        // Fahrzeuge, die weiterhin in einem Einsatz hängen, dürfen nicht verschwinden
        var bleibende = alle.Select(x => x.fahrzeug.Id).ToHashSet();
        var imEinsatz = _state.AlleFahrzeuge
            .Where(f => !bleibende.Contains(f.Id) && (f.EinsatzNr is not null
                || _state.AlleEinsaetze.Any(ei => ei.FahrzeugIds.Contains(f.Id))))
            .ToList();
        if (imEinsatz.Count > 0)
        {
            return "Diese Fahrzeuge sind in einem laufenden Einsatz disponiert und können nicht " +
                   "gelöscht werden: " + string.Join(", ", imEinsatz.Select(f => f.Funkrufname));
        }
        return null;
    }

    /// <summary>
    /// Übernimmt Stammdaten und Einstellungen in den Speicher. IDs der bleibenden Fahrzeuge
    /// bleiben erhalten (laufende Einsätze referenzieren sie).
    /// </summary>
    private void Uebernehmen()
    {
        // Text fields are trimmed before saving; the numbers were already validated by Pruefe.
        _state.LeitstellenName = LeitstellenName.Text.Trim();
        _state.NaechsteNr = int.Parse(NaechsteNr.Text.Trim());
        _state.SuchLat = _standortLat;
        _state.SuchLon = _standortLon;
        _state.WetterOrt = _standortName;

        // Existing objects are looked up by ID, so kept stations and vehicles stay the same
        // instances that incidents refer to.
        var vorhandeneWachen = _state.Wachen.ToDictionary(w => w.Id);
        var vorhandeneFz = _state.AlleFahrzeuge.ToDictionary(f => f.Id);
        var neueWachen = new List<Wache>();

        foreach (var entwurf in _wachen)
        {
            // Existing stations are reused and updated; a draft without a stored match becomes a
            // new Wache.
            var wache = vorhandeneWachen.TryGetValue(entwurf.Id, out var alt) ? alt : new Wache();
            wache.Id = entwurf.Id;
            wache.Name = entwurf.Name.Trim();
            wache.Art = entwurf.Art;
            wache.Adresse = entwurf.Adresse;
            wache.Lat = entwurf.Lat;
            wache.Lon = entwurf.Lon;
            // The vehicle list is emptied and refilled in draft order, which saves both deletions
            // and the order set with the arrow buttons.
            wache.Fahrzeuge.Clear();

            foreach (var fe in entwurf.Fahrzeuge)
            {
                // Existing vehicles keep their current object; new ones start with Status 2.
                var fz = vorhandeneFz.TryGetValue(fe.Id, out var altFz)
                    ? altFz
                    : new Fahrzeug { Id = fe.Id, Status = 2 };
                fz.Funkrufname = fe.Funkrufname.Trim();
                fz.Kategorie = fe.Kategorie.Trim();
                fz.Bezeichnung = fe.Bezeichnung.Trim();
                fz.Ansage = fe.Ansage.Trim();
                // The station link is set again for every vehicle, keeping WacheId in line with
                // the list it is added to.
                fz.WacheId = wache.Id;
                wache.Fahrzeuge.Add(fz);
            }
            neueWachen.Add(wache);
        }

        // The existing collection is refilled instead of replaced, so stations dropped in the
        // draft disappear and the remaining ones follow the draft order.
        _state.Wachen.Clear();
        foreach (var w in neueWachen) _state.Wachen.Add(w);

        // The automatic entry has a null Tag and becomes null; other entries carry their screen
        // number.
        _state.MonitorBildschirm = (MonitorBildschirm.SelectedItem as ComboBoxItem)?.Tag as int?;
        _state.MonitorRueckkehrMinuten = int.Parse(RueckkehrMinuten.Text.Trim());
        // When every station is ticked, an empty list is stored, which the constructor reads as
        // "all stations". Otherwise only the ticked IDs are stored.
        _state.MonitorWachen = _wachen.All(w => w.ImMonitor)
            ? new List<int>()
            : _wachen.Where(w => w.ImMonitor).Select(w => w.Id).ToList();
        _state.MonitorDarstellung = DarstellungLeitstelle.IsChecked == true
            ? MonitorDarstellung.Leitstelle : MonitorDarstellung.Klassisch;
        _state.MonitorLetzteEinsaetze = LetzteEinsaetze.IsChecked == true;

        // Rows without a title are dropped, the date loses its time part, and the remaining text
        // fields are trimmed.
        _state.SpeichereTermine(_termine
            .Where(t => !string.IsNullOrWhiteSpace(t.Titel))
            .Select(t => new Termin
            {
                Datum = t.Datum.Date,
                Uhrzeit = t.Uhrzeit.Trim(),
                Titel = t.Titel.Trim(),
                Zusatz = t.Zusatz.Trim(),
            }).ToList());

        // Each object is copied again, trimmed and cleaned of group rows without a number before
        // it is handed over.
        _state.SpeichereBmaObjekte(_bma.Select(o =>
        {
            var x = o.Kopie();
            x.Name = x.Name.Trim();
            x.Nummer = x.Nummer.Trim();
            foreach (var g in x.Gruppen.Where(g => string.IsNullOrWhiteSpace(g.Nr)).ToList())
                x.Gruppen.Remove(g);                 // halbfertige Zeile ohne Nummer
            foreach (var g in x.Gruppen)
            {
                g.Nr = g.Nr.Trim();
                g.Text = g.Text.Trim();
            }
            return x;
        }).ToList());

        // Wappen & Alarmtöne: Änderungen in den Datenordner übernehmen
        if (_wappenNeu is not null)
            _state.WappenDatei = _wappenNeu == "" ? null : KopiereInDatenordner(_wappenNeu, "Wappen", _state.WappenDatei);
        // For both sounds, null leaves the stored value, "" resets it to the default, and a path
        // is copied into the data folder under a new name.
        if (_tonFwNeu is not null)
            _state.TonFeuerwehr = _tonFwNeu == "" ? null : KopiereInDatenordner(_tonFwNeu, "Ton_Feuerwehr", _state.TonFeuerwehr);
        if (_tonRdNeu is not null)
            _state.TonRettungsdienst = _tonRdNeu == "" ? null : KopiereInDatenordner(_tonRdNeu, "Ton_Rettungsdienst", _state.TonRettungsdienst);

        // Stores the voice settings currently in the form, whether or not they were previewed.
        _state.Stimme = GewaehlteStimme;
        _state.SprechTempo = (int)TempoRegler.Value;
        _state.Tonhoehe = (int)HoeheRegler.Value;

        _state.UpdatePruefen = UpdatePruefen.IsChecked == true;
    }

    /// <summary>
    /// The button stays disabled while the check runs. A null result covers both "no newer version"
    /// and "server not reachable".
    /// </summary>
    private async void UpdateJetzt_Click(object sender, RoutedEventArgs e)
    {
        UpdateJetztKnopf.IsEnabled = false;
        UpdateErgebnis.Text = "Suche …";
        var neuigkeit = await UpdatePruefung.PruefeAsync();
        UpdateJetztKnopf.IsEnabled = true;
        if (neuigkeit is null)
        {
            UpdateErgebnis.Text = "ELSjugend ist auf dem neuesten Stand (oder update-server.example ist nicht erreichbar).";
            return;
        }
        UpdateErgebnis.Text = "Version " + neuigkeit.VersionText + " ist verfügbar – der Hinweis steht oben im Hauptfenster.";
        (Owner as MainWindow)?.ZeigeUpdate(neuigkeit);
    }

    /// <summary>Datei mit Zeitstempel in den Datenordner kopieren, die vorherige dort entfernen.</summary>
    private static string KopiereInDatenordner(string quelle, string name, string? vorherige)
    {
        // The copy is named after the given prefix plus a yyyyMMddHHmmss timestamp and keeps the
        // source extension, so a new choice gets a different file name from the previous one.
        Directory.CreateDirectory(Datenbank.Ordner);
        var ziel = Path.Combine(Datenbank.Ordner, $"{name}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(quelle)}");
        File.Copy(quelle, ziel, true);
        // The previous file is deleted only when it lies inside the data folder, so a file the
        // user picked elsewhere is never removed; if deleting fails, the new copy is still
        // returned.
        if (vorherige is not null && vorherige.StartsWith(Datenbank.Ordner, StringComparison.OrdinalIgnoreCase)
            && File.Exists(vorherige))
        {
            try { File.Delete(vorherige); } catch { /* vielleicht gerade genutzt – kein Problem */ }
        }
        return ziel;
    }
}
