/*
 * Models a fire-alarm site with its detector groups, both for editing in bound views and for
 * storage as one JSON string. Setters also announce the derived display lines that depend on them.
 * Kopie gives an independent working copy for a dialog. AlsJson and AusJson convert a whole list
 * to and from a compact record form.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace ELSjugend.Models;

public class BmaObjekt : INotifyPropertyChanged
{
    /// <summary>
    /// Only these five values are stored, so the derived text properties never reach the JSON.
    /// </summary>
    private record Datei(int Id, string Name, string Nummer, Adresse? Adresse, List<BmaGruppe> Gruppen);
    public int Id { get; set; }
    private string _name = "";
    public string Name
    {
        get => _name;
        set { _name = value; Melde(); Melde(nameof(Unterzeile)); }
    }
    private string _nummer = "";
    public string Nummer
    {
        get => _nummer;
        set { _nummer = value; Melde(); Melde(nameof(Unterzeile)); }
    }
    private Adresse? _adresse;
    public Adresse? Adresse
    {
        get => _adresse;
        set { _adresse = value; Melde(); Melde(nameof(AdresseText)); Melde(nameof(Unterzeile)); }
    }
    public string AdresseText => Adresse == null ? "(noch keine Adresse)"
        : string.Join("\n", new[] { Adresse.StrasseMitNummer, Adresse.OrtZeile }.Where(t => !string.IsNullOrWhiteSpace(t)));

    /// <summary>
    /// Trim removes the lone space left when postcode and municipality are both empty, so the blank
    /// filter can drop that part.
    /// </summary>
    public string OrtKurz => Adresse == null ? ""
        : string.Join(", ", new[] { Adresse.StrasseMitNummer, $"{Adresse.Plz} {Adresse.Gemeinde}".Trim() }.Where(t => !string.IsNullOrWhiteSpace(t)));

    /// <summary>
    /// Joins the number and the short location with a middle dot and drops empty parts: Nummer "7"
    /// with no address gives "Nr. 7", and neither gives an empty line.
    /// </summary>
    public string Unterzeile => string.Join(" · ",
        new[] { string.IsNullOrWhiteSpace(Nummer) ? "" : "Nr. " + Nummer, OrtKurz }.Where(t => t.Length > 0));

    public ObservableCollection<BmaGruppe> Gruppen { get; set; } = new();

    // Kopie für den „Abbrechen"-Fall – Eingaben dürfen erst übernommen
    // werden, wenn der Dialog geschlossen wird.
    public BmaObjekt Kopie() => new()
    {
        Id = Id,
        Name = Name,
        Nummer = Nummer,
        Adresse = Adresse?.Kopie(),
        Gruppen = new ObservableCollection<BmaGruppe>(Gruppen.Select(g => new BmaGruppe { Nr = g.Nr, Text = g.Text })),
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Melde([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static string AlsJson(IEnumerable<BmaObjekt> liste)
        => JsonSerializer.Serialize(liste.Select(o => new Datei(o.Id, o.Name, o.Nummer, o.Adresse, o.Gruppen.ToList())).ToList(), Json);

    public static List<BmaObjekt> AusJson(string json)
    {
        // Blank text, a JSON null and malformed JSON (caught below) all yield an empty list rather
        // than an exception.
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            // A record stored without groups comes back with null here, which is replaced by an
            // empty collection.
            return (JsonSerializer.Deserialize<List<Datei>>(json, Json) ?? new())
                .Select(d => new BmaObjekt { Id = d.Id, Name = d.Name, Nummer = d.Nummer, Adresse = d.Adresse, Gruppen = new ObservableCollection<BmaGruppe>(d.Gruppen ?? new()) })
                .ToList();
        }
        catch (JsonException) { return new(); }
    }
}

public class BmaGruppe
{
    public string Nr { get; set; } = "";       // „1.2" – die Meldergruppe
    public string Text { get; set; } = "";     // „Eingangstür SB"
    public string Anzeige => string.IsNullOrWhiteSpace(Text) ? $"MG {Nr}" : $"MG {Nr} – {Text}";
}
