/*
 * Asks the update server for its version document (JSON: version, neu, download) and reports a
 * newer version than the running one. The address is the setting "UpdateServer", else the real
 * server. Any failure counts as "nothing new".
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace ELSjugend.Services;

/// <summary>Sucht über das Internet nach einer neueren Programmversion.</summary>
public static class UpdatePruefung
{
    public const string StandardAdresse = "https://update-server.example/version.json";

    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Die laufende Version.</summary>
    public static Version Aktuell { get; } = typeof(UpdatePruefung).Assembly.GetName().Version ?? new Version(1, 0);

    /// <summary>Die laufende Version als „1.4“.</summary>
    public static string AktuellText => $"{Aktuell.Major}.{Aktuell.Minor}";

    /// <summary>Eine neuere Version: ihre Nummer, was neu ist, und wo es sie gibt.</summary>
    public record Neuigkeit(string VersionText, List<string> Neu, string Download);

    /// <summary>Die neuere Version, oder <c>null</c>, wenn es keine gibt oder der Server nicht antwortet.</summary>
    public static async Task<Neuigkeit?> PruefeAsync()
    {
        try
        {
            using var doc = JsonDocument.Parse(await Client.GetStringAsync(Funk.Einstellung("UpdateServer") ?? StandardAdresse));
            var r = doc.RootElement;
            var text = r.GetProperty("version").GetString() ?? "";
            if (!Version.TryParse(text, out var neu) || neu <= Aktuell) return null;
            var liste = r.TryGetProperty("neu", out var n) ? n.EnumerateArray().Select(e => e.GetString() ?? "").ToList() : new List<string>();
            return new Neuigkeit(text, liste, r.GetProperty("download").GetString() ?? "");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Öffnet die Download-Seite im Browser.</summary>
    public static void OeffneDownload(string adresse) =>
        Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true });
}
