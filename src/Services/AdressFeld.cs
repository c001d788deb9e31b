/*
 * Turns a text box, a popup list and a hint line into a type-ahead address search. Each text
 * change restarts a 300 ms timer. When the timer fires, SucheAsync cancels any running query, asks
 * AdressSuche for hits near the current operation site and fills the list. Keys in the box move
 * the selection, take over a hit or open the manual-entry dialog, and a click on a row also takes
 * a hit over. Every takeover goes through Uebernehme, which passes the address to the owner's
 * callback and resets the field.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ELSjugend.Models;

namespace ELSjugend.Services
{
    /// <summary>
    /// Adresssuche im Eingabefeld mit Trefferliste: Pfeiltasten blättern,
    /// Enter übernimmt, Escape schließt, Strg+Enter öffnet die Ortserfassung.
    /// </summary>
    public class AdressFeld
    {
        private readonly TextBox _eingabe;
        private readonly Popup _popup;
        private readonly ListBox _liste;
        private readonly TextBlock _hinweis;
        /// <summary>
        /// Debounce: typing "Markt" quickly sends a single request 300 ms after the last key
        /// instead of five.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _verzoegerung =
            new() { Interval = TimeSpan.FromMilliseconds(300) };
        private readonly Action<Adresse> _uebernehmen;
        private readonly Func<Adresse?> _aktuelleAdresse;
        private readonly Window _besitzer;
        private CancellationTokenSource? _abbruch;

        public AdressFeld(Window besitzer, TextBox eingabe, Popup popup, ListBox liste,
                          TextBlock hinweis, Func<Adresse?> aktuelleAdresse,
                          Action<Adresse> uebernehmen)
        {
            _besitzer = besitzer;
            _eingabe = eingabe;
            _popup = popup;
            _liste = liste;
            _hinweis = hinweis;
            _aktuelleAdresse = aktuelleAdresse;
            _uebernehmen = uebernehmen;

            _eingabe.TextChanged += (_, _) => { _verzoegerung.Stop(); _verzoegerung.Start(); };
            _eingabe.PreviewKeyDown += Eingabe_PreviewKeyDown;
            _eingabe.LostKeyboardFocus += (_, _) => _popup.IsOpen = false;
            _liste.PreviewMouseLeftButtonUp += Liste_Klick;
            // Stopped on tick, so the timer fires once per pause in typing.
            _verzoegerung.Tick += async (_, _) => { _verzoegerung.Stop(); await SucheAsync(); };
        }

        private async Task SucheAsync()
        {
            var eingabeKurz = _eingabe.Text.Trim();
            // Cancelled even for short input, so an answer still pending for longer text cannot
            // refill the list after the user deleted back below three characters; the old hits are
            // dropped too, so Enter cannot take one over.
            _abbruch?.Cancel();
            if (eingabeKurz.Length < 3)
            {
                _popup.IsOpen = false;
                _liste.ItemsSource = null;
                _hinweis.Text = "";
                return;
            }

            _abbruch = new CancellationTokenSource();
            var token = _abbruch.Token;
            _hinweis.Text = "Suche …";

            try
            {
                var treffer = await AdressSuche.SucheAsync(eingabeKurz, AppState.Aktuell.SuchLat, AppState.Aktuell.SuchLon, token);
                // A newer search or a takeover cancelled this query while it was awaited, so its
                // hits are stale and must not replace the list.
                if (token.IsCancellationRequested) return;

                _liste.ItemsSource = treffer;
                if (treffer.Count > 0)
                {
                    _liste.SelectedIndex = 0;
                    // Opens only while the box still has focus, so late hits do not pop up after
                    // the user has left the field.
                    _popup.IsOpen = _eingabe.IsKeyboardFocused;
                    _hinweis.Text = $"{treffer.Count} Treffer · Enter übernimmt · Strg+Enter Ortserfassung";
                }
                else
                {
                    _popup.IsOpen = false;
                    _hinweis.Text = "Keine Adresse gefunden · Strg+Enter für Ortserfassung";
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // neue Tastatureingabe – nichts zu melden
            }
            catch (Exception ex)
            {
                // Any other failure lands here. A TaskCanceledException that did not come from
                // this search's own token is HttpClient's timeout running out.
                _popup.IsOpen = false;
                var warum = ex is TaskCanceledException ? "Zeitüberschreitung" : ex.Message;
                _hinweis.Text = "Adresssuche nicht erreichbar (" + warum +
                                ") · Strg+Enter für Ortserfassung";
            }
        }

        private void Eingabe_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            int zeilen = _liste.Items.Count;
            switch (e.Key)
            {
                case Key.Escape:
                    _popup.IsOpen = false;
                    e.Handled = true;
                    break;

                case Key.Enter:
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    {
                        OeffneOrtserfassung();
                    }
                    else
                    {
                        var gewaehlt = _liste.SelectedItem as Adresse
                                       ?? (zeilen > 0 ? _liste.Items[0] as Adresse : null);
                        if (gewaehlt != null) Uebernehme(gewaehlt);
                    }
                    e.Handled = true;
                    break;

                case Key.Down when _popup.IsOpen && zeilen > 0:
                    // The selection wraps around: with 6 rows, Down from index 5 gives 0, and Up
                    // from 0 gives (0−1+6)%6 = 5. Adding zeilen keeps the operand non-negative,
                    // because C# % keeps the sign.
                    _liste.SelectedIndex = (_liste.SelectedIndex + 1) % zeilen;
                    _liste.ScrollIntoView(_liste.SelectedItem);
                    e.Handled = true;
                    break;

                case Key.Up when _popup.IsOpen && zeilen > 0:
                    _liste.SelectedIndex = (_liste.SelectedIndex - 1 + zeilen) % zeilen;
                    _liste.ScrollIntoView(_liste.SelectedItem);
                    e.Handled = true;
                    break;
            }
        }

        private void Liste_Klick(object sender, MouseButtonEventArgs e)
        {
            // Only a click on an element whose DataContext is an Adresse, meaning a row, takes a
            // hit over.
            if (e.OriginalSource is FrameworkElement quelle &&
                quelle.DataContext is Adresse a) Uebernehme(a);
        }

        /// <summary>
        /// The popup is closed, the search is cancelled and the timer is stopped before the
        /// callback, so no search result arrives after the takeover. Clear raises TextChanged,
        /// which restarts the timer, and the second Stop undoes that. The hits are dropped, so
        /// Enter in the empty field takes none over again.
        /// </summary>
        private void Uebernehme(Adresse a)
        {
            _popup.IsOpen = false;
            _abbruch?.Cancel();
            _verzoegerung.Stop();
            _uebernehmen(a.Kopie());
            _eingabe.Clear();
            _verzoegerung.Stop();
            _liste.ItemsSource = null;
            _hinweis.Text = "";
        }

        /// <summary>Ortserfassung öffnen – mit dem gewählten Treffer oder der Adresse aus dem Einsatz.</summary>
        public void OeffneOrtserfassung()
        {
            _popup.IsOpen = false;
            // The template is the selected hit, or else the owner's current address; if both are
            // null, the dialog starts empty.
            var vorlage = _liste.SelectedItem as Adresse ?? _aktuelleAdresse();
            var dlg = new OrtserfassungDialog(vorlage?.Kopie()) { Owner = _besitzer };
            // An accepted result goes through Uebernehme, so the field resets as it does for a
            // list hit.
            if (dlg.ShowDialog() == true && dlg.Ergebnis != null) Uebernehme(dlg.Ergebnis);
        }
    }
}
