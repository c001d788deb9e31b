/*
 * Turns an integer unit status into frozen, shared brushes for the monitor's tiles, borders,
 * gradients and text. Four converters group statuses the same way: 1/2, 5, 6/9, 0/10 and
 * everything else. `StatusSchriftConverter` folds 0/10 into "everything else", and
 * `LeitstelleStatusConverter` has one colour per status. Every brush is created once in a static
 * field and reused by all bindings. All converters are one-way.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using ELSjugend.Models;

namespace ELSjugend.Converters;

/// <summary>
/// Einsatzstatus -> Anzeige im Alarmmonitor:
/// 1/2 frei grün, 0/10 alarmiert rot, 5 Sprechwunsch gelb,
/// 6/9 nicht einsatzbereit grau, alle übrigen im Einsatz orange.
/// </summary>
public class StatusFarbeConverter : IValueConverter
{
    // Kachel-Hintergründe
    private static readonly SolidColorBrush Frei = Erzeuge("#8FDB7E"),
        ImEinsatz = Erzeuge("#F5A04F"),
        Sprechwunsch = Erzeuge("#FFEB5C"),
        NichtBereit = Erzeuge("#BCC1C7"),
        Alarmiert = Erzeuge("#F08080");

    /// <summary>
    /// Status 3, 4, 7 and 8, like any other int outside the listed cases, fall to `ImEinsatz`.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed int matches. Null, a string such as "3", or a long all fall to
        // `NichtBereit` grey instead of throwing.
        return value is int s
            ? s switch
            {
                1 or 2 => Frei,           // frei
                5 => Sprechwunsch,
                6 or 9 => NichtBereit,    // nicht einsatzbereit
                0 or Fms.C => Alarmiert,  // alarmiert
                _ => ImEinsatz            // übrige Status
            }
            : NichtBereit;
    }

    /// <summary>
    /// Binding back from a brush to a status is not supported; a two-way binding here throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType,
        object parameter, CultureInfo culture) => throw new NotSupportedException();

    /// <summary>
    /// Shared by the other converters in this file so that every solid brush is built and frozen
    /// the same way. A string that `ColorConverter` cannot parse makes it throw during static
    /// initialization.
    /// </summary>
    internal static SolidColorBrush Erzeuge(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, so one instance can be shared by every bound element
        // and read from any thread. Any later attempt to change it throws.
        b.Freeze();
        return b;
    }
}

/// <summary>
/// Status -> Rahmenfarbe:
/// grün = frei, orange = im Einsatz, gelb = Sprechwunsch, rot = alarmiert, grau = nicht einsatzbereit.
/// </summary>
public class StatusRahmenConverter : IValueConverter
{
    /// <summary>
    /// Darker tones of the tile colours, grouped exactly like `StatusFarbeConverter`, so a tile and
    /// its border always belong to the same group.
    /// </summary>
    private static readonly SolidColorBrush Gruen = StatusFarbeConverter.Erzeuge("#5DA34E"),
        Orange = StatusFarbeConverter.Erzeuge("#B8742F"),
        Gelb = StatusFarbeConverter.Erzeuge("#BFA730"),
        Grau = StatusFarbeConverter.Erzeuge("#8B939C"),
        Rot = StatusFarbeConverter.Erzeuge("#B3261E");

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is int s
            ? s switch
            {
                1 or 2 => Gruen,
                5 => Gelb,
                6 or 9 => Grau,
                0 or Fms.C => Rot,
                _ => Orange
            }
            : Grau;

    public object ConvertBack(object value, Type targetType,
        object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Status -> Verlaufshintergrund des Einsatzmittel-Badges,
/// senkrechter Verlauf von hell oben ins volle Grün/Orange/Gelb/Rot/Grau unten.
/// </summary>
public class StatusVerlaufConverter : IValueConverter
{
    private static LinearGradientBrush Verlauf(string oben, string unten)
    {
        // With an angle of 90 degrees, the gradient runs vertically from the first colour at the
        // top to the second at the bottom.
        var b = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(oben),
            (Color)ColorConverter.ConvertFromString(unten), 90);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The same five groups as the tile colours, each fading from a lighter top into its full tone.
    /// </summary>
    private static readonly LinearGradientBrush
        Frei = Verlauf("#B4E9A8", "#98DC89"),
        ImEinsatz = Verlauf("#FBC48C", "#F3A65C"),
        Sprechwunsch = Verlauf("#FFF19A", "#FBE36A"),
        NichtBereit = Verlauf("#D7DBE0", "#C3C8CE"),
        Alarmiert = Verlauf("#F6A3A3", "#EC7A7A");

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is int s
            ? s switch
            {
                1 or 2 => Frei,
                5 => Sprechwunsch,
                6 or 9 => NichtBereit,
                0 or Fms.C => Alarmiert,
                _ => ImEinsatz
            }
            : NichtBereit;

    public object ConvertBack(object value, Type targetType,
        object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Status -> Schriftfarbe des Abkürzungsstempels,
/// dunkle Töne passend zu den Verläufen.
/// </summary>
public class StatusSchriftConverter : IValueConverter
{
    private static readonly SolidColorBrush Gruen = StatusFarbeConverter.Erzeuge("#173612"),
        Braun = StatusFarbeConverter.Erzeuge("#3B1F04"),
        Gelb = StatusFarbeConverter.Erzeuge("#3A3200"),
        Grau = StatusFarbeConverter.Erzeuge("#2A3038");

    /// <summary>
    /// Only four text colours exist. Alarmed statuses 0 and 10 share `Braun` with the in-use
    /// statuses, so status 10 gets the same text colour as status 3.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is int s
            ? s switch
            {
                1 or 2 => Gruen,
                5 => Gelb,
                6 or 9 => Grau,
                _ => Braun
            }
            : Grau;

    public object ConvertBack(object value, Type targetType,
        object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Leitstellenstatus -> Kachelfarbe der Leitstellen-Ansicht:
/// 1 türkisblau, 2 grasgrün, 3 gelb, 4 orange, 5 gelb, 6 grau, 7 violett, 8 blau,
/// 9 graublau, 0/10 rot. Unbekannte Status werden grau gezeigt.
/// </summary>
public class LeitstelleStatusConverter : IValueConverter
{
    /// <summary>
    /// Status 0 and 10 get two separate but identical brushes. Status 3 and 5 are both yellow, but
    /// in different shades.
    /// </summary>
    private static readonly Dictionary<int, SolidColorBrush> Farben = new()
    {
        [1] = StatusFarbeConverter.Erzeuge("#2FA3A3"),                          // türkisblau
        [2] = StatusFarbeConverter.Erzeuge("#2E8C3B"),                          // grasgrün
        [3] = StatusFarbeConverter.Erzeuge("#C9A514"),                          // gelb
        [4] = StatusFarbeConverter.Erzeuge("#E07818"),                          // orange
        [5] = StatusFarbeConverter.Erzeuge("#B89A0E"),                          // gelb
        [6] = StatusFarbeConverter.Erzeuge("#5B646C"),                          // grau
        [7] = StatusFarbeConverter.Erzeuge("#7A3E9A"),                          // violett
        [8] = StatusFarbeConverter.Erzeuge("#3F5BC0"),                          // blau
        [9] = StatusFarbeConverter.Erzeuge("#46607A"),                          // graublau
        [0] = StatusFarbeConverter.Erzeuge("#D9252E"),                          // rot
        [Fms.C] = StatusFarbeConverter.Erzeuge("#D9252E"),                      // rot
    };

    /// <summary>
    /// A status missing from the table, for example 11 or -1, or a non-int value, gets the status-6
    /// grey.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int s && Farben.TryGetValue(s, out var b) ? b : Farben[6];

    /// <summary>
    /// One-way only, like the other converters.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
