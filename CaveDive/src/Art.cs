/*
 * Builds small WPF drawing pieces for a Canvas (frozen brushes, score stars, tunnel polylines,
 * rectangles, ellipses, trees, air tanks and unexplored-spot markers), each with hit testing off
 * so clicks pass through. Colours come from B, which parses an ARGB hex string into a frozen
 * brush. Rect and Ellipse set Canvas.Left/Top themselves, TunnelLine and Tree draw in absolute
 * canvas coordinates, and TankShape and UnmappedShape are small Canvases centred on their own
 * origin, meant to be positioned with Place.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static CaveDive.DiveCave;

namespace CaveDive;

internal static class Art
{
    public const double TextScale = 1.2;

    public const string DiverSuit = "#FF1F3550";
    public const string DiverTanks = "#FFF5C542";
    public const string StarGold = "#FFF2B233";
    public const string StarEmpty = "#FFB8AE98";

    /// <summary>
    /// Scales a font size by TextScale and rounds to the nearest half point, e.g. 11 gives 13.2,
    /// doubled 26.4, rounded 26, halved 13.
    /// </summary>
    public static double T(double size) => Math.Round(size * TextScale * 2) / 2;

    public static readonly FontFamily Font = new(
        new Uri("pack://application:,,,/"), "./Fonts/#Nunito");

    /// <summary>
    /// Each call makes a new brush; freezing it makes it read-only, so setting its properties later
    /// throws.
    /// </summary>
    public static SolidColorBrush B(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Frozen once and shared by every star; the points span about 2 by 1.8 units, and
    /// Stretch.Uniform scales them to the requested size.
    /// </summary>
    private static readonly Geometry StarGeometry = Freeze(Geometry.Parse(
        "M 1.000,0.000 L 1.247,0.660 L 1.951,0.691 L 1.399,1.130 L 1.588,1.809 L 1.000,1.420 L 0.412,1.809 L 0.601,1.130 L 0.049,0.691 L 0.753,0.660 Z"));

    /// <summary>
    /// An earned star has a gold fill and a thin dark outline; an empty star has no fill and an
    /// outline in the given colour, 1.2 thick.
    /// </summary>
    public static Path Star(double size, bool earned, string empty = StarEmpty) => new()
    {
        Data = StarGeometry,
        Stretch = Stretch.Uniform,
        Width = size, Height = size,
        IsHitTestVisible = false,
        Fill = earned ? B(StarGold) : null,
        Stroke = earned ? B("#FFB07A12") : B(empty),
        StrokeThickness = earned ? 0.8 : 1.2,
        StrokeLineJoin = PenLineJoin.Round
    };

    /// <summary>
    /// Restyles an existing star in place and must stay in step with the styling in Star.
    /// </summary>
    public static void SetStar(Path star, bool earned, string empty = StarEmpty)
    {
        star.Fill = earned ? B(StarGold) : null;
        star.Stroke = earned ? B("#FFB07A12") : B(empty);
        star.StrokeThickness = earned ? 0.8 : 1.2;
    }

    private static Geometry Freeze(Geometry g) { g.Freeze(); return g; }

    /// <summary>
    /// Parses path markup on every call and leaves the geometry unfrozen; with the default null
    /// stroke the shape has no outline.
    /// </summary>
    public static Path Shape(string data, Brush fill, Brush? stroke = null,
                             double thickness = 0) => new()
    {
        Data = Geometry.Parse(data),
        Fill = fill,
        Stroke = stroke,
        StrokeThickness = thickness,
        IsHitTestVisible = false,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round
    };

    /// <summary>
    /// Fades from the given alpha at the centre to fully transparent at the rim, keeping the same
    /// RGB so the edge does not shift hue.
    /// </summary>
    public static RadialGradientBrush Glow(Color c, byte alpha)
    {
        var g = new RadialGradientBrush(
            Color.FromArgb(alpha, c.R, c.G, c.B),
            Color.FromArgb(0, c.R, c.G, c.B));
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Points are used directly as canvas coordinates, so the Path gets no Canvas.Left/Top; it
    /// needs at least one point, and a single point produces a figure with no segments.
    /// </summary>
    public static Path TunnelLine(Tunnel t, double width, Brush brush)
    {
        var figure = new PathFigure { StartPoint = t.Points[0] };
        for (int i = 1; i < t.Points.Length; i++)
            figure.Segments.Add(new LineSegment(t.Points[i], true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return new Path
        {
            Data = geometry,
            Stroke = brush,
            StrokeThickness = width,
            IsHitTestVisible = false,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
    }

    /// <summary>
    /// Negative sizes are clamped to zero, so a computed width that goes negative draws nothing.
    /// </summary>
    public static Rectangle Rect(double x, double y, double w, double h,
                                                       Brush fill)
    {
        var rect = new Rectangle
        {
            Width = Math.Max(0, w),
            Height = Math.Max(0, h),
            Fill = fill,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        return rect;
    }

    public static Ellipse Ellipse(double cx, double cy, double w, double h, Brush fill)
    {
        var ellipse = new Ellipse
        {
            Width = w,
            Height = h,
            Fill = fill,
            IsHitTestVisible = false
        };
        // Centres the ellipse on (cx, cy): cx 100 with w 20 gives Left 90.
        Canvas.SetLeft(ellipse, cx - w / 2);
        Canvas.SetTop(ellipse, cy - h / 2);
        return ellipse;
    }

    public static void Place(System.Windows.UIElement e, System.Windows.Point p)
    {
        Canvas.SetLeft(e, p.X);
        Canvas.SetTop(e, p.Y);
    }

    /// <summary>
    /// With ground 400 and height 100 the trunk runs from 400 up to 365, the lower triangle spans
    /// 300 to 370 and the upper one 290 to 340.
    /// </summary>
    public static Canvas Tree(double x, double ground, double height)
    {
        var tree = new Canvas { IsHitTestVisible = false };
        tree.Children.Add(Shape($"M {x},{ground} L {x},{ground - height * 0.35}",
            null, B("#FF7A5C3E"), 5));
        tree.Children.Add(Shape(
            $"M {x},{ground - height} L {x + height * 0.3},{ground - height * 0.3} L {x - height * 0.3},{ground - height * 0.3} Z",
            B("#FF4F8A62"), null, 0));
        tree.Children.Add(Shape(
            $"M {x},{ground - height * 1.1} L {x + height * 0.22},{ground - height * 0.6} L {x - height * 0.22},{ground - height * 0.6} Z",
            B("#FF5E9C70"), null, 0));
        return tree;
    }

    public static Canvas TankShape()
    {
        var tank = new Canvas { IsHitTestVisible = false };
        // The negative margin centres the 12 by 30 body on the Canvas origin.
        tank.Children.Add(new Rectangle
        {
            Width = 12, Height = 30,
            RadiusX = 6, RadiusY = 6,
            Fill = B("#FFD9B44A"),
            Stroke = B("#FF8A6A2B"),
            StrokeThickness = 1,
            Margin = new System.Windows.Thickness(-6, -15, 0, 0)
        });
        // The valve sits just above the body's top edge at -15.
        tank.Children.Add(Shape("M -3,-15 L -3,-20 L 3,-20 L 3,-15", B("#FF8A9AA6")));
        return tank;
    }

    public static Canvas UnmappedShape()
    {
        var shape = new Canvas { IsHitTestVisible = false };
        // Margin -20 on a 40-wide ellipse centres the glow on the origin; the dashed ring and the
        // nudged "?" below use the same approach.
        shape.Children.Add(new Ellipse
        {
            Width = 40, Height = 40,
            Fill = Glow(Color.FromRgb(183, 156, 255), 80),
            Margin = new System.Windows.Thickness(-20)
        });
        shape.Children.Add(new Ellipse
        {
            Width = 20, Height = 20,
            Stroke = B("#FFB79CFF"),
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 2, 2 },
            Margin = new System.Windows.Thickness(-10)
        });
        shape.Children.Add(new TextBlock
        {
            Text = "?",
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = B("#FFE2D8FF"),
            Margin = new System.Windows.Thickness(-3.5, -8.5, 0, 0)
        });
        return shape;
    }
}
