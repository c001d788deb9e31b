/*
 * Queries the Photon geocoder for typed text and turns its GeoJSON answer into at most six German
 * Adresse objects. Results are ordered toward the given point. A house number taken from the typed
 * text fills in hits that carry none, foreign hits are skipped and duplicate addresses are
 * removed. Network, HTTP-status and cancellation errors are not caught here; they reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ELSjugend.Models;

namespace ELSjugend.Services
{
    /// <summary>
    /// Adresssuche über Photon/OSM (kostenlos, ohne Schlüssel); nur Treffer in
    /// Deutschland.
    /// </summary>
    public static partial class AdressSuche
    {
        /// <summary>
        /// Created once and shared by all calls, with a 12-second timeout per request.
        /// </summary>
        static readonly HttpClient Client = Erzeuge();

        static HttpClient Erzeuge()
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("ELSjugend/0.1 (BeldeZa)");
            return c;
        }

        /// <summary>
        /// Finds the first run of one to four digits, optionally followed by one space and one
        /// letter, standing as a word: "Lindenweg 12 a" yields "12 a", which SucheAsync strips to
        /// "12a". A five-digit postcode and a number with a dot ("Straße des 17. Juni") are skipped.
        /// </summary>
        [GeneratedRegex(@"\b(\d{1,4}\s?[a-zA-Z]?)\b(?!\.)")]
        private static partial Regex HausnummerMuster();

        /// <summary>Sucht Adressen zur Eingabe; Treffer nahe dem Einsatzort zuerst.</summary>
        public static async Task<List<Adresse>> SucheAsync(
            string eingabe, double lat, double lon, CancellationToken ct)
        {
            var eingabeKurz = eingabe.Trim();
            // Fewer than three non-space characters return an empty list without any request.
            if (eingabeKurz.Length < 3) return [];

            var hn = HausnummerMuster().Match(eingabeKurz);
            string hausnummer = hn.Success ? hn.Groups[1].Value.Replace(" ", "") : "";

            // Coordinates are formatted with the invariant culture so a German locale writes 52.4
            // rather than 52,4. Eight hits are requested although at most six are kept.
            var url = (Funk.Einstellung("AdressServer") ?? "https://photon.komoot.io/api/") + "?q=" + Uri.EscapeDataString(eingabeKurz) +
                      "&lang=de&limit=8&lat=" + lat.ToString(CultureInfo.InvariantCulture) +
                      "&lon=" + lon.ToString(CultureInfo.InvariantCulture);

            using var antwort = await Client.GetAsync(url, ct);
            antwort.EnsureSuccessStatusCode();
            await using var strom = await antwort.Content.ReadAsStreamAsync(ct);
            using var doc = await System.Text.Json.JsonDocument.ParseAsync(strom, default, ct);

            var liste = new List<Adresse>();
            var schonDa = new HashSet<string>();
            var features = doc.RootElement.GetProperty("features");
            foreach (var f in features.EnumerateArray())
            {
                var props = f.GetProperty("properties");
                var land = Text(props, "countrycode");
                // A hit with a missing or empty countrycode is kept; only a hit with some other
                // code is skipped.
                if (land != null && land.Length > 0 &&
                    !land.Equals("DE", StringComparison.OrdinalIgnoreCase)) continue;
                // Without a street, the hit's name stands in as the street, and Objekt then stays
                // empty.
                var strasse = Text(props, "street") ?? Text(props, "name") ?? "";
                var ort = Text(props, "city") ?? Text(props, "town") ?? Text(props, "village") ?? "";
                if (strasse.Length == 0 && ort.Length == 0) continue;
                var benamteStelle = Text(props, "name");

                // Objekt is the name only beside a real, different street: name "Rathaus" with
                // street "Markt" gives Objekt "Rathaus". The hit's own house number wins over the
                // typed one. A missing state becomes "DE-Brandenburg".
                var adresse = new Adresse
                {
                    Objekt      = (benamteStelle != null && Text(props, "street") != null &&
                                   benamteStelle != strasse) ? benamteStelle : "",
                    Strasse     = strasse,
                    Hausnummer  = Text(props, "housenumber") ?? hausnummer,
                    Plz         = Text(props, "postcode") ?? "",
                    Gemeinde    = ort,
                    Ortsteil    = Text(props, "district") ?? Text(props, "locality") ?? "",
                    Kreis       = Text(props, "county") ?? "",
                    Land        = "DE-" + (Text(props, "state") ?? "Brandenburg"),
                };
                // GeoJSON orders a point as [lon, lat], hence index 0 goes to Lon.
                if (f.TryGetProperty("geometry", out var geo) &&
                    geo.TryGetProperty("coordinates", out var koord) &&
                    koord.GetArrayLength() == 2)
                {
                    adresse.Lon = koord[0].GetDouble();
                    adresse.Lat = koord[1].GetDouble();
                }

                // Doppeltreffer derselben Adresse (Stadtteile) ausfiltern.
                string schluessel = $"{adresse.Strasse}|{adresse.Hausnummer}|{adresse.Plz}|{adresse.Gemeinde}";
                // Add returns false for a key already seen, so a later duplicate is skipped and
                // does not count toward the limit of six.
                if (!schonDa.Add(schluessel)) continue;
                liste.Add(adresse);
                if (liste.Count >= 6) break;
            }
            return liste;
        }

        private static string? Text(System.Text.Json.JsonElement p, string name)
        {
            // Yields a value only for an existing JSON string, so numbers, null or missing fields
            // let the ?? chains fall through to the next field.
            return p.TryGetProperty(name, out var e) &&
                   e.ValueKind == System.Text.Json.JsonValueKind.String
                   ? e.GetString() : null;
        }
    }
}
