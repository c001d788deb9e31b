/*
 * Runs the piper speech program with the German Thorsten voice, both kept in the data folder.
 * ErzeugeAsync speaks each text piece of an announcement into its own WAV file and joins them into
 * one WAV, with each pause piece as silence of its length. LadeHerunterAsync fetches the program
 * (a zip) and the voice; the addresses are the settings "PiperDownload" and "StimmeDownload",
 * else the real download servers.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;

namespace ELSjugend.Services;

/// <summary>Die mitgelieferte Thorsten-Stimme über das Programm Piper.</summary>
public static class Piper
{
    public const string StandardProgramm = "https://github.com/rhasspy/piper/releases/download/2023.11.14-2/piper_windows_amd64.zip";
    public const string StandardStimme = "https://huggingface.co/rhasspy/piper-voices/resolve/v1.0.0/de/de_DE/thorsten/medium/";
    private const string StimmDatei = "de_DE-thorsten-medium.onnx";

    private static string Ordner => Path.Combine(Datenbank.Ordner, "piper");
    private static string Programm => Path.Combine(Ordner, OperatingSystem.IsWindows() ? "piper.exe" : "piper");
    private static string Modell => Path.Combine(Ordner, StimmDatei);

    /// <summary>Liegen Programm und Stimme im Datenordner?</summary>
    public static bool IstBereit => File.Exists(Programm) && File.Exists(Modell) && File.Exists(Modell + ".json");

    /// <summary>Lädt Piper und die Thorsten-Stimme in den Datenordner.</summary>
    public static async Task LadeHerunterAsync(IProgress<string> fortschritt)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        fortschritt.Report("Lade das Sprachprogramm …");
        await using (var zip = await client.GetStreamAsync(Funk.Einstellung("PiperDownload") ?? StandardProgramm))
            ZipFile.ExtractToDirectory(zip, Datenbank.Ordner, true);

        var basis = Funk.Einstellung("StimmeDownload") ?? StandardStimme;
        foreach (var datei in new[] { StimmDatei, StimmDatei + ".json" })
        {
            fortschritt.Report($"Lade die Stimme ({datei}) …");
            await using var quelle = await client.GetStreamAsync(basis + datei);
            await using var ziel = File.Create(Path.Combine(Ordner, datei));
            await quelle.CopyToAsync(ziel);
        }
        fortschritt.Report("Fertig.");
    }

    /// <summary>
    /// Spricht die Teile in eine WAV-Datei und gibt ihren Pfad zurück; <c>null</c>, solange Piper
    /// nicht bereit ist. Das Tempo (-10 … +10) wird Pipers Sprechdauer (length_scale, 1,5 … 0,5).
    /// </summary>
    public static async Task<string?> ErzeugeAsync(List<Durchsage.Teil> teile, int tempo, CancellationToken token)
    {
        if (!IstBereit) return null;
        var laenge = (1.0 - tempo * 0.05).ToString(CultureInfo.InvariantCulture);

        byte[]? format = null;
        var stuecke = new List<object>();   // gesprochene Daten (byte[]) oder Pausen (TimeSpan)
        foreach (var teil in teile)
        {
            if (teil.Text is null) { stuecke.Add(teil.Pause); continue; }
            var datei = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".wav");
            var start = new ProcessStartInfo(Programm)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                StandardInputEncoding = new UTF8Encoding(false), WorkingDirectory = Ordner,
            };
            foreach (var a in new[] { "--model", Modell, "--output_file", datei, "--length_scale", laenge })
                start.ArgumentList.Add(a);
            using (var p = Process.Start(start)!)
            {
                await p.StandardInput.WriteLineAsync(teil.Text);
                p.StandardInput.Close();
                await p.WaitForExitAsync(token);
                if (p.ExitCode != 0) throw new InvalidOperationException($"Piper ist mit Code {p.ExitCode} beendet.");
            }
            var (fmt, daten) = LiesWav(datei);
            File.Delete(datei);
            format ??= fmt;
            stuecke.Add(daten);
        }
        if (format is null) return null;

        // Bytes je Sekunde und je Abtastwert aus dem fmt-Block: Pausen bleiben ganze Abtastwerte.
        int bytesJeSekunde = BitConverter.ToInt32(format, 8), block = BitConverter.ToInt16(format, 12);
        var alles = new MemoryStream();
        foreach (var s in stuecke)
            if (s is byte[] b) alles.Write(b);
            else alles.Write(new byte[(int)(bytesJeSekunde * ((TimeSpan)s).TotalSeconds) / block * block]);

        var wav = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".wav");
        using var w = new BinaryWriter(File.Create(wav));
        w.Write("RIFF"u8); w.Write(4 + 8 + format.Length + 8 + (int)alles.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(format.Length); w.Write(format);
        w.Write("data"u8); w.Write((int)alles.Length); w.Write(alles.ToArray());
        return wav;
    }

    /// <summary>Der fmt- und der data-Block einer WAV-Datei.</summary>
    private static (byte[] Format, byte[] Daten) LiesWav(string datei)
    {
        var b = File.ReadAllBytes(datei);
        byte[] format = [], daten = [];
        for (int i = 12; i + 8 <= b.Length; )
        {
            var id = Encoding.ASCII.GetString(b, i, 4);
            var laenge = BitConverter.ToInt32(b, i + 4);
            var ende = (int)Math.Min(b.Length, (long)i + 8 + laenge);
            if (id == "fmt ") format = b[(i + 8)..ende];
            if (id == "data") daten = b[(i + 8)..ende];
            i = ende + (laenge & 1);
        }
        return (format, daten);
    }
}
