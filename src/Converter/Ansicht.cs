using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Cysalix.Karte;

namespace Cysalix.Converter;

/// <summary>
/// Die Karte selbst. Bei jeder Änderung des Modells wird sie neu gebaut; ändert sich nur ein Posten,
/// werden nur dessen Zeile, die Ringe und der Fuß erneuert.
/// </summary>
sealed class Ansicht : UserControl
{
    private readonly Modell m;
    private readonly Handlungen h;
    private readonly double? festeZeit;

    public Ansicht(Modell m, Handlungen h, double? festeZeit = null)
    {
        this.m = m; this.h = h; this.festeZeit = festeZeit;
        m.Geaendert += () => { voll = true; Vormerken(); };
        m.ZeileGeaendert += p =>
        {
            schmutzig.Add(p.Index);
            Vormerken();
        };
        ActualThemeVariantChanged += (_, _) => Aufbauen();
        Aufbauen();
    }

    private Farben F => ActualThemeVariant == ThemeVariant.Dark ? Farben.Dunkel : Farben.Hell;
    private static readonly Color RotHell = Color.Parse("#d70015");
    private static readonly Color RotDunkel = Color.Parse("#ff453a");
    private bool Dunkel => ActualThemeVariant == ThemeVariant.Dark;
    private Color Rot => Dunkel ? RotDunkel : RotHell;

    private bool vorgemerkt;
    private readonly Dictionary<int, (Panel zeile, int pos, bool mitCd)> zeilen = new();
    private readonly Dictionary<string, Decorator> ringe = new();
    private bool voll = true;                           // beim ersten Mal wird alles gezeichnet
    private readonly HashSet<int> schmutzig = new();

    /// <summary>Sammelt Änderungen kurz, bevor die Anzeige nachgeführt wird.</summary>
    private void Vormerken()
    {
        if (vorgemerkt) return;
        vorgemerkt = true;
        // Eine zehntel Sekunde reicht, um Änderungen zu bündeln, aber nicht, um als Warten aufzufallen.
        System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>
            Avalonia.Threading.Dispatcher.UIThread.Post(Nachfuehren));
    }

    private void Nachfuehren()
    {
        vorgemerkt = false;
        if (voll) { Aufbauen(); return; }

        // Nur die geänderten Zeilen an ihrer Stelle, die Ringe der Alben und den Fuß neu bauen.
        foreach (var i in schmutzig)
            if (zeilen.TryGetValue(i, out var z) && i < m.Posten.Count)
                z.zeile.Children[z.pos] = Zeile(F, m.Posten[i], z.mitCd);
        schmutzig.Clear();

        foreach (var (gruppe, ring) in ringe)
            ring.Child = AlbumRing(F, gruppe);

        if (fussHalter != null) fussHalter.Child = Fuss(F);
    }

    /// <summary>Die Zeile am unteren Rand – wird je nach Lage ausgetauscht, muss deshalb behalten werden.</summary>
    private Decorator? fussHalter;
    private ScrollViewer? rolle;

    public void Aufbauen()
    {
        voll = false;
        schmutzig.Clear();
        zeilen.Clear();
        ringe.Clear();
        var lage = m.Lage;
        var f = F;
        var ort = rolle?.Offset;

        var grund = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Background = Bauteile.Pinsel(f.Grund) };
        grund.Children.Add(Kopf(f));

        var rahmen = new Panel { ClipToBounds = true }; // die lange Auflistung muss hinter der Zeile verschwinden können
        Grid.SetRow(rahmen, 1);
        grund.Children.Add(rahmen);

        if (lage == Lage.Fertig)
        {
            rahmen.Children.Add(Feier(f));
        }
        else
        {
            rahmen.Children.Add(Wasserzeichen(f));
            fussHalter = new Decorator { Child = Fuss(f) };

            var inhalt = new DockPanel();
            DockPanel.SetDock(fussHalter, Dock.Bottom);
            inhalt.Children.Add(fussHalter);
            if (lage == Lage.Leer)
                inhalt.Children.Add(Ablage(f));
            else
            {
                var unter = Unterkopf(f);
                DockPanel.SetDock(unter, Dock.Top);
                inhalt.Children.Add(unter);
                inhalt.Children.Add(rolle = new ScrollViewer { Content = Karten(f), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
                if (ort != null)
                {
                    var o = ort.Value;
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (rolle != null) rolle.Offset = o; },
                        Avalonia.Threading.DispatcherPriority.Loaded);
                }
            }
            rahmen.Children.Add(inhalt);
        }
        Content = grund;
    }

    // ------------------------------------------------------------------ Bilder & Amtliches

    private static Bitmap Bild(string name) =>
        new(AssetLoader.Open(new Uri($"avares://cysalix-converter/Bilder/{name}")));

    private Control Kopf(Cysalix.Karte.Farben f)
    {
        var zeile = new DockPanel { Margin = new Thickness(18, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center };

        var marke = new Image { Source = Bild("cysalix-marke.png"), Height = 32, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(marke, Dock.Left);
        zeile.Children.Add(marke);

        var ueber = new TextBlock { Text = Texte.T("kopf.ueber"), FontSize = 11.5,
            Foreground = Bauteile.Pinsel(Colors.White, 0.7), VerticalAlignment = VerticalAlignment.Center };
        Bauteile.BeiKlick(ueber, h.Ueber);
        DockPanel.SetDock(ueber, Dock.Right);
        zeile.Children.Add(ueber);

        // Der Untertitel steht UNTER der Überschrift.
        var beschriftung = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        beschriftung.Children.Add(new TextBlock
        {
            Text = "CYSALIX Converter", FontWeight = FontWeight.Bold, FontSize = 15,
            Foreground = Bauteile.Pinsel(Colors.White, 0.97)
        });
        beschriftung.Children.Add(new TextBlock
        {
            Text = Texte.T("kopf.untertitel"), FontSize = 11, Margin = new Thickness(0, 1, 0, 0),
            Foreground = Bauteile.Pinsel(Colors.White, 0.72)
        });
        zeile.Children.Add(beschriftung);

        return new Border { Height = 62, Background = Bauteile.Pinsel(Farben.Kopfband), Child = zeile };
    }

    /// <summary>Das Markenzeichen als Wasserzeichen hinter der Karte.</summary>
    private static Control Wasserzeichen(Cysalix.Karte.Farben f)
    {
        var schicht = new Canvas { IsHitTestVisible = false };
        var logo = new Image { Source = Bild("cysalix-marke-gross.png"), Width = 520,
            Opacity = f.Wasserzeichen };
        Canvas.SetLeft(logo, 300); Canvas.SetTop(logo, 100);
        schicht.Children.Add(logo);
        return schicht;
    }
    // ---------------------------------------------------------------- der Ordner

    /// <summary>Das Symbol für den Ordner, im Ton der Schrift.</summary>
    private static Control Ordnerzeichen(Color farbe, double breite) => new Avalonia.Controls.Shapes.Path
    {
        Data = Avalonia.Media.Geometry.Parse(
            "M1,5 C1,3.3 2.3,2 4,2 L12,2 L15,5 L30,5 C31.7,5 33,6.3 33,8 L33,23 C33,24.7 31.7,26 30,26 L4,26 C2.3,26 1,24.7 1,23 Z M1,9 L33,9"),
        Stroke = Bauteile.Pinsel(farbe), StrokeThickness = 1.4,
        Stretch = Avalonia.Media.Stretch.Uniform, Width = breite,
        StrokeLineCap = Avalonia.Media.PenLineCap.Round, StrokeJoin = Avalonia.Media.PenLineJoin.Round
    };

    /// <summary>Die große Ablage – mit gestricheltem Rand, damit jeder sieht, wohin die Ordner gehören.</summary>
    private Control Ablage(Cysalix.Karte.Farben f)
    {
        var rand = new Avalonia.Controls.Shapes.Rectangle
        {
            Stroke = Bauteile.Pinsel(f.Leise, 0.55), StrokeThickness = 1.1,
            StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 6, 4 }, RadiusX = 9, RadiusY = 9
        };

        var inhalt = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Spacing = 0
        };
        var zeichen = Ordnerzeichen(f.Leise, 48);
        zeichen.HorizontalAlignment = HorizontalAlignment.Center;
        zeichen.Margin = new Thickness(0, 0, 0, 22);
        inhalt.Children.Add(zeichen);

        var hatTitel = m.Quellen.Length > 0;
            var titel = hatTitel ? m.Ordnername : Texte.T("ablage.titel");
            var zweite = hatTitel ? Texte.T("ablage.bereit") : Texte.T("ablage.formate");
        inhalt.Children.Add(new TextBlock
        {
            Text = titel,
            FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Bauteile.Pinsel(f.Text),
            HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        });
        inhalt.Children.Add(new TextBlock
        {
            Text = zweite,
            FontSize = 11, Foreground = Bauteile.Pinsel(f.Leise),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0)
        });
        var warnung = m.Hinweis;
        if (warnung != null)
        {
            var hinweis = Bauteile.Warnung(f, warnung, 12);
            hinweis.HorizontalAlignment = HorizontalAlignment.Center;
            inhalt.Children.Add(hinweis);
        }

        var waehlen = Waehler(f, Texte.T(hatTitel ? "knopf.andereWaehlen" : "knopf.waehlen")); waehlen.HorizontalAlignment = HorizontalAlignment.Center;
        waehlen.Margin = new Thickness(0, 22, 0, 0);
        inhalt.Children.Add(waehlen);

        var flaeche = new Panel { Margin = new Thickness(20) };
        flaeche.Children.Add(rand);
        flaeche.Children.Add(inhalt);
        return flaeche;
    }
    /// <summary>Ein Wähler – ein Knopf, von dem man beim Anklicken zwischen Ordner und Dateien wählt.</summary>
    private Control Waehler(Cysalix.Karte.Farben f, string text)
    {
        Control? knopf = null;                                     // wird unten belegt, vor dem Aufklappen
        knopf = Bauteile.Knopf(f, text, () =>
        {
            var menue = new MenuFlyout();
            var ordner = new MenuItem { Header = Texte.T("waehler.ordner") };
            ordner.Click += (_, _) => h.Waehlen(true);
            var dateien = new MenuItem { Header = Texte.T("waehler.dateien") };
            dateien.Click += (_, _) => h.Waehlen(false);
            menue.Items.Add(ordner);
            menue.Items.Add(dateien);
            menue.ShowAt(knopf);
        });
        return knopf;
    }

    /// <summary>Die dünne Linie über der Tabelle: Ordner, Anzahl der Dateien und die Zählzeile.</summary>
    private Control Unterkopf(Cysalix.Karte.Farben f)
    {
        var zeile = new DockPanel();

        // Im Lauf gibt es keinen Wähler; beim Messen ist er gesperrt.
        if (m.Lage != Lage.Laeuft)
        {
            var anderer = Waehler(f, Texte.T("knopf.andereWaehlen"));
            if (m.Lage == Lage.Misst) Gesperrt(anderer);
            DockPanel.SetDock(anderer, Dock.Right);
            zeile.Children.Add(anderer);
        }
        var ordner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var zeichen = Ordnerzeichen(f.Leise, 15);
        zeichen.VerticalAlignment = VerticalAlignment.Center;
        ordner.Children.Add(zeichen);
        ordner.Children.Add(new TextBlock
        {
            Text = m.Ordnername, FontSize = 12.5, FontWeight = FontWeight.SemiBold,
            Foreground = Bauteile.Pinsel(f.Text), VerticalAlignment = VerticalAlignment.Center
        });
        var anzahl = m.Posten.Count;
        ordner.Children.Add(new TextBlock
        {
            Text = "· " + (anzahl == 1 ? Texte.T("liste.datei.eine") : Texte.T("liste.datei.mehrere", anzahl)), FontSize = 11,
            Margin = new Thickness(-2, 1, 0, 0),
            Foreground = Bauteile.Pinsel(f.Leise), VerticalAlignment = VerticalAlignment.Center
        });
        zeile.Children.Add(ordner);

        var zaehlzeile = "";
        if (m.Lage == Lage.Misst) zaehlzeile = m.MessVon > 0 ? Texte.T("stand.messen", m.MessNr, m.MessVon) : Texte.T("lauf.vorbereiten");
        else zaehlzeile = Zaehlung();

        var zweite = new StackPanel { Margin = new Thickness(18, 9, 18, 9) };
        zweite.Children.Add(zeile);
        zweite.Children.Add(new TextBlock
        {
            Text = zaehlzeile, FontSize = 11, Margin = new Thickness(0, 3, 0, 0),
            Foreground = Bauteile.Pinsel(f.Leise), TextTrimming = TextTrimming.CharacterEllipsis
        });

        return new Border
        {
            BorderBrush = Bauteile.Pinsel(f.Linie), BorderThickness = new Thickness(0, 0, 0, 1),
            Child = zweite
        };
    }

    // ---------------------------------------------------------------- die Alben-Liste (geladen/im Lauf)

    /// <summary>Die Zählzeile der Karte: gezählt mit den Wörtern, die im Bericht stehen.</summary>
    private string Zaehlung()
    {
        var t = new List<string>();
        void Zaehle(string absicht, string schluessel)
        { var n = m.Posten.Count(p => p.Absicht == absicht); if (n > 0) t.Add($"{n} {Texte.T(schluessel)}"); }
        Zaehle("umrechnen", "liste.zahl.umrechnen");
        Zaehle("schonAmZiel", "liste.zahl.amZiel");
        Zaehle("bereitsUmgestimmt", "liste.zahl.umgestimmt");
        Zaehle("unsicher", "liste.zahl.unsicher");
        Zaehle("sprache", "liste.zahl.sprache");
        Zaehle("ausgenommen", "liste.zahl.ausgenommen");
        Zaehle("zielVorhanden", "liste.zahl.zielDa");
        Zaehle("fehler", "liste.zahl.fehler");
        return string.Join(" · ", t);
    }

    /// <summary>Die kurze Zählzeile im Fuß.</summary>
    private string Kurz()
    {
        var t = new List<string>();
        void Zaehle(string a, string s)
        { var n = m.Posten.Count(p => p.Absicht == a); if (n > 0) t.Add($"{n} {Texte.T(s)}"); }
        Zaehle("umrechnen", "kurz.umzurechnen");
        Zaehle("schonAmZiel", "kurz.amZiel");
        Zaehle("bereitsUmgestimmt", "kurz.bereits");
        Zaehle("unsicher", "kurz.unsicher");
        Zaehle("sprache", "kurz.sprache");
        Zaehle("ausgenommen", "kurz.ausgenommen");
        var ziel = m.Posten.Count(p => p.Absicht == "zielVorhanden");
        if (ziel > 0) t.Add(Texte.T("kurz.zielVorhanden", ziel));
        Zaehle("fehler", "kurz.fehler");
        return string.Join(" · ", t);
    }

    private Control Karten(Cysalix.Karte.Farben f)
    {
        var spalte = new StackPanel { Margin = new Thickness(18, 16, 18, 16), Spacing = 14 };
        foreach (var gruppe in m.Posten.GroupBy(p => p.Gruppe))
            spalte.Children.Add(Albumkarte(f, gruppe.Key, gruppe.ToList()));
        return spalte;
    }

    /// <summary>Der Grund einer Albumkarte: hell fast deckendes Weiß, dunkel ein Hauch Weiß.</summary>
    private Color KartenGrund(Cysalix.Karte.Farben f) => Dunkel
        ? Color.FromArgb(16, 255, 255, 255)
        : Color.FromArgb(200, 255, 255, 255);

    /// <summary>Eine Albumkarte: das Cover-Pflaster links, rechts der Name, darunter die Stück-Zeilen.</summary>
    private Control Albumkarte(Cysalix.Karte.Farben f, string name, List<Posten> posten)
    {
        // Hat das Album mehr als eine CD, zeigen die Zeilen die CD mit an.
        var mehrere = posten.Select(p => p.Cd).Where(c => c != null).Distinct().Count() > 1;

        var kopf = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

        var marke = new Border
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(8),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = Dunkel
                    ? new GradientStops { new GradientStop(Color.Parse("#9a7430"), 0), new GradientStop(Color.Parse("#5e4c2c"), 1) }
                    : new GradientStops { new GradientStop(Color.Parse("#c8b48e"), 0), new GradientStop(Color.Parse("#e6dccb"), 1) }
            },
            Margin = new Thickness(0, 0, 14, 0),
            Child = new TextBlock { Text = "♪", FontSize = 22, FontWeight = FontWeight.Bold,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        DockPanel.SetDock(marke, Dock.Left);
        kopf.Children.Add(marke);

        // Der Ring rechts zeigt im Lauf, wie weit das Album ist.
        if (m.Lage == Lage.Laeuft && posten.Any(p => p.Absicht == "umrechnen"))
        {
            var ring = new Decorator { Child = AlbumRing(f, name), VerticalAlignment = VerticalAlignment.Center };
            ringe[name] = ring;
            DockPanel.SetDock(ring, Dock.Right);
            kopf.Children.Add(ring);
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Bauteile.Text(name, 14, f.Text, FontWeight.SemiBold));
        text.Children.Add(new TextBlock
        {
            Text = posten.Count == 1 ? Texte.T("karte.stuecke.eins")
                    : Texte.T("karte.stuecke.mehrere", posten.Count),
            FontSize = 11, Foreground = Bauteile.Pinsel(f.Leise), Margin = new Thickness(0, 2, 0, 0)
        });
        kopf.Children.Add(text);

        var stuecke = new StackPanel { Spacing = 2 };
        foreach (var p in posten)
        {
            zeilen[p.Index] = (stuecke, stuecke.Children.Count, mehrere);
            stuecke.Children.Add(Zeile(f, p, mehrere));
        }

        var innen = new StackPanel();
        innen.Children.Add(kopf);
        innen.Children.Add(stuecke);

        return new Border
        {
            Background = Bauteile.Pinsel(KartenGrund(f)),
            CornerRadius = new CornerRadius(12),
            BorderBrush = Bauteile.Pinsel(f.Linie, 0.8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 12, 12, 8),
            Child = innen
        };
    }

    private Control AlbumRing(Cysalix.Karte.Farben f, string gruppe)
    {
        var umzurechnen = m.Posten.Where(p => p.Gruppe == gruppe && p.Absicht == "umrechnen").ToList();
        var anteil = umzurechnen.Count == 0 ? 0 : umzurechnen.Sum(p => p.Schritt switch
        {
            Schritt.Laeuft => p.Teil,
            Schritt.Fertig or Schritt.Fehler => 1,
            _ => 0
        }) / umzurechnen.Count;
        var fertig = anteil >= 0.999;

        return new Grid
        {
            Width = 40, Height = 40,
            Children =
            {
                new Ring(anteil, 40, 3.5, f.Feld, fertig ? Bauteile.Pinsel(f.Gruen) : GoldVerlauf(f)),
                new TextBlock
                {
                    Text = $"{(int)Math.Round(anteil * 100)}", FontSize = 10,
                    Foreground = Bauteile.Pinsel(f.Leise),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
    }

    private static IBrush GoldVerlauf(Cysalix.Karte.Farben f) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromArgb(0xD9, f.Gold.R, f.Gold.G, f.Gold.B), 0),
            new GradientStop(f.Gold, 0.45),
            new GradientStop(Color.FromRgb(0xF5, 0xC9, 0x5A), 1),
        }
    };

    /// <summary>Wie ein Stück gerade dasteht –
    /// in der Prognose zugleich, was es sein wird.</summary>
    private (string zeichen, Color farbe, double anteil, string wort, Color wortFarbe) Stand(Cysalix.Karte.Farben f, Posten p)
    {
        switch (p.Schritt)
        {
            case Schritt.Wartet:    return ("", f.Leise, 0, Texte.T("stueck.wartet"), f.Leise);
            case Schritt.Laeuft:    return ("≋", f.Gold, 0.18, Texte.T("stueck.laeuft", (int)Math.Round(p.Teil * 100)), f.Gold);
            case Schritt.Fertig:    return ("✓", Colors.White, 1, Texte.T("stueck.fertig"), f.Gruen);
            case Schritt.Fehler:    return ("!", Rot, 0.16, Texte.T("stueck.fehler"), Rot);
        }
        switch (p.Absicht)
        {
            case "umrechnen":           return ("", f.Leise, 0, Texte.T("stueck.wartet"), f.Leise);
            case "schonAmZiel":         return ("✓", f.Gruen, 0.18, Texte.T("stueck.amZiel"), f.Gruen);
            case "bereitsUmgestimmt":   return ("✓", f.Gruen, 0.18, Texte.T("stueck.umgestimmt"), f.Gruen);
            case "unsicher":            return ("?", f.Orange, 0.16, Texte.T("stueck.unsicher"), f.Orange);
            case "zielVorhanden":       return ("!", f.Orange, 0.16, Texte.T("stueck.zielDa"), f.Orange);
            case "sprache":             return ("…", f.Leise, 0.16, Texte.T("stueck.sprache"), f.Leise);
            case "keinTon":             return ("–", f.Leise, 0.16, Texte.T("stueck.keinTon"), f.Leise);
            case "formatUnbekannt":     return ("?", f.Leise, 0.16, Texte.T("stueck.format"), f.Leise);
            case "ausgenommen":         return ("–", f.Leise, 0.16, Texte.T("stueck.ausgelassen"), f.Leise);
            case "fehler":              return ("!", Rot, 0.16, Texte.T("stueck.fehler"), Rot);
            default:                    return ("", f.Leise, 0, p.AbsichtText, f.Leise);
        }
    }

    /// <summary>Eine Zeile: Kreis · Name · Wortstand, darunter im Lauf der Fortschrittsbalken.</summary>
    private Control Zeile(Cysalix.Karte.Farben f, Posten p, bool mitCd)
    {
        var (zeichen, farbe, anteil, wort, wortFarbe) = Stand(f, p);

        var laeuft = p.Schritt == Schritt.Laeuft;
        var fertig = p.Schritt == Schritt.Fertig;

        Control kreis;
        if (anteil == 0)
        {
            kreis = new Avalonia.Controls.Shapes.Ellipse
            { Width = 20, Height = 20, Stroke = Bauteile.Pinsel(f.SehrLeise), StrokeThickness = 1.3 };
        }
        else
        {
            kreis = new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                Background = fertig ? Bauteile.Pinsel(f.Gruen) : Bauteile.Pinsel(farbe, anteil),
                Child = new TextBlock
                {
                    Text = zeichen, FontSize = zeichen == "≋" ? 12 : 11, FontWeight = FontWeight.Bold,
                    Foreground = Bauteile.Pinsel(fertig ? Colors.White : farbe),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
        }
        kreis.VerticalAlignment = VerticalAlignment.Center;
        kreis.Margin = new Thickness(0, 0, 13, 0);

        var name = Bauteile.Text(p.Anzeige(mitCd), 12.5, f.Text);
        name.FontWeight = FontWeight.Medium;

        var stand = new TextBlock
        {
            Text = wort, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Bauteile.Pinsel(wortFarbe),
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        if (p.Schritt == Schritt.Wartet || (p.Schritt == default && p.Absicht == "umrechnen"))
            stand.FontWeight = FontWeight.Medium;

        var kopf = new DockPanel();
        DockPanel.SetDock(stand, Dock.Right);
        kopf.Children.Add(stand);
        kopf.Children.Add(name);

        var innen = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        innen.Children.Add(kopf);
        if (laeuft || fertig)
            innen.Children.Add(new Balken(fertig ? 1 : p.Teil, f.Feld, fertig ? Bauteile.Pinsel(f.Gruen) : GoldVerlauf(f), 4)
            {
                Margin = new Thickness(0, 6, 0, 0)
            });

        var zeile = new DockPanel();
        DockPanel.SetDock(kreis, Dock.Left);
        zeile.Children.Add(kreis);
        zeile.Children.Add(innen);


        var hintergrund = new Border { Padding = new Thickness(6, laeuft || fertig ? 7 : 8, 6, laeuft || fertig ? 7 : 8), CornerRadius = new CornerRadius(10), Child = zeile };
        hintergrund.Background = laeuft ? Bauteile.Pinsel(f.Gold, 0.08) : Brushes.Transparent;
        ToolTip.SetTip(hintergrund, p.Bemerkung is { Length: > 0 } b ? b : p.Name);
        return hintergrund;
    }

    // ---------------------------------------------------------------- der Fuß

    /// <summary>Ein gesperrter Knopf bleibt lesbar, ist aber ausgegraut und nimmt keine Klicks an.</summary>
    private static void Gesperrt(Control knopf) { knopf.Opacity = 0.45; knopf.IsHitTestVisible = false; }

    private Control Fuss(Cysalix.Karte.Farben f) => m.Lage == Lage.Laeuft ? LaufFuss(f) : ZielFuss(f);

    private Control ZielFuss(Cysalix.Karte.Farben f)
    {
        var zeile = new DockPanel { Margin = new Thickness(18, 10), LastChildFill = true };

        var ziel = Zielwahl(f);
        if (m.Lage == Lage.Misst) Gesperrt(ziel);   // während des Messens sperren
        DockPanel.SetDock(ziel, Dock.Left);
        zeile.Children.Add(ziel);

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        switch (m.Lage)
        {
            case Lage.Leer:
                var probe = Bauteile.Knopf(f, Texte.T("knopf.probelauf"), h.Probelauf);
                if (m.Quellen.Length == 0) Gesperrt(probe);
                knoepfe.Children.Add(probe);   break;
            case Lage.Misst: knoepfe.Children.Add(Bauteile.Knopf(f, Texte.T(m.HaeltAn ? "knopf.haeltAn" : "knopf.anhalten"), h.Anhalten)); break;
            case Lage.Liste: knoepfe.Children.Add(Bauteile.Knopf(f, Texte.T("knopf.berichtSichern"), h.BerichtSichern));
                var umwandeln = Bauteile.Knopf(f, Texte.T("knopf.umwandeln"), h.Umwandeln);
                if (m.Umzurechnen == 0) Gesperrt(umwandeln);
                knoepfe.Children.Add(umwandeln);
                break;
        }
        DockPanel.SetDock(knoepfe, Dock.Right);
        zeile.Children.Add(knoepfe);

        zeile.Children.Add(new TextBlock
        {
            Text = m.Lage == Lage.Liste ? Kurz()
                    : m.Lage == Lage.Misst && m.MessVon > 0 ? Texte.T("stand.messen", m.MessNr, m.MessVon) : "",
            FontSize = 11, Foreground = Bauteile.Pinsel(f.Leise), Margin = new Thickness(14, 0), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        return new Border { BorderBrush = Bauteile.Pinsel(f.Linie), BorderThickness = new Thickness(0, 1, 0, 0), Child = zeile };
    }

    /// <summary>Der Zielbereich: die vorderen Ziele als Chips, die übrigen in einem Aufklappmenü.</summary>
    private Control Zielwahl(Cysalix.Karte.Farben f)
    {
        var reihe = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var z in m.Ziele.Where(z => z.Vorn))
        {
            var zielChip = Bauteile.Chip(f, z.Name + " Hz", z.Id == m.ZielId, mehr: false);
            zielChip.Padding = new Thickness(12, 4);
            ToolTip.SetTip(zielChip, z.Erklaerung);
            if (z.Id != m.ZielId) Bauteile.BeiKlick(zielChip, () => h.ZielWaehlen(z.Id));
            reihe.Children.Add(zielChip);
        }

        var weitere = m.Ziele.Where(z => !z.Vorn).ToList();
        if (weitere.Count > 0)
        {
            var davon = weitere.FirstOrDefault(z => z.Id == m.ZielId);
            var chip = Bauteile.Chip(f, davon == null ? Texte.T("wahl.weitere") : davon.Name + " Hz",
                davon != null, mehr: true);
            chip.Padding = new Thickness(12, 4, 10, 4);
            Bauteile.BeiKlick(chip, () =>
            {
                var menue = new MenuFlyout();
                foreach (var z in weitere)
                {
                    var eintrag = new MenuItem
                    {
                        Header = z.Name + " Hz", IsChecked = z.Id == m.ZielId,
                        ToggleType = MenuItemToggleType.Radio
                    };
                    ToolTip.SetTip(eintrag, z.Erklaerung);
                    eintrag.Click += (_, _) => h.ZielWaehlen(z.Id);
                    menue.Items.Add(eintrag);
                }
                menue.ShowAt(chip);
            });
            reihe.Children.Add(chip);
        }

        return new Border { Background = Bauteile.Pinsel(f.Feld), CornerRadius = new CornerRadius(7),
            Padding = new Thickness(2), Child = reihe, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>Der Fuß im Lauf: Gesamtring, Titel mit Restzeit, Balken, Zähler und der Anhalten-Knopf.</summary>
    private Control LaufFuss(Cysalix.Karte.Farben f)
    {
        var anteil = m.Aussteuerung ? 0 : m.Gesamtanteil;
        var gesamtring = new Grid
        {
            Width = 50, Height = 50, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Ring(anteil, 50, 4.5, f.Feld, GoldVerlauf(f)),
                new TextBlock
                {
                    Text = $"{(int)Math.Round(anteil * 100)}",
                    FontSize = 13, FontWeight = FontWeight.Medium,
                    Foreground = Bauteile.Pinsel(f.Leise),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            }
        };

        var anzeige = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        anzeige.Children.Add(new Border
        {
            Width = 8, Height = 8, CornerRadius = new CornerRadius(1.5),
            Background = Bauteile.Pinsel(f.Text), VerticalAlignment = VerticalAlignment.Center
        });
        anzeige.Children.Add(new TextBlock
        {
            Text = Texte.T(m.HaeltAn ? "knopf.haeltAn" : "knopf.anhalten"),
            FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Bauteile.Pinsel(f.Text)
        });

        var anhalten = new Border
        {
            Background = Bauteile.Pinsel(f.Feld), CornerRadius = new CornerRadius(15),
            Padding = new Thickness(14, 7), Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = anzeige
        };
        if (m.HaeltAn) Gesperrt(anhalten); else Bauteile.BeiKlick(anhalten, h.Anhalten);

        var restzeit = m.Aussteuerung ? ""
            : m.RestMinuten is int r ? (r <= 1 ? Texte.T("lauf.gleich") : Texte.T("lauf.rest", r)) : "";
        var titelzeile = new DockPanel();
        var rest = new TextBlock { Text = restzeit, FontSize = 11, Foreground = Bauteile.Pinsel(f.Leise),
            VerticalAlignment = VerticalAlignment.Bottom };
        DockPanel.SetDock(rest, Dock.Right);
        titelzeile.Children.Add(rest);
        titelzeile.Children.Add(new TextBlock
        {
            Text = Texte.T(m.Aussteuerung ? "lauf.vorbereiten" : "lauf.titel"), FontSize = 14, FontWeight = FontWeight.Bold,
            Foreground = Bauteile.Pinsel(f.Text)
        });
        var feld = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        feld.Children.Add(titelzeile);
        feld.Children.Add(new Balken(anteil, f.Feld, GoldVerlauf(f), 5) { Margin = new Thickness(0, 6, 0, 6) });
        feld.Children.Add(new TextBlock
        {
            Text = Texte.T("lauf.zaehler", m.Erledigt, m.Umzurechnen),
            FontSize = 11, Foreground = Bauteile.Pinsel(f.Leise)
        });

        var zeile = new DockPanel { Margin = new Thickness(18, 12) };
        DockPanel.SetDock(gesamtring, Dock.Left);
        DockPanel.SetDock(anhalten, Dock.Right);
        zeile.Children.Add(gesamtring);
        zeile.Children.Add(anhalten);
        zeile.Children.Add(feld);
        return new Border { BorderBrush = Bauteile.Pinsel(f.Linie), BorderThickness = new Thickness(0, 1, 0, 0), Child = zeile };
    }

    // ---------------------------------------------------------------- die Feier

    private static string DauerText(TimeSpan d)
    {
        var s = (int)Math.Round(d.TotalSeconds);
        if (s < 60) return $"{s} s";
        var m = s / 60;
        if (m < 60) return Texte.Sprache == "de" ? $"{m} Min." : $"{m} min";
        return $"{m / 60}:{m % 60:00} h";
    }

    private Control Feier(Cysalix.Karte.Farben f)
    {
        var akzent = m.Angehalten ? f.Gold : f.Gruen;

        var schicht = new Panel();
        schicht.Children.Add(new Border
        {
            Background = new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0.42, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.5, 0.42, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.55, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.8, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0x38, akzent.R, akzent.G, akzent.B), 0),
                    new GradientStop(Color.FromArgb(0x00, akzent.R, akzent.G, akzent.B), 1)
                }
            }
        });

        if (!m.Angehalten && m.Umgestimmt > 0)
            schicht.Children.Add(new Konfetti(f, festeZeit));

        var zeile = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var siegel = new Grid { Width = 124, Height = 124, HorizontalAlignment = HorizontalAlignment.Center, Children =
        {
            new Avalonia.Controls.Shapes.Ellipse { Fill = Bauteile.Pinsel(akzent, 0.14) },
            new Avalonia.Controls.Shapes.Ellipse { Width = 100, Height = 100, Stroke = Bauteile.Pinsel(akzent),
                StrokeThickness = 8 },
            // Beim Anhalten ein Pausenzeichen, sonst ein Haken.
            m.Angehalten
                ? new Avalonia.Controls.Shapes.Path
                {
                    Data = Avalonia.Media.Geometry.Parse("M0,0 L0,30 M14,0 L14,30"), Stroke = Bauteile.Pinsel(akzent),
                    StrokeThickness = 7, StrokeLineCap = Avalonia.Media.PenLineCap.Round,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
                : new Avalonia.Controls.Shapes.Path
                {
                    Data = Avalonia.Media.Geometry.Parse("M0,18 L13,31 L37,0"), Stroke = Bauteile.Pinsel(akzent),
                    StrokeThickness = 7, StrokeLineCap = Avalonia.Media.PenLineCap.Round, StrokeJoin = Avalonia.Media.PenLineJoin.Round,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
        }};
        zeile.Children.Add(siegel);

        zeile.Children.Add(new TextBlock
        {
            Text = Texte.T(m.Angehalten ? "feier.angehalten" : "feier.titel"), FontSize = 34, FontWeight = FontWeight.Bold,
            Foreground = Bauteile.Pinsel(f.Text), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 0)
        });

        var untertitel = m.Angehalten ? Texte.T("feier.untertitelHalt")
            : m.Umgestimmt == 0 ? Texte.T("feier.keine")
            : Texte.T("feier.untertitel", m.AktuellesZiel.Name);
        zeile.Children.Add(new TextBlock
        {
            Text = untertitel, FontSize = 13.5, Foreground = Bauteile.Pinsel(f.Leise),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0)
        });

        var kennzahlen = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 34, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0) };
        kennzahlen.Children.Add(Kennzahl(m.Umgestimmt.ToString(), Texte.T("feier.stuecke"), f.Gruen));
        kennzahlen.Children.Add(Kennzahl(m.Alben.ToString(), Texte.T("feier.alben"), f.Gold));
        if (m.PasstenSchon > 0) kennzahlen.Children.Add(Kennzahl(m.PasstenSchon.ToString(), Texte.T("feier.passt"), f.Leise));
        kennzahlen.Children.Add(Kennzahl(DauerText(m.Dauer), Texte.T("feier.dauer"), f.Text));
        zeile.Children.Add(kennzahlen);

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 26, 0, 0) };
        if (m.Bericht != null)
            knoepfe.Children.Add(Kapsel($"▤  {Texte.T("feier.bericht")}", false, h.BerichtOeffnen));
        knoepfe.Children.Add(Kapsel($"→  {Texte.T("feier.weiter")}", true, h.Weiter));
        zeile.Children.Add(knoepfe);

        schicht.Children.Add(zeile);
        return schicht;

        Control Kennzahl(string zahl, string wort, Color s) => new StackPanel
        {
            Children =
            {
                new TextBlock { Text = zahl, FontSize = 26, FontWeight = FontWeight.Bold,
                    Foreground = Bauteile.Pinsel(s), HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = wort, FontSize = 11, Foreground = Bauteile.Pinsel(f.Leise),
                    HorizontalAlignment = HorizontalAlignment.Center }
            }
        };

        Control Kapsel(string text, bool gold, Action klick)
        {
            var rand = new Border
            {
                Background = gold ? GoldVerlauf(f) : Bauteile.Pinsel(f.Feld),
                CornerRadius = new CornerRadius(15), Padding = new Thickness(18, 8),
                Child = new TextBlock
                {
                    Text = text, FontSize = 12.5, FontWeight = FontWeight.SemiBold,
                    Foreground = Bauteile.Pinsel(gold ? Colors.White : f.Text)
                }
            };
            Bauteile.BeiKlick(rand, klick);
            return rand;
        }
    }

}
