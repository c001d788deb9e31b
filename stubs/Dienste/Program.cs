/*
 * Stand-in for the outside servers that the dispatch trainer talks to, in one small web program.
 * It answers from the data files in Daten/: a Photon-like address search (/api), Brightsky-like
 * current weather of the nearest station (/current_weather), the update document (/version.json),
 * a zip of the stand-in piper folder built per request (/piper.zip) and placeholder voice files
 * (/stimme/<datei>). The radio relay (Funkrelais) serves the control centre on /ws/leitstelle and the
 * phones on /ws/handy; the phone pages come from wwwroot.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dienste;

var ordner = typeof(Funkrelais).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .First(a => a.Key == "Projektordner").Value!;
var app = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args, ContentRootPath = ordner, WebRootPath = Path.Combine(ordner, "wwwroot")
}).Build();
app.UseWebSockets();
app.UseDefaultFiles();
app.UseStaticFiles();

string Daten(string datei) => Path.Combine(ordner, "Daten", datei);
// Die Dateien werden bei jeder Anfrage gelesen, Änderungen gelten also sofort.
IEnumerable<JsonObject> Lade(string datei) => JsonNode.Parse(File.ReadAllText(Daten(datei)))!.AsArray().OfType<JsonObject>();
// Ungefährer Abstand in Grad; für die Reihenfolge genügt das.
double Abstand(JsonObject o, double lat, double lon)
{
    double dy = (double)o["lat"]! - lat, dx = ((double)o["lon"]! - lon) * Math.Cos(lat * Math.PI / 180);
    return dx * dx + dy * dy;
}
string[] Woerter(string text) => text.ToLowerInvariant().Split([' ', ',', '-', '.', '/'], StringSplitOptions.RemoveEmptyEntries);

// Adresssuche: alle Wörter der Anfrage müssen passen, nächste Treffer zuerst.
app.MapGet("/api", (string? q, double? lat, double? lon, int? limit) =>
{
    // „12 a“ wird wie bei der Hausnummer zu „12a“ zusammengezogen.
    var suche = Woerter(Regex.Replace(q ?? "", @"\b(\d+)\s+([a-zA-Z])\b", "$1$2"));
    bool Passt(JsonObject a, string wort)
    {
        var hn = ((string?)a["housenumber"])?.Replace(" ", "").ToLowerInvariant();
        if (char.IsDigit(wort[0]) && (hn is null || hn == wort)) return true;
        return a.Where(p => p.Key is not ("countrycode" or "housenumber") && p.Value?.GetValueKind() == System.Text.Json.JsonValueKind.String)
            .SelectMany(p => Woerter((string)p.Value!)).Any(w => w.StartsWith(wort));
    }
    var treffer = Lade("adressen.json")
        .Where(a => suche.Length > 0 && suche.All(w => Passt(a, w)))
        .OrderBy(a => lat is null || lon is null ? 0 : Abstand(a, lat.Value, lon.Value))
        .Take(limit ?? 15)
        .Select(a =>
        {
            var eigenschaften = (JsonObject)a.DeepClone();
            eigenschaften.Remove("lat"); eigenschaften.Remove("lon");
            return (JsonNode)new JsonObject
            {
                ["type"] = "Feature",
                ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray((double)a["lon"]!, (double)a["lat"]!) },
                ["properties"] = eigenschaften
            };
        });
    return Results.Json(new JsonObject { ["type"] = "FeatureCollection", ["features"] = new JsonArray(treffer.ToArray()) });
});

// Wetter der nächsten Messstelle.
app.MapGet("/current_weather", (double lat, double lon) =>
    Results.Json(new JsonObject { ["weather"] = Lade("wetter.json").MinBy(s => Abstand(s, lat, lon))!["weather"]!.DeepClone() }));

app.MapGet("/version.json", () => Results.File(Daten("version.json"), "application/json"));

// Zip des Ordners stubs/piper mit Einträgen „piper/<datei>“; die Unix-Rechte stehen in den oberen 16 Bit.
app.MapGet("/piper.zip", () =>
{
    var quelle = Path.GetFullPath(Path.Combine(ordner, "..", "piper"));
    var puffer = new MemoryStream();
    using (var zip = new ZipArchive(puffer, ZipArchiveMode.Create, true))
        foreach (var datei in Directory.GetFiles(quelle, "*", SearchOption.AllDirectories))
        {
            zip.CreateEntryFromFile(datei, "piper/" + Path.GetRelativePath(quelle, datei).Replace('\\', '/'));
        }
    return Results.File(puffer.ToArray(), "application/zip", "piper.zip");
});

app.MapGet("/stimme/{datei}", (string datei) =>
{
    var pfad = Path.Combine(Daten("stimme"), Path.GetFileName(datei));
    return File.Exists(pfad) ? Results.File(pfad, "application/octet-stream") : Results.NotFound();
});

var relais = new Funkrelais();
app.Map("/ws/leitstelle", async c =>
{
    if (c.WebSockets.IsWebSocketRequest) await relais.Leitstelle(await c.WebSockets.AcceptWebSocketAsync());
    else c.Response.StatusCode = 400;
});
app.Map("/ws/handy", async c =>
{
    if (c.WebSockets.IsWebSocketRequest) await relais.Handy(await c.WebSockets.AcceptWebSocketAsync(), c.Request.Query["code"].ToString());
    else c.Response.StatusCode = 400;
});

app.Run();
