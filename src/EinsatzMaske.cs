/*
 * Shows one incident in a tabbed window and tracks whether it has unsaved edits. For an existing
 * incident the window works on the object returned by Kopie(); field edits reach `_einsatz` only
 * through `UebernehmeFelder`, which runs before saving and before the alarm. Vehicles come from
 * `_state` in three ways: a proposal or routing in `Disponiere`, an added request in
 * `Nachdispo_Click`, or single vehicles dropped or double-clicked into `NimmFahrzeug`. Each of
 * these appends a log entry, and every change goes through `Geaendert`. `_laedt` keeps the events
 * raised while loading from counting as changes. Each tab is rebuilt when it is selected, and
 * closing asks through `DarfSchliessen`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ELSjugend.Models;
using ELSjugend.Services;

namespace ELSjugend
{
    /// <summary>
    /// Die Einsatzmaske – Erfassung, Disposition und Alarmierung eines Vorgangs.
    /// Alarm wird hier ausgelöst, nicht im Tableau.
    /// </summary>
    public partial class EinsatzMaske : Window
    {
        /// <summary>
        /// The incident being edited. Address choices, vehicle ids and log entries are written to
        /// it directly, while plain text fields are copied in only by `UebernehmeFelder`.
        /// </summary>
        private readonly Einsatz _einsatz;
        /// <summary>
        /// Read once when the window is created; every lookup, proposal, alarm and save in this
        /// window goes through this instance.
        /// </summary>
        private readonly AppState _state = AppState.Aktuell;
        /// <summary>
        /// Fills the address bars whenever an address is set; with no address the bars are
        /// transparent.
        /// </summary>
        private static readonly SolidColorBrush GruenerBalken =
            new((Color)ColorConverter.ConvertFromString("#7FC241"));
        /// <summary>
        /// Dirty flag shown as " *" in the title. Saving, the alarm, the close prompt and the
        /// deferred reset after loading all clear it.
        /// </summary>
        private bool _geaendert;
        /// <summary>
        /// True only while `LadeFelder` runs. The SelectionChanged handlers wired in XAML still
        /// fire while the fields are filled, and this flag stops them from marking the incident
        /// changed.
        /// </summary>
        private bool _laedt;
        /// <summary>
        /// Kilometres per vehicle id, held only by this window and read by `Zeile` for the distance
        /// column. `Disponiere` replaces it as a whole; Nachdispo merges into it.
        /// </summary>
        private Dictionary<int, double> _entfernung = new();

        public EinsatzMaske(Einsatz einsatz, bool neu)
        {
            InitializeComponent();
            // A new incident is edited in place. An existing one is edited through the object
            // returned by `Kopie()`, and the stored incident gets the window's state only through
            // `Speichere`.
            _einsatz = neu ? einsatz : einsatz.Kopie();

            StichwortAuswahl.ItemsSource = StichwortListe.Alle;
            // The `AdressFeld` objects are not kept in a field. This form only hands over the
            // controls, a getter and a setter; the setter stores the picked address, repaints the
            // address bars and marks the incident changed.
            new AdressFeld(this, OrtEingabe, OrtPopup, OrtListe, OrtHinweis,
                () => _einsatz.EinsatzAdresse,
                a => { _einsatz.EinsatzAdresse = a; ZeigeAdressen(); Geaendert(); });
            // Same as the incident location, but a non-empty `Objekt` on the picked address also
            // overwrites the `Zielobjekt` field. An empty `Objekt` leaves the typed text alone.
            new AdressFeld(this, ZielEingabe, ZielPopup, ZielListe, ZielHinweis,
                () => _einsatz.ZielAdresse,
                a => { _einsatz.ZielAdresse = a; if (a.Objekt.Length > 0) Zielobjekt.Text = a.Objekt; ZeigeAdressen(); Geaendert(); });

            // Runs before the TextChanged handler below is added, so filling text boxes here never
            // reaches `Feld_Geaendert`.
            LadeFelder();

            // Änderungen in allen Eingabefeldern → Vorgang gilt als geändert
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) =>
            {
                // TextChanged bubbles up from every text box in the window, including the editable
                // Stichwort box. The address search boxes only hold search text, and a log note
                // only counts once it is entered through `DokuEintragen`.
                if (e.OriginalSource == OrtEingabe || e.OriginalSource == ZielEingabe
                    || e.OriginalSource == DokuText) return; // nur Adressausfüllen/Dokumentation, Vorgang unverändert
                Feld_Geaendert(s, e);
            }));
            // Ctrl+S saves from anywhere in the window without leaving the current field.
            InputBindings.Add(new KeyBinding(new RelayCommand(() => Speichern()),
                Key.S, ModifierKeys.Control));
            Loaded += (_, _) =>
            {
                // Focus starts in the address search. The reset is queued at ContextIdle so that
                // it runs after the change events raised while the window settles.
                OrtEingabe.Focus();
                // Feldinhalte beim Laden zählen nicht als Änderung
                Dispatcher.BeginInvoke(new Action(() => { _geaendert = false; AktualisiereLeiste(); }),
                    System.Windows.Threading.DispatcherPriority.ContextIdle);
            };
        }

        public int Nr => _einsatz.Nr;

        // ---------------------------------------------------------------- Felder

        private void LadeFelder()
        {
            _laedt = true;
            VorgangNr.Text = _einsatz.Nr.ToString();
            VorgangZeit.Text = _einsatz.Angelegt.ToString("dd.MM.yy HH:mm:ss");
            Zusatzinfo.Text = _einsatz.Zusatzinfo;
            Querstrasse.Text = _einsatz.Querstrasse;
            // `Finde` resolves the stored code to a list entry. If it is unknown, the raw text is
            // shown in the editable box so that saving keeps it unchanged.
            StichwortAuswahl.SelectedItem = StichwortListe.Finde(_einsatz.Stichwort);
            if (StichwortAuswahl.SelectedItem == null) StichwortAuswahl.Text = _einsatz.Stichwort;
            Ereignis.Text = _einsatz.Ereignis;
            MeldenderName.Text = _einsatz.MeldenderName;
            MeldenderVorname.Text = _einsatz.MeldenderVorname;
            MeldenderTelefon.Text = _einsatz.MeldenderTelefon;
            PatientName.Text = _einsatz.PatientName;
            PatientVorname.Text = _einsatz.PatientVorname;
            PatientAlter.Text = _einsatz.PatientAlter;
            // Index 0 is the empty item. For example "divers" selects index 3, while any text not
            // listed here falls to 0 and is written back as "" on the next save.
            PatientGeschlecht.SelectedIndex = _einsatz.PatientGeschlecht switch
            {
                "männlich" => 1,
                "weiblich" => 2,
                "divers" => 3,
                _ => 0
            };
            Erkrankung.Text = _einsatz.Erkrankung;
            Zielobjekt.Text = _einsatz.Zielobjekt;
            // `ZeigeFahrzeuge` also refreshes the title and status bar. Because `_laedt` is still
            // true at this point, none of these steps marks the incident changed.
            ZeigeAdressen();
            ZeigeStichwortInfo();
            ZeigeFahrzeuge();
            _laedt = false;
        }

        /// <summary>
        /// Copies the form text back into `_einsatz`, trimmed. Addresses are not part of this
        /// because the address callbacks store them immediately.
        /// </summary>
        private void UebernehmeFelder()
        {
            _einsatz.Zusatzinfo = Zusatzinfo.Text.Trim();
            _einsatz.Querstrasse = Querstrasse.Text.Trim();
            // A selected list entry wins. Otherwise whatever was typed is kept, even if it matches
            // no keyword; `Alarm_Click` rejects that case later.
            _einsatz.Stichwort = (StichwortAuswahl.SelectedItem as Stichwort)?.Code
                ?? StichwortAuswahl.Text.Trim();
            _einsatz.Ereignis = Ereignis.Text.Trim();
            _einsatz.MeldenderName = MeldenderName.Text.Trim();
            _einsatz.MeldenderVorname = MeldenderVorname.Text.Trim();
            _einsatz.MeldenderTelefon = MeldenderTelefon.Text.Trim();
            _einsatz.PatientName = PatientName.Text.Trim();
            _einsatz.PatientVorname = PatientVorname.Text.Trim();
            _einsatz.PatientAlter = PatientAlter.Text.Trim();
            // The first, empty item yields "", so clearing the choice stores an empty string.
            _einsatz.PatientGeschlecht = (PatientGeschlecht.SelectedItem as ComboBoxItem)?.Content as string ?? "";
            _einsatz.Erkrankung = Erkrankung.Text.Trim();
            _einsatz.Zielobjekt = Zielobjekt.Text.Trim();
        }

        private void ZeigeAdressen()
        {
            var ort = _einsatz.EinsatzAdresse;
            EinsatzOrtText.Text = ort?.Anzeige ?? "";
            // The hint is only reset when no address is set; with an address the hint text is left
            // as it is.
            EinsatzOrtBalken.Background = ort != null ? GruenerBalken : Brushes.Transparent;
            if (ort == null)
                OrtHinweis.Text = "Adresse eintippen – Vorschläge erscheinen sofort. "
                                  + "Strg+Enter öffnet die Ortserfassung.";

            var ziel = _einsatz.ZielAdresse;
            ZielOrtText.Text = ziel?.Anzeige ?? "";
            ZielOrtBalken.Background = ziel != null ? GruenerBalken : Brushes.Transparent;
        }

        private void ZeigeStichwortInfo()
        {
            var s = StichwortAuswahl.SelectedItem as Stichwort;
            if (s == null) { StichwortInfo.Text = ""; return; }
            // Optional parts are added only when they carry a value. For example `Atemschutz` 4
            // adds "AGT: 4", while 0 leaves that part out.
            var teile = new List<string>
            {
                "Beispiel: " + s.Beispiel,
                "Fahrzeuge: " + _state.FahrzeugText(s)
            };
            if (s.TaktischeEinheit.Length > 0) teile.Add("Takt. Einheit: " + s.TaktischeEinheit);
            if (s.Loeschmittel.Length > 0) teile.Add("Löschmittel: " + s.Loeschmittel);
            if (s.Atemschutz > 0) teile.Add($"AGT: {s.Atemschutz}");
            if (s.MonitorText.Length > 0) teile.Add("Monitor: " + s.MonitorText);
            StichwortInfo.Text = string.Join("   ·   ", teile);
        }

        private void ZeigeFahrzeuge()
        {
            // Ids that `FahrzeugMitId` does not resolve are dropped here. The chip list can
            // therefore be shorter than the "Dispo-Zeilen" count, which counts raw ids.
            var liste = _einsatz.FahrzeugIds
                .Select(_state.FahrzeugMitId)
                .Where(f => f != null)
                .ToList();
            FzZuordnung.ItemsSource = liste;
            FzLeer.Visibility = liste.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            AktualisiereLeiste();
        }

        private void AktualisiereLeiste()
        {
            Title = $"Vorgang: {_einsatz.Nr}{(_geaendert ? " *" : "")}";
            LeisteVorgang.Text = $"Vorgang: {_einsatz.Nr}{(_geaendert ? " · geändert" : "")}";
            LeisteDispo.Text = $"Dispo-Zeilen: {_einsatz.FahrzeugIds.Count}";
            // Status lines are counted on the stored incident, not on `_einsatz`, so the count
            // shows 0 until the incident has been saved once.
            var gespeichert = _state.EinsatzMitNr(_einsatz.Nr);
            LeisteStatus.Text = $"Status-Zeilen: {gespeichert?.Statuszeiten.Count ?? 0}";
        }

        private void Geaendert()
        {
            // Ignored while loading, so only user actions set the dirty flag.
            if (_laedt) return;
            _geaendert = true;
            AktualisiereLeiste();
        }

        private void Feld_Geaendert(object sender, RoutedEventArgs e) => Geaendert();

        private void Stichwort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Handling it keeps the selection event from bubbling further up to the tab control's
            // SelectionChanged handler.
            e.Handled = true; // Ereignis ist aus einem Template-Bereich gestiegen
            ZeigeStichwortInfo();
            // The info line follows the selection even while loading. The dirty flag and clearing
            // the missing-vehicle hint apply only to user changes.
            if (_laedt) return;
            Geaendert();
            ZeigeVorschlagHinweis("");
        }

        // ---------------------------------------------------------------- Disposition

        private void Disponieren_Click(object sender, RoutedEventArgs e) => Disponiere(false);
        private void Routing_Click(object sender, RoutedEventArgs e) => Disponiere(true);

        private void Disponiere(bool routing)
        {
            // Checks run in a fixed order: already alarmed, keyword missing, information keyword,
            // and for routing a missing map point. Each of these ends before any proposal is
            // requested.
            if (_einsatz.Alarmzeit != null) // bereits alarmiert → nachdisponieren
            {
                OeffneDisposition();
                DispoHinweis.Text = "Der Einsatz ist schon alarmiert – zum Nachalarmieren "
                    + "Fahrzeuge aus dem Tableau hierher ziehen oder dort doppelklicken.";
                return;
            }
            // The keyword is read from the combo box itself because `UebernehmeFelder` has not run
            // yet. `_einsatz.Stichwort` may still hold the value from the last save.
            var stichwort = StichwortListe.Finde((StichwortAuswahl.SelectedItem as Stichwort)?.Code
                                                  ?? StichwortAuswahl.Text.Trim());
            if (stichwort == null)
            {
                Meldung.Show(this, "Bitte zuerst ein Stichwort wählen.", routing ? "Routing" : "Disponieren");
                StichwortAuswahl.Focus();
                return;
            }
            // Information keywords only show the Disposition tab, and `ZeigeDisposition` then
            // disables the alarm button.
            if (stichwort.IstInformation)
            {
                OeffneDisposition();
                return; // Informationen: nichts zu disponieren, nichts zu alarmieren
            }

            FahrzeugVorschlag vorschlag;
            if (routing)
            {
                // Both `Lat` and `Lon` must hold a value. A missing address or either missing
                // coordinate leads to the message instead of a routing call.
                if (_einsatz.EinsatzAdresse?.Lat is not double lat || _einsatz.EinsatzAdresse.Lon is not double lon)
                {
                    Meldung.Show(this,
                        "Für das Routing braucht der Einsatzort einen Punkt auf der Karte.\n"
                        + "Bitte zuerst eine Adresse aus den Vorschlägen übernehmen oder die Ortserfassung nutzen.",
                        "Routing");
                    return;
                }
                vorschlag = _state.Routing(stichwort, lat, lon);
            }
            else
            {
                vorschlag = _state.Vorschlag(stichwort);
            }

            // The question is asked only when vehicles are already disposed and the proposal
            // differs as a set. For example {7,3} against a proposal of {3,7} compares equal after
            // sorting and is replaced silently, whereas {3} against {3,7} asks first.
            if (_einsatz.FahrzeugIds.Count > 0 && !_einsatz.FahrzeugIds.OrderBy(i => i)
                                                              .SequenceEqual(vorschlag.Ids.OrderBy(i => i)))
            {
                var neu = vorschlag.Ids.Count > 0 ? _state.EinsatzmittelText(vorschlag.Ids) : "keine freien Fahrzeuge";
                if (Meldung.Show(this,
                        "Bisher disponiert: " + _state.EinsatzmittelText(_einsatz.FahrzeugIds)
                        + "\n\nDurch den neuen Vorschlag ersetzen?\n" + neu,
                        routing ? "Routing" : "Disponieren",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    // Answering No keeps the old vehicles, `_entfernung` and the log untouched and
                    // only shows the tab.
                    OeffneDisposition();
                    return;
                }
            }

            _einsatz.FahrzeugIds = vorschlag.Ids;
            // Overwritten even for a plain proposal, so distances from an earlier routing
            // disappear after a later proposal.
            _entfernung = vorschlag.Entfernung;
            var quelle = routing ? "Routing" : vorschlag.AusAao ? "AAO" : "Vorschlag";
            // Kilometres are appended only for routing, with one decimal in the current culture;
            // for example a vehicle 2.35 km away shows as its call sign followed by "(2.4 km)".
            var namen = string.Join(", ", vorschlag.Ids.Select(_state.FahrzeugMitId).OfType<Fahrzeug>()
                .Select(f => routing && _entfernung.TryGetValue(f.Id, out var km)
                                 ? $"{f.Funkrufname} ({km:0.0} km)" : f.Funkrufname));
            _einsatz.Protokoll.Add(new ProtokollEintrag
            {
                Text = $"{quelle} {stichwort.Code}: {(namen.Length > 0 ? namen : "keine freien Fahrzeuge")}"
            });
            // Missing vehicles get their own log line after the vehicle line.
            if (vorschlag.Fehlt.Count > 0)
                _einsatz.Protokoll.Add(new ProtokollEintrag { Text = $"{quelle} {stichwort.Code}: {vorschlag.FehltText}" });
            Geaendert();
            ZeigeVorschlagHinweis(vorschlag.FehltText);
            ZeigeFahrzeuge();
            // `OeffneDisposition` hides `DispoFehlt` and rewrites `DispoHinweis`, so both are
            // filled in below, after it, or they would be lost.
            OeffneDisposition();

            var hinweiseZeile = new List<string>();
            if (vorschlag.Fehlt.Count > 0) hinweiseZeile.Add(vorschlag.FehltText + " – bitte von Hand ergänzen.");
            hinweiseZeile.AddRange(vorschlag.Hinweise);
            DispoFehlt.Text = string.Join("\n", hinweiseZeile);
            DispoFehlt.Visibility = hinweiseZeile.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The routing note is placed in front of the hint that `ZeigeDisposition` has just
            // written.
            if (routing)
                DispoHinweis.Text = "Routing nach Luftlinie vom Standort der Wache zum Einsatzort. "
                                    + DispoHinweis.Text;
        }

        // ---------------------------------------------------------------- Nachdisposition

        private void Nachdispo_Click(object sender, RoutedEventArgs e)
        {
            var ort = _einsatz.EinsatzAdresse;
            (double, double)? einsatzPunkt = ort?.Lat is double lat && ort.Lon is double lon ? (lat, lon) : null;
            // `ToList()` hands the dialog its own list, so it cannot change `FahrzeugIds` while it
            // is open.
            var dlg = new NachdispoFenster(_einsatz.Nr, _einsatz.FahrzeugIds.ToList(), einsatzPunkt)
            { Owner = this };
            // Cancelling, or closing without a proposal, changes nothing.
            if (dlg.ShowDialog() != true || dlg.Ergebnis is not FahrzeugVorschlag nach) return;

            // Nachgemeldete Fahrzeuge: alte Disposition bleibt, neue kommt dazu
            foreach (var id in nach.Ids.Where(id => !_einsatz.FahrzeugIds.Contains(id)))
                _einsatz.FahrzeugIds.Add(id);
            // Distances are merged: new values overwrite the same id and all other entries stay.
            foreach (var (id, km) in nach.Entfernung) _entfernung[id] = km;

            // Unlike `Disponiere`, kilometres are shown whenever the dialog supplies them. The
            // list covers every id returned, including ones that were already disposed.
            var namen = string.Join(", ", nach.Ids.Select(_state.FahrzeugMitId).OfType<Fahrzeug>()
                .Select(f => nach.Entfernung.TryGetValue(f.Id, out var km)
                                 ? $"{f.Funkrufname} ({km:0.0} km)" : f.Funkrufname));
            _einsatz.Protokoll.Add(new ProtokollEintrag
            {
                Text = "Nachdispo " + dlg.Anforderung + ": " + namen
            });
            if (nach.Fehlt.Count > 0)
                _einsatz.Protokoll.Add(new ProtokollEintrag
                {
                    Text = "Nachdispo " + dlg.Anforderung + ": " + nach.FehltText
                });
            // Same order as in `Disponiere`: the tab is rebuilt first, then the missing-vehicle
            // text and the hint prefix are set on top.
            Geaendert();
            ZeigeFahrzeuge();
            OeffneDisposition();

            var zeile = new List<string>();
            if (nach.Fehlt.Count > 0) zeile.Add(nach.FehltText);
            zeile.AddRange(nach.Hinweise);
            DispoFehlt.Text = string.Join("\n", zeile);
            DispoFehlt.Visibility = zeile.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            DispoHinweis.Text = "Nachdispo " + dlg.Anforderung + " vorgemerkt – mit „Alarm“ alarmieren. "
                                + DispoHinweis.Text;
        }

        private void OeffneDisposition()
        {
            // The missing-vehicle text belongs to the action just finished, so it is hidden before
            // the callers fill it again.
            DispoFehlt.Visibility = Visibility.Collapsed;
            // Switching the tab triggers `ZeigeDisposition` through `Reiter_SelectionChanged`;
            // calling it directly only when the tab is already open means it runs once either way.
            if (Reiter.SelectedItem != ReiterDisposition)
                Reiter.SelectedItem = ReiterDisposition; // landet über den Reiterwechsel in ZeigeDisposition
            else
                ZeigeDisposition();
        }

        private void ZeigeVorschlagHinweis(string text)
        {
            // This hint sits on the Einsatz tab. An empty text hides it, which is how a keyword
            // change clears a stale shortage.
            VorschlagHinweis.Text = text.Length > 0 ? text + " – bitte von Hand ergänzen (Tableau)." : "";
            VorschlagHinweis.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Reiter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != Reiter) return; // Ereignis einer eingebetteten Liste
            // Each tab is rebuilt on entry, so what it shows is current as of the switch; the
            // Einsatz tab needs no rebuild.
            if (Reiter.SelectedItem == ReiterDisposition) ZeigeDisposition();
            else if (Reiter.SelectedItem == ReiterAlarmierung) ZeigeAlarmierung();
            else if (Reiter.SelectedItem == ReiterStatuszeiten) ZeigeStatuszeiten();
            else if (Reiter.SelectedItem == ReiterDokumentation) ZeigeDokumentation();
        }

        private void ZeigeDokumentation()
        {
            // Assigning the same list again would not change the property, so it is cleared first
            // to make the grid read the list again after an entry was added.
            DokuGrid.ItemsSource = null;
            DokuGrid.ItemsSource = _einsatz.Dokumentation;
            if (_einsatz.Dokumentation.Count > 0)
                DokuGrid.ScrollIntoView(_einsatz.Dokumentation[^1]);
            DokuUhr.Text = $"{_einsatz.Dokumentation.Count} Einträge";
            // Focus is deferred to Input priority so it lands after the tab switch has finished.
            Dispatcher.BeginInvoke(new Func<bool>(() => DokuText.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }

        // Strg+Enter trägt die eingetippte Meldung als Zeile mit Zeit ein
        private void DokuEintragen_Click(object sender, RoutedEventArgs e) => DokuEintragen();

        private void DokuText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Requires exactly Ctrl; plain Enter still adds a line break because the box accepts
            // returns, and `Handled` stops Ctrl+Enter from inserting one.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                DokuEintragen();
                e.Handled = true;
            }
        }

        private void DokuEintragen()
        {
            var text = DokuText.Text.Trim();
            // Empty or whitespace-only text is ignored.
            if (text.Length == 0) return;
            // Stamped with local time when entered, not when the incident is saved.
            _einsatz.Dokumentation.Add(new DokuEintrag { Zeit = DateTime.Now, Text = text });
            DokuText.Clear();
            Geaendert();
            ZeigeDokumentation();
        }

        /// <summary>
        /// Builds one grid row. The distance is empty when no value is known, and `AlarmZeit` is
        /// null until the vehicle appears in `Alarmierungen`.
        /// </summary>
        private DispoZeile Zeile(Fahrzeug f) => new ()
        {
            Fahrzeug = f,
            WacheName = _state.WacheVon(f)?.Name ?? "",
            EntfernungText = _entfernung.TryGetValue(f.Id, out var km) ? $"{km:0.0} km" : "",
            AlarmZeit = _einsatz.Alarmierungen.FirstOrDefault(a => a.FahrzeugId == f.Id)?.Zeit
        };

        private void ZeigeDisposition()
        {
            // Unresolved ids are skipped. Within the same `Vorgemerkt` group, rows without an
            // alarm time sort before alarmed ones, and alarmed rows run from the earliest time.
            var zeilen = _einsatz.FahrzeugIds.Select(_state.FahrzeugMitId).OfType<Fahrzeug>()
                .Select(Zeile)
                .OrderByDescending(z => z.Vorgemerkt)   // zum Alarm vorgemerkte nach oben
                .ThenBy(z => z.AlarmZeit)
                .ToList();
            DispoGrid.ItemsSource = zeilen;

            var information = StichwortListe.Finde(
                (StichwortAuswahl.SelectedItem as Stichwort)?.Code ?? StichwortAuswahl.Text.Trim())?.IstInformation == true;
            var vorgemerkt = zeilen.Count(z => z.Vorgemerkt);
            // The alarm needs at least one marked vehicle, and removing only applies to marked
            // rows.
            AlarmKnopf.IsEnabled = !information && vorgemerkt > 0;
            DispoLoeschenKnopf.IsEnabled = vorgemerkt > 0;
            DispoHinweis.Text = information
                ? "Informationen werden nicht alarmiert."
                : zeilen.Count == 0
                    ? "Fahrzeuge aus dem Tableau hierher ziehen oder im Tableau doppelklicken."
                    : vorgemerkt > 0
                        ? $"{vorgemerkt} Fahrzeug(e) zum Alarm vorgemerkt · weitere aus dem Tableau hierher ziehen oder dort doppelklicken"
                        : "Alle disponierten Fahrzeuge sind alarmiert · zum Nachalarmieren weitere aus dem Tableau hierher ziehen";
        }

        /// <summary>
        /// Fahrzeug aus dem Tableau hierher ziehen oder dort doppelklicken.
        /// </summary>
        public void NimmFahrzeug(Fahrzeug f)
        {
            // The tab switch rebuilds the grid before the checks, so the hint set below is not
            // overwritten.
            if (Reiter.SelectedItem != ReiterDisposition) Reiter.SelectedItem = ReiterDisposition;
            // The duplicate check comes first, so a vehicle already listed here gets that message
            // and not the availability message.
            if (_einsatz.FahrzeugIds.Contains(f.Id))
            {
                ZeigeDisposition();
                DispoHinweis.Text = f.Funkrufname + " ist bereits disponiert.";
                return;
            }
            // A vehicle must be free by its status and bound to no incident; the message names the
            // incident number when there is one.
            if (!Fms.IstFrei(f.Status) || f.EinsatzNr != null)
            {
                ZeigeDisposition();
                DispoHinweis.Text = f.EinsatzNr is int nr
                    ? $"{f.Funkrufname} ist im Einsatz {nr} und kann nicht disponiert werden."
                    : $"{f.Funkrufname} ist nicht verfügbar (Status {f.Status} · {f.StatusText}).";
                return;
            }
            _einsatz.FahrzeugIds.Add(f.Id);
            _einsatz.Protokoll.Add(new ProtokollEintrag { Text = f.Funkrufname + " disponiert" });
            Geaendert();
            ZeigeFahrzeuge();      // Einsatzmittel-Leiste bleibt aktuell
            ZeigeDisposition();    // und direkt sichtbar, was gerade angekommen ist
        }

        private void Dispo_DragOver(object sender, DragEventArgs e)
        {
            // Only data carrying a `Fahrzeug` is accepted, shown as a copy.
            e.Effects = e.Data.GetDataPresent(typeof(Fahrzeug)) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Dispo_Drop(object sender, DragEventArgs e)
        {
            // `Activate` brings this window to the front after the drop.
            if (e.Data.GetData(typeof(Fahrzeug)) is Fahrzeug f) { NimmFahrzeug(f); Activate(); }
        }

        // Fahrzeug aus der Disposition entfernen
        private void DispoLoeschen_Click(object sender, RoutedEventArgs e) => LoescheMarkiertes();

        private void DispoGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Delete is handled here so the grid does not process the key itself.
            if (e.Key != Key.Delete) return;
            LoescheMarkiertes();
            e.Handled = true;
        }

        private void LoescheMarkiertes()
        {
            if (DispoGrid.SelectedItem is not DispoZeile zeile) return;
            // Only marked rows can be removed; alarmed vehicles stay listed until their status
            // releases them.
            if (!zeile.Vorgemerkt)
            {
                DispoHinweis.Text = zeile.Fahrzeug.Funkrufname
                    + " ist schon alarmiert und wird über den Status im Tableau wieder frei.";
                return;
            }
            _einsatz.FahrzeugIds.Remove(zeile.Fahrzeug.Id);
            _einsatz.Protokoll.Add(new ProtokollEintrag { Text = zeile.Fahrzeug.Funkrufname + " aus Disposition entfernt" });
            Geaendert();
            ZeigeFahrzeuge();
            ZeigeDisposition();
        }

        // ---------------------------------------------------------------- Alarmierung

        private void Alarm_Click(object sender, RoutedEventArgs e)
        {
            // Fields are copied first so the keyword check below sees what is typed now, not the
            // last saved value.
            UebernehmeFelder();
            var fehlt = new List<string>();
            if (_einsatz.EinsatzAdresse == null) fehlt.Add("Einsatzort");
            if (StichwortListe.Finde(_einsatz.Stichwort) == null) fehlt.Add("Stichwort");
            // All gaps are collected and shown together in one message instead of stopping at the
            // first one.
            if (_einsatz.Vorgemerkt.Count == 0) fehlt.Add("mindestens ein Fahrzeug mit „Alarm“");
            if (fehlt.Count > 0)
            {
                Meldung.Show(this, "Für den Alarm fehlt noch:\n\n• " + string.Join("\n• ", fehlt),
                    $"Vorgang {_einsatz.Nr}", bild: MessageBoxImage.Warning);
                return;
            }
            // Unlike `Speichern`, `Alarmiere` receives `_einsatz` itself and not a `Kopie()`. The
            // dirty flag is then cleared, and `ZeigeFahrzeuge` repaints the title.
            _state.Alarmiere(_einsatz);
            _geaendert = false;
            ZeigeFahrzeuge();
            Reiter.SelectedItem = ReiterAlarmierung;
        }

        private void ZeigeAlarmierung()
        {
            // Rows follow `Alarmierungen`; ids that do not resolve are skipped.
            var zeilen = _einsatz.Alarmierungen.Select(a => _state.FahrzeugMitId(a.FahrzeugId)).OfType<Fahrzeug>()
                .Select(Zeile)
                .OrderBy(z => z.AlarmZeit)                 // in der Reihenfolge der Alarmierung
                .ToList();
            AlarmiertGrid.ItemsSource = zeilen;
            AlarmierungHinweis.Text = zeilen.Count == 0
                ? "Noch nicht alarmiert. Fahrzeuge im Reiter Disposition mit dem roten Knopf „Alarm“ alarmieren."
                : $"Alarmiert: {zeilen.Count} Fahrzeug(e) · Erstalarm {_einsatz.Alarmzeit:dd.MM.yy HH:mm:ss}";
        }

        private void ZeigeStatuszeiten()
        {
            // Die Tableau-Statusmeldungen landen am gespeicherten Vorgang;
            // am offenen Formular sind sie erst nach dem Speichern sichtbar.
            var gespeichert = _state.EinsatzMitNr(_einsatz.Nr);
            // Newest entries come first. Without a stored incident, the window's own list is shown
            // instead.
            StatusGrid.ItemsSource = (gespeichert?.Statuszeiten ?? _einsatz.Statuszeiten)
                .OrderByDescending(s => s.Zeit).ToList();
            AktualisiereLeiste();
        }

        // ---------------------------------------------------------------- Adressen

        private void OrtErfassung_Click(object sender, RoutedEventArgs e)
            => OeffneOrtserfassung(OrtEingabe, einsatzort: true);

        private void ZielErfassung_Click(object sender, RoutedEventArgs e)
            => OeffneOrtserfassung(ZielEingabe, einsatzort: false);

        private void OeffneOrtserfassung(TextBox eingabe, bool einsatzort)
        {
            // The dialog receives the result of `Kopie()` rather than the current address, and
            // nothing is stored unless it is confirmed with a result.
            var vorlage = einsatzort ? _einsatz.EinsatzAdresse : _einsatz.ZielAdresse;
            var dlg = new OrtserfassungDialog(vorlage?.Kopie()) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Ergebnis is not Adresse adresse) return;
            if (einsatzort) _einsatz.EinsatzAdresse = adresse;
            else { _einsatz.ZielAdresse = adresse; if (adresse.Objekt.Length > 0) Zielobjekt.Text = adresse.Objekt; }
            // Clearing the search box does not mark the incident changed, because that box is
            // excluded from change tracking.
            eingabe.Clear();
            ZeigeAdressen();
            Geaendert();
        }

        // ---------------------------------------------------------------- Fenster

        private bool Speichern()
        {
            // Takes in the typed fields first. `Speichere` gets a `Kopie()`, so this window goes
            // on editing its own object after saving.
            UebernehmeFelder();
            _state.Speichere(_einsatz.Kopie());
            _geaendert = false;
            AktualisiereLeiste();
            return true;
        }

        private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();
        private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();

        public bool DarfSchliessen()
        {
            // Without changes the window closes without asking.
            if (!_geaendert) return true;
            var antwort = Meldung.Show(this, "Änderungen speichern?", $"Vorgang {_einsatz.Nr}",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (antwort == MessageBoxResult.Cancel) return false;
            // Answering No discards the edits: the flag is cleared and the window may close.
            if (antwort == MessageBoxResult.Yes) Speichern();
            _geaendert = false;          // ein zweites Nachfragen beim endgültigen Schließen entfällt
            return true;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The close button, the title bar and outside callers all end up here through `Close`,
            // so the prompt appears once per attempt.
            if (!DarfSchliessen()) e.Cancel = true;
        }
    }
}
