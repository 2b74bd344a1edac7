/*
 * Draws a confetti burst of 90 pieces whose start values are computed once from a fixed seed and
 * shared by every instance. Each render places the pieces by the time elapsed since construction,
 * or by a fixed moment if one was given. Only the live mode runs a timer that repaints until the
 * burst is over. Also declares the states a step can take.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Cysalix.Karte;

namespace Cysalix.Converter;

internal enum Schritt { Bleibt, Wartet, Laeuft, Fertig, Fehler }

/// <summary>Konfetti: mit <c>festeZeit</c> ein fester Augenblick; sonst selbst ein Takt.</summary>
internal sealed class Konfetti : Control
{
    private readonly Color[] farben;
    private readonly double? festeZeit;
    /// <summary>
    /// Set at construction, so the burst's clock starts when the control is created, not when it is
    /// shown.
    /// </summary>
    private readonly DateTime start = DateTime.Now;
    private DispatcherTimer? uhr;
    /// <summary>Feste Stücke (Saat), nur einmal errechnet.</summary>
    private static readonly Teilchen[] alle = Erzeuge();

    private record struct Teilchen(double X, double Vx, double Vy, double Drehung, double Groesse, int Farbe);

    private static Teilchen[] Erzeuge()
    {
        // feste Saat: jeder Anstrich zeigt dieselben Stücke
        ulong zustand = 18274878340881015664UL;
        double Zahl(double von, double bis)
        {
            zustand = zustand * 6364136223846793005UL + 1442695040888963407UL;
            // The top 53 bits divided by 2^53 give m in [0, 1); e.g. m = 0.5 with 0.2..0.8 yields
            // 0.5.
            double m = (zustand >> 11) / (double)(1UL << 53);
            return von + (bis - von) * m;
        }
        var t = new Teilchen[90];
        for (int i = 0; i < t.Length; i++)
        {
            // The draw order is fixed; reordering these calls changes every piece.
            double x = Zahl(0.2, 0.8);
            double vx = Zahl(-0.45, 0.45);
            double vy = Zahl(-1.25, -0.55);
            double drehung = Zahl(0, 6.28);
            int farbe = (int)Zahl(0, 4);
            double groesse = Zahl(5, 9);
            t[i] = new Teilchen(x, vx, vy, drehung, groesse, farbe);
        }
        return t;
    }

    public Konfetti(Farben f, double? festeZeit = null)
    {
        this.festeZeit = festeZeit;
        farben = [f.Gold, f.Gruen, Color.FromRgb(0xFC, 0xCC, 0x61), Color.FromRgb(0x5C, 0x8C, 0xF2), Color.FromRgb(0xED, 0x66, 0x8C)];
        IsHitTestVisible = false;
        if (festeZeit is null)
        {
            uhr = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            uhr.Tick += (_, _) =>
            {
                InvalidateVisual();
                // Stopping at 3.3 s, after the 3.2 s cutoff in Render, leaves a last repaint that
                // draws nothing.
                if ((DateTime.Now - start).TotalSeconds > 3.3)
                {
                    uhr?.Stop();
                    uhr = null;
                }
            };
            uhr.Start();
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        uhr?.Stop();
        uhr = null;
        base.OnDetachedFromVisualTree(e);
    }

    public override void Render(DrawingContext ctx)
    {
        double zeit = festeZeit ?? (DateTime.Now - start).TotalSeconds;
        if (zeit >= 3.2)
            return;
        // Opacity stays 1 until 2.2 s, then falls linearly to 0 at 3.2 s; at 2.7 s it is 0.5.
        double deckkraft = Math.Max(0, 1 - Math.Max(0, zeit - 2.2));
        var b = Bounds;
        using (ctx.PushOpacity(deckkraft))
        {
            foreach (var (x, vx, vy, d, g, f) in alle)
            {
                double px = (x + vx * zeit) * b.Width;
                // Pieces start at 52% of the height, rise with negative vy and are pulled back by
                // 0.75·t²; vy = -1 at t = 0.5 gives 0.2075 of the height.
                double py = (0.52 + vy * zeit + 0.75 * zeit * zeit) * b.Height;
                // Rotating before translating spins each piece about its own centre at 6 rad/s.
                var umformung = Matrix.CreateRotation(d + zeit * 6) * Matrix.CreateTranslation(px, py);
                using (ctx.PushTransform(umformung))
                    ctx.DrawRectangle(new SolidColorBrush(farben[f]), null,
                        new RoundedRect(new Rect(-g / 2, -g / 4, g, g / 2), 1.5));
            }
        }
    }
}
