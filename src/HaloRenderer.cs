/*
 * Draws halo markers of several styles around a point with WPF drawing calls. The style is picked
 * by comparing a symbol string against the entries of HaloKinds. HaloElement is a fixed-size
 * preview control that draws one halo at its centre and overlays a parsed geometry on it.
 */
using System.Windows;
using System.Windows.Media;
using App.Resources;
using IxsaZo;

namespace AddOns;

internal static class HaloRenderer
{
    /// <summary>
    /// DrawHalo branches on the second to fifth entries; the first entry, or any symbol that
    /// matches none of them, draws the plain ring.
    /// </summary>
    internal static readonly string[] HaloKinds = [StringTable.GetString284(), StringTable.GetString361(), StringTable.GetString362(), StringTable.GetString286(), StringTable.GetString363()];

    internal static void DrawHalo(DrawingContext dc, Point p, string symbol, string colorName, double size, double thickness, double opacity)
    {
        size = Math.Clamp(size, 10, 100);
        thickness = Math.Clamp(thickness, 1, 30);
        var color = ShapeRenderer.CreateBrush(colorName);
        // The width is capped at 45% of the radius, so size 10 with thickness 30 gives a pen 4.5
        // wide.
        var pen = new Pen(color, Math.Min(thickness, size * 0.45)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.PushOpacity(Math.Clamp(opacity, 0.1, 1));

        if (symbol == StringTable.GetString361())
        {
            dc.DrawEllipse(color, null, p, size, size);
        }
        else if (symbol == StringTable.GetString362())
        {
            // Ten concentric discs, from radius size down to size/10, each at 0.075 opacity, so
            // the centre is covered by all ten layers and looks densest.
            for (var i = 10; i >= 1; i--)
            {
                dc.PushOpacity(0.075);
                dc.DrawEllipse(color, null, p, size * i / 10, size * i / 10);
                dc.Pop();
            }
        }
        else if (symbol == StringTable.GetString286())
        {
            // Four spokes run from 0.32 of the radius out to the full radius, so size 50 gives
            // lines from 16 to 50.
            var inner = size * 0.32;
            foreach (var d in new[] { new Vector(1, 0), new Vector(-1, 0), new Vector(0, 1), new Vector(0, -1) })
            {
                dc.DrawLine(pen, p + (d * inner), p + (d * size));
            }
        }
        else if (symbol == StringTable.GetString363())
        {
            var ring = new Pen(color, Math.Min(thickness * 0.6, size * 0.15));
            dc.DrawEllipse(null, ring, p, size, size);
            dc.PushOpacity(0.65);
            dc.DrawEllipse(null, ring, p, size * 0.66, size * 0.66);
            dc.Pop();
        }
        else
        {
            dc.DrawEllipse(null, pen, p, size, size);
        }

        // Pops the overall opacity pushed before the branches; each branch pops its own inner
        // pushes.
        dc.Pop();
    }
}

internal sealed class HaloElement : FrameworkElement
{
    private readonly PenSettings _settings;
    private readonly string _symbol;
    internal HaloElement(PenSettings settings, string symbol) { _settings = settings; _symbol = symbol; Width = 76; Height = 55; IsHitTestVisible = false; }
    protected override void OnRender(DrawingContext dc)
    {
        var c = new Point(38, 27);
        // The centre (38,27) and radius 22 fit the 76 by 55 box, and a thickness of 4 becomes 2.6
        // after clamping to 1..6.
        HaloRenderer.DrawHalo(dc, c, _symbol, _settings.HaloColor, 22, Math.Clamp(_settings.HaloThickness * 0.65, 1, 6), _settings.HaloOpacity);
        dc.PushTransform(new TranslateTransform(c.X, c.Y));
        dc.DrawGeometry(Brushes.White, new Pen(UiFactory.WindowBackgroundBrush, 1.3), Geometry.Parse(StringTable.GetString364()));
        dc.Pop();
    }
}
