/*
 * Holds the colour sets a card is drawn with: each record instance carries every colour plus a
 * watermark opacity, and callers pick between the two shared instances, Hell and Dunkel. Kopfband
 * and KopfSchalterAus are static colours outside the record, so they stay the same whichever set
 * is passed.
 */
using Avalonia.Media;

namespace Cysalix.Karte;

/// <summary>Die Farbwelt, die die Karte bei ihrem Satz mitbekommt.</summary>
public sealed record Farben(
    Color Grund, Color Text, Color Leise, Color SehrLeise, Color Linie, Color Feld,
    Color Gold, Color Orange, Color Gruen, Color SchalterAus, Color Knopf, Color KnopfRand,
    double Wasserzeichen)
{
    /// <summary>Das schmale Kopfband, so dunkel in beiden Scheinwelten.</summary>
    public static readonly Color Kopfband = Color.FromRgb(34, 41, 70);

    /// <summary>
    /// Like Kopfband, a single static colour shared by both sets rather than a record member.
    /// </summary>
    public static readonly Color KopfSchalterAus = Color.Parse("#3a3f5c");

    /// <summary>Die helle Scheinwelt.</summary>
    public static readonly Farben Hell = new(
        Grund: Color.Parse("#f5f5f5"),
        Text: Color.Parse("#1d1d1f"),
        Leise: Color.Parse("#6e6e73"),
        SehrLeise: Color.Parse("#b4b4b8"),
        Linie: Color.Parse("#e3e3e3"),
        Feld: Color.Parse("#ebebeb"),
        Gold: Color.Parse("#8f6a1f"),
        Orange: Color.Parse("#a35f00"),
        Gruen: Color.Parse("#218039"),
        SchalterAus: Color.Parse("#d5d5d5"),
        Knopf: Colors.White,
        KnopfRand: Color.Parse("#d0d0d0"),
        Wasserzeichen: 0.07);

    /// <summary>
    /// The dark set fills the same members as Hell with different values, including a lower
    /// Wasserzeichen opacity (0.045 against 0.07).
    /// </summary>
    public static readonly Farben Dunkel = new(
        Grund: Color.Parse("#363636"),
        Text: Color.Parse("#ececec"),
        Leise: Color.Parse("#a0a0a4"),
        SehrLeise: Color.Parse("#6c6c70"),
        Linie: Color.Parse("#4f4f4f"),
        Feld: Color.Parse("#454545"),
        Gold: Color.Parse("#d2a138"),
        Orange: Color.Parse("#ff9f0a"),
        Gruen: Color.Parse("#30d158"),
        SchalterAus: Color.Parse("#5c5c5c"),
        Knopf: Color.Parse("#4a4a4a"),
        KnopfRand: Color.Parse("#5a5a5a"),
        Wasserzeichen: 0.045);
}
