/*
 * Lists the screens in device pixels, numbered from 1 with the primary one marked, and picks the
 * screen for the alarm monitor: the chosen number, or without one the right-most screen that is
 * not the primary. No fitting screen gives null, which the monitor takes as window mode.
 * Bildschirm lives in its own namespace (AlarmMonitor imports it), Bildschirme in the root
 * namespace, where MainWindow and EinstellungenFenster call it.
 */
using ELSjugend.Services.Bildschirme;

namespace ELSjugend.Services.Bildschirme
{
    /// <summary>Ein Bildschirm: Nummer ab 1, Fläche in Pixeln, Hauptbildschirm ja/nein.</summary>
    public record Bildschirm(int Nummer, System.Windows.Rect Pixel, bool Haupt);
}

namespace ELSjugend
{
    /// <summary>Die angeschlossenen Bildschirme.</summary>
    public static class Bildschirme
    {
        public static List<Bildschirm> Alle() => System.Windows.Forms.Screen.AllScreens
            .Select((s, i) => new Bildschirm(i + 1, new System.Windows.Rect(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height), s.Primary))
            .ToList();

        /// <summary>
        /// Der Bildschirm für den Alarmmonitor. Ohne Nummer: der rechte bzw. zweite Bildschirm.
        /// <c>null</c>, wenn es keinen passenden gibt.
        /// </summary>
        public static Bildschirm? StandardFuerMonitor(int? nummer) => nummer is int n
            ? Alle().FirstOrDefault(b => b.Nummer == n)
            : Alle().Where(b => !b.Haupt).OrderByDescending(b => b.Pixel.Left).FirstOrDefault();
    }
}
