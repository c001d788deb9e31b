/*
 * Stand-in for the radio relay server: it really relays between a control centre and the phones.
 * The control centre connects to /ws/leitstelle and introduces itself with hallo (id and secret are
 * kept in memory; a known id with another secret is closed with "Kennung abgelehnt"). It then gets a
 * vehicle code and a BMA code. Phones connect to /ws/handy?code=<code>; with the vehicle code they get
 * the vehicle list, log on to a vehicle and send status digits, with the BMA code they get the BMA
 * objects and send alarms. Phone messages (own small protocol):
 *   phone -> server: {typ:"anmelden", fahrzeugId}, {typ:"status", status, req}, {typ:"alarm", objektId, gruppe, req}
 *   server -> phone: {typ:"fahrzeuge"|"bma_objekte", liste}, {typ:"angemeldet", fahrzeugId}, {typ:"status", id, status},
 *                    {typ:"antwort", ...} and {typ:"bma_quittung", ...} as the control centre sent them (req = the
 *                    phone's own req), {typ:"fehler", meldung}; logging off closes the socket with a reason.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Dienste;

/// <summary>Eine WebSocket-Verbindung: Senden über eine Warteschlange, Schließen mit Grund nach dem letzten Senden.</summary>
public sealed class Verbindung(WebSocket ws)
{
    private readonly Channel<byte[]> _aus = Channel.CreateUnbounded<byte[]>();
    private string? _grund;

    public void Sende(object nachricht) => _aus.Writer.TryWrite(JsonSerializer.SerializeToUtf8Bytes(nachricht));

    public void Schliesse(string grund) { _grund ??= grund; _aus.Writer.TryComplete(); }

    /// <summary>Liest bis zum Ende der Verbindung und reicht jede JSON-Nachricht an <paramref name="verarbeite"/>.</summary>
    public async Task Laufe(Action<JsonObject> verarbeite)
    {
        var schreiber = Schreiben();
        var puffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        try
        {
            while (true)
            {
                ms.SetLength(0);
                ValueWebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(puffer.AsMemory(), default);
                    ms.Write(puffer, 0, r.Count);
                } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                if (r.MessageType == WebSocketMessageType.Close) break;
                JsonObject? m = null;
                try { m = JsonNode.Parse(ms.ToArray()) as JsonObject; } catch (JsonException) { }
                if (m is not null) verarbeite(m);
            }
        }
        catch (Exception) { /* Verbindung abgebrochen */ }
        _aus.Writer.TryComplete();
        await schreiber;
    }

    private async Task Schreiben()
    {
        await foreach (var daten in _aus.Reader.ReadAllAsync())
            try { await ws.SendAsync(daten, WebSocketMessageType.Text, true, default); } catch { }
        if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
            try { await ws.CloseOutputAsync(_grund is null ? WebSocketCloseStatus.NormalClosure : WebSocketCloseStatus.PolicyViolation, _grund, default); } catch { }
    }
}

/// <summary>Eine Wachleitstelle beim Server: Kennung, Codes, Listen und ihre Handys.</summary>
public sealed class Wache(string geheim)
{
    public string Geheim { get; } = geheim;
    public Verbindung? Leitstelle;
    public string? Code, BmaCode;
    public DateTime CodeBis, BmaCodeBis;
    public JsonArray Fahrzeuge = [], BmaObjekte = [];
    public readonly List<Handy> Handys = [];
    /// <summary>Fahrzeuge, bei denen sich seit dem letzten Code ein Handy angemeldet hat.</summary>
    public readonly HashSet<int> Angemeldet = [];
}

public sealed class Handy(Verbindung verbindung, Wache wache, bool bma)
{
    public Verbindung Verbindung { get; } = verbindung;
    public Wache Wache { get; } = wache;
    public bool Bma { get; } = bma;
    public int? FahrzeugId;
}

/// <summary>Der Funk-Server: verbindet Leitstellen und Handys.</summary>
public sealed class Funkrelais
{
    private static readonly TimeSpan Gueltigkeit = TimeSpan.FromHours(12);
    private readonly object _sperre = new();
    private readonly Dictionary<string, Wache> _wachen = [];
    /// <summary>Offene Anfragen: req beim Server -> Handy und dessen eigene req.</summary>
    private readonly Dictionary<string, (Handy Handy, string? Req)> _anfragen = [];

    public async Task Leitstelle(WebSocket ws)
    {
        var v = new Verbindung(ws);
        Wache? w = null;
        await v.Laufe(m => { lock (_sperre) w = VonLeitstelle(v, w, m); });
        lock (_sperre) if (w?.Leitstelle == v) w.Leitstelle = null;
    }

    private Wache? VonLeitstelle(Verbindung v, Wache? w, JsonObject m)
    {
        var typ = (string?)m["typ"];
        if (w is null)
        {
            // Vor dem hallo zählt nichts anderes.
            if (typ != "hallo") return null;
            var id = (string?)m["wacheId"];
            var geheim = (string?)m["geheim"];
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(geheim)
                || (_wachen.TryGetValue(id, out w) && w.Geheim != geheim))
            {
                v.Schliesse("Kennung abgelehnt");
                return null;
            }
            if (w is null) _wachen[id] = w = new Wache(geheim);
            w.Leitstelle?.Schliesse("Neue Verbindung dieser Leitstelle");
            w.Leitstelle = v;
            // Ein noch gültiger Code bleibt beim Wiederverbinden, damit die Handys angemeldet bleiben.
            if (w.Code is null || w.CodeBis < DateTime.UtcNow) NeuerCode(w);
            if (w.BmaCode is null || w.BmaCodeBis < DateTime.UtcNow) NeuerBmaCode(w);
            SendeCode(w);
            SendeGeraete(w);
            return w;
        }
        switch (typ)
        {
            case "fahrzeuge":
                w.Fahrzeuge = m["liste"]?.DeepClone() as JsonArray ?? [];
                AnHandys(w, false, new { typ = "fahrzeuge", liste = w.Fahrzeuge });
                break;
            case "bma_objekte":
                w.BmaObjekte = m["liste"]?.DeepClone() as JsonArray ?? [];
                AnHandys(w, true, new { typ = "bma_objekte", liste = w.BmaObjekte });
                break;
            case "status":
                NeuerStatus(w, Zahl(m["id"]), (string?)m["status"]);
                break;
            case "antwort":
                if ((bool?)m["ok"] == true) NeuerStatus(w, Zahl(m["fahrzeugId"]), (string?)m["status"]);
                Weiterleiten(m, true);
                break;
            case "bma_quittung":
                // Nach „eingegangen“ folgt noch „uebernommen“, die Anfrage bleibt dann offen.
                Weiterleiten(m, (string?)m["zustand"] != "eingegangen");
                break;
            case "code_neu":
                Abmelden(w, false, "Neuer Code – bitte neu scannen.");
                NeuerCode(w);
                SendeCode(w);
                SendeGeraete(w);
                break;
            case "bma_code_neu":
                Abmelden(w, true, "Neuer BMA-Code – bitte neu scannen.");
                NeuerBmaCode(w);
                SendeCode(w);
                break;
            case "funk_aus":
                Abmelden(w, false, "Funk in der Leitstelle ausgeschaltet.");
                Abmelden(w, true, "Funk in der Leitstelle ausgeschaltet.");
                w.Code = w.BmaCode = null;
                SendeGeraete(w);
                break;
        }
        return w;
    }

    public async Task Handy(WebSocket ws, string code)
    {
        var v = new Verbindung(ws);
        Handy? h = null;
        lock (_sperre)
        {
            var jetzt = DateTime.UtcNow;
            var w = _wachen.Values.FirstOrDefault(x => x.Code == code && x.CodeBis > jetzt);
            var bw = _wachen.Values.FirstOrDefault(x => x.BmaCode == code && x.BmaCodeBis > jetzt);
            if ((w ?? bw) is { } wache)
            {
                h = new Handy(v, wache, w is null);
                wache.Handys.Add(h);
                v.Sende(h.Bma ? new { typ = "bma_objekte", liste = wache.BmaObjekte } : new { typ = "fahrzeuge", liste = wache.Fahrzeuge });
                SendeGeraete(wache);
            }
            else v.Schliesse("Code ungültig oder abgelaufen.");
        }
        await v.Laufe(m => { if (h is not null) lock (_sperre) VomHandy(h, m); });
        if (h is null) return;
        lock (_sperre)
        {
            h.Wache.Handys.Remove(h);
            foreach (var req in _anfragen.Where(a => a.Value.Handy == h).Select(a => a.Key).ToList()) _anfragen.Remove(req);
            SendeGeraete(h.Wache);
        }
    }

    private void VomHandy(Handy h, JsonObject m)
    {
        var w = h.Wache;
        var typ = (string?)m["typ"];
        if (!h.Bma && typ == "anmelden")
        {
            var id = Zahl(m["fahrzeugId"]);
            if (!w.Fahrzeuge.OfType<JsonObject>().Any(f => Zahl(f["id"]) == id))
            {
                h.Verbindung.Sende(new { typ = "fehler", meldung = "Fahrzeug unbekannt." });
                return;
            }
            h.FahrzeugId = id;
            w.Angemeldet.Add(id);
            h.Verbindung.Sende(new { typ = "angemeldet", fahrzeugId = id });
            SendeGeraete(w);
        }
        else if ((!h.Bma && typ == "status") || (h.Bma && typ == "alarm"))
        {
            string? fehler = w.Leitstelle is null ? "Leitstelle nicht verbunden."
                : !h.Bma && h.FahrzeugId is null ? "Bitte zuerst ein Fahrzeug wählen." : null;
            if (fehler is not null) { h.Verbindung.Sende(new { typ = "fehler", meldung = fehler }); return; }
            var req = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            _anfragen[req] = (h, (string?)m["req"]);
            w.Leitstelle!.Sende(h.Bma
                ? new { typ = "bma", objektId = Zahl(m["objektId"]), gruppe = (string?)m["gruppe"] ?? "", req }
                : new { typ = "statuswunsch", fahrzeugId = h.FahrzeugId!.Value, status = (string?)m["status"] ?? "", req });
        }
    }

    /// <summary>Reicht eine Antwort der Leitstelle an das Handy, das die Anfrage gestellt hat, mit dessen req.</summary>
    private void Weiterleiten(JsonObject m, bool erledigt)
    {
        var req = (string?)m["req"] ?? "";
        if (!_anfragen.TryGetValue(req, out var a)) return;
        if (erledigt) _anfragen.Remove(req);
        var kopie = (JsonObject)m.DeepClone();
        kopie["req"] = a.Req;
        a.Handy.Verbindung.Sende(kopie);
    }

    private void NeuerStatus(Wache w, int id, string? status)
    {
        var fz = w.Fahrzeuge.OfType<JsonObject>().FirstOrDefault(f => Zahl(f["id"]) == id);
        if (fz is null || status is null) return;
        fz["status"] = status;
        AnHandys(w, false, new { typ = "status", id, status });
    }

    private static void AnHandys(Wache w, bool bma, object nachricht)
    {
        foreach (var h in w.Handys.Where(h => h.Bma == bma)) h.Verbindung.Sende(nachricht);
    }

    /// <summary>Meldet die Handys einer Art ab (Fahrzeug- oder BMA-Handys).</summary>
    private static void Abmelden(Wache w, bool bma, string grund)
    {
        foreach (var h in w.Handys.Where(h => h.Bma == bma).ToList())
        {
            h.Verbindung.Schliesse(grund);
            w.Handys.Remove(h);
        }
        if (!bma) w.Angemeldet.Clear();
    }

    private static void SendeGeraete(Wache w) => w.Leitstelle?.Sende(new
    {
        typ = "geraete",
        verbunden = w.Handys.Where(h => h.FahrzeugId is not null).Select(h => h.FahrzeugId!.Value).Distinct().ToList(),
        angemeldet = w.Angemeldet.ToList()
    });

    private static void SendeCode(Wache w) => w.Leitstelle?.Sende(new
    {
        typ = "code", code = w.Code, gueltigBis = w.CodeBis, bmaCode = w.BmaCode, bmaGueltigBis = w.BmaCodeBis
    });

    private void NeuerCode(Wache w) { w.Code = FreierCode(); w.CodeBis = DateTime.UtcNow + Gueltigkeit; }

    private void NeuerBmaCode(Wache w) { w.BmaCode = FreierCode(); w.BmaCodeBis = DateTime.UtcNow + Gueltigkeit; }

    private string FreierCode()
    {
        string code;
        do code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        while (_wachen.Values.Any(w => w.Code == code || w.BmaCode == code));
        return code;
    }

    private static int Zahl(JsonNode? n) => (n as JsonValue)?.TryGetValue(out int i) == true ? i : -1;
}
