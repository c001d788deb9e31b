/*
 * Fetches the current weather for a coordinate from Brightsky and turns the JSON answer into a
 * Messwerte record with German text. AktuellAsync builds the request, reads the "weather" object
 * and takes each value from the first time span that has a number. It then hands the condition
 * fields to Lage and the wind angle to Himmelsrichtung to get readable text. Every call shares one
 * HttpClient. Any failure along the way returns null instead of throwing.
 */
using System.Net.Http;
using System.Text.Json;

namespace ELSjugend.Services;

// Aktuelles Wetter am Einsatzort: Wind, Temperatur, Lage und Niederschlag.
// Quelle ist Brightsky (api.brightsky.dev).
// Es gibt keinen Schlüssel. Steht keine Verbindung, liefert der Aufruf einfach nichts.

public static class Wetter
{
    /// <summary>
    /// One client is shared by all calls. A request that takes longer than 8 seconds throws, and
    /// the catch block turns that into null.
    /// </summary>
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(8) };

    public record Messwerte(double? Temperatur, double? WindKmh, string WindRichtung,
                            string Lage = "", double? NiederschlagMm = null);

    // Die nächste verfügbare Messstelle um die angegebenen Koordinaten.
    public static async Task<Messwerte?> AktuellAsync(double lat, double lon)
    {
        try
        {
            // The invariant culture keeps the decimal point. Under a German culture, 52.4 would be
            // written "52,4" and would break the query.
            var url = (Funk.Einstellung("WetterServer") ?? "https://api.brightsky.dev/current_weather") +
                      $"?lat={lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                      $"&lon={lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            // GetProperty throws if "weather" is missing, which also ends in null. The using
            // disposes the parsed document when the method returns.
            using var doc = JsonDocument.Parse(await Client.GetStringAsync(url));
            var messung = doc.RootElement.GetProperty("weather");

            // Nicht jede Messstelle liefert jeden Wert.
            // Deshalb werden die Zeitspannen der Reihe nach versucht, bis eine eine Zahl liefert.
            static double? Zahl(JsonElement e, string name) =>
                e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
            static string? Text(JsonElement e, string name) =>
                e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            // Wind direction is tried at 10, then 30, then 60. If none of them is a number, it
            // stays null and the direction text becomes empty.
            var richtung = Zahl(messung, "wind_direction_10")
                           ?? Zahl(messung, "wind_direction_30")
                           ?? Zahl(messung, "wind_direction_60");
            var temperatur = Zahl(messung, "temperature");
            var windKmh = Zahl(messung, "wind_speed_10") ?? Zahl(messung, "wind_speed_30");
            var wind = Himmelsrichtung(richtung);
            // icon und condition kommen englisch aus Brightsky und werden als deutscher Text übernommen.
            var lage = Lage(Text(messung, "icon"), Text(messung, "condition"));
            // Precipitation is tried in the opposite order to wind, starting with the 60 span.
            double? niederschlag = Zahl(messung, "precipitation_60")
                                   ?? Zahl(messung, "precipitation_30")
                                   ?? Zahl(messung, "precipitation_10");

            return new Messwerte(temperatur, windKmh, wind, lage, niederschlag);
        }
        catch
        {
            // Network errors, timeouts, malformed JSON and a missing "weather" object all end here
            // as null, so the caller cannot tell them apart.
            return null;
        }
    }

    // Gewitter und die Art des Niederschlags kommen aus condition, Nebel, Wind
    // und Bewölkung aus icon. Passt nichts, bleibt der Text leer.
    private static string Lage(string? icon, string? zustand) =>
        zustand switch
        {
            "thunderstorm" => "Gewitter",
            "hail" => "Hagel",
            "snow" => "Schnee",
            "sleet" => "Schneeregen",
            "rain" => "Regen",
            _ => icon switch
            {
                "fog" => "Nebel",
                "wind" => "Windig",
                "clear-day" => "Sonnig",
                "clear-night" => "Klar",
                "partly-cloudy-day" or "partly-cloudy-night" => "Teilweise bewölkt",
                "cloudy" => "Bedeckt",
                _ => ""
            }
        };

    // Ungefähre Himmelsrichtung in Worten, damit niemand den Winkel lesen muss.
    private static string Himmelsrichtung(double? grad)
    {
        // A missing angle gives an empty string rather than a guessed direction.
        if (grad is null) return "";
        var namen = new[] { "N", "NO", "O", "SO", "S", "SW", "W", "NW" };
        // Each name covers 45°. For example, 100° gives 100/45 = 2.22, which rounds to 2 and gives
        // "O". 350° rounds to 8, and % 8 wraps it back to 0, giving "N". 360° likewise gives "N".
        return namen[(int)Math.Round(grad.Value / 45.0) % 8];
    }
}
