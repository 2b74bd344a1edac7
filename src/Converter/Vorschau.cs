/*
 * Builds headless Avalonia checks and screenshots for the converter window, and holds two progress
 * controls. Beispiel fills a Modell with sample targets and rows for a named section. Zeichne
 * renders an Ansicht of that model in a hidden window at double resolution, and Storebilder and
 * Abbild loop over section names and save the images as PNG files. Selbsttest instead drives a
 * real Hauptfenster through a dry run and a conversion by invoking its Handlungen, checks the
 * counts against the files on disk, and then hands off to SchliessenImLauf. Every wait pumps the
 * UI dispatcher by hand, and Starten must run before any window is created. Balken and Ring draw a
 * clamped fraction directly in Render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysalix.Converter;


namespace Cysalix.Converter;
 
/// <summary>
/// Hilfen zum Prüfen des Fensters ohne Bildschirm.
///
/// Der Selbsttest liest nicht bloß, dass die Zahlen stimmen, er macht das Fenster zu — und
/// zwar auch mitten im Umwandeln, einem echten Vorgang, der richtige Dateien erzeugt.
/// </summary>
internal static class Vorschau
{
    /// <summary>
    /// Pfad is ordner and name joined by plain concatenation, so ordner must end with a separator.
    /// The defaults give a row that is to be converted, with Schritt.Bleibt and Teil 0.
    /// </summary>
    private static Posten Stueck(int i, string ordner, string name, string absicht = "umrechnen", Schritt schritt = Schritt.Bleibt, double teil = 0)
        => new Posten { Index = i, Pfad = ordner + name, Name = name, Absicht = absicht, Schritt = schritt, Teil = teil };

    /// <summary>
    /// The mix is two rows done, three running at 0.64, 0.31 and 0.12, two waiting and one already
    /// at the target. The finished section reuses these rows and then marks every conversion row
    /// done.
    /// </summary>
    private static void Laufposten(Modell m)
    {
        // Ein ganzes Album am Stück und eins auf halbem Weg — damit die Tabelle nicht
        // danach aussieht, als würde immer nur eine Zeile hängen.
        m.Posten.AddRange(new[]
        {
            Stueck(0, "/home/jonas/Musik/Tomoo/Ghost/", "01 - Tomoo - Present.flac", "umrechnen", Schritt.Fertig, 1.0),
            Stueck(1, "/home/jonas/Musik/Tomoo/Ghost/", "02 - Tomoo - Contrast.flac", "umrechnen", Schritt.Fertig, 1.0),
            Stueck(2, "/home/jonas/Musik/Tomoo/Ghost/", "03 - Tomoo - Endless.flac", "umrechnen", Schritt.Laeuft, 0.64),
            Stueck(3, "/home/jonas/Musik/Tomoo/Ghost/", "04 - Tomoo - Ghost.flac", "umrechnen", Schritt.Laeuft, 0.31),
            Stueck(4, "/home/jonas/Musik/Tomoo/Ghost/", "05 - Tomoo - Lucky.flac", "schonAmZiel"),
            Stueck(5, "/home/jonas/Musik/Reinhard Mey/Klaar Kiming/", "1-01 Das Narrenschiff.flac", "umrechnen", Schritt.Wartet),
            Stueck(6, "/home/jonas/Musik/Reinhard Mey/Klaar Kiming/", "1-02 Ein Stück Musik von Hand gemacht.flac", "umrechnen", Schritt.Laeuft, 0.12),
            Stueck(7, "/home/jonas/Musik/Reinhard Mey/Klaar Kiming/", "1-03 Zeugnistag.flac", "umrechnen", Schritt.Wartet),
        });
        m.Quellen = ["/home/jonas/Musik"];
    }

    /// <summary>
    /// Rows keep the default Schritt.Bleibt and Teil 0, so this list carries intentions only and no
    /// progress.
    /// </summary>
    private static void Probeposten(Modell m)
    {
        // Je eine Zeile für jede Absicht, die der Probelauf melden kann.
        m.Posten.AddRange(new[]
        {
            Stueck(0, "/home/jonas/Musik/Ghost/", "04 - Tomoo - Contrast.flac"),
            Stueck(1, "/home/jonas/Musik/Ghost/", "05 - Tomoo - Endless.flac", "schonAmZiel"),
            Stueck(2, "/home/jonas/Musik/Ghost/", "Ein sehr langer Titel, der nicht in eine Zeile passt und abschneiden muss.flac", "unsicher"),
            Stueck(3, "/home/jonas/Musik/Hörbücher/", "Lesung.mp3", "sprache"),
            Stueck(4, "/home/jonas/Musik/Sammlung/", "Signs of Life.flac", "zielVorhanden"),
            Stueck(5, "/home/jonas/Musik/Sammlung/", "Kaputt.flac", "fehler"),
        });
        m.Quellen = ["/home/jonas/Musik"];
    }

    /// <summary>
    /// laeuft switches the conversion rows between progress states and Bleibt with 0. With true
    /// there are two rows done, two running and two waiting. The schonAmZiel row is the same either
    /// way, and the integer 1 or 0 converts to a double Teil.
    /// </summary>
    private static void StorePosten(Modell m, bool laeuft)
    {
        m.Posten.AddRange(new[]
        {
            Stueck(0, "/home/lea/Music/Lumen Quartet/Morning Light/", "01 Lumen Quartet - First Light.flac", "umrechnen", laeuft ? Schritt.Fertig : Schritt.Bleibt, laeuft ? 1 : 0),
            Stueck(1, "/home/lea/Music/Lumen Quartet/Morning Light/", "02 Lumen Quartet - Open Fields.flac", "umrechnen", laeuft ? Schritt.Fertig : Schritt.Bleibt, laeuft ? 1 : 0),
            Stueck(2, "/home/lea/Music/Lumen Quartet/Morning Light/", "03 Lumen Quartet - River Song.flac", "umrechnen", laeuft ? Schritt.Laeuft : Schritt.Bleibt, laeuft ? 0.64 : 0),
            Stueck(3, "/home/lea/Music/Lumen Quartet/Morning Light/", "04 Lumen Quartet - Quiet Hour.flac", "schonAmZiel"),
            Stueck(4, "/home/lea/Music/Mira Solen/Tidal/", "01 Mira Solen - Tidal.mp3", "umrechnen", laeuft ? Schritt.Laeuft : Schritt.Bleibt, laeuft ? 0.31 : 0),
            Stueck(5, "/home/lea/Music/Mira Solen/Tidal/", "02 Mira Solen - Salt and Silver.mp3", "umrechnen", laeuft ? Schritt.Wartet : Schritt.Bleibt),
            Stueck(6, "/home/lea/Music/Mira Solen/Tidal/", "03 Mira Solen - Harbour Lights.mp3", "umrechnen", laeuft ? Schritt.Wartet : Schritt.Bleibt),
        });
        m.Quellen = ["/home/lea/Music"];
    }

    /// <summary>
    /// Every section gets the same four Ziele entries, and the switch then adds rows and state. A
    /// name not listed matches no case and returns only the targets, which is the same result as
    /// "1-leer".
    /// </summary>
    private static Modell Beispiel(string abschnitt)
    {
        var m = new Modell();
        m.Ziele =
        [
            new("432", "432", 432.0, "", true),
            new("528", "528", 444.0, "", true),
            new("174", "174", 437.1, "", false),
            new("440", "440", 440.0, "", false),
        ];
        switch (abschnitt)
        {
            case "2-probelauf":
                Probeposten(m);
                m.Lage = Lage.Liste;
                break;
            case "6-laeuft":
                Laufposten(m);
                m.Lage = Lage.Laeuft;
                m.Aussteuerung = false;
                // Beginn lies 2.4 minutes before now, so the running view has a nonzero elapsed
                // span to show.
                m.Beginn = DateTime.Now - TimeSpan.FromMinutes(2.4);
                break;
            case "7-fertig":
                Laufposten(m);
                // Only rows meant for conversion are set to done at full fraction. The schonAmZiel
                // row keeps Bleibt.
                foreach (var p in m.Posten)
                    if (p.Absicht == "umrechnen") { p.Schritt = Schritt.Fertig; p.Teil = 1.0; }
                m.Lage = Lage.Fertig;
                m.Bericht = "/tmp/bericht.txt";
                m.Dauer = TimeSpan.FromMinutes(38.2);
                break;
            case "store-1-probelauf":
                StorePosten(m, laeuft: false);
                m.Lage = Lage.Liste;
                break;
            case "store-2-laeuft":
                StorePosten(m, laeuft: true);
                m.Lage = Lage.Laeuft;
                m.Aussteuerung = false;
                // Same idea as the running section above, with 1.6 minutes already elapsed.
                m.Beginn = DateTime.Now - TimeSpan.FromMinutes(1.6);
                break;
            case "store-3-fertig":
                StorePosten(m, laeuft: true);
                foreach (var p in m.Posten)
                    if (p.Absicht == "umrechnen") { p.Schritt = Schritt.Fertig; p.Teil = 1.0; }
                m.Lage = Lage.Fertig;
                m.Bericht = "/tmp/bericht.txt";
                m.Dauer = TimeSpan.FromMinutes(4.2);
                break;
            case "8-fehlt":
                // Only the Hinweis text is set, taken from Texte. There are no rows and Lage keeps
                // its default.
                m.Hinweis = Texte.T("dienst.fehlt");
                break;
            case "1-leer":
                break;
        }
        return m;
    }

    /// <summary>
    /// Der ganze Fensteraufbau ohne Bildschirm.
    /// </summary>
    private static void Starten() => OhneBildschirm().SetupWithoutStarting();

    /// <summary>Derselbe Aufbau dient auch den Fenstertests.</summary>
    internal static AppBuilder OhneBildschirm()
        => Programm.Aufbau(AppBuilder.Configure<App>().UseSkia().UseHeadless(
            new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }));

    /// <summary>
    /// Zeichnet einen Inhalt in einem eigenen Fenster, in doppelter Auflösung.
    /// </summary>
    private static RenderTargetBitmap Zeichne(Control inhalt, double b, double h)
    {
        var fenster = new Window { Width = b, Height = h, Content = inhalt };
        fenster.Show();
        // One round of pending dispatcher jobs runs here so that layout is processed before
        // rendering, because no message loop is running.
        Dispatcher.UIThread.RunJobs();
        // The 192 DPI is twice the usual 96, which doubles the pixel size. For example, 760 by 520
        // becomes 1520 by 1040 pixels.
        var bild = new RenderTargetBitmap(new PixelSize((int)(b * 2), (int)(h * 2)),
                                          new Avalonia.Vector(192, 192));
        bild.Render(fenster);
        // The window closes, but the rendered bitmap is still returned. Callers dispose of it with
        // using.
        fenster.Close();
        return bild;
    }

    /// <summary>
    /// Der ganze Ablauf mit echten Dateien: Probelauf, Umwandeln, Bericht und Schließen des
    /// Fensters, danach das Schließen mitten im Lauf.
    /// </summary>
    public static int Selbsttest(string musik, string bilder)
    {
        // Polls every 50 ms until the deadline and runs dispatcher jobs on each pass. After
        // success it runs the jobs once more so that updates from the final state are processed.
        // On timeout it returns false; 20 seconds allows about 400 polls.
        bool Warte(Func<bool> fertig, int sekunden)
        {
            var ende = DateTime.Now.AddSeconds(sekunden);
            while (DateTime.Now < ende)
            {
                Dispatcher.UIThread.RunJobs();
                if (fertig()) { Dispatcher.UIThread.RunJobs(); return true; }
                Thread.Sleep(50);
            }
            return false;
        }

        void Bild(Hauptfenster f, string name)
        {
            // About one second of sleeping and pumping lets progress updates and layout settle
            // before the capture.
            for (int i = 0; i < 10; i++) { Thread.Sleep(100); Dispatcher.UIThread.RunJobs(); }
            using var bild = new RenderTargetBitmap(new PixelSize((int)(f.Width * 2), (int)(f.Height * 2)),
                                              new Avalonia.Vector(192, 192));
            bild.Render(f);
            var datei = Path.Combine(bilder, "selbsttest-" + name + ".png");
            bild.Save(datei);
            Console.WriteLine("Bild: " + datei);
        }

        Starten();
        Directory.CreateDirectory(bilder);
        // The self-test captures always use the light theme.
        Application.Current!.RequestedThemeVariant = ThemeVariant.Light;

        var fenster = new Hauptfenster();
        fenster.Show();
        var m = fenster.Modell;
        // The target list is filled asynchronously, and more than two entries count as an answer.
        // On timeout the test ends with exit code 1.
        if (!Warte(() => m.Ziele.Count > 2, 20)) { Console.WriteLine("✘ Rechenteil meldet keine Ziele"); return 1; }
        Console.WriteLine($"✔ Rechenteil antwortet, {m.Ziele.Count} Ziele");

        // Vorauswahl statt Auswahlfenster.
        fenster.Gewaehlt([musik]);
        Bild(fenster, "1-bereit");

        fenster.Handlungen.Probelauf.Invoke();
        // The dry run is done once Lage reaches Liste. It may take up to 300 seconds.
        if (!Warte(() => m.Lage == Lage.Liste, 300)) { Console.WriteLine($"✘ Probelauf endet nicht (Lage {m.Lage})"); return 1; }
        Console.WriteLine($"✔ Probelauf: {m.Posten.Count} Dateien, {m.Umzurechnen} umzurechnen");
        Bild(fenster, "2-probelauf");

        fenster.Handlungen.Umwandeln.Invoke();
        // A running row past 5 percent is awaited only for the screenshot. Missing it is printed
        // but does not fail the test, unlike in SchliessenImLauf.
        if (!Warte(() => m.Posten.Any(p => p.Schritt == Schritt.Laeuft && p.Teil > 0.05), 300))
        {
            Console.WriteLine("  (kein Zwischenstand abgepasst)");
        }
        else Bild(fenster, "3-laeuft");
        // The whole conversion may take up to 900 seconds before the test fails.
        if (!Warte(() => m.Lage == Lage.Fertig, 900)) { Console.WriteLine($"✘ Umwandeln endet nicht (Lage {m.Lage})"); return 1; }
        Bild(fenster, "4-fertig");

        var umgestimmt = m.Umgestimmt;
        // A row counts only if it has an ErgebnisPfad and that file exists on disk.
        var umgewandelt = m.Posten.Count(p => p.ErgebnisPfad is { } e && File.Exists(e));
        Console.WriteLine($"✔ Fertig: {umgestimmt} umgestimmt gemeldet, {umgewandelt} Ergebnisdateien auf der Platte, {m.Umzurechnen} waren umzurechnen; Bericht {(m.Bericht != null && File.Exists(m.Bericht) ? "da" : "FEHLT")}");
        fenster.Close();
        // Close is checked through IsVisible, polled for up to 40 seconds.
        if (!Warte(() => !fenster.IsVisible, 40)) { Console.WriteLine("✘ Fenster geht nach dem Lauf nicht zu"); return 1; }
        Console.WriteLine("✔ Fenster schließt nach dem Lauf");

        // With nothing to convert, all three counts below would equal zero and the comparison
        // would prove nothing, so this case fails first.
        if (m.Umzurechnen == 0) { Console.WriteLine("✘ Es gab nichts umzurechnen — der Durchlauf beweist nichts"); return 1; }
        // Reported, on-disk and expected counts must all agree, and a report must exist. For
        // example, five to convert with only four files returns 1, without a message.
        if (umgestimmt != umgewandelt || umgestimmt != m.Umzurechnen || m.Bericht is null) return 1;
        // The local Warte is passed on as a delegate so that the second test polls the same way.
        return SchliessenImLauf(musik, Warte);
    }

    /// <summary>
    /// Ein zweites Fenster nimmt echte Arbeit auf und wird im Lauf geschlossen: Close() muss
    /// sofort zurückkehren, und es dürfen keine angefangenen Dateien liegen bleiben.
    /// </summary>
    private static int SchliessenImLauf(string musik, Func<Func<bool>, int, bool> Warte)
    {
        // Die Ergebnisse des ersten Laufs weg, sonst gäbe es nichts mehr umzurechnen.
        foreach (var a in Directory.GetFiles(musik, "*(432 Hz)*", SearchOption.AllDirectories)) File.Delete(a);
        // The second window uses the same music folder and repeats the steps up to a running
        // conversion.
        var f = new Hauptfenster();
        f.Show();
        var m = f.Modell;
        if (!Warte(() => m.Ziele.Count > 2, 20)) { Console.WriteLine("✘ Rechenteil meldet keine Ziele (2. Fenster)"); return 1; }
        f.Gewaehlt([musik]);
        f.Handlungen.Probelauf.Invoke();
        if (!Warte(() => m.Lage == Lage.Liste, 300)) { Console.WriteLine("✘ Probelauf endet nicht (2. Fenster)"); return 1; }
        f.Handlungen.Umwandeln.Invoke();
        if (!Warte(() => m.Posten.Any(p => p.Schritt == Schritt.Laeuft && p.Teil > 0.05), 300))
            { Console.WriteLine("✘ Kein laufendes Stück abgepasst — Schließen im Lauf nicht geprüft"); return 1; }
        // Only the Close call itself is timed in milliseconds. The time until the window is
        // invisible is measured separately and only printed.
        var vorher = DateTime.Now;
        f.Close();
        var ms = (DateTime.Now - vorher).TotalMilliseconds;
        if (!Warte(() => !f.IsVisible, 40)) { Console.WriteLine("✘ Fenster geht im Lauf nicht zu"); return 1; }
        var sekunden = (DateTime.Now - vorher).TotalSeconds;
        // Leftover partial files are found by ".teil" in their names, searched in all subfolders.
        var reste = Directory.GetFiles(musik, "*.teil*", SearchOption.AllDirectories);
        Console.WriteLine($"✔ Schließen im Lauf: Close() kehrte nach {ms:0} ms zurück, Fenster zu nach {sekunden:0.0} s, {reste.Length} halbe Dateien liegen geblieben");
        // Geprüft wird, daß Close() sofort zurückkehrt und keine halben Dateien liegen bleiben.
        return ms < 1000 && reste.Length == 0 ? 0 : 1;
    }

    /// <summary>
    /// Die drei Store-Bilder vom Probelauf über das Umwandeln bis zur Lage „Fertig",
    /// in der eingestellten Sprache.
    /// </summary>
    public static int Storebilder(string ordner)
    {
        Starten();
        Directory.CreateDirectory(ordner);
        Application.Current!.RequestedThemeVariant = ThemeVariant.Light;
        // The three sections are rendered at a fixed 760 by 520 in the light theme.
        foreach (var abschnitt in new[] { "store-1-probelauf", "store-2-laeuft", "store-3-fertig" })
        {
            using var bild = Zeichne(new Ansicht(Beispiel(abschnitt), new Handlungen(), 0.75),
                                     Hauptfenster.Breite, Hauptfenster.Hoehe);
            // For example, "store-2-laeuft" becomes "converter-2-laeuft-" followed by the current
            // Sprache and ".png".
            var datei = Path.Combine(ordner, abschnitt.Replace("store-", "converter-") + "-" + Texte.Sprache + ".png");
            bild.Save(datei);
            Console.WriteLine($"{datei}: {bild.PixelSize.Width}×{bild.PixelSize.Height}");
        }
        return 0;
    }

    /// <summary>
    /// Für jeden Abschnitt ein Bild, im hellen und im dunklen Thema.
    /// </summary>
    public static int Abbild(string ordner)
    {
        Starten();
        Directory.CreateDirectory(ordner);
        foreach (var thema in new[] { "hell", "dunkel" })
        {
            // The theme is set before the section loop, so each theme gets all five sections,
            // which makes ten images.
            Application.Current!.RequestedThemeVariant = thema == "dunkel" ? ThemeVariant.Dark : ThemeVariant.Light;
            foreach (var abschnitt in new[] { "1-leer", "2-probelauf", "6-laeuft", "7-fertig", "8-fehlt" })
            {
                // The running section gets a height of 900 so that all its rows fit, and the other
                // sections get the window's height.
                var hoehe = abschnitt == "6-laeuft" ? 900.0 : Hauptfenster.Hoehe;
                using var bild = Zeichne(new Ansicht(Beispiel(abschnitt), new Handlungen(), 0.75),
                                         Hauptfenster.Breite, hoehe);
                var datei = Path.Combine(ordner, $"converter-{abschnitt}-{thema}.png");
                bild.Save(datei);
                Console.WriteLine($"{datei}: {bild.PixelSize.Width}×{bild.PixelSize.Height}");
            }
        }
        return 0;
    }
}
 
/// <summary>
/// Waagerechter Fortschrittsbalken. Er zeigt genau den Anteil, der ihm gegeben wird.
/// </summary>
internal sealed class Balken : Control
{
    private readonly double anteil;
    private readonly IBrush spur;
    private readonly IBrush fuellung;

    public Balken(double anteil, Color spur, IBrush fuellung, double hoehe = 4)
    {
        // Clamping means a negative fraction draws only the track, and any value above 1 fills the
        // whole bar.
        this.anteil = Math.Clamp(anteil, 0, 1);
        this.spur = new SolidColorBrush(spur);
        this.fuellung = fuellung;
        Height = hoehe;
    }

    public override void Render(DrawingContext ctx)
    {
        var groesse = Bounds.Size;
        // A radius of half the height gives both ends fully rounded caps.
        var radius = groesse.Height / 2;
        ctx.DrawRectangle(spur, null, new RoundedRect(new Rect(groesse), radius));
        if (anteil <= 0) return;
        // Mindestens so breit wie hoch, damit auch ein kleiner Anteil sichtbar bleibt.
        var breite = Math.Max(groesse.Height, groesse.Width * anteil);
        ctx.DrawRectangle(fuellung, null, new RoundedRect(new Rect(0, 0, breite, groesse.Height), radius));
    }
}
 
/// <summary>
/// Kreisbogen-Fortschritt. Der Bogen beginnt oben und läuft im Uhrzeigersinn.
/// </summary>
internal sealed class Ring : Control
{
    private readonly double anteil;
    private readonly double dicke;
    private readonly IBrush spur;
    private readonly IBrush bogen;

    public Ring(double anteil, double groesse, double dicke, Color spur, IBrush bogen)
    {
        this.anteil = Math.Clamp(anteil, 0, 1);
        this.dicke = dicke;
        this.spur = new SolidColorBrush(spur);
        this.bogen = bogen;
        Width = Height = groesse;
    }

    public override void Render(DrawingContext ctx)
    {
        // Subtracting the stroke thickness keeps the centred stroke inside the bounds. For
        // example, a size of 40 and a thickness of 4 give a radius of 18, so the outer edge lies
        // at 20.
        var r = (Math.Min(Bounds.Width, Bounds.Height) - dicke) / 2;
        var mitte = new Point(Bounds.Width / 2, Bounds.Height / 2);
        ctx.DrawEllipse(null, new Pen(spur, dicke), mitte, r, r);
        if (anteil <= 0) return;
        // Ein voller Kreis als Ellipse: ein Bogen mit gleichem Anfangs- und Endpunkt
        // zeichnete nichts.
        if (anteil >= 0.999)
        {
            ctx.DrawEllipse(null, new Pen(bogen, dicke), mitte, r, r);
            return;
        }
        // The angle is measured from the top, clockwise. x uses the sine and y uses the negative
        // cosine, so a fraction of 0.25 gives π/2 and ends at the right-hand point of the circle.
        var winkel = anteil * 2 * Math.PI;
        var anfang = new Avalonia.Point(mitte.X, mitte.Y - r);
        var ende = new Avalonia.Point(mitte.X + r * Math.Sin(winkel), mitte.Y - r * Math.Cos(winkel));
        var weg = new StreamGeometry();
        using (var w = weg.Open())
        {
            w.BeginFigure(anfang, false);
            // For fractions above one half the large-arc flag makes the arc take the long way. For
            // example, 0.75 would otherwise draw only the remaining quarter.
            w.ArcTo(ende, new Size(r, r), 0, anteil > 0.5, SweepDirection.Clockwise);
            w.EndFigure(false);
        }
        // Round caps give the ends of the arc rounded tips, unlike the closed track circle.
        ctx.DrawGeometry(null, new Pen(bogen, dicke, lineCap: PenLineCap.Round), weg);
    }
}
