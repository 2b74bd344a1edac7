/*
 * Main window that owns the Modell and the Dienst and connects them. The Handlungen actions turn
 * user actions into service commands. Every service message is passed to Modell.Verarbeite, and
 * the handler first picks out the service version and any report path to open. Files come from the
 * picker or from a drop, both through Gewaehlt; a dry check is started explicitly through
 * Probelauf or by changing the target. Closing is two-phase: while the service runs, the window
 * cancels the close, asks the service to stop and end, and closes for real once the service exits
 * or 30 seconds have passed. The flags berichtZeigen, schliesst and darfSchliessen carry this
 * state between the actions, the message handlers and OnClosing.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Cysalix.Converter;

/// Das Fenster. Es redet mit dem Modell und mit dem Dienst.
internal sealed class Hauptfenster : Window
{
    public const double Breite = 760;
    public const double Hoehe = 520;

    private readonly Modell m;
    private readonly Handlungen h;
    private readonly Dienst dienst;
    /// <summary>
    /// Filled from the "fassung" field of a "bereit" message. It stays null until then and is
    /// handed to the about window.
    /// </summary>
    private string? dienstFassung;
    /// <summary>
    /// Set by BerichtSichern. The next "bericht" message with a path opens that file and clears the
    /// flag; without the flag, report messages only reach the model.
    /// </summary>
    private bool berichtZeigen;
    /// <summary>
    /// Set on the first close attempt, so that a later service exit finishes the close instead of
    /// being shown as an unexpected loss of the service.
    /// </summary>
    private bool schliesst;
    /// <summary>
    /// Lets OnClosing go through once the service has exited or the 30-second timer has run out.
    /// </summary>
    private bool darfSchliessen;

    internal Modell Modell => m;
    internal Handlungen Handlungen => h;

    public Hauptfenster()
    {
        m = new Modell();
        dienst = new Dienst();
        Title = "CYSALIX Converter";
        Width = Breite;
        Height = Hoehe;
        MinWidth = 620;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A missing or unreadable icon asset is ignored, and the window then has no icon.
        try
        {
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://cysalix-converter/Bilder/cysalix-marke-gross.png")));
        }
        catch { }

        // Anhalten sets HaeltAn before sending the stop command and raises the change so the view
        // shows it. ZielWaehlen reruns the dry check only when sources exist and Lage is Liste;
        // otherwise it only stores the target and raises the change.
        h = new Handlungen
        {
            Waehlen = ordner => Waehlen(ordner),
            Probelauf = Probelauf,
            Umwandeln = () => { m.LaufBeginnt(); dienst.Sende(new { befehl = "umwandeln" }); },
            Anhalten = () => { m.HaeltAn = true; dienst.Sende(new { befehl = "anhalten" }); m.Geaendert_Ausloesen(); },
            BerichtSichern = () => { berichtZeigen = true; dienst.Sende(new { befehl = "bericht" }); },
            BerichtOeffnen = () => { if (m.Bericht is { } b) Oeffne(b); },
            Weiter = () => m.Zuruecksetzen(),
            Ueber = () => new Ueberfenster(dienstFassung).ShowDialog(this),
            ZielWaehlen = id => { m.ZielId = id; if (m.Quellen.Length > 0 && m.Lage == Lage.Liste) Probelauf(); else m.Geaendert_Ausloesen(); },
        };
        Content = new Ansicht(m, h);
        DragDrop.SetAllowDrop(this, true);
        // A copy effect is offered only for file data while Lage is Leer or Liste, so drops are
        // refused during a check or a conversion.
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.Data.Contains(DataFormats.Files)
                && m.Lage is Lage.Leer or Lage.Liste
                    ? DragDropEffects.Copy : DragDropEffects.None,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // The state is checked again at drop time. Items without a local path are removed by
            // OfType<string>, and an empty result changes nothing.
            if (m.Lage is not (Lage.Leer or Lage.Liste)) return;
            var pfade = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath())
                .OfType<string>().ToArray();
            if (pfade is { Length: > 0 }) Gewaehlt(pfade);
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

        dienst.Meldung += j =>
        {
            // The type field is only inspected here; the message is always forwarded to the model
            // afterwards.
            if (j.TryGetProperty("art", out var art))
            {
                if (art.GetString() == "bereit" && j.TryGetProperty("fassung", out var f))
                    dienstFassung = f.GetString();
                if (art.GetString() == "bericht" && berichtZeigen
                    && j.TryGetProperty("pfad", out var p) && p.GetString() is { } pf)
                { berichtZeigen = false; Oeffne(pf); }
            }
            m.Verarbeite(j);
        };
        dienst.Beendet += () =>
        {
            // An exit while closing completes the close. Any other exit shows the lost-service
            // hint and puts the model back to Leer.
            if (schliesst) { darfSchliessen = true; Close(); return; }
            m.Hinweis = Texte.T("dienst.weg");
            m.Lage = Lage.Leer;
            m.Geaendert_Ausloesen();
        };

        // The target list is requested only after a successful start; otherwise the model shows
        // the missing-service hint.
        if (dienst.Starte()) dienst.Sende(new { befehl = "ziele" });
        else { m.Hinweis = Texte.T("dienst.fehlt"); m.Geaendert_Ausloesen(); }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Solange der Dienst läuft, wartet das Fenster, bis er sich
        // beendet hat, höchstens aber 30 Sekunden.
        if (darfSchliessen || !dienst.Laeuft)
        {
            // Dispose waits up to 2000 ms for the child and then kills it, so the window never
            // stays open for long here.
            schliesst = true;
            dienst.Dispose();
            base.OnClosing(e);
            return;
        }
        // The close is cancelled while the service runs. Further close attempts during the wait
        // return at the next line without sending anything again.
        e.Cancel = true;
        if (schliesst) return;
        schliesst = true;
        m.Hinweis = Texte.T("fenster.haeltAn");
        Title = Texte.T("fenster.haeltAn");
        m.Geaendert_Ausloesen();
        // The stop command goes only while a check or a conversion is running, and always before
        // "ende". Closing the input afterwards lets the child see end of input as well.
        if (m.Lage is Lage.Misst or Lage.Laeuft)
            dienst.Sende(new { befehl = "anhalten" });
        dienst.Sende(new { befehl = "ende" });
        dienst.EingabeSchliessen();
        // A fallback for a child that never exits. If it exits first, Beendet closes the window
        // earlier, and this timer's Close then has no window left to act on.
        DispatcherTimer.RunOnce(() => { darfSchliessen = true; Close(); }, TimeSpan.FromSeconds(30));
    }

    private async Task Waehlen(bool ordner)
    {
        IReadOnlyList<IStorageItem> wahl;
        if (ordner)
            wahl = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            { Title = Texte.T("waehler.ordner"), AllowMultiple = true });
        else
            wahl = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Texte.T("waehler.dateien"),
                AllowMultiple = true,
                FileTypeFilter = [new FilePickerFileType("Musik")
                {
                    Patterns = ["*.flac", "*.wav", "*.aif", "*.aiff", "*.mp3",
                                "*.FLAC", "*.WAV", "*.AIF", "*.AIFF", "*.MP3"],
                }],
            });
        // Items without a local path are dropped, and an empty selection leaves the model
        // unchanged.
        var pfade = wahl.Select(w => w.TryGetLocalPath()).OfType<string>().ToArray();
        if (pfade.Length > 0) Gewaehlt(pfade);
    }

    /// <summary>
    /// Replaces the previous selection completely: it clears the items and the hint and sets Lage
    /// to Leer. It does not start a dry check.
    /// </summary>
    internal void Gewaehlt(string[] pfade)
    {
        m.Posten.Clear();
        m.Quellen = pfade;
        m.Hinweis = null;
        m.Lage = Lage.Leer;
        m.Geaendert_Ausloesen();
    }

    private void Probelauf()
    {
        if (m.Quellen.Length == 0) return;
        // The model is switched to the measuring state before the command is sent, so replies
        // always find it ready.
        m.MessungBeginnt(m.Quellen);
        dienst.Sende(new { befehl = "probelauf", pfade = m.Quellen, ziel = m.ZielId });
    }

    private static void Oeffne(string pfad)
    {
        try
        {
            // The path is passed as a single argument without a shell, so spaces and quotes in it
            // need no escaping. The process handle is released at once without waiting, and start
            // errors are ignored.
            Process.Start(new ProcessStartInfo("xdg-open")
            { UseShellExecute = false, ArgumentList = { pfad } })?.Dispose();
        }
        catch { }
    }
}
