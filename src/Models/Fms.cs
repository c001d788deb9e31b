/*
 * Maps radio status numbers to a display symbol and a text. The value C (10) is shown as "C" and
 * means alerted, and any unlisted number reads as unknown.
 */
namespace ELSjugend.Models;

public static class Fms
{
    public const int C = 10;
    public static readonly int[] Reihenfolge = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0 };

    public static string Anzeige(int status) => status == C ? "C" : status.ToString();

    public static string Text(int status) => status switch
    {
        C => "alarmiert",
        0 => "dringender Sprechwunsch",
        1 => "frei auf Funk",
        2 => "auf Wache",
        3 => "Einsatz übernommen",
        4 => "an Einsatzstelle",
        5 => "Sprechwunsch",
        6 => "nicht einsatzbereit",
        7 => "Patient aufgenommen",
        8 => "am Ziel",
        9 => "Fremdanmeldung",
        _ => "unbekannt",
    };

    /// <summary>
    /// Only statuses 1 and 2 count as available.
    /// </summary>
    public static bool IstFrei(int status) => status is 1 or 2;
}
