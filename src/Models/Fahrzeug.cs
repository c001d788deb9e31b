/*
 * Holds a vehicle's identity, radio status, crew and incident assignment, raising change
 * notifications so bound views refresh. Setting Status to a new value also stamps StatusSeit and
 * announces the derived status texts. Only properties with explicit setters notify, so changes to
 * Kategorie, Bezeichnung or Ansage are not announced.
 */
using System.ComponentModel;

namespace ELSjugend.Models;

public class Fahrzeug : INotifyPropertyChanged
{
    public int Id { get; set; }
    private string _funkrufname = "";
    public string Funkrufname
    {
        get => _funkrufname;
        set { _funkrufname = value; OnChanged(nameof(Funkrufname)); }
    }
    public int WacheId { get; set; }
    public string Kategorie { get; set; } = "";     // HLF, ELW …
    public string Bezeichnung { get; set; } = "";   // volle Bezeichnung, nur zur Anzeige
    /// <summary>
    /// Falls back to the category when no full name is set.
    /// </summary>
    public string BezeichnungAnzeige => Bezeichnung.Length > 0 ? Bezeichnung : Kategorie;
    public string Ansage { get; set; } = "";        // „Wache 1, Löschzug Bruneck, HLF2" – wie am Funk angesagt

    /// <summary>
    /// Starts at 2, which Fms.Text shows as on station.
    /// </summary>
    private int _status = 2;
    public int Status
    {
        get => _status;
        set
        {
            // Assigning the same status again is ignored, so StatusSeit keeps the time of the last
            // real change.
            if (_status == value) return;
            _status = value;
            StatusSeit = DateTime.Now;
            OnChanged(nameof(Status)); OnChanged(nameof(StatusText)); OnChanged(nameof(StatusAnzeige));
            OnChanged(nameof(StatusSeit));
        }
    }
    public string StatusText => Fms.Text(Status);
    public string StatusAnzeige => Fms.Anzeige(Status);

    public DateTime StatusSeit { get; private set; } = DateTime.Now;

    private string _besatzung = "";
    public string Besatzung
    {
        get => _besatzung;
        // Null is stored as empty text, so bindings never receive null.
        set { _besatzung = value ?? ""; OnChanged(nameof(Besatzung)); }
    }

    // Nummer des Einsatzes, zu dem das Fahrzeug gehört; gerufen oder in Arbeit
    private int? _einsatzNr;
    public int? EinsatzNr
    {
        get => _einsatzNr;
        set { _einsatzNr = value; OnChanged(nameof(EinsatzNr)); }
    }

    private bool _markiert;
    public bool Markiert
    {
        get => _markiert;
        set { if (_markiert == value) return; _markiert = value; OnChanged(nameof(Markiert)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
