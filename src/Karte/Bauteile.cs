/*
 * Builds the card's small controls in code, each call returning a fresh control whose sizes are
 * fixed and whose colours come from the Farben set it is given. The interactive pieces (Schalter,
 * Segmente, Knopf, and any control passed to BeiKlick) share the private Klickbar helper, which
 * sets a hand cursor and runs the given action on a left-button release over the control. No piece
 * keeps state: a switch or segment row shows only what it was built with, so to show a change the
 * caller has to build a new control.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cysalix.Karte;

/// <summary>
/// Die Bauteile der Karte. Keins kennt das Werkzeug; was ein Klick auslöst,
/// bestimmt der Aufrufer.
/// </summary>
internal static class Bauteile
{
    /// <summary>
    /// Each call creates a new brush, and deckkraft is its opacity, with 1 meaning fully opaque.
    /// </summary>
    public static SolidColorBrush Pinsel(Color c, double deckkraft = 1) =>
        new(c, deckkraft);

    /// <summary>
    /// Text too long for its width is cut at a character with an ellipsis instead of wrapping.
    /// </summary>
    public static TextBlock Text(string text, double groesse, Color farbe,
        FontWeight gewicht = FontWeight.Normal) =>
        new()
        {
            Text = text, FontSize = groesse,
            Foreground = Pinsel(farbe), FontWeight = gewicht,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// A line one unit high in the set's Linie colour, with oben and unten as the gaps above and
    /// below it (13 and 14 by default).
    /// </summary>
    public static Control Trenner(Farben f, double oben = 13, double unten = 14) =>
        new Border
        {
            Height = 1, Background = Pinsel(f.Linie),
            Margin = new Thickness(0, oben, 0, unten),
        };

    /// <summary>Was links steht und rechts schließt die Zeile ab.</summary>
    public static Control Zeile(Control links, Control rechts, double oben = 0)
    {
        // LastChildFill is off so the right-hand control keeps its own width at the right edge
        // instead of stretching over the free middle.
        var zeile = new DockPanel
        {
            Margin = new Thickness(0, oben, 0, 0),
            LastChildFill = false,
        };
        DockPanel.SetDock(links, Dock.Left);
        DockPanel.SetDock(rechts, Dock.Right);
        // Both sides are centred vertically, so controls of different heights share one middle
        // line.
        rechts.VerticalAlignment = links.VerticalAlignment = VerticalAlignment.Center;
        zeile.Children.Add(links);
        zeile.Children.Add(rechts);
        return zeile;
    }

    private static void Klickbar(Control c, Action klick)
    {
        c.Cursor = new Cursor(StandardCursorType.Hand);
        // Acting on release and checking IsPointerOver means a press that is dragged off the
        // control before release triggers nothing, and InitialPressMouseButton limits this to
        // presses started with the left button.
        c.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left && c.IsPointerOver)
                klick();
        };
    }

    public static Control Schalter(bool an, Color gold, Color aus, Action<bool> umgelegt)
    {
        var daumen = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            Background = Brushes.White,
            HorizontalAlignment = an ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(2), BoxShadow = BoxShadows.Parse("0 1 2 0 #40000000"),
        };
        var schalter = new Border
        {
            Width = 37, Height = 22, CornerRadius = new CornerRadius(11),
            Background = Pinsel(an ? gold : aus), Child = daumen,
        };
        // The action receives the requested new state: a switch built with an = true calls
        // umgelegt(false), and the thumb and track do not move until the caller rebuilds the
        // switch.
        Klickbar(schalter, () => umgelegt(!an));
        return schalter;
    }

    /// <summary>Nebeneinander; die gewählte Stelle ist hervorgehoben.</summary>
    public static Control Segmente(Farben f, string[] namen, int gewaehlt,
        Action<int> wahl)
    {
        var reihe = new UniformGrid { Rows = 1, Columns = namen.Length };
        for (var i = 0; i < namen.Length; i++)
        {
            // A for-loop variable is one shared variable, so without this copy every handler would
            // see its final value, namen.Length, instead of its own index.
            var stelle = i;
            var an = i == gewaehlt;
            var inhalt = new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(0, 4),
                Background = an ? Pinsel(f.Gold) : Brushes.Transparent,
                Child = new TextBlock
                {
                    Text = namen[i], FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontWeight = an ? FontWeight.Bold : FontWeight.Normal,
                    Foreground = Pinsel(an ? Colors.White : f.Text),
                },
            };
            // Only unselected segments get a handler, so clicking the current choice does nothing;
            // if gewaehlt is outside 0 to Length-1, no segment is highlighted and all are
            // clickable.
            if (!an) Klickbar(inhalt, () => wahl(stelle));
            reihe.Children.Add(inhalt);
        }
        return new Border
        {
            Background = Pinsel(f.Feld), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2), Child = reihe,
        };
    }

    /// <summary>Ein Sprungziel im Band.</summary>
    public static Border Chip(Farben f, string text, bool an, bool mehr)
    {
        var inhalt = new StackPanel { Orientation = Orientation.Horizontal };
        inhalt.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11,
            FontWeight = an ? FontWeight.Bold : FontWeight.Normal,
            Foreground = Pinsel(an ? Colors.White : f.Text),
        });
        // With mehr set, a small down-arrow follows the text and the right padding drops from 8 to
        // 6.
        if (mehr)
            inhalt.Children.Add(new TextBlock
            {
                Text = "⌄", FontSize = 9, Margin = new Thickness(3, -2, 0, 0),
                Opacity = 0.7, Foreground = Pinsel(an ? Colors.White : f.Text),
            });
        return new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 4, mehr ? 6 : 8, 4),
            Background = an ? Pinsel(f.Gold) : Brushes.Transparent,
            Child = inhalt,
        };
    }

    /// <summary>
    /// Exposes Klickbar for controls built elsewhere, such as a Chip, which gets no click handler
    /// of its own.
    /// </summary>
    public static void BeiKlick(Control c, Action klick) => Klickbar(c, klick);

    public static Control Knopf(Farben f, string text, Action klick)
    {
        var knopf = new Border
        {
            Background = Pinsel(f.Knopf), BorderBrush = Pinsel(f.KnopfRand),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 2),
            Child = new TextBlock { Text = text, FontSize = 11.5, Foreground = Pinsel(f.Text) },
        };
        // Unlike a segment, a button gets its handler without any condition.
        Klickbar(knopf, klick);
        return knopf;
    }

    /// <summary>Ein orangefarbener Hinweis mit Ausrufezeichen.</summary>
    public static Control Warnung(Farben f, string text, double oben = 8) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, oben, 0, 0), Spacing = 9,
            Children =
            {
                new Border
                {
                    // A radius of half the 11-unit size turns the border into a circular ring
                    // around the exclamation mark, and the message beside it wraps once it reaches
                    // 268 units.
                    Width = 11, Height = 11, CornerRadius = new CornerRadius(5.5),
                    BorderBrush = Pinsel(f.Orange), BorderThickness = new Thickness(1.3),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "!", FontSize = 8, FontWeight = FontWeight.Bold,
                        Foreground = Pinsel(f.Orange),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
                new TextBlock
                {
                    Text = text, FontSize = 10.5, FontWeight = FontWeight.SemiBold,
                    Foreground = Pinsel(f.Orange), TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 268,
                },
            },
        };
}
