/*
 * Builds one editable row per vehicle of the monitor stations, filled with the current crew, plus
 * the current free text. Ctrl+Enter or "Anzeigen" hands both to SetzeMonitorInfo and closes with
 * DialogResult true. If saving throws, the window stays open and shows the error.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ELSjugend;

public partial class MonitorTextFenster
{
    public MonitorTextFenster()
    {
        InitializeComponent();
        var gewaehlt = _state.MonitorWachen;
        // An empty MonitorWachen selection means all stations. A vehicle without a display name is
        // listed by its Funkrufname.
        _zeilen = _state.Wachen.Where(w => gewaehlt.Count == 0 || gewaehlt.Contains(w.Id)).SelectMany(w => w.Fahrzeuge).Select(f => new BesatzungZeile
        {
            Id = f.Id,
            Name = f.BezeichnungAnzeige.Length > 0 ? f.BezeichnungAnzeige : f.Funkrufname,
            Funkrufname = f.Funkrufname,
            Besatzung = f.Besatzung
        }).ToList();
        Besatzungen.ItemsSource = _zeilen;
        Eingabe.Text = _state.MonitorText;
        Loaded += (_, _) => Eingabe.Focus();
    }

    private void Eingabe_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl alone counts, so Ctrl+Shift+Enter does nothing here. Plain Enter inserts a
        // line break because the box accepts returns.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Uebernehmen();
            e.Handled = true;
        }
    }

    private void Anzeigen_Click(object sender, RoutedEventArgs e) => Uebernehmen();

    private void Leeren_Click(object sender, RoutedEventArgs e)
    {
        foreach (var z in _zeilen)
            z.Besatzung = "";
        // BesatzungZeile sends no change notifications, so the item views must be rebuilt to show
        // the cleared values.
        Besatzungen.Items.Refresh();
        Eingabe.Text = "";
    }

    private void Uebernehmen()
    {
        try
        {
            // ToDictionary throws on a duplicate vehicle Id, which ends up in the catch like a
            // save failure. DialogResult is set, and the window closed, only after
            // SetzeMonitorInfo returns.
            _state.SetzeMonitorInfo(_zeilen.ToDictionary(z => z.Id, z => z.Besatzung), Eingabe.Text);
            DialogResult = true;
        }
        catch (Exception e)
        {
            Meldung.Show(this, "Speichern fehlgeschlagen:\n" + e.Message, "Alarmmonitor",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
