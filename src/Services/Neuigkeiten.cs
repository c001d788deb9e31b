/*
 * Shows, once per new Major.Minor version, a message box with the change notes between the last
 * version recorded in the settings and the running one. The stored version is read, the current
 * one is saved at once, and the matching entries of Liste are then formatted into bullet text. Any
 * error is swallowed so startup goes on.
 */
using System.Windows;

namespace ELSjugend.Services;

/// <summary>
/// Zeigt beim ersten Start einer neuen Version, was seit der zuletzt gesehenen Version neu ist.
/// </summary>
public static class Neuigkeiten
{
    /// <summary>
    /// Stores the last seen version as "Major.Minor".
    /// </summary>
    private const string Schluessel = "LetzteVersion";

    public static void ZeigeNachUpdate(Window besitzer)
    {
        try
        {
            // Reduced to Major.Minor, so build or revision changes never count as new and compare
            // equal to stored values.
            var aktuell = Kurz(UpdatePruefung.Aktuell);
            var daten = Datenbank.LadeEinstellungen();
            System.Version? letzte = null;
            // A missing or unparsable stored value leaves letzte null, which is treated like a
            // first start.
            if (daten.TryGetValue(Schluessel, out var wert)) System.Version.TryParse(wert, out letzte);

            // diese Version wurde schon gesehen
            if (letzte is not null && Kurz(letzte) >= aktuell) return;
            // Saved before the setup check and before display, so the note appears at most once,
            // even when skipped or when showing it fails.
            Datenbank.SpeichereEinstellung(Schluessel, $"{aktuell.Major}.{aktuell.Minor}");
            // An installation that is not yet set up records the version but sees no notes.
            if (!Models.AppState.Aktuell.IstEingerichtet) return;

            // Last seen 1.2 and running 1.4 selects the entries for 1.3 and 1.4. Without a record,
            // only the entry equal to the running version is chosen. A running version with no
            // entry shows nothing.
            var punkte = Liste.Where(e => e.Version <= aktuell && (letzte is null ? e.Version == aktuell : e.Version > Kurz(letzte))).ToList();
            if (punkte.Count == 0) return; // keine Einträge für diese Version

            // Version headings appear only when more than one version is listed. Entries keep
            // Liste order, newest first, with one bullet per change.
            var text = string.Join("\n\n", punkte.Select(e =>
                (punkte.Count > 1 ? $"Version {e.Version.Major}.{e.Version.Minor}\n" : "") +
                string.Join("\n", e.Aenderungen.Select(p => "•  " + p))));
            Meldung.Show(besitzer, text, $"Neu in ELSjugend {aktuell.Major}.{aktuell.Minor}",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch { /* Hinweisfenster nie dem Start im Weg stehen lassen */ }
    }

    private static System.Version Kurz(System.Version v) => new(v.Major, v.Minor);

    /// <summary>Neuerungen je Version (Major.Minor), neueste zuerst.</summary>
    private static readonly (System.Version Version, string[] Aenderungen)[] Liste =
    [
        (new System.Version(1, 4),
        [
            "ELSjugend Funk: neuer Knopf „Funk“ im Hauptfenster. Die Fahrzeugbesatzungen scannen den QR-Code mit dem Handy und melden darüber ihren Status – wie mit einem echten Funkgerät, im WLAN oder über mobile Daten.",
            "Bei Status 3 bekommt das alarmierte Fahrzeug Stichwort, Adresse und Einsatzinformation aufs Handy. Ohne Alarm zeigt das Handy „Kein Einsatz zugeordnet“.",
            "BMA per Handy: Der Übungsleiter löst mit einem eigenen BMA-Code eine Brandmeldeanlage aus. Der Knopf „BMA“ blinkt rot mit Hinweiston, ein Klick öffnet die Einsatzmaske mit B:BMA, Objektadresse und Meldergruppe. Objekte unter Einstellungen → BMA-Objekte.",
            "Neue Status 0 (dringender Sprechwunsch, rot mit Hinweiston) und 9 (Fremdanmeldung). Im Tableau Strg+0 bis Strg+9.",
            "Datenschutz: Zum Funk-Server gehen nur Funkrufname, Fahrzeugtyp, Wache und Status – keine Namen und keine Besatzung.",
        ]),
        (new System.Version(1, 3),
        [
            "Nachdispo: neuer Knopf in der Einsatzmaske. Weitere Fahrzeuge nach Kategorie (z. B. 1× RTW), nach Bezeichnung oder eine ganze Wache vormerken – die nächstgelegenen zuerst. Alarmiert wird wie gewohnt mit „Alarm“.",
            "Tableau: Ein Klick markiert das Fahrzeug. Strg+1 bis Strg+8 setzt den Status, Rechtsklick zeigt das Statusmenü. Esc hebt die Markierung auf.",
            "Alarmmonitor: neue Darstellung „Leitstelle“ (Einstellungen → Alarmmonitor). Im Alarm große Karte, Statusspalte, Einsatzdauer und letzte Einsätze; in Ruhe Logo, Uhr, Fahrzeuge, Besatzung, Wetter und Termine.",
            "Alarmierte Fahrzeuge stehen jetzt auf Status „C“ (rot, auf dem Monitor blinkend), bis sie mit Status 3 übernehmen.",
            "„Monitortext“ im Hauptfenster: jetzt mit Besatzung je Fahrzeug. Neue Seite „Termine“ in den Einstellungen.",
        ]),
        (new System.Version(1, 2),
        [
            "AAO (Alarm- und Ausrückeordnung): eigener Knopf im Hauptfenster. Je Stichwort festlegen, welche Fahrzeuge kommen – nach Fahrzeugtyp (z. B. 2× LF/HLF, 1× DLK) oder eine ganze Wache.",
            "„Disponieren“ in der Einsatzmaske übernimmt jetzt die AAO. Wichtig: Das Stichwort allein teilt keine Fahrzeuge mehr zu.",
            "„Routing“ (grün) nimmt für dasselbe Stichwort die nächstgelegenen freien Fahrzeuge – Feuerwehr und Rettungsdienst. Dafür bei jeder Wache in den Einstellungen die Adresse eintragen.",
            "Fehlt ein gefordertes Fahrzeug, zeigt die Einsatzmaske rot, was fehlt.",
            "Monitortext: Freitext unten in der Ruheansicht des Alarmmonitors, z. B. die Fahrzeugbesetzung des Tages.",
        ]),
        (new System.Version(1, 1),
        [
            "Dokumentation im Einsatz: Freitext mit Zeitstempel",
            "Hinweis auf neue Versionen direkt im Programm",
        ]),
    ];
}
