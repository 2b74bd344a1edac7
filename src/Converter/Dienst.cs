/*
 * Starts a helper executable as a child process and exchanges one JSON object per line with it.
 * Commands go to its standard input, and replies come back from its standard output. A background
 * task reads each reply line, parses it, and raises Meldung on the UI thread. Beendet is also
 * raised on the UI thread when the child exits. Starte must succeed before Sende, Laeuft or
 * EingabeSchliessen have any effect. Dispose closes the input, waits briefly, then kills the child
 * and releases it.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Threading;

namespace Cysalix.Converter;

/// Der Dienst: ein Kindsprozess, mit dem dieses Programm über Zeilen
/// verkehrt. Mehr gibt es zwischen den beiden nicht.
internal sealed class Dienst : IDisposable
{
    /// <summary>
    /// Null until Starte succeeds and null again after Dispose, so Sende, Laeuft and Dispose all
    /// check it first.
    /// </summary>
    private Process? prozess;
    public event Action<JsonElement>? Meldung;
    public event Action? Beendet;

    public static string? Pfad()
    {
        // The environment variable wins only if it names an existing file. After that the
        // application directory is tried, then the two fixed install paths; the first existing
        // file is used, and the result is null if none exists.
        var env = Environment.GetEnvironmentVariable("CYSALIX_CONVERTER_DIENST");
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;
        foreach (var p in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "cysalix-converter-dienst"),
            "/usr/lib/cysalix-converter/cysalix-converter-dienst",
            "/app/lib/cysalix-converter/cysalix-converter-dienst",
        })
            if (File.Exists(p)) return p;
        return null;
    }

    public bool Starte()
    {
        var datei = Pfad();
        if (datei is null) return false;
        var si = new ProcessStartInfo(datei)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = false, UseShellExecute = false, CreateNoWindow = true,
        };
        // The child gets the UI language: Texte.Sprache "de" maps to the German UTF-8 locale, and
        // any other value maps to the English one.
        si.Environment["LANG"] = Texte.Sprache == "de" ? "de_DE.UTF-8" : "en_US.UTF-8";
        si.Environment["LANGUAGE"] = Texte.Sprache;
        // A start failure, such as a file that cannot be executed, is reported as false instead of
        // being thrown.
        try { prozess = Process.Start(si); }
        catch { return false; }
        if (prozess is null) return false;
        // Without EnableRaisingEvents the Exited event does not fire. The handler posts to the UI
        // thread so that Beendet subscribers may touch controls.
        prozess.EnableRaisingEvents = true;
        prozess.Exited += (_, _) => Dispatcher.UIThread.Post(() => Beendet?.Invoke());
        // The reader is kept in a local so the reading task keeps its own reference after Dispose
        // sets prozess to null.
        var ausgabe = prozess.StandardOutput;
        _ = Task.Run(() => Lesen(ausgabe));
        return true;
    }

    public bool Laeuft => prozess is { HasExited: false };

    public void EingabeSchliessen()
    {
        try { prozess?.StandardInput.Close(); } catch { }
    }

    private async Task Lesen(StreamReader r)
    {
        while (await r.ReadLineAsync().ConfigureAwait(false) is { } zeile)
        {
            // Empty lines are skipped, and lines that are not valid JSON are dropped without
            // notice.
            if (zeile.Length == 0) continue;
            JsonElement wurzel;
            try
            {
                using var dokument = JsonDocument.Parse(zeile);
                // Clone is needed because the JsonDocument is disposed at the end of the using
                // block, while the posted element is used later on the UI thread.
                wurzel = dokument.RootElement.Clone();
            }
            catch (JsonException) { continue; }
            // Nie der Lesefaden ruft ein Fenster an.
            Dispatcher.UIThread.Post(() => Meldung?.Invoke(wurzel));
        }
    }

    public void Sende(object befehl)
    {
        // Commands sent before Starte or after the child has exited are dropped silently, as is an
        // IOException from a broken pipe or a write to the input that EingabeSchliessen closed.
        if (prozess is null || prozess.HasExited) return;
        try
        {
            // With default options the serializer does not indent, so each command stays on one
            // line; new { befehl = "ziele" } becomes {"befehl":"ziele"}.
            prozess.StandardInput.WriteLine(
                JsonSerializer.Serialize(befehl));
            // Flush makes the child see the line at once instead of when the buffer fills.
            prozess.StandardInput.Flush();
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        if (prozess is null) return;
        try
        {
            try { prozess.StandardInput.Close(); } catch { }
            // Closing standard input lets the child end by itself. It gets 2000 ms before Kill,
            // and all errors are swallowed so the release below is always reached.
            if (!prozess.WaitForExit(2000)) prozess.Kill();
        }
        catch { }
        prozess.Dispose();
        // Because prozess is cleared here, a second Dispose returns at once.
        prozess = null;
    }
}
