/*
 * Lets the user edit an ordered list of dispatch rules for each keyword that is not an information
 * keyword, and saves all of them at once. The constructor builds one row per keyword holding
 * copies of the stored rules, so edits stay in the dialog until Speichern_Click passes fresh
 * copies of every row's rules to the shared state. Selecting a keyword calls ZeigeRegeln. Every
 * edit handler calls it again afterwards to redraw the rules, reselect the affected one and
 * recompute the preview of free vehicles. Filtering only changes which of the same row objects are
 * visible, so edits survive it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ELSjugend.Models;

namespace ELSjugend;

/// <summary>
/// Gibt zu jedem Stichwort an, welche Einsatzmittel ausrücken.
/// </summary>
public partial class AaoFenster : Window
{
    private readonly AppState _state = AppState.Aktuell;
    /// <summary>
    /// Holds every keyword row regardless of the filter, and Speichern_Click reads all of them.
    /// </summary>
    private readonly List<AaoStichwortZeile> _zeilen;

    public AaoFenster()
    {
        InitializeComponent();

        _zeilen = StichwortListe.Alle.Where(s => !s.IstInformation)
            .Select(s => new AaoStichwortZeile { Stichwort = s }).ToList();
        foreach (var zeile in _zeilen)
        {
            // Copies the stored rules so that cancelling leaves the state's rules unchanged.
            zeile.Regeln.AddRange(_state.AaoFuer(zeile.Code).Select(r => r.Kopie()));
            zeile.Auffrischen(_state.Wachen);
        }

        // Fahrzeugtypen und Wachen für die Regel-Eingabe
        var eigene = _state.AlleFahrzeuge.Select(f => f.Kategorie.Trim())
            .Where(k => k.Length > 0).Distinct().OrderBy(k => k).ToList();
        // Categories of existing vehicles come first and sorted, then the remaining entries from
        // the settings list. A category is preselected only when a vehicle uses it.
        NeuKategorie.ItemsSource = eigene.Concat(EinstellungenFenster.Kategorien.Where(k => !eigene.Contains(k))).ToList();
        if (eigene.Count > 0) NeuKategorie.SelectedIndex = 0;

        var wachen = _state.Wachen.Select(w => new AaoWacheWahl(w.Id, w.Name)).ToList();
        // The leading entry with a null Id means any station, and a null WacheId is stored as such
        // in the rule.
        NeuAusWache.ItemsSource = new[] { new AaoWacheWahl(null, "allen Wachen") }.Concat(wachen).ToList();
        NeuAusWache.SelectedIndex = 0;
        NeuWache.ItemsSource = wachen;
        if (wachen.Count > 0) NeuWache.SelectedIndex = 0;

        Filtern();
        Loaded += (_, _) => Suche.Focus();
    }

    private AaoStichwortZeile? Gewaehlt => Stichworte.SelectedItem as AaoStichwortZeile;

    private void Filter_Geaendert(object sender, RoutedEventArgs e) => Filtern();

    private void Filtern()
    {
        // Returns while the list box field is not yet assigned, which can happen if a filter event
        // fires during InitializeComponent.
        if (Stichworte is null) return;
        var such = Suche.Text.Trim();
        var nurEigene = NurEigene.IsChecked == true;
        var gewaehlt = Gewaehlt;

        // The space-stripped comparison lets a search for "B2" match a code written "B 2", and the
        // reverse.
        var liste = _zeilen.Where(z => (!nurEigene || z.HatAao)
            && (such.Length == 0 || z.Code.Contains(such, StringComparison.OrdinalIgnoreCase)
                || z.Code.Replace(" ", "").Contains(such.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)
                || z.Beispiel.Contains(such, StringComparison.OrdinalIgnoreCase))).ToList();

        Stichworte.ItemsSource = liste;
        // Replacing ItemsSource drops the selection, so it is restored when the row is still
        // visible. Otherwise the editor falls back to the placeholder.
        if (gewaehlt is not null && liste.Contains(gewaehlt)) Stichworte.SelectedItem = gewaehlt;
    }

    private void Stichworte_SelectionChanged(object sender, SelectionChangedEventArgs e) => ZeigeRegeln();

    /// <summary>
    /// auswahl is the rule index to select after the rebuild, and -1 selects none.
    /// </summary>
    private void ZeigeRegeln(int auswahl = -1)
    {
        var zeile = Gewaehlt;
        Bearbeitung.IsEnabled = zeile is not null;
        if (zeile is null)
        {
            KopfStichwort.Text = "Stichwort links auswählen";
            KopfStandard.Text = "";
            RegelListe.ItemsSource = null;
            Vorschau.Text = VorschauFehlt.Text = "";
            return;
        }

        KopfStichwort.Text = zeile.Code + " – " + zeile.Beispiel;
        KopfStandard.Text = "Stichwortliste: " + zeile.Stichwort.FahrzeugText;
        // Wraps each rule in an object with a Text property for DisplayMemberPath. List positions
        // match zeile.Regeln, so SelectedIndex can be used as a rule index.
        RegelListe.ItemsSource = zeile.Regeln.Select(r => new { Text = r.Text(_state.Wachen) }).ToList();
        if (auswahl >= 0 && auswahl < zeile.Regeln.Count) RegelListe.SelectedIndex = auswahl;
        RegelLeer.Visibility = zeile.HatAao ? Visibility.Collapsed : Visibility.Visible;

        zeile.Auffrischen(_state.Wachen);
        // The preview uses the unsaved rules currently in the row.
        var vorschlag = _state.Vorschlag(zeile.Stichwort, zeile.Regeln);
        Vorschau.Text = vorschlag.Ids.Count == 0 ? "Keine freien Fahrzeuge." : _state.EinsatzmittelText(vorschlag.Ids);
        VorschauFehlt.Text = vorschlag.FehltText;
    }

    private void TypDazu_Click(object sender, RoutedEventArgs e)
    {
        var zeile = Gewaehlt;
        if (zeile is null) return;
        var kategorie = NeuKategorie.Text.Trim();
        if (kategorie.Length == 0) { Fehlertext.Text = "Bitte einen Fahrzeugtyp (Kategorie) wählen."; return; }
        if (!int.TryParse(NeuAnzahl.Text.Trim(), out var anzahl) || anzahl < 1 || anzahl > 20)
        { Fehlertext.Text = "Anzahl bitte als Zahl von 1 bis 20."; return; }
        // An unknown category is still added, and the user only gets a hint.
        Fehlertext.Text = _state.AlleFahrzeuge.Any(f => string.Equals(f.Kategorie.Trim(), kategorie, StringComparison.OrdinalIgnoreCase))
            ? ""
            : $"Hinweis: Kein Fahrzeug hat die Kategorie „{kategorie}“ – sie wird nie besetzt (siehe Einstellungen → Fahrzeuge).";
        var wacheId = (NeuAusWache.SelectedItem as AaoWacheWahl)?.Id;

        zeile.Regeln.Add(new AaoRegel { Stichwort = zeile.Code, Art = AaoArt.Fahrzeugtyp, Kategorie = kategorie, Anzahl = anzahl, WacheId = wacheId });
        ZeigeRegeln(zeile.Regeln.Count - 1);
    }

    private void WacheDazu_Click(object sender, RoutedEventArgs e)
    {
        var zeile = Gewaehlt;
        if (zeile is null) return;
        // The pattern needs a non-null Id.
        if (NeuWache.SelectedItem is not AaoWacheWahl { Id: { } id })
        { Fehlertext.Text = "Bitte eine Wache wählen."; return; }
        // Only whole-station rules are checked for duplicates, while vehicle-type rules may
        // repeat.
        if (zeile.Regeln.Any(r => r.Art == AaoArt.Wache && r.WacheId == id))
        { Fehlertext.Text = "Diese Wache steht schon in der AAO."; return; }

        Fehlertext.Text = "";
        zeile.Regeln.Add(new AaoRegel { Stichwort = zeile.Code, Art = AaoArt.Wache, WacheId = id });
        ZeigeRegeln(zeile.Regeln.Count - 1);
    }

    private void Entfernen_Click(object sender, RoutedEventArgs e)
    {
        var zeile = Gewaehlt;
        if (zeile is null || RegelListe.SelectedIndex < 0) return;
        var i = RegelListe.SelectedIndex;
        zeile.Regeln.RemoveAt(i);
        // Removing index 2 of three rules selects the new last rule at index 1. Removing the only
        // rule gives -1, which selects nothing.
        ZeigeRegeln(Math.Min(i, zeile.Regeln.Count - 1));
    }

    private void Hoch_Click(object sender, RoutedEventArgs e) => Verschiebe(-1);
    private void Runter_Click(object sender, RoutedEventArgs e) => Verschiebe(1);

    private void Verschiebe(int richtung)
    {
        var zeile = Gewaehlt;
        if (zeile is null) return;
        var i = RegelListe.SelectedIndex;
        var j = i + richtung;
        // For example, moving the top rule up gives j = -1 and does nothing.
        if (i < 0 || j < 0 || j >= zeile.Regeln.Count) return;
        (zeile.Regeln[i], zeile.Regeln[j]) = (zeile.Regeln[j], zeile.Regeln[i]);
        ZeigeRegeln(j);
    }

    private void Standard_Click(object sender, RoutedEventArgs e)
    {
        var zeile = Gewaehlt;
        if (zeile is null) return;
        if (zeile.Stichwort.Fahrzeuge.Count == 0)
        { Fehlertext.Text = "Für " + zeile.Code + " gibt die Stichwortliste keine Fahrzeuge vor."; return; }
        // Asks for confirmation only when existing rules would be lost.
        if (zeile.HatAao && Meldung.Show(this, "Die AAO für " + zeile.Code + " durch den Vorschlag der Stichwortliste ersetzen?",
                "AAO", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        Fehlertext.Text = "";
        zeile.Regeln.Clear();
        // Each keyword-list entry maps a category to a count and becomes a vehicle-type rule with
        // no station limit.
        zeile.Regeln.AddRange(zeile.Stichwort.Fahrzeuge.Select(p => new AaoRegel
        {
            Stichwort = zeile.Code, Art = AaoArt.Fahrzeugtyp, Kategorie = p.Key, Anzahl = p.Value,
        }));
        ZeigeRegeln();
    }

    private void Leeren_Click(object sender, RoutedEventArgs e)
    {
        var zeile = Gewaehlt;
        if (zeile is null || !zeile.HatAao) return;
        zeile.Regeln.Clear();
        Fehlertext.Text = "";
        ZeigeRegeln();
        // After clearing, the row no longer has rules and must leave the "only with AAO" view.
        if (NurEigene.IsChecked == true) Filtern();
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        // Every rule is copied and stamped with its row's code. Emptied rows add no rules to the
        // list.
        var liste = _zeilen.SelectMany(z => z.Regeln.Select(r =>
        { var k = r.Kopie(); k.Stichwort = z.Code; return k; })).ToList();
        try
        {
            _state.SpeichereAao(liste);
            // Setting DialogResult closes the dialog. On an exception it stays open and shows the
            // message.
            DialogResult = true;
        }
        catch (Exception ex) { Fehlertext.Text = "Speichern fehlgeschlagen: " + ex.Message; }
    }
}
