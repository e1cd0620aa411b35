/*
 * The freedive's water column: a borderless window from the scene's bottom edge down to the
 * bottom of the work area, in the entrance's water colours, with the rope, its depth marks and
 * the freediver. The scene is drawn in the window's own units: the rope hangs from Top, and
 * depth maps to height so the deepest mark plus a little room fills the column. TakeScene hands
 * the same picture, at a given size, to the trailer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace CaveDive;

internal sealed class FreediveWindow : Window
{
    /// <summary>Where the rope starts below the window's top, where the panel's ring is.</summary>
    private const double Top = 25, Foot = 40;
    private readonly Native.RECT bounds;
    private readonly Entrance.Water water;
    private readonly Canvas scene = new() { ClipToBounds = true };
    private readonly Canvas rope = new() { IsHitTestVisible = false };
    private readonly Diver diver = new(Art.B(Art.DiverSuit), Art.B(Art.DiverTanks), freediver: true);
    private nint hwnd;
    private double deepest = 10;

    public FreediveWindow(Native.RECT bounds, Entrance.Water water)
    {
        this.bounds = bounds;
        this.water = water;
        Title = "Cave Dive - free dive";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        IsHitTestVisible = false;
        Width = 200; Height = 400;
        diver.Underwater = true;
        scene.Children.Add(rope);
        scene.Children.Add(diver.Root);
        Content = scene;
        SizeChanged += (_, _) => Draw(new Size(ActualWidth, ActualHeight));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        hwnd = new WindowInteropHelper(this).Handle;
        // Clicks go through to whatever lies under the column.
        Native.SetExStyle(hwnd, Native.GetExStyle(hwnd) | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TRANSPARENT);
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, bounds.Left, bounds.Top,
            bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, Native.SWP_NOACTIVATE);
    }

    /// <summary>The deepest the dive goes, in metres: the rope's weight hangs there.</summary>
    public void SetDepth(double m)
    {
        deepest = Math.Max(0, m);
        Draw(Drawn);
    }

    /// <summary>The freediver at a depth on the rope, turned angleDeg (90 is headfirst down).</summary>
    public void Diver(double depth, double angleDeg, double speed, bool shown = false)
    {
        diver.Root.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        var size = Drawn;
        diver.Show(new Point(size.Width / 2 + 3, Top + depth * PerMetre(size)), angleDeg, speed, ropePull: shown && speed > 0 ? speed / 50 : 0);
    }

    /// <summary>The column as a canvas of the given size, out of this window, for the trailer.</summary>
    public Canvas TakeScene(Size size)
    {
        Content = null;
        Draw(size);
        return scene;
    }

    /// <summary>The size the column was last drawn at, or the window's before the first drawing.</summary>
    private Size Drawn => double.IsNaN(scene.Width) ? new Size(ActualWidth, ActualHeight) : new Size(scene.Width, scene.Height);

    private double PerMetre(Size size) => (size.Height - Top - Foot) / Math.Max(10, deepest + 4.5);

    private void Draw(Size size)
    {
        if (size.Width <= 0 || size.Height <= 0) return;
        scene.Width = size.Width;
        scene.Height = size.Height;
        // The water behind, then the lit column the rope hangs in.
        scene.Background = new LinearGradientBrush(Art.B(water.BackTop).Color, Art.B(water.BackBottom).Color, 90);
        var column = new GradientStopCollection
        {
            new(Art.B(water.FreeTop).Color, 0), new(Art.B(water.FreeMid).Color, 0.5), new(Art.B(water.FreeBottom).Color, 1),
        };
        rope.Children.Clear();
        double w = size.Width * 0.7, x = size.Width / 2 + 3, per = PerMetre(size), bottom = Top + deepest * per;
        var shaft = Art.Rect((size.Width - w) / 2, 0, w, size.Height, new LinearGradientBrush(column, 90));
        rope.Children.Add(shaft);
        rope.Children.Add(Art.Shape($"M {x},{Top} L {x},{bottom}", null, Art.B("#FFE9DDB8"), 1.8));
        // A mark every 5 m, labelled every 10 m, and the weight at the bottom.
        for (int m = 5; m <= deepest; m += 5)
        {
            double y = Top + m * per;
            rope.Children.Add(Art.Shape($"M {x - 5},{y} L {x + 5},{y}", null, Art.B("#FFFFF1DD"), 1.4));
            if (m % 10 != 0) continue;
            var label = new TextBlock { Text = $"{m} m", FontSize = Art.T(9), Foreground = Art.B("#B0FFFFFF") };
            Canvas.SetLeft(label, x + 9);
            Canvas.SetTop(label, y - 7);
            rope.Children.Add(label);
        }
        rope.Children.Add(Art.Rect(x - 6, bottom, 12, 8, Art.B("#FF3A4148")));
    }
}
