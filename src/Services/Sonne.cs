/*
 * Computes sunrise and sunset for a date and a place with the sunrise equation (mean anomaly,
 * equation of the centre, ecliptic longitude, declination and hour angle at -0.833° altitude) and
 * returns them as local times.
 */
namespace ELSjugend.Services;

/// <summary>Sonnenaufgang und -untergang für den Alarmmonitor.</summary>
public static class Sonne
{
    /// <summary>Auf- und Untergang am Tag von <paramref name="datum"/>, in Ortszeit.</summary>
    public static (DateTime Aufgang, DateTime Untergang) Zeiten(DateTime datum, double lat, double lon)
    {
        static double Rad(double g) => g * Math.PI / 180d;
        static double Grad(double r) => r * 180d / Math.PI;

        // Tage seit J2000 (1. Januar 2000, 12 Uhr UTC) bis zum mittleren Sonnenmittag am Ort.
        var mittag = (datum.Date - new DateTime(2000, 1, 1)).Days - lon / 360d;
        var m = (357.5291 + 0.98560028 * mittag) % 360d;
        var c = 1.9148 * Math.Sin(Rad(m)) + 0.02 * Math.Sin(Rad(2 * m)) + 0.0003 * Math.Sin(Rad(3 * m));
        var laenge = (m + c + 180d + 102.9372) % 360d;
        var transit = mittag + 0.0053 * Math.Sin(Rad(m)) - 0.0069 * Math.Sin(Rad(2 * laenge));
        var deklination = Math.Asin(Math.Sin(Rad(laenge)) * Math.Sin(Rad(23.4397)));
        var cosStunde = (Math.Sin(Rad(-0.833)) - Math.Sin(Rad(lat)) * Math.Sin(deklination))
                        / (Math.Cos(Rad(lat)) * Math.Cos(deklination));
        // Polartag bzw. -nacht: die Sonne geht nicht auf oder unter, Auf- und Untergang fallen zusammen.
        var halberBogen = Grad(Math.Acos(Math.Clamp(cosStunde, -1d, 1d))) / 360d;

        var j2000 = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        return (j2000.AddDays(transit - halberBogen).ToLocalTime(), j2000.AddDays(transit + halberBogen).ToLocalTime());
    }
}
