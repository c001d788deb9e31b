/*
 * Builds and plays spoken alarm announcements. AlarmTeile turns an Einsatz into a list of Teil
 * pieces (text or pause), repeated Wiederholungen times. AlarmAsync plays the group's WAV tone and
 * then speaks those pieces, either as a WAV rendered by Piper or through a System.Speech
 * synthesizer fed a PromptBuilder. All state is static and shared: the current SoundPlayer, the
 * cached synthesizer and the cancellation source. So Stopp has to run before new output starts,
 * and StimmeNeuLaden after the voice settings change. Helper methods turn keyword codes and radio
 * call names into speakable text by spelling out short capital abbreviations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ELSjugend.Models;

namespace ELSjugend.Services;

/// <summary>
/// Alarm-Durchsage nach der vertrauten Feuerwehr-Formel:
/// Ton → „Achtung, Alarmeinsatz für …“ → Fahrzeuge → Ort → Einsatzgrund.
/// Gesprochen wird mit Thorsten (Piper) oder einer in Windows installierten Stimme.
/// </summary>
public static partial class Durchsage
{
    /// <summary>
    /// Holds the most recent SoundPlayer, whether tone or Piper WAV, so that Stopp can halt it;
    /// every playback overwrites it.
    /// </summary>
    private static System.Media.SoundPlayer? _player;
    /// <summary>
    /// Created lazily by ErzeugeSprecher and kept for reuse; only StimmeNeuLaden discards it.
    /// </summary>
    private static SpeechSynthesizer? _sprecher;
    /// <summary>
    /// Replaced by AlarmAsync and Sprich after Stopp has cancelled the previous one; SprichTeile
    /// only creates one when none exists or the current one is cancelled.
    /// </summary>
    private static CancellationTokenSource? _abbruch;
    /// <summary>Wie oft der Text am Ende nochmal gesprochen wird.</summary>
    public static int Wiederholungen { get; set; } = 1;

    /// <summary>Pause zwischen dem Ton und dem Beginn der Durchsage.</summary>
    public static TimeSpan PauseNachTon { get; set; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Alarm abspielen: den vertrauten WAV-Ton der Meldergruppe einmal,
    /// danach die Durchsage. Mit Piper wird die Durchsage schon während
    /// des Tons parallel dazu gerechnet.
    /// </summary>
    public static async Task AlarmAsync(Einsatz einsatz, IEnumerable<int>? nurFahrzeuge = null)
    {
        // Cancelling first makes any earlier AlarmAsync still in progress return quietly at its
        // next await before the new source takes over.
        Stopp();
        _abbruch = new CancellationTokenSource();
        var token = _abbruch.Token;

        // Feuerwehr- und andere Einsätze klingen unterschiedlich.
        bool feuerwehr = StichwortListe.Finde(einsatz.Stichwort)?.IstFeuerwehr == true;
        // An unknown keyword counts as non-fire, so it gets the other tone file.
        string ton    = AppState.Aktuell.TonDatei(feuerwehr);
        // Built once and shared by Piper and by every fallback, so each path speaks exactly the
        // same pieces.
        var    teile  = AlarmTeile(einsatz, nurFahrzeuge);
        // Thorsten kommt ohne Windows-Stimme aus. Gerechnet wird,
        // während der Ton noch klingt.
        Task<string?>? thorsten = NimmPiper()
            ? Piper.ErzeugeAsync(teile, AppState.Aktuell.SprechTempo, token)
            : null;

        try
        {
            // If the tone file is missing, the method goes straight to the pause and the
            // announcement.
            if (System.IO.File.Exists(ton))
            {
                _player = new SoundPlayer(ton);
                try
                {
                    // PlaySync blocks, so it runs on a pool thread. The token only prevents a
                    // start that has not happened yet; a tone already playing is stopped by Stopp
                    // calling _player.Stop().
                    await Task.Run(_player.PlaySync, token);
                }
                catch (OperationCanceledException)
                {
                    // Abbruch während des Tons → still aufhören
                    return;
                }
                catch { /* schlechte Datei darf die Durchsage nicht kosten */ }
            }

            // On cancellation the delay throws, and the outer catch ends the method without
            // speaking.
            await Task.Delay(PauseNachTon, token);
            if (token.IsCancellationRequested) return;

            // Piper started rendering before the tone, so this await usually waits only for
            // whatever rendering time is left.
            if (thorsten is not null)
            {
                string? wav = null;
                try { wav = await thorsten; }
                catch (OperationCanceledException) { return; }
                catch { /* Fehlgeschlagen → Windows-Stimme */ }
                // A null result, or any failure other than cancellation, leaves wav null and falls
                // through to the Windows voice; so does a WAV whose playback fails.
                if (wav is not null)
                {
                    try
                    {
                        _player = new SoundPlayer(wav);
                        await Task.Run(_player.PlaySync, token);
                        return;
                    }
                    catch (OperationCanceledException) { return; }
                    catch { /* Schlechte Datei → Windows-Stimme */ }
                }
                // This fallback passes the prompt to SpeakAsync directly, without going through
                // SprichAus and its pitch handling.
                _sprecher ??= ErzeugeSprecher();
                _sprecher.SpeakAsync(AlsPrompt(teile));
                return;
            }

            // Reached only when NimmPiper was false, so SprichTeile takes its Windows-voice
            // branch.
            SprichTeile(teile);
        }
        catch (OperationCanceledException)
        {
            // Zwischen Ton und Durchsage (Delay/Piper) abgebrochen → still aufhören
        }
    }

    /// <summary>
    /// Plays no tone and does not call Stopp, so the spoken part starts immediately.
    /// </summary>
    public static void SprichAlarm(Einsatz e, IEnumerable<int>? nurFahrzeuge = null) =>
        SprichTeile(AlarmTeile(e, nurFahrzeuge));

    // ── Text bauen ────────────────────────────────────────────────────────
    private static List<Teil> AlarmTeile(Einsatz e, IEnumerable<int>? nurFahrzeuge)
    {
        var app = AppState.Aktuell;
        // Without nurFahrzeuge, all of the incident's vehicles are announced; ids whose lookup
        // returns null are dropped silently.
        var fahrzeuge = (nurFahrzeuge ?? e.FahrzeugIds)
            .Select(app.FahrzeugMitId)
            .Where(f => f is not null)
            .Select(f => Gesprochen(f!))
            .ToList();

        var alarmadresse = e.EinsatzAdresse;
        // Street "Hauptstr. 5" with an empty Gemeinde gives "Hauptstr. 5". When both are empty,
        // ort is "" and the location block is left out.
        string ort = alarmadresse is null
            ? ""
            : string.Join(", ", new[] { alarmadresse.StrasseMitNummer, alarmadresse.Gemeinde }
                .Where(t => !string.IsNullOrWhiteSpace(t)));
        string grund = Einsatzgrund(e);

        // Zwischen den Blöcken klare Luft, sonst rutscht alles ineinander.
        var kurz = TimeSpan.FromMilliseconds(350);
        var lang = TimeSpan.FromMilliseconds(700);

        var teile = new List<Teil>();
        // Text pieces carry a zero pause and pause pieces a null text; AlsPrompt tells them apart
        // by Text being null.
        void Text(string t)                 => teile.Add(new Teil(t, TimeSpan.Zero));
        void Pause(TimeSpan zeit)           => teile.Add(new Teil(null, zeit));

        // A Wiederholungen of zero or below still gives one pass. With 2, the second pass opens
        // with 2 s of silence, "Ich wiederhole." and 350 ms.
        for (int wdh = 0; wdh < System.Math.Max(1, Wiederholungen); wdh++)
        {
            // Bei Wiederholung: eine Sprechpause und „Ich wiederhole.“ voranstellen.
            if (wdh > 0)
            {
                Pause(TimeSpan.FromSeconds(2));
                Text("Ich wiederhole.");
                Pause(kurz);
            }
            // Die Fahrzeuge, der Ort und der Einsatzgrund folgen klar getrennt —
            // vor jedem neuen Punkt eine Sprechpause.
            Text("Achtung, Alarmeinsatz für.");
            Pause(kurz);
            // Each vehicle is followed by 450 ms. With no vehicles, the header is followed by the
            // two short pauses, 700 ms in all.
            foreach (var name in fahrzeuge)
            {
                Text(name);
                Pause(TimeSpan.FromMilliseconds(450));
            }
            Pause(kurz);
            if (ort.Length > 0)
            {
                Text("Einsatzort:");
                Pause(TimeSpan.FromMilliseconds(250));
                Text(ort);
                Pause(kurz);
            }
            if (grund.Length > 0)
            {
                Text("Einsatzgrund:");
                Pause(TimeSpan.FromMilliseconds(250));
                Text(grund);
                // The long pause closes each pass, so a repetition starts after 700 ms plus its
                // own 2 s.
                Pause(lang);
            }
        }
        return teile;
    }

    /// <summary>
    /// The Piper branch silences the Windows voice and starts playback without awaiting it;
    /// failures are handled inside SprichMitPiperAsync.
    /// </summary>
    private static void SprichTeile(List<Teil> teile)
    {
        // Ohne Windows-Stimme spricht Thorsten aus dem Programm.
        // Wer bewusst eine Windows-Stimme wählt, bekommt sie.
        if (NimmPiper())
        {
            _sprecher?.SpeakAsyncCancelAll();
            // Reuses the current source while it is not cancelled, so that Stopp can cancel this
            // playback as well; a source already cancelled by Stopp is replaced.
            if (_abbruch is null || _abbruch.IsCancellationRequested) _abbruch = new CancellationTokenSource();
            _ = SprichMitPiperAsync(teile, _abbruch.Token);
            return;
        }

        _sprecher ??= ErzeugeSprecher();
        // Cancelling queued speech keeps the new announcement from waiting behind the previous
        // one.
        _sprecher.SpeakAsyncCancelAll();
        SprichAus(AlsPrompt(teile));
    }

    private static PromptBuilder AlsPrompt(List<Teil> teile)
    {
        // Every non-null text becomes spoken text in a German prompt; every null text becomes a
        // break of exactly that Teil's pause.
        var p = new PromptBuilder(new CultureInfo("de-DE"));
        foreach (var t in teile)
        {
            if (t.Text is not null) p.AppendText(t.Text);
            else p.AppendBreak(t.Pause);
        }
        return p;
    }

    /// <summary>Piper erzeugt die Durchsage als WAV-Datei; scheitert das, spricht die Windows-Stimme.</summary>
    private static async Task SprichMitPiperAsync(List<Teil> teile, CancellationToken token)
    {
        string? wav;
        try
        {
            wav = await Piper.ErzeugeAsync(teile, AppState.Aktuell.SprechTempo, token);
            // A null result ends the method without any speech; cancellation during rendering also
            // ends it here.
            if (wav is null || token.IsCancellationRequested) return;

            _player = new SoundPlayer(wav);
            await Task.Run(_player.PlaySync, token);
        }
        catch (OperationCanceledException) { /* abgebrochen → still */ }
        catch
        {
            // Schlechte Datei → wenigstens die Windows-Stimme.
            _sprecher ??= ErzeugeSprecher();
            // Any failure other than cancellation, whether in rendering or in playback, falls back
            // to the Windows voice with the same pieces.
            _sprecher.SpeakAsync(AlsPrompt(teile));
        }
    }

    /// <summary>
    /// Piper spricht ohne jede Windows-Stimme. Er wird genommen, wenn er gewählt ist
    /// oder keine Stimme gewählt ist und die männliche deutsche Windows-Stimme fehlt.
    /// Eine von Hand gewählte Windows-Stimme gewinnt dennoch.
    /// </summary>
    private static bool NimmPiper()
    {
        // If Piper is not ready, the Windows voice is always used, whatever voice is chosen.
        if (!Piper.IstBereit) return false;
        string? gewaehlt = AppState.Aktuell.Stimme;
        if (gewaehlt == "Thorsten (mitgeliefert)") return true;
        if (!string.IsNullOrEmpty(gewaehlt)) return false;
        // With no voice chosen, Piper is used only if no male German Windows voice exists; the
        // result stays cached until StimmeNeuLaden.
        _maennlichDeutsch ??= HatMaennlicheDeutscheStimme();
        return !_maennlichDeutsch.Value;
    }

    /// <summary>
    /// Null means not yet checked; true or false is the cached answer.
    /// </summary>
    private static bool? _maennlichDeutsch;

    private static bool HatMaennlicheDeutscheStimme()
    {
        // A temporary synthesizer used only to list voices, disposed when the method returns.
        using var geprueft = new SpeechSynthesizer();
        return geprueft.GetInstalledVoices()
            .Where(v => v.Enabled)
            .Any(v => (v.VoiceInfo.Culture.Name.StartsWith("de")
                       && v.VoiceInfo.Gender == VoiceGender.Male)
                      || v.VoiceInfo.Name.Contains("Hans", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Der Einsatzgrund, so wie er gesprochen wird (der Monitortext des Stichworts).
    /// Liegt er nicht in der Code-Liste, wird der Code gesprochen.</summary>
    public static string Einsatzgrund(Einsatz e)
    {
        // Unknown code gives the spoken code; category 'R' gives the fixed word; an empty
        // MonitorText also falls back to the spoken code.
        var st = StichwortListe.Finde(e.Stichwort);
        // Code nicht (mehr) in der Liste → den rohen Code sprechen
        if (st is null) return StichwortGesprochen(e.Stichwort);

        // Rettungseinsatz bleibt Rettungseinsatz.
        if (st.Kategorie == 'R')
            return "Rettungseinsatz";

        return st.MonitorText.Length > 0 ? st.MonitorText : StichwortGesprochen(e.Stichwort);
    }

    public static void Sprich(string text)
    {
        // Same reset as AlarmAsync, but without a tone. Repetitions are separated by 1 s, with no
        // pause after "Ich wiederhole.".
        Stopp();
        _abbruch = new CancellationTokenSource();
        var teile = new List<Teil>();
        for (int wdh = 0; wdh < System.Math.Max(1, Wiederholungen); wdh++)
        {
            if (wdh > 0)
            {
                teile.Add(new Teil(null, TimeSpan.FromSeconds(1)));
                teile.Add(new Teil("Ich wiederhole.", TimeSpan.Zero));
            }
            teile.Add(new Teil(text, TimeSpan.Zero));
        }
        SprichTeile(teile);
    }

    private static void SprichAus(PromptBuilder p)
    {
        int hoehe = AppState.Aktuell.Tonhoehe;
        // A pitch of 0 skips the SSML rewrite and speaks the prompt as built.
        if (hoehe == 0) { _sprecher!.SpeakAsync(p); return; }

        // Tonhöhe als SSML-Prosodie: ein anderer Ton bei derselben Stimme.
        // Schlägt das Umschreiben fehl, bleibt die Ansage unverändert hörbar.
        string xml = p.ToXml();
        // Finds the end of the opening speak tag and the start of the closing one, so that only
        // the inner content gets wrapped.
        int start = xml.IndexOf("<speak", StringComparison.Ordinal);
        int innen = start < 0 ? -1 : xml.IndexOf('>', start) + 1;
        int ende  = xml.LastIndexOf("</speak>", StringComparison.Ordinal);
        if (innen <= 0 || ende < innen) { _sprecher!.SpeakAsync(p); return; }

        // The pitch is scaled by 8 percent per step and always signed: hoehe 3 gives "+24%", hoehe
        // -2 gives "-16%".
        string satz = xml[..innen] + "<prosody pitch=\"" + (hoehe * 8).ToString("+0;-0",
                      CultureInfo.InvariantCulture) + "%\">" +
                      xml[innen..ende] + "</prosody>" + xml[ende..];
        // If the SSML is rejected when the call is made, the unmodified prompt is spoken instead.
        try   { _sprecher!.SpeakSsmlAsync(satz); }
        catch { _sprecher!.SpeakAsync(p); }
    }

    /// <summary>Die hinterlegte Ansage des Fahrzeugs, sonst der Funkrufname
    /// mit buchstabierten Abkürzungen.</summary>
    public static string Gesprochen(Fahrzeug f)
    {
        // A stored Ansage wins after trimming; otherwise the call name is spelled out by Rufname.
        if (!string.IsNullOrWhiteSpace(f.Ansage)) return f.Ansage.Trim();
        return Rufname(f.Funkrufname);
    }
    public static void Stopp()
    {
        // The token is cancelled before the players are stopped, so awaiting code returns quietly;
        // stopping something already finished throws nothing outward.
        _abbruch?.Cancel();
        try { _player?.Stop(); } catch { /* bereits beendet */ }
        // Beide: der Ton bzw. die Piper-Datei und die Windows-Stimme.
        try { _sprecher?.SpeakAsyncCancelAll(); } catch { /* bereits beendet */ }
    }

    public static List<string> InstallierteStimmen()
    {
        using var s = new SpeechSynthesizer();

        // Only enabled voices are listed, by name; those are the names ErzeugeSprecher compares
        // against the stored Stimme.
        var stimmen = s.GetInstalledVoices()
            .Where(v => v.Enabled)
            .Select(v => v.VoiceInfo.Name)
            .ToList();

        // Thorsten voran
        stimmen.Insert(0, "Thorsten (mitgeliefert)");
        return stimmen;
    }

    private static SpeechSynthesizer ErzeugeSprecher()
    {
        var s = new SpeechSynthesizer();
        s.SetOutputToDefaultAudioDevice();
        // SprechTempo is clamped to -10..10 for System.Speech, while Piper receives the unclamped
        // value.
        s.Rate = System.Math.Clamp(AppState.Aktuell.SprechTempo, -10, 10);

        var alle = s.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo).ToList();
        // Search order: the voice chosen by name, then a male German voice, then a name containing
        // "Hans", then any German voice. If none matches, the synthesizer keeps its default voice.
        string gewuenscht = AppState.Aktuell.Stimme;

        // Die gewählte Stimme, sonst eine deutsche, männliche — die übliche für Alarmansagen.
        VoiceInfo? wahl = alle.FirstOrDefault(v => !string.IsNullOrEmpty(gewuenscht) && v.Name == gewuenscht)
            ?? alle.FirstOrDefault(v => v.Culture.Name.StartsWith("de") && v.Gender == VoiceGender.Male)
            ?? alle.FirstOrDefault(v => v.Name.Contains("Hans", System.StringComparison.OrdinalIgnoreCase))
            ?? alle.FirstOrDefault(v => v.Culture.Name.StartsWith("de"));

        if (wahl is not null) s.SelectVoice(wahl.Name);
        return s;
    }

    /// <summary>Nach dem Ändern der Stimme neu bauen, sonst bleibt die alte.</summary>
    public static void StimmeNeuLaden()
    {
        // Both the synthesizer and the cached male-voice check are cleared, so the next use
        // rebuilds from the current settings.
        _sprecher?.Dispose();
        _sprecher = null;
        _maennlichDeutsch = null;
    }

    /// <summary>Der zusammenhängende Alarmtext in einem Satz.</summary>
    public static string AlarmText(Einsatz e)
    {
        var app = AppState.Aktuell;
        // Always names all of the incident's vehicles; parts that are missing or blank are
        // skipped, and the age gets "Jahre" added.
        IEnumerable<string> namen = e.FahrzeugIds.Select(app.FahrzeugMitId)
            .Where(f => f is not null).Select(f => Gesprochen(f!));
        var adr = e.EinsatzAdresse;
        var teile = new[] { adr?.Gemeinde, adr?.StrasseMitNummer, e.PatientName,
            StichwortGesprochen(e.Stichwort),
            string.IsNullOrWhiteSpace(e.PatientAlter) ? null : e.PatientAlter + " Jahre",
            e.PatientGeschlecht, e.Ereignis, $"Einsatznummer {e.Nr}" };
        string body = string.Join(", ", teile.Where(t => !string.IsNullOrWhiteSpace(t)));
        return $"Alarm für {string.Join(", ", namen)}. {body}.";
    }

    /// <summary>Stichwort-Code gesprochen: „B:“ → „Brand, “, „H:“ → „Hilfeleistung, “,
    /// „I:“ entfällt; Abkürzungen werden buchstabiert.</summary>
    public static string StichwortGesprochen(string code)
    {
        // Trace for "H:TH1": "Hilfeleistung, TH1", then "Hilfeleistung, TH 1", then
        // "Hilfeleistung, T H 1".
        if (string.IsNullOrWhiteSpace(code)) return "";
        string s;
        if (code.StartsWith("B:")) s = "Brand, " + code[2..];
        else if (code.StartsWith("H:")) s = "Hilfeleistung, " + code[2..];
        else if (code.StartsWith("I:")) s = code[2..];
        else s = code;
        // Colons left after the prefix become comma pauses, and hyphens become spaces.
        s = s.Replace(":", ", ").Replace("-", " ");
        // The split has to come before spelling, because "TH1" is a single word and Abkuerzung
        // would not match it.
        s = BuchstabeZahl().Replace(s, " ");     // FF1 → FF 1
        return Abkuerzung().Replace(s, m => string.Join(" ", m.Value.ToCharArray()));
    }

    /// <summary>
    /// Matches whole words of two to four capitals, umlauts included; single letters and longer
    /// capital words stay unchanged.
    /// </summary>
    [GeneratedRegex(@"\b[A-ZÄÖÜ]{2,4}\b")]              private static partial Regex Abkuerzung();
    /// <summary>
    /// Matches zero-width positions between an ASCII letter and a digit in either order, so Replace
    /// inserts a space there.
    /// </summary>
    [GeneratedRegex(@"(?<=[A-Za-z])(?=\d)|(?<=\d)(?=[A-Za-z])")] private static partial Regex BuchstabeZahl();

    /// <summary>Funkrufname gesprochen: „/“ und „-“ werden zu Leerzeichen,
    /// Abkürzungen werden buchstabiert.</summary>
    public static string Rufname(string rufname)
    {
        // "HLF/20-1" becomes "HLF 20 1" and then "H L F 20 1"; "HLF20" is not split here and stays
        // unchanged.
        string s = rufname.Replace('/', ' ').Replace('-', ' ');
        return Buchstabiere(s);
    }

    /// <summary>Abkürzungen aus zwei bis vier Großbuchstaben Buchstabe für Buchstabe.</summary>
    private static string Buchstabiere(string text)
    {
        return Abkuerzung().Replace(text, m => string.Join(" ", m.Value.ToCharArray()));
    }

    /// <summary>Ein Stück der Durchsage: Text oder (bei Text = null) eine Pause.</summary>
    public record Teil(string? Text, TimeSpan Pause);
}
