/*
 * Connects the dispatch program to a relay server over a WebSocket and exchanges JSON messages
 * with it. Einschalten starts Schleife, which reconnects with growing pauses. On each connection
 * it introduces itself with a stored id and secret, pushes the vehicle list and the BMA objects,
 * and then hands over to Lesen. Lesen passes each incoming message on the UI thread to Verarbeite,
 * which routes it to the code, device, status-request and BMA handlers. AppState events hooked by
 * Verdrahten trigger further sends while connected. All outgoing traffic goes through Sende, and
 * _gesendet remembers each vehicle's last transmitted status so only changes go out.
 */
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using ELSjugend.Models;

namespace ELSjugend.Services;

/// <summary>
/// „Digitaler Funk“: das Wachleitstellen-Programm spricht über einen Funk-Server
/// mit den Handys der Fahrzeugbesatzungen. Beim Einschalten holt es sich einen 6-stelligen Code
/// vom Server; das Handy scannt den QR-Code und meldet darüber seinen Status – wie ein echtes
/// Funkgerät, auch im WLAN des Gerätehauses oder über mobile Daten.
///
/// Datenschutz: Zum Server gehen zu den Fahrzeugen nur Funkrufnamen, Fahrzeugtyp, Wache und Status –
/// keine Namen, keine Besatzung. Bei Status 3 bekommt das Handy die Einsatzdaten aus dem laufenden Programm.
/// </summary>
public sealed class Funk
{
    public static Funk Aktuell { get; } = new();

    private readonly AppState _state = AppState.Aktuell;
    /// <summary>
    /// Captured when the instance is built, so Aktuell must first be touched after the WPF
    /// Application exists. Everything that reads AppState or changes the public properties is
    /// marshalled through this dispatcher.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _ui = System.Windows.Application.Current.Dispatcher;
    /// <summary>
    /// Lets only one SendAsync run at a time, because ClientWebSocket does not allow overlapping
    /// sends.
    /// </summary>
    private readonly SemaphoreSlim _sendeSperre = new(1, 1);
    public const string StandardServer = "wss://funk.example/ws/leitstelle";
    /// <summary>Adresse der Funk-Webseite für die Handys. In den Einstellungen unter FunkWeb änderbar.</summary>
    public const string StandardWebAdresse = "https://funk.example/";

    public bool Aktiv { get; private set; }
    public bool Verbunden { get; private set; }
    public string? Fehler { get; private set; }
    public string? Code { get; private set; }
    public DateTime? CodeGueltigBis { get; private set; }

    /// <summary>
    /// Empty or blank settings fall back to the default, because Einstellung returns null for them.
    /// </summary>
    private string ServerAdresse => Einstellung("FunkServer") ?? StandardServer;
    public string WebAdresse => Einstellung("FunkWeb") ?? StandardWebAdresse;
    public string? QrInhalt => Code is null ? null : $"{WebAdresse}#{Code}";
    /// <summary>
    /// Only a code of exactly six characters is split, so "123456" shows as "123-456". Null or any
    /// other length shows a dash.
    /// </summary>
    public string CodeAnzeige => Code is { Length: 6 } ? Code[..3] + "-" + Code[3..] : "–";
    public string? BmaCode { get; private set; }
    public DateTime? BmaCodeGueltigBis { get; private set; }
    /// <summary>
    /// The page name is appended directly to WebAdresse, so a configured FunkWeb value needs its
    /// trailing slash.
    /// </summary>
    public string? BmaQrInhalt => BmaCode is null ? null : $"{WebAdresse}bma.html#{BmaCode}";
    public string BmaCodeAnzeige => BmaCode is { Length: 6 } ? BmaCode[..3] + "-" + BmaCode[3..] : "–";

    /// <summary>
    /// Like every request here, this goes nowhere while disconnected, because Sende drops it
    /// silently.
    /// </summary>
    public Task NeuerBmaCode() => Sende(new { typ = "bma_code_neu" });

    public void BmaUebernommen(BmaMeldung m, int einsatzNr)
        => Sende(new { typ = "bma_quittung", req = m.Req, zustand = "uebernommen", einsatz = einsatzNr.ToString() });

    /// <summary>Fahrzeuge, deren Handy gerade verbunden ist / das angemeldet ist – nur zur Anzeige.</summary>
    public IReadOnlySet<int> VerbundeneFahrzeuge { get; private set; } = new HashSet<int>();
    public IReadOnlySet<int> AngemeldeteFahrzeuge { get; private set; } = new HashSet<int>();

    /// <summary>Meldet Änderungen an die Oberfläche (Hauptfenster).</summary>
    public event Action? Geaendert;

    /// <summary>
    /// Restores the saved state at program start. Only the stored value "1" switches the radio on.
    /// </summary>
    public void Start()
    {
        if (Einstellung("FunkAktiv") == "1")
            Einschalten(true);
    }

    public void Einschalten(bool an)
    {
        // Calling again with the current value does nothing, so no second loop is started while
        // one is running.
        if (an == Aktiv) return;
        Aktiv = an;
        Datenbank.SpeichereEinstellung("FunkAktiv", an ? "1" : "0");
        // Handlers are hooked before the loop starts. Each switch-on gets a fresh token source,
        // because switching off cancels the previous one.
        if (an) { Verdrahten(); _cts = new CancellationTokenSource(); _ = Schleife(_cts.Token); }
        else _ = AusschaltenAsync();
        Melde();
    }

    /// <summary>Ausschalten: dem Server „funk_aus“ melden, dann Schleife beenden und Socket abbrechen.</summary>
    private async Task AusschaltenAsync()
    {
        // funk_aus is sent while the socket is still open, with a short pause to let it go out.
        // Failures are ignored so shutdown always continues. Loop and socket are taken before the
        // pause, so switching on again meanwhile does not end the new loop.
        var (cts, ws) = (_cts, _ws);
        try { await Sende(new { typ = "funk_aus" }); await Task.Delay(300); } catch { }
        cts?.Cancel();
        try { ws?.Abort(); } catch { }
        // The codes are cleared so the window no longer offers QR codes for a switched-off radio.
        if (!Aktiv) { Code = null; CodeGueltigBis = null; BmaCode = null; BmaCodeGueltigBis = null; }
        Melde();
    }

    public Task NeuerCode() => Sende(new { typ = "code_neu" });

    /// <summary>
    /// Cancels and aborts without telling the server and without touching Aktiv or the stored
    /// setting.
    /// </summary>
    public void Stopp()
    {
        _cts?.Cancel();
        try { _ws?.Abort(); } catch { }
    }

    // ------- Verbindung -------

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private bool _verdrahtet;
    private readonly Dictionary<int, string> _gesendet = new(); // zuletzt übertragener Status je Fahrzeug

    /// <summary>
    /// The loop runs until the token is cancelled. Every pass builds a connection, does the
    /// handshake, reads until the connection ends, then waits before the next attempt.
    /// </summary>
    private async Task Schleife(CancellationToken ct)
    {
        var versuch = 0;
        while (!ct.IsCancellationRequested)
        {
            // A new socket is needed for every attempt, since a ClientWebSocket cannot be
            // reconnected. The using disposes it at the end of each pass.
            using var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            try
            {
                await ws.ConnectAsync(new Uri(ServerAdresse), ct);
                // The socket is published only after ConnectAsync succeeds, so Sende sends nothing
                // before the hallo goes out.
                _ws = ws;
                var (id, geheim) = Kennung();
                await Sende(new { typ = "hallo", wacheId = id, geheim, name = _state.LeitstellenName, version = UpdatePruefung.AktuellText });
                await _ui.InvokeAsync(() => _gesendet.Clear()); // jede Verbindung neu übertragen
                await SendeFahrzeugliste();
                await SendeBmaObjekte();
                // The counter is reset only after a complete handshake, so the next outage starts
                // again with a one second pause.
                versuch = 0;
                await _ui.InvokeAsync(() => { Verbunden = true; Fehler = null; Melde(); });
                // Returns when the server closes or the socket leaves the Open state. The finally
                // block and the pause follow, then the loop reconnects.
                await Lesen(ws, ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                await _ui.InvokeAsync(() => Fehler = ex is WebSocketException
                    ? "Funk-Server nicht erreichbar" : ex.Message);
            }
            finally
            {
                // Only this loop's own socket is cleared: after a quick off and on, the new loop's
                // socket stays, and so does its connected state.
                Interlocked.CompareExchange(ref _ws, null, ws);
                // The connected-devices set is only valid while connected, so it is emptied here.
                // AngemeldeteFahrzeuge is kept.
                if (_ws is null) await _ui.InvokeAsync(() => { Verbunden = false; VerbundeneFahrzeuge = new HashSet<int>(); Melde(); });
            }
            if (ct.IsCancellationRequested) break;
            // The pause doubles from one second per failed round and is capped: attempts 0,1,2,3,4
            // wait 1,2,4,8,16 s, and from attempt 5 on 1<<5 gives 32000 ms, which is capped to 30
            // s.
            try { await Task.Delay(Math.Min(30000, 1000 * (1 << Math.Min(versuch++, 5))), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task Lesen(ClientWebSocket ws, CancellationToken ct)
    {
        // Frames of up to 16 KiB are read at a time. Longer messages arrive in several frames and
        // are gathered in ms until EndOfMessage.
        var puffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            ms.SetLength(0);
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(new ArraySegment<byte>(puffer), ct);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    var grund = ws.CloseStatusDescription;
                    // Only a close reason containing "abgelehnt" sets the rejection text. Any
                    // other close leaves Fehler as it is, and the loop reconnects.
                    if (!string.IsNullOrEmpty(grund) && grund.Contains("abgelehnt"))
                        await _ui.InvokeAsync(() => Fehler = "Der Funk-Server hat die Kennung dieser Leitstelle abgelehnt.");
                    return;
                }
                ms.Write(puffer, 0, r.Count);
            } while (!r.EndOfMessage);
            JsonObject? m;
            // Malformed JSON is skipped without dropping the connection. Valid JSON that is not an
            // object yields null and is ignored as well.
            try { m = JsonNode.Parse(ms.ToArray()) as JsonObject; }
            catch (JsonException) { continue; }
            if (m is not null) await _ui.InvokeAsync(() => Verarbeite(m));
        }
    }

    private void Verarbeite(JsonObject m)
    {
        // A missing or unknown typ is ignored.
        switch ((string?)m["typ"])
        {
            case "code":
                Code = (string?)m["code"];
                // A missing or non-date gueltigBis gives null. Dates are converted to local time
                // for display.
                CodeGueltigBis = (m["gueltigBis"] as JsonValue)?.TryGetValue(out DateTime b) == true ? b.ToLocalTime() : null;
                BmaCode = (string?)m["bmaCode"];
                BmaCodeGueltigBis = (m["bmaGueltigBis"] as JsonValue)?.TryGetValue(out DateTime d) == true ? d.ToLocalTime() : null;
                Melde();
                break;
            case "geraete":
                VerbundeneFahrzeuge = Zahlen(m["verbunden"]);
                AngemeldeteFahrzeuge = Zahlen(m["angemeldet"]);
                Melde();
                break;
            case "statuswunsch":
                StatusVomHandy(m);
                break;
            case "bma":
                BmaVomHandy(m);
                break;
        }
    }

    private void StatusVomHandy(JsonObject m)
    {
        // A missing or non-integer fahrzeugId becomes -1, and that value is echoed back in the
        // answer.
        var id = (m["fahrzeugId"] as JsonValue)?.TryGetValue(out int i) == true ? i : -1;
        var req = (string?)m["req"] ?? "";
        var status = (string?)m["status"];
        var fz = _state.FahrzeugMitId(id);
        // The status must be exactly one digit: "3" passes, while "12" or "C" is rejected with the
        // same unknown-vehicle text.
        if (fz is null || status is null || status.Length != 1 || !char.IsDigit(status[0]))
        {
            _ = Sende(new { typ = "antwort", fahrzeugId = id, req, ok = false, meldung = "Fahrzeug in der Leitstelle unbekannt." });
            return;
        }
        var s = status[0] - '0';
        _state.SetzeStatus(fz, s, "Funk");
        object? einsatz = null;
        // Incident details are sent only for status 3, only when the vehicle has an incident
        // number, and only when that incident has an alarm time. Otherwise einsatz stays null.
        if (s == 3 && fz.EinsatzNr is int nr)
        {
            var e = _state.EinsatzMitNr(nr);
            if (e?.Alarmzeit is not null) einsatz = EinsatzFuerHandy(e);
        }
        // req is echoed back so the phone can match the answer to its request. The status is read
        // back from the vehicle after SetzeStatus, not taken from the requested digit.
        _ = Sende(new { typ = "antwort", fahrzeugId = id, req, ok = true, status = Fms.Anzeige(fz.Status), einsatz });
        // Recorded as transmitted because the answer already carried this status.
        _gesendet[fz.Id] = Fms.Anzeige(fz.Status);
    }

    /// <summary>Schickt die BMA-Objekte mit ihren Meldergruppen an den Server.</summary>
    private async Task SendeBmaObjekte()
    {
        object? nachricht = null;
        // ToList forces the object list on the UI thread. The inner gruppen selections stay lazy
        // and are enumerated later during serialization in Sende.
        await _ui.InvokeAsync(() => nachricht = new
        {
            typ = "bma_objekte",
            liste = _state.BmaObjekte.Select(o => new
            {
                id = o.Id, name = o.Name, nr = o.Nummer, ort = o.OrtKurz,
                gruppen = o.Gruppen.Select(g => new { nr = g.Nr, text = g.Text })
            }).ToList()
        });
        if (nachricht is not null) await Sende(nachricht);
    }

    private void BmaVomHandy(JsonObject m)
    {
        var req = (string?)m["req"] ?? "";
        var oid = (m["objektId"] as JsonValue)?.TryGetValue(out int i) == true ? i : -1;
        var gnr = (string?)m["gruppe"];
        var objekt = _state.BmaObjekte.FirstOrDefault(o => o.Id == oid);
        if (objekt is null)
        {
            _ = Sende(new { typ = "bma_quittung", req, zustand = "fehler", meldung = "Objekt in der Leitstelle unbekannt." });
            return;
        }
        // An empty or unknown group number gives a null group, but the alarm is still accepted.
        var gruppe = string.IsNullOrEmpty(gnr) ? null : objekt.Gruppen.FirstOrDefault(g => g.Nr == gnr);
        _state.BmaEingelaufen(new BmaMeldung { Req = req, Objekt = objekt, Gruppe = gruppe });
        // eingegangen only confirms arrival. The later uebernommen receipt comes from
        // BmaUebernommen.
        _ = Sende(new { typ = "bma_quittung", req, zustand = "eingegangen" });
    }

    private static object EinsatzFuerHandy(Einsatz e)
    {
        var a = e.EinsatzAdresse;
        // Object, street and town lines are joined with line breaks and blank parts are dropped.
        // Without an address the text starts empty.
        var adr = a is null ? ""
            : string.Join("\n", new[] { a.Objekt, a.StrasseMitNummer, a.OrtZeile }.Where(t => !string.IsNullOrWhiteSpace(t)));
        if (!string.IsNullOrWhiteSpace(e.Querstrasse)) adr += $"\nQuerstraße: {e.Querstrasse}";
        var info = string.Join("\n", new[] { e.Ereignis, e.Zusatzinfo }.Where(t => !string.IsNullOrWhiteSpace(t)));
        // Time is formatted as HH:mm. It falls back to now if no alarm time is set.
        return new { nr = e.Nr.ToString(), stichwort = e.Stichwort, adresse = adr, info, zeit = (e.Alarmzeit ?? DateTime.Now).ToString("HH:mm") };
    }

    private void Verdrahten()
    {
        // Handlers are attached once per instance and stay attached after switching off. Each
        // handler checks Verbunden instead of being removed.
        if (_verdrahtet) return;
        _verdrahtet = true;
        _state.FahrzeugeGeaendert += () => { if (Verbunden) _ = SendeGeaenderteStatus(); };
        _state.StammdatenGeaendert += () => { if (Verbunden) _ = SendeFahrzeugliste(); };
        _state.BmaObjekteGeaendert += () => { if (Verbunden) _ = SendeBmaObjekte(); };
    }

    private async Task SendeFahrzeugliste()
    {
        object? nachricht = null;
        await _ui.InvokeAsync(() =>
        {
            var fz = _state.Wachen.SelectMany(w => w.Fahrzeuge, (w, f) =>
                new { id = f.Id, rufname = f.Funkrufname, typ = f.BezeichnungAnzeige, wache = w.Name, status = Fms.Anzeige(f.Status) }).ToList();
            // _gesendet is reset to exactly what this list reports, so later SendeGeaenderteStatus
            // calls send only differences from it.
            _gesendet.Clear();
            foreach (var f in _state.AlleFahrzeuge) _gesendet[f.Id] = Fms.Anzeige(f.Status);
            nachricht = new { typ = "fahrzeuge", liste = fz };
        });
        if (nachricht is not null) await Sende(nachricht);
    }

    /// <summary>Schickt nur die Status, die sich seit der letzten Übertragung geändert haben.</summary>
    private async Task SendeGeaenderteStatus()
    {
        var liste = new List<object>();
        foreach (var f in _state.AlleFahrzeuge)
        {
            var akt = Fms.Anzeige(f.Status);
            // A vehicle missing from the map counts as changed.
            if (!_gesendet.TryGetValue(f.Id, out var zuletzt) || zuletzt != akt)
            {
                // Marked as sent before the send happens. A failed or dropped send is not retried
                // until the next connection transmits the full list.
                _gesendet[f.Id] = akt;
                liste.Add(new { typ = "status", id = f.Id, status = akt });
            }
        }
        foreach (var n in liste) await Sende(n);
    }

    private async Task Sende(object nachricht)
    {
        var ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open) return;
        // Serialization happens outside the lock, so only the actual socket write is serialized.
        var daten = JsonSerializer.SerializeToUtf8Bytes(nachricht);
        await _sendeSperre.WaitAsync();
        try
        {
            // Each send is limited to ten seconds. A timeout or error is swallowed like any other
            // send failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await ws.SendAsync(new ArraySegment<byte>(daten), WebSocketMessageType.Text, true, cts.Token);
        }
        catch { /* kommt beim nächsten Verbindungsaufbau */ }
        finally { _sendeSperre.Release(); }
    }

    /// <summary>Kennung dieser Wachleitstelle beim Server – wird beim ersten Mal erzeugt und gespeichert.</summary>
    private static (string id, string geheim) Kennung()
    {
        var id = Einstellung("FunkWacheId");
        var geheim = Einstellung("FunkGeheim");
        // If either value is missing, both are regenerated, which gives the station a new identity
        // at the server.
        if (id is null || geheim is null)
        {
            // 16 random bytes become 32 lowercase hex characters.
            id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // 36 random bytes become 48 Base64 characters, made URL-safe by replacing + and /.
            // Because 36 is divisible by 3, no padding arises.
            geheim = Convert.ToBase64String(RandomNumberGenerator.GetBytes(36)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            Datenbank.SpeichereEinstellung("FunkWacheId", id);
            Datenbank.SpeichereEinstellung("FunkGeheim", geheim);
        }
        return (id, geheim);
    }

    internal static string? Einstellung(string schluessel)
    {
        // A database error is treated like a missing setting. Blank values count as missing too.
        try { return Datenbank.LadeEinstellungen().TryGetValue(schluessel, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null; }
        catch { return null; }
    }

    private static HashSet<int> Zahlen(JsonNode? n) =>
        n is JsonArray a ? a.Select(x => (x as JsonValue)?.TryGetValue(out int i) == true ? i : -1).Where(i => i >= 0).ToHashSet() : new();

    private void Melde()
    {
        // Subscribers always run on the UI thread: directly when already there, otherwise queued.
        if (_ui.CheckAccess()) Geaendert?.Invoke();
        else _ui.BeginInvoke(() => Geaendert?.Invoke());
    }
}
