/*
 * Puts together a follow-up request for one incident by category or designation (each with a
 * count) or by station. Every change to a radio button, count box or selection runs Geaendert and
 * then Aktualisieren. Aktualisieren validates the input, asks _state.Nachdispo for a proposal and
 * fills the preview. The caller reads Ergebnis and Anforderung after the window closes with
 * DialogResult true. _bereit keeps the change handlers idle while the window is being built.
 */
using System.Windows;
using ELSjugend.Models;

namespace ELSjugend;

/// <summary>
/// Nachforderungs-Fenster: stellt die passenden freien Fahrzeuge zusammen,
/// wahlweise nach Kategorie, nach Bezeichnung (jeweils mit Anzahl) oder nach
/// Wache. Die Vorschau zeigt, welche Fahrzeuge vorgemerkt würden; alarmiert
/// wird danach mit dem Alarm-Knopf.
/// </summary>
public partial class NachdispoFenster : Window
{
    private readonly AppState _state = AppState.Aktuell;
    private readonly IReadOnlyCollection<int> _schonDisponiert;
    private readonly (double Lat, double Lon)? _ziel;
    /// <summary>
    /// InitializeComponent and the SelectedIndex assignments fire Checked, TextChanged and
    /// SelectionChanged. Without this guard, setting Wache.SelectedIndex last would switch the mode
    /// to Wache, and Aktualisieren would run on half-filled lists.
    /// </summary>
    private bool _bereit;

    /// <summary>
    /// Null whenever the current input is invalid, so it always matches what the preview shows.
    /// </summary>
    public FahrzeugVorschlag? Ergebnis { get; private set; }

    /// Die Anforderung als Text, z. B. „Wache …" oder „2× …".
    public string Anforderung { get; private set; } = "";

    public NachdispoFenster(int einsatzNr, IReadOnlyCollection<int> schonDisponiert, (double Lat, double Lon)? ziel)
    {
        InitializeComponent();
        _schonDisponiert = schonDisponiert;
        _ziel = ziel;
        Kopf.Text = $"Nachdispo – Vorgang {einsatzNr}";
        KopfHinweis.Text = ziel != null
            ? "Genommen werden die nächstgelegenen freien Fahrzeuge (Luftlinie vom Standort der Wache). Alarmiert wird danach mit dem Alarm-Knopf."
            : "Der Einsatzort hat keinen Kartenpunkt – genommen wird nach der Reihenfolge der Wachen. Alarmiert wird danach mit dem Alarm-Knopf.";

        // Auswahllisten aus allen Fahrzeugen und Wachen
        var alle = _state.AlleFahrzeuge.ToList();
        // Trimmed, blank entries dropped and duplicates merged without regard to case, so "LF" and
        // "lf" appear once under the first spelling met.
        Kategorie.ItemsSource = alle.Select(f => f.Kategorie.Trim()).Where(k => k.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k).ToList();
        Bezeichnung.ItemsSource = alle.Select(f => f.BezeichnungAnzeige.Trim()).Where(b => b.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(b => b).ToList();
        Wache.ItemsSource = _state.Wachen.ToList();
        Kategorie.SelectedIndex = Kategorie.Items.Count > 0 ? 0 : -1;
        Bezeichnung.SelectedIndex = Bezeichnung.Items.Count > 0 ? 0 : -1;
        Wache.SelectedIndex = Wache.Items.Count > 0 ? 0 : -1;

        _bereit = true;
        Aktualisieren();
        Loaded += (_, _) => Kategorie.Focus();
    }

    private void Geaendert(object sender, RoutedEventArgs e)
    {
        if (!_bereit) return;
        // wer etwas auswählt, wählt seinen Weg
        if (sender == Kategorie || sender == AnzahlKategorie) ArtKategorie.IsChecked = true;
        else if (sender == Bezeichnung || sender == AnzahlBezeichnung) ArtBezeichnung.IsChecked = true;
        else if (sender == Wache) ArtWache.IsChecked = true;
        Aktualisieren();
    }

    private void Aktualisieren()
    {
        // Reset first so every early return below leaves no stale proposal and a disabled
        // Vormerken button.
        Ergebnis = null;
        VormerkenKnopf.IsEnabled = false;
        Vorschau.Text = VorschauFehlt.Text = VorschauHinweis.Text = "";

        NachdispoArt art;
        string angabe;
        // Stays 1 in station mode, where no count is entered.
        int anzahl = 1;
        int? wacheId = null;

        if (ArtWache.IsChecked == true)
        {
            if (Wache.SelectedItem is not Wache w) { Vorschau.Text = "Bitte eine Wache wählen."; return; }
            art = NachdispoArt.Wache; angabe = w.Name; wacheId = w.Id;
            Anforderung = "Wache " + w.Name;
        }
        else
        {
            bool mitKategorie = ArtKategorie.IsChecked == true;
            art = mitKategorie ? NachdispoArt.Kategorie : NachdispoArt.Bezeichnung;
            // With an empty list, nothing is selected, so this gives "" and the check below stops.
            angabe = (mitKategorie ? Kategorie.SelectedItem : Bezeichnung.SelectedItem) as string ?? "";
            if (angabe.Length == 0) { Vorschau.Text = "Bitte eine Auswahl treffen."; return; }
            var anzahlText = (mitKategorie ? AnzahlKategorie : AnzahlBezeichnung).Text.Trim();
            // Accepts 1 to 20 after trimming. For example, " 3 " gives 3, while "0", "21" or "2a"
            // show the hint and stop.
            if (!int.TryParse(anzahlText, out anzahl) || anzahl < 1 || anzahl > 20)
            { Vorschau.Text = "Anzahl bitte als Zahl von 1 bis 20."; return; }
            // For example, count 3 with category "LF" gives "3× LF".
            Anforderung = $"{anzahl}× {angabe}";
        }

        var v = _state.Nachdispo(art, angabe, anzahl, wacheId, _schonDisponiert, _ziel);
        Ergebnis = v;
        // Ids that FahrzeugMitId does not resolve to a Fahrzeug are dropped. Vehicles with a
        // distance entry get it with one decimal, e.g. 12.34 becomes "12.3 km", using the current
        // culture's separator.
        Vorschau.Text = v.Ids.Count == 0 ? "Kein passendes freies Fahrzeug."
            : string.Join(", ", v.Ids.Select(_state.FahrzeugMitId).OfType<Fahrzeug>()
                .Select(f => v.Entfernung.TryGetValue(f.Id, out var km)
                    ? $"{f.Funkrufname} ({km:0.0} km)" : f.Funkrufname));
        VorschauFehlt.Text = v.FehltText;
        VorschauHinweis.Text = string.Join("\n", v.Hinweise);
        VormerkenKnopf.IsEnabled = v.Ids.Count > 0;
    }

    private void Vormerken_Click(object sender, RoutedEventArgs e)
    {
        // Guards against confirming without any proposed vehicle. Setting DialogResult closes the
        // window for the caller.
        if (Ergebnis is { Ids.Count: > 0 }) DialogResult = true;
    }
}
