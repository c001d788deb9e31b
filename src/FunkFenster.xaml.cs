/*
 * Keeps the window in step with the shared Funk and AppState instances: the constructor subscribes
 * Aktualisiere to their change events, Closed removes those handlers, and every event redraws the
 * connection lamp, both join codes with their QR images, and the vehicle list. The checkbox
 * switches the radio through Funk.Einschalten, and _lade stops its handler from running when code
 * sets the box. QR bitmaps are rebuilt only when the encoded text changes, which _qrFuer and
 * _bmaQrFuer track.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ELSjugend.Converters;
using ELSjugend.Models;
using ELSjugend.Services;

namespace ELSjugend;

/// <summary>
/// Das Funk-Fenster: Funk ein/aus, der QR-Code für den Anmelde-Link und wer
/// das Handy verbunden hat.
/// </summary>
public partial class FunkFenster : Window
{
    /// <summary>
    /// Both come from the static Aktuell properties, so this window works on the shared state and
    /// holds no copy of its own.
    /// </summary>
    private readonly Funk _funk = Funk.Aktuell;
    private readonly AppState _state = AppState.Aktuell;

    private static readonly Brush Gruen = StatusFarbeConverter.Erzeuge("#2E8C3B");
    private static readonly Brush Gelb = StatusFarbeConverter.Erzeuge("#C9A514");
    private static readonly Brush Grau = StatusFarbeConverter.Erzeuge("#9AA0A6");
    private static readonly Brush Rot = StatusFarbeConverter.Erzeuge("#C8141C");

    /// <summary>
    /// Holds the text last drawn into Qr or BmaQr; null means no image is shown, so the next code
    /// that arrives is always drawn.
    /// </summary>
    private string? _qrFuer;
    private string? _bmaQrFuer;
    /// <summary>
    /// True while code assigns Aktiv.IsChecked, so Aktiv_Geaendert ignores the Checked and
    /// Unchecked events that the assignment raises.
    /// </summary>
    private bool _lade;

    public FunkFenster()
    {
        InitializeComponent();

        // Without the guard, the initial assignment would raise Checked and call Einschalten again
        // when the window opens.
        _lade = true;
        Aktiv.IsChecked = _funk.Aktiv;
        _lade = false;

        // The handlers are removed in Closed because the shared instances outlive the window;
        // otherwise they would keep the closed window alive and keep updating it.
        _funk.Geaendert += Aktualisiere;
        _state.FahrzeugeGeaendert += Aktualisiere;
        _state.BmaObjekteGeaendert += Aktualisiere;
        Closed += (_, _) =>
        {
            _funk.Geaendert -= Aktualisiere;
            _state.FahrzeugeGeaendert -= Aktualisiere;
            _state.BmaObjekteGeaendert -= Aktualisiere;
        };

        // Fills the window once at start, since the events fire only on later changes.
        Aktualisiere();
    }

    private void Aktiv_Geaendert(object sender, RoutedEventArgs e)
    {
        if (_lade)
            return;

        // Beim Ausschalten alle Handys abmelden.
        if (!Aktiv.IsChecked.GetValueOrDefault()
            && _funk.AngemeldeteFahrzeuge.Count > 0
            && Meldung.Show(this,
                "Funk ausschalten? Alle Handys werden abgemeldet.",
                "ELSjugend Funk", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // The dialog appears only when switching off with at least one logged-in vehicle. If
            // the user declines, the box is set back to checked under the guard, so the radio
            // stays on and the dialog does not run a second time.
            _lade = true;
            Aktiv.IsChecked = true;
            _lade = false;
            return;
        }

        // GetValueOrDefault treats an indeterminate (null) check state as off.
        _funk.Einschalten(Aktiv.IsChecked.GetValueOrDefault());
    }

    private async void NeuerCode_Click(object sender, RoutedEventArgs e)
    {
        if (Meldung.Show(this,
                "Neuen Funk-Code erzeugen?\n\nAlle Handys werden abgemeldet und müssen den neuen QR-Code scannen.",
                "ELSjugend Funk", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        await _funk.NeuerCode();
    }

    private async void NeuerBmaCode_Click(object sender, RoutedEventArgs e)
    {
        if (Meldung.Show(this,
                "Neuen BMA-Code erzeugen?\n\nAlle Übungsleiter-Handys werden abgemeldet.",
                "ELSjugend Funk", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        await _funk.NeuerBmaCode();
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();

    private void Aktualisiere()
    {
        // Verbindung.
        if (!_funk.Aktiv)
        {
            Lampe.Fill = Grau;
            VerbindungText.Text = "Aus";
        }
        else if (_funk.Verbunden)
        {
            Lampe.Fill = Gruen;
            VerbindungText.Text = "Mit Funk-Server verbunden";
        }
        else
        {
            // While the radio is on but not connected, the lamp is yellow with no error and red
            // with one, and the error text replaces "Verbinde …".
            Lampe.Fill = _funk.Fehler is null ? Gelb : Rot;
            VerbindungText.Text = _funk.Fehler ?? "Verbinde …";
        }

        // QR-Code. Er wird nur neu gezogen, wenn sich der Code geändert hat.
        bool hatCode = _funk.Aktiv && _funk.Code is not null;
        // hatCode also requires the radio to be on, so a code left over from before is hidden
        // while the radio is off.
        CodeText.Text = hatCode ? _funk.CodeAnzeige : "–";
        // Only the host part of WebAdresse is shown; new Uri needs WebAdresse to be an absolute
        // URI.
        AdresseText.Text = hatCode ? new Uri(_funk.WebAdresse).Host : "";
        GueltigText.Text = hatCode && _funk.CodeGueltigBis is { } bis
            ? $"gültig bis {bis:dd.MM.yyyy HH:mm} Uhr"
            : "";
        // A new code can be requested only while the radio is on and connected to the server.
        NeuKnopf.IsEnabled = _funk.Aktiv && _funk.Verbunden;

        QrHinweis.Text = !_funk.Aktiv ? "Funk ist aus"
            : hatCode ? "" : "Warte auf Funk-Code …";

        if (!hatCode)
        {
            Qr.Source = null;
            _qrFuer = null;
        }
        else if (_qrFuer != _funk.QrInhalt)
        {
            Qr.Source = ErzeugeQr(_funk.QrInhalt);
            _qrFuer = _funk.QrInhalt;
        }

        // BMA-Code.
        bool hatBma = _funk.Aktiv && _funk.BmaCode is not null;
        BmaCodeText.Text = hatBma ? _funk.BmaCodeAnzeige : "–";
        // The instructor link is the same host with a fixed page path added.
        BmaAdresseText.Text = hatBma ? new Uri(_funk.WebAdresse).Host + "/bma.html" : "";
        int anzBma = _state.BmaObjekte.Count;
        BmaObjekteText.Text = anzBma switch
        {
            0 => "Noch keine BMA-Objekte angelegt",
            1 => "1 BMA-Objekt",
            _ => $"{anzBma} BMA-Objekte"
        };
        BmaNeuKnopf.IsEnabled = _funk.Aktiv && _funk.Verbunden;

        BmaQrHinweis.Text = !_funk.Aktiv ? "Funk ist aus"
            : hatBma ? "" : "Warte auf BMA-Code …";

        if (!hatBma)
        {
            BmaQr.Source = null;
            _bmaQrFuer = null;
        }
        else if (_bmaQrFuer != _funk.BmaQrInhalt)
        {
            BmaQr.Source = ErzeugeQr(_funk.BmaQrInhalt);
            _bmaQrFuer = _funk.BmaQrInhalt;
        }

        // Geräte.
        Liste.ItemsSource = _state.Wachen
            .SelectMany(w => w.Fahrzeuge.Select(f =>
            {
                // Being connected takes precedence: a vehicle in both sets is green "Handy
                // verbunden", one only logged in is yellow "Handy getrennt", and one in neither
                // set is grey.
                var verbunden = _funk.VerbundeneFahrzeuge.Contains(f.Id);
                var angemeldet = _funk.AngemeldeteFahrzeuge.Contains(f.Id);
                // The DataTemplate binds Rufname, Info, Zustand and Farbe by name, so renaming
                // these anonymous members breaks the bindings without a compile error. The list is
                // rebuilt whole on every update.
                return new
                {
                    Rufname = f.Funkrufname,
                    Info = $"{f.BezeichnungAnzeige} · {w.Name} · Status {f.StatusAnzeige}",
                    Zustand = verbunden ? "Handy verbunden"
                        : angemeldet ? "Handy getrennt" : "–",
                    Farbe = verbunden ? Gruen : angemeldet ? Gelb : Grau,
                };
            }))
            .ToList();
    }

    /// <summary>Erzeugt ein QR-Code-Bild aus dem Text.</summary>
    private static System.Windows.Media.Imaging.BitmapImage ErzeugeQr(string inhalt)
    {
        // Error correction level M, with 8 pixels per module.
        using var generator = new QRCoder.QRCodeGenerator();
        using var daten = generator.CreateQrCode(inhalt, QRCoder.QRCodeGenerator.ECCLevel.M);
        byte[] png = new QRCoder.PngByteQRCode(daten).GetGraphic(pixelsPerModule: 8);

        var bild = new System.Windows.Media.Imaging.BitmapImage();
        using var ms = new System.IO.MemoryStream(png);
        bild.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed when
        // the method returns.
        bild.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bild.StreamSource = ms;
        bild.EndInit();
        // Freezing makes the bitmap read-only, so it can be used from any thread.
        bild.Freeze();
        return bild;
    }
}
