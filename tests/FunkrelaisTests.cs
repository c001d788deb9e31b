/*
 * Test of the radio relay in the stand-in service: this test plays the control centre by hand with
 * the messages Funk.cs sends and reads (Funk itself needs WPF's dispatcher), and a phone on the
 * phone path, and checks that the relay passes both ways what Funk.cs relies on.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ELSjugend.Tests;

[Collection("Ersatzdienst")]
public class FunkrelaisTests(Ersatzdienst dienst)
{
    [Fact]
    public async Task Relais_verbindet_Leitstelle_und_Handy()
    {
        var ws = dienst.Adresse.Replace("http", "ws") + "ws/";
        var id = Guid.NewGuid().ToString("N");
        using var leitstelle = await Verbinde(ws + "leitstelle");
        await Sende(leitstelle, new { typ = "hallo", wacheId = id, geheim = "eins", name = "Wache", version = "1.4" });
        var code = (string)(await Warte(leitstelle, "code"))["code"]!;
        await Sende(leitstelle, new { typ = "fahrzeuge", liste = new[] { new { id = 7, rufname = "Florian 1/44", typ = "LF", wache = "Wache", status = "2" } } });

        // Dieselbe Kennung mit anderem Geheimnis wird abgewiesen.
        using var fremd = await Verbinde(ws + "leitstelle");
        await Sende(fremd, new { typ = "hallo", wacheId = id, geheim = "zwei", name = "Wache", version = "1.4" });
        Assert.Null(await Lies(fremd));
        Assert.Contains("abgelehnt", fremd.CloseStatusDescription);

        using var handy = await Verbinde(ws + "handy?code=" + code);
        Assert.Equal(7, (int)(await Warte(handy, "fahrzeuge"))["liste"]![0]!["id"]!);
        await Sende(handy, new { typ = "anmelden", fahrzeugId = 7 });
        await Warte(handy, "angemeldet");
        await Warte(leitstelle, "geraete", m => m["verbunden"]!.AsArray().Any(v => (int)v! == 7));

        await Sende(handy, new { typ = "status", status = "3", req = "h1" });
        var wunsch = await Warte(leitstelle, "statuswunsch");
        Assert.Equal((7, "3"), ((int)wunsch["fahrzeugId"]!, (string)wunsch["status"]!));
        await Sende(leitstelle, new { typ = "antwort", fahrzeugId = 7, req = (string)wunsch["req"]!, ok = true, status = "3" });
        var antwort = await Warte(handy, "antwort");
        Assert.Equal(("h1", true), ((string)antwort["req"]!, (bool)antwort["ok"]!));
    }

    private static async Task<ClientWebSocket> Verbinde(string adresse)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(adresse), default);
        return ws;
    }

    private static Task Sende(ClientWebSocket ws, object nachricht) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(nachricht), WebSocketMessageType.Text, true, default);

    /// <summary>Die nächste Nachricht, oder <c>null</c>, wenn der Server schließt.</summary>
    private static async Task<JsonObject?> Lies(ClientWebSocket ws)
    {
        using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var ms = new MemoryStream();
        var puffer = new byte[16 * 1024];
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(puffer, zeit.Token);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(puffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(ms.ToArray())!.AsObject();
    }

    /// <summary>Überliest andere Nachrichten bis zur ersten dieser Art (und Bedingung).</summary>
    private static async Task<JsonObject> Warte(ClientWebSocket ws, string typ, Func<JsonObject, bool>? bedingung = null)
    {
        while (true)
        {
            var m = await Lies(ws) ?? throw new Xunit.Sdk.XunitException($"Verbindung geschlossen, bevor „{typ}“ kam.");
            if ((string?)m["typ"] == typ && (bedingung?.Invoke(m) ?? true)) return m;
        }
    }
}
