/*
 * Editable station and vehicle drafts raise PropertyChanged so bound views refresh. Both draft
 * types share Entwurf's Setze, which stores a value and notifies only when it changed. Station
 * setters also announce the derived properties ArtIndex, Unterzeile and KoordinatenText that read
 * those fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ELSjugend.Models;

namespace ELSjugend;

public abstract class Entwurf : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Melde([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void Setze<T>(ref T feld, T wert, [CallerMemberName] string? name = null)
    {
        // Uses the type's default equality, so assigning the same string or the same null
        // coordinate again raises no event.
        if (EqualityComparer<T>.Default.Equals(feld, wert))
            return;
        feld = wert;
        Melde(name);
    }
}

public class WacheEntwurf : Entwurf
{
    public int Id { get; init; }

    private string _name = "";
    public string Name
    {
        get => _name;
        set { Setze(ref _name, value); Melde(nameof(Unterzeile)); }
    }

    private WachenArt _art;
    public WachenArt Art
    {
        get => _art;
        set { Setze(ref _art, value); Melde(nameof(ArtIndex)); Melde(nameof(Unterzeile)); }
    }

    /// <summary>
    /// Integer view of Art; a negative value such as -1 is clamped to 0 before the cast.
    /// </summary>
    public int ArtIndex
    {
        get => (int)Art;
        set => Art = (WachenArt)Math.Max(0, value);
    }

    private string _adresse = "";
    public string Adresse
    {
        get => _adresse;
        set { Setze(ref _adresse, value); Melde(nameof(Unterzeile)); }
    }

    private double? _lat;
    public double? Lat
    {
        get => _lat;
        set { Setze(ref _lat, value); Melde(nameof(KoordinatenText)); }
    }

    private double? _lon;
    public double? Lon
    {
        get => _lon;
        set { Setze(ref _lon, value); Melde(nameof(KoordinatenText)); }
    }

    private bool _imMonitor;
    public bool ImMonitor
    {
        get => _imMonitor;
        set { Setze(ref _imMonitor, value); }
    }

    /// <summary>
    /// Only the address's first line is shown, so "Hauptstr. 1\n12345 Ort" contributes "Hauptstr.
    /// 1"; an empty address adds no separator.
    /// </summary>
    public string Unterzeile
        => $"{(Art == WachenArt.Feuerwache ? "Feuerwache" : "Rettungswache")} · {Fahrzeuge.Count} Fahrzeug(e)"
         + (Adresse.Length > 0 ? " · " + Adresse.Split('\n')[0] : "");

    /// <summary>
    /// Needs both coordinates; with only one of them set, the hint text is shown.
    /// </summary>
    public string KoordinatenText
        => Lat is double lat && Lon is double lon
            ? $"Kartenposition {lat:0.0000}, {lon:0.0000}"
            : "Noch keine Kartenposition – Adresse oben suchen und mit Enter übernehmen.";

    /// <summary>
    /// Changes to Fahrzeuge are not observed here, so code that adds or removes vehicles must call
    /// this for the count in Unterzeile to update.
    /// </summary>
    public void FahrzeugzahlGeaendert() => Melde(nameof(Unterzeile));

    public ObservableCollection<FahrzeugEntwurf> Fahrzeuge { get; } = new();
}

public class FahrzeugEntwurf : Entwurf
{
    public int Id { get; init; }

    private string _funkrufname = "";
    public string Funkrufname
    {
        get => _funkrufname;
        set => Setze(ref _funkrufname, value);
    }

    private string _kategorie = "";
    public string Kategorie
    {
        get => _kategorie;
        set => Setze(ref _kategorie, value);
    }

    private string _bezeichnung = "";
    public string Bezeichnung
    {
        get => _bezeichnung;
        set => Setze(ref _bezeichnung, value);
    }

    private string _ansage = "";
    public string Ansage
    {
        get => _ansage;
        set => Setze(ref _ansage, value);
    }
}
