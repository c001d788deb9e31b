/*
 * Shows a modal message dialog in place of MessageBox. The private constructor fills in heading,
 * text and symbol, then adds the buttons for the requested MessageBoxButton variant. Each button
 * stores its result in _ergebnis and closes the window. Show picks an owner, blocks in ShowDialog
 * and then returns _ergebnis. Closing with the title bar or Escape returns the preset default
 * instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ELSjugend;

/// <summary>
/// Eigenes Meldungsfenster an Stelle von <see cref="MessageBox"/>, mit denselben
/// Schaltflächen-Varianten und Ergebnissen. Wird das Fenster ohne Knopf
/// geschlossen, gilt bei YesNo „Nein", bei YesNoCancel und OKCancel
/// „Abbrechen", sonst „OK".
/// </summary>
public partial class Meldung : Window
{
    /// <summary>
    /// Overwritten only by a button click. Until then it holds _beiSchliessen, so closing without a
    /// button still yields a defined result.
    /// </summary>
    private MessageBoxResult _ergebnis;
    /// <summary>
    /// Fixed once per button variant in the constructor, e.g. No for YesNo and Cancel for OKCancel.
    /// </summary>
    private readonly MessageBoxResult _beiSchliessen;

    /// <summary>
    /// Private, so callers always go through Show, which also sets the owner and reads the result
    /// after the dialog closes.
    /// </summary>
    private Meldung(string text, string titel, MessageBoxButton knoepfe, MessageBoxImage bild)
    {
        InitializeComponent();

        Ueberschrift.Text = titel;
        // A blank title collapses the heading so no empty line sits above the text. The window
        // title then is just "ELSjugend".
        Ueberschrift.Visibility = string.IsNullOrWhiteSpace(titel) ? Visibility.Collapsed : Visibility.Visible;
        Inhalt.Text = text;
        Title = string.IsNullOrWhiteSpace(titel) ? "ELSjugend" : "ELSjugend – " + titel;
        SetzeZeichen(bild);

        // Buttons appear in call order from left to right, because Knopf appends each one and sets
        // the gap on the one before it.
        switch (knoepfe)
        {
            case MessageBoxButton.YesNo:
                Knopf("Ja", MessageBoxResult.Yes, standard: true);
                Knopf("Nein", MessageBoxResult.No, abbruch: true);
                _beiSchliessen = MessageBoxResult.No;
                break;
            case MessageBoxButton.YesNoCancel:
                Knopf("Ja", MessageBoxResult.Yes, standard: true);
                Knopf("Nein", MessageBoxResult.No);
                Knopf("Abbrechen", MessageBoxResult.Cancel, abbruch: true);
                _beiSchliessen = MessageBoxResult.Cancel;
                break;
            case MessageBoxButton.OKCancel:
                Knopf("OK", MessageBoxResult.OK, standard: true);
                Knopf("Abbrechen", MessageBoxResult.Cancel, abbruch: true);
                _beiSchliessen = MessageBoxResult.Cancel;
                break;
            default:
                // Covers MessageBoxButton.OK and any other value. The single button is both
                // default and cancel, so Enter and Escape both return OK.
                Knopf("OK", MessageBoxResult.OK, standard: true, abbruch: true);
                _beiSchliessen = MessageBoxResult.OK;
                break;
        }
        _ergebnis = _beiSchliessen;
    }

    /// <summary>Das Bildchen neben dem Text: Achtung, Frage oder Hinweis.</summary>
    private void SetzeZeichen(MessageBoxImage bild)
    {
        // Error and Warning (and their enum aliases such as Stop or Exclamation) get the "!" look.
        // Every other value, including None and Information, gets the neutral look with "i",
        // except Question, which shows "?".
        if (bild is MessageBoxImage.Error or MessageBoxImage.Warning)
        {
            Zeichen.Background = new LinearGradientBrush(
                Farbe("#D93A40"), Farbe("#AE161D"), 90);
            Zeichen.BorderBrush = new SolidColorBrush(Farbe("#8E1117"));
            ZeichenText.Text = "!";
        }
        else
        {
            Zeichen.Background = new LinearGradientBrush(
                Farbe("#8A929B"), Farbe("#66707A"), 90);
            Zeichen.BorderBrush = new SolidColorBrush(Farbe("#555D66"));
            ZeichenText.Text = bild == MessageBoxImage.Question ? "?" : "i";
        }
    }

    /// <summary>
    /// Creates one button, styles it from the application resources "KnopfBetont" or "Knopf"
    /// (FindResource throws if the key is missing), wires its result and appends it to the Knoepfe
    /// panel.
    /// </summary>
    private void Knopf(string text, MessageBoxResult ergebnis, bool standard = false, bool abbruch = false)
    {
        var knopf = new Button
        {
            Content = text,
            MinWidth = 90,
            IsDefault = standard,
            IsCancel = abbruch,
            Style = (Style)FindResource(standard ? "KnopfBetont" : "Knopf"),
        };
        // Storing the result before Close matters, because Close ends ShowDialog in Show, which
        // then reads _ergebnis.
        knopf.Click += (_, _) =>
        {
            _ergebnis = ergebnis;
            Close();
        };

        // Abstand zwischen den Schaltflächen
        if (Knoepfe.Children.Count > 0
            && Knoepfe.Children[^1] is Button letzter)
            letzter.Margin = new Thickness(0, 0, 6, 0);
        // The newest button stays without margin, so gaps of 6 appear only between buttons and
        // never after the last one.
        knopf.Margin = new Thickness(0);
        Knoepfe.Children.Add(knopf);

        // Focus is deferred to Loaded so it lands on the default button once the window is
        // actually shown.
        if (standard)
            Loaded += (_, _) => knopf.Focus();
    }

    /// <summary>
    /// Parses a "#RRGGBB" string through the WPF ColorConverter; an unparsable string throws.
    /// </summary>
    private static Color Farbe(string hex) =>
        (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Zeigt die Meldung modal an. Ohne <paramref name="besitzer"/> dient das
    /// Hauptfenster als Besitzer; ist kein sichtbarer Besitzer da, erscheint
    /// die Meldung in der Bildschirmmitte.
    /// </summary>
    public static MessageBoxResult Show(
        Window? besitzer,
        string text,
        string titel = "",
        MessageBoxButton knoepfe = MessageBoxButton.OK,
        MessageBoxImage bild = MessageBoxImage.None)
    {
        var dialog = new Meldung(text, titel, knoepfe, bild);
        besitzer ??= Application.Current?.MainWindow;
        // An owner is used only if it is visible and is not the dialog itself; otherwise the
        // XAML's CenterOwner would have nothing to centre on, so the dialog is centred on screen.
        if (besitzer != null && !ReferenceEquals(besitzer, dialog) && besitzer.IsVisible)
            dialog.Owner = besitzer;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return dialog._ergebnis;
    }

    /// <summary>Wie <see cref="Show(Window?, string, string, MessageBoxButton, MessageBoxImage)"/>,
    /// mit dem Hauptfenster als Besitzer.</summary>
    public static MessageBoxResult Show(
        string text,
        string titel = "",
        MessageBoxButton knoepfe = MessageBoxButton.OK,
        MessageBoxImage bild = MessageBoxImage.None)
        => Show(null, text, titel, knoepfe, bild);
}
