/*
 * Prüft die Kartenseite Karte/karte.html in Debians headless Chromium (/usr/bin/chromium): Der Test
 * stellt den gebauten Ordner »Karte« und eine Prüfseite über HttpListener auf 127.0.0.1 bereit. Die
 * Prüfseite bindet karte.html und karte.html?monitor als iframes vom selben Ursprung ein, ruft elsDaten
 * (zweimal) und elsMonitor auf, zählt die gezeichneten Kreise und Marker, klickt einen Einsatz ohne
 * und mit nachgebildetem chrome.webview an, sammelt Skriptfehler über window.onerror und schreibt alles
 * als JSON in <pre id="ergebnis">. Chromium gibt das DOM mit --dump-dom aus, der Test liest das JSON.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace ELSjugend.Tests;

public class KarteTests
{
    // Der Ordner »Karte« aus dem Ausgabeordner des Programms; das Testprojekt kopiert ihn zu sich.
    private static string KartenOrdner() => Path.Combine(AppContext.BaseDirectory, "Karte");

    private const string Chromium = "/usr/bin/chromium";

    // Prüfseite; die Füllfarben sind die der Seite (FW rot, RD weiß, alarmiert orange, offen gelb).
    private const string Pruefseite = """
        <!DOCTYPE html><html><body>
        <iframe id="haupt" src="Karte/karte.html" style="width:800px;height:600px"></iframe>
        <iframe id="monitor" src="Karte/karte.html?monitor" style="width:800px;height:600px"></iframe>
        <pre id="ergebnis">offen</pre>
        <script>
        var ergebnis = {}, fehler = [], geladen = 0;
        var daten = {zentrum: [51.7563, 14.3329],
          wachen: [{name: "FW 1", art: "FW", lat: 51.76, lon: 14.33}, {name: "RW 1", art: "RD", lat: 51.78, lon: 14.34},
                   {name: "FW 2", art: "FW", lat: null, lon: null}],
          einsaetze: [{nr: 12, stichwort: "B2", ort: "Hauptstr. 1, Stadt", lat: 51.75, lon: 14.32, alarmiert: true,
                       fahrzeuge: [{name: "HLF 1", status: 10}]},
                      {nr: 13, stichwort: "RD1", ort: "Weg 2, Stadt", lat: 51.74, lon: 14.35, alarmiert: false, fahrzeuge: []},
                      {nr: 14, stichwort: "TH", ort: "ohne Ort", lat: null, lon: null, alarmiert: false, fahrzeuge: []}]};
        function zaehle(w) {
          var z = {pfade: 0, marker: w.document.querySelectorAll('.leaflet-marker-icon').length};
          w.document.querySelectorAll('.leaflet-overlay-pane path').forEach(function (p) {
            z.pfade++; var f = p.getAttribute('fill'); z[f] = (z[f] || 0) + 1; });
          return z;
        }
        function pruefe() {
          var h = document.getElementById('haupt').contentWindow, m = document.getElementById('monitor').contentWindow;
          h.onerror = m.onerror = function (msg) { fehler.push(String(msg)); };
          try {
            h.elsDaten(daten); ergebnis.erst = zaehle(h);
            h.elsDaten(daten); ergebnis.zweit = zaehle(h);
            ergebnis.tipps = []; h.karte.eachLayer(function (l) {
              if (l.getTooltip && l.getTooltip()) ergebnis.tipps.push(l.getTooltip().getContent()); });
            var klick = function () { h.document.querySelector('path[fill="#ff8000"]')
              .dispatchEvent(new h.MouseEvent('click', {bubbles: true})); };
            klick();
            var gesendet = []; h.chrome = h.chrome || {};
            h.chrome.webview = {postMessage: function (t) { gesendet.push(t); }};
            klick(); ergebnis.gesendet = gesendet;
            m.elsMonitor(51.75, 14.32); ergebnis.monitor = zaehle(m);
          } catch (e) { fehler.push('Ausnahme: ' + e); }
          ergebnis.fehler = fehler;
          document.getElementById('ergebnis').textContent = JSON.stringify(ergebnis);
        }
        document.querySelectorAll('iframe').forEach(function (f) {
          f.onload = function () { if (++geladen === 2) pruefe(); }; });
        </script></body></html>
        """;

    [Fact]
    public async Task KarteZeichnetWachenEinsaetzeUndMonitorpunkt()
    {
        // Freien Port holen und Prüfseite + Kartenordner darüber ausliefern.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var bedienen = Task.Run(() => Bediene(server));

        var profil = Directory.CreateTempSubdirectory("karte-test");
        try
        {
            var start = new ProcessStartInfo(Chromium) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                         "--disable-background-networking", "--disable-component-update", "--disable-sync",
                         "--user-data-dir=" + profil.FullName, "--virtual-time-budget=5000", "--dump-dom",
                         $"http://127.0.0.1:{port}/pruefung.html" })
                start.ArgumentList.Add(a);
            using var chromium = Process.Start(start)!;
            _ = chromium.StandardError.ReadToEndAsync();
            var dom = await chromium.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(60));
            chromium.WaitForExit();

            var treffer = Regex.Match(dom, "<pre id=\"ergebnis\">(.*?)</pre>", RegexOptions.Singleline);
            Assert.True(treffer.Success, dom);
            var e = JsonDocument.Parse(WebUtility.HtmlDecode(treffer.Groups[1].Value)).RootElement;

            Assert.Empty(e.GetProperty("fehler").EnumerateArray());
            // Zwei Wachen (FW, RD) und zwei Einsätze (alarmiert, offen); die ohne Position fehlen.
            foreach (var lauf in new[] { "erst", "zweit" })
            {
                var z = e.GetProperty(lauf);
                Assert.Equal(4, z.GetProperty("pfade").GetInt32());
                Assert.Equal(0, z.GetProperty("marker").GetInt32());
                foreach (var farbe in new[] { "#e00000", "#ffffff", "#ff8000", "#ffd700" })
                    Assert.Equal(1, z.GetProperty(farbe).GetInt32());
            }
            // Ein alarmiertes Fahrzeug (Status 10) steht wie überall im Programm als »C« im Tooltip.
            Assert.Contains(e.GetProperty("tipps").EnumerateArray(), t => t.GetString()!.Contains("HLF 1 – Status C"));
            // Klick ohne chrome.webview sendet nichts, mit ihm genau die Einsatznummer.
            Assert.Equal(new[] { "12" }, e.GetProperty("gesendet").EnumerateArray().Select(x => x.GetString()));
            // Monitor: genau ein Marker, sonst nichts.
            Assert.Equal(0, e.GetProperty("monitor").GetProperty("pfade").GetInt32());
            Assert.Equal(1, e.GetProperty("monitor").GetProperty("marker").GetInt32());
        }
        finally
        {
            server.Stop();
            await bedienen;
            profil.Delete(true);
        }
    }

    /// <summary>Liefert /pruefung.html aus dem Speicher und /Karte/... aus dem Kartenordner.</summary>
    private static async Task Bediene(HttpListener server)
    {
        while (true)
        {
            HttpListenerContext k;
            try { k = await server.GetContextAsync(); }
            catch (Exception) { return; }   // Server beendet
            var pfad = k.Request.Url!.AbsolutePath;
            byte[]? inhalt = null;
            if (pfad == "/pruefung.html") inhalt = System.Text.Encoding.UTF8.GetBytes(Pruefseite);
            else if (pfad.StartsWith("/Karte/"))
            {
                var datei = Path.Combine(KartenOrdner(), Uri.UnescapeDataString(pfad["/Karte/".Length..]));
                if (File.Exists(datei)) inhalt = await File.ReadAllBytesAsync(datei);
            }
            k.Response.StatusCode = inhalt == null ? 404 : 200;
            k.Response.ContentType = Path.GetExtension(pfad) switch
            {
                ".html" => "text/html; charset=utf-8", ".js" => "text/javascript", ".css" => "text/css",
                ".png" => "image/png", _ => "application/octet-stream"
            };
            if (inhalt != null) await k.Response.OutputStream.WriteAsync(inhalt);
            k.Response.Close();
        }
    }
}
