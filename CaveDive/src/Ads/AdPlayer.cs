/*
 * Shows an ad's clip in a borderless, transparent, topmost window whose size and place are worked
 * out in real pixels so it covers both a panel centred in the work area and the media viewer's
 * rectangle. The constructor sizes the clip, panel and window, builds the header, clip and footer,
 * and computes the zoom and shift that lay the clip exactly over the viewer. Loaded then plays the
 * clip and calls Animate to grow the panel into place. Shrink runs the same animation backwards
 * and closes the window when the scaling ends, after which Closed raises Done. The closing flag
 * makes every close path run only once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BravoTra.Diagnostics;
using Media = System.Windows.Media;

namespace CaveDive.Ads;

/// <summary>
/// A topmost window that plays an ad's clip in a panel. The panel has a header
/// with the ad's name and its sound and close buttons, and a footer with the
/// ad's line and its offers. It grows out of where the media viewer was, loops
/// the clip, and shrinks back there when closed.
/// </summary>
internal sealed class AdPlayer : Window
{
    /// <param name="ad">The ad.</param>
    /// <param name="path">The player's copy of its clip.</param>
    /// <param name="at">Where that copy was playing, when its player had one
    /// open; it starts where it was.</param>
    /// <param name="from">The rectangle the media viewer covers, in real
    /// pixels on the screen it's in, so that's where this one starts.</param>
    /// <param name="workPx">The work area of that screen, in real pixels: the
    /// window stays inside it.</param>
    /// <param name="volume">How loud the ad is meant to play, 0 to 1.</param>
    /// <param name="getIt">Clicked: take it to that game's Store page, or its
    /// site.</param>
    /// <param name="removeAds">Clicked: say why there are ads, and how to make
    /// them go away for good.</param>
    public AdPlayer(HouseAd ad, string path, TimeSpan at, Rect from, Rect workPx,
                    double scale, double volume, bool fromStore,
                    Action getIt, Action removeAds)
    {
        // Real pixels divided by scale give the window's layout units; every pixel value below
        // goes through this division before it reaches a size or position.
        this.scale = scale;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;                                  // always.
        Title = ad.Name + ": ad";

        // The clip is 60% of the work area's width in layout units, capped at 960 and floored. For
        // example, a 1920 px wide area at scale 1 gives min(960, 1152) = 960, while at scale 2 it
        // gives 960 × 0.6 = 576.
        double w = Math.Floor(Math.Min(960d, workPx.Width / scale * 0.6));
        double h = Math.Round(w * 9d / 16d);
        double panelW = w + Pad * 2;
        // With w = 960, h is 540, so the panel is 984 wide and 34 + 540 + 42 + 24 = 640 tall; Pad
        // counts twice for the padding on each side.
        double panelH = Header + h + Footer + Pad * 2;
        // Where the panel sits, in real pixels: where the screen's middle is.
        Rect panelPx = new(workPx.X + (workPx.Width - panelW * scale) / 2d,
                           workPx.Y + (workPx.Height - panelH * scale) / 2d,
                           panelW * scale, panelH * scale);
        // The window covers both the panel and where the viewer was, with a
        // margin, inside the work area.
        Rect all = Rect.Union(panelPx, from);
        // The margin is 30 layout units turned into pixels. The intersection then clips it back to
        // the work area, so the window never leaves that screen's work area even when the viewer
        // lies near its edge.
        all.Inflate(30 * scale, 30 * scale);
        all.Intersect(workPx);
        windowPx = all;

        // The window's size in layout units; its position is set in pixels once the handle exists.
        Width = all.Width / scale;
        Height = all.Height / scale;

        // With manual loading the clip only plays on an explicit Play, and closing on unload
        // releases it when the window goes.
        media = new()
        {
            Source = new(path),
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            Volume = volume,
            Stretch = Stretch.UniformToFill,
            ScrubbingEnabled = true
        };

        Border? soundButton = null;
        // The null check covers this handler running before the sound button is assigned below; a
        // clip with no audio hides the button.
        media.MediaOpened += (_, _) =>
        {
            media.Position = at;             // where its copy was: none, when it didn't have one.
            if (!media.HasAudio && soundButton is not null)
                soundButton.Visibility = Visibility.Collapsed;
        };
        // The clip loops: at its end it goes back to zero and plays again, so only Shrink stops
        // it.
        media.MediaEnded += (_, _) => { media.Position = TimeSpan.Zero; media.Play(); };
        media.MediaFailed += (_, e) => AppLog.Warn("Couldn't play the ad's clip in the player: " + ad.Name,
                                                   e.ErrorException);

        // UniformToFill fills the 16:9 box and crops the overflow, and the rounded clip cuts the
        // picture's corners to radius 8.
        Border picture = new()
        {
            Width = w, Height = h,
            Background = Art.B("#FF1F2933"),
            Child = media,
            Clip = new Media.RectangleGeometry(new(0, 0, w, h), 8, 8)
        };

        // The Ad mark and the controls: the controls are what the window answers to.
        header = Header_(ad, out Border sound, out Border close);
        soundButton = sound;

        // Handled stops the click from going further. The glyph and tooltip swap on each toggle,
        // and the tooltip names what the next click does.
        sound.MouseLeftButtonUp += (_, e) => { e.Handled = true; media.IsMuted = !media.IsMuted; ((TextBlock)sound.Child).Text = media.IsMuted ? "\uE74F" : "\uE767";
            sound.ToolTip = media.IsMuted ? "Sound on" : "Sound off"; };
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; Shrink(); };

        footer = Footer_(ad, fromStore, getIt, removeAds);

        // The panel: the header, the clip and the footer, with a drop shadow.
        panel = new()
        {
            Width = panelW,
            Background = Art.B("#FFFDFDFD"),
            BorderBrush = Art.B("#FFC9D0D7"),
            BorderThickness = new(1),
            CornerRadius = new(Pad),
            Padding = new(Pad),
            Effect = new Media.Effects.DropShadowEffect
            {
                BlurRadius = 18, ShadowDepth = 3, Opacity = 0.35
            },
            Child = new StackPanel
            {
                Children = { header, picture, footer }
            }
        };

        // The zoom goes in first, so it scales about the panel's top-left corner, and the shift
        // then moves the scaled panel in canvas units.
        TransformGroup transforms = new();
        transforms.Children.Add(zoom);
        transforms.Children.Add(shift);
        panel.RenderTransform = transforms;

        // Both rectangles become layout units relative to the window's top-left, which is the
        // canvas origin.
        Point panelAt = new((panelPx.X - all.X) / scale, (panelPx.Y - all.Y) / scale);
        Point viewerAt = new((from.X - all.X) / scale, (from.Y - all.Y) / scale);
        // The zoom that makes the clip as wide as the viewer. For example, a 600 px viewer at
        // scale 1.5 is 400 units, so against w = 800 the start zoom is 0.5.
        startZoom = from.Width / scale / w;
        // After zooming, the clip's top-left lies at startZoom × (Pad, Header + Pad) from the
        // panel's corner. Subtracting that, and the panel's own place, puts the clip's corner
        // exactly on the viewer's corner. Changing Pad or Header without this offset would make
        // the grow start off the viewer.
        startShift = viewerAt - panelAt - startZoom * new Vector(Pad, Header + Pad);

        Canvas.SetLeft(panel, panelAt.X);
        Canvas.SetTop(panel, panelAt.Y);

        Canvas canvas = new();
        canvas.Children.Add(panel);
        Content = canvas;

        // Once the handle exists, the pixel rectangle is handed over with the topmost handle and
        // zero flags, so the window is placed in real pixels rather than layout units.
        SourceInitialized += (_, _) => Native.SetWindowPos(new WindowInteropHelper(this).Handle,
            Native.HWND_TOPMOST, (int)all.X, (int)all.Y, (int)all.Width, (int)all.Height, 0);
        Loaded += (_, _) =>
        {
            media.Play();
            // This grows the panel from the viewer's size to full size, moves the shift to zero
            // and fades the header and footer in.
            Animate(startZoom, 1, startShift, default, 0, 1);
        };
        // Escape closes the window the same way the close button does.
        KeyDown += (_, e) => { if (e.Key is Key.Escape) { e.Handled = true; Shrink(); } };
        // Done fires only after the window has really closed, so it follows Shrink's whole
        // animation.
        Closed += (_, _) => Done?.Invoke();
    }

    /// <summary>
    /// These three sizes feed the layout rows, panelH and the start offset at once, so they must
    /// stay in step.
    /// </summary>
    private const double Pad = 12;
    private const double Header = 34;
    private const double Footer = 42;
    private static readonly Duration Grow = TimeSpan.FromMilliseconds(420);

    private readonly Rect windowPx;
    private readonly double scale;
    private readonly Border panel;
    private readonly MediaElement media;
    private readonly ScaleTransform zoom = new();
    private readonly TranslateTransform shift = new();
    private readonly FrameworkElement header, footer;
    private readonly double startZoom;
    private readonly Vector startShift;
    /// <summary>
    /// This is set by the first Shrink, so a second close while shrinking neither restarts the
    /// animation nor calls Close twice.
    /// </summary>
    private bool closing;

    /// <summary>Fired when the window has closed.</summary>
    public event Action? Done;

    /// <summary>Pause the clip, shrink the panel back to where the viewer was,
    /// and close.</summary>
    public void Shrink()
    {
        if (closing)
            return;
        closing = true;
        media.Pause();
        // This runs the grow backwards from full size to the viewer's rectangle, with the header
        // and footer fading out, and passes Close to run when it ends.
        Animate(1, startZoom, default, startShift, 1, 0, Close);
    }

    /// <summary>
    /// Size and place move through the panel's transforms, its header and footer
    /// fade, and the panel dims; all at once when the system turns animations off.
    /// </summary>
    private void Animate(double z0, double z1, Vector s0, Vector s1,
                         double o0, double o1, Action? then = null)
    {
        // A zero duration makes every property jump straight to its end value, and Completed still
        // fires, so closing still works.
        Duration time = SystemParameters.ClientAreaAnimation ? Grow : TimeSpan.Zero;
        CubicEase ease = new() { EasingMode = EasingMode.EaseInOut };
        DoubleAnimation Dbl(double a, double b) => new(a, b, time) { EasingFunction = ease };
        DoubleAnimation size = Dbl(z0, z1);
        // Only the ScaleX animation carries the callback, so then runs exactly once even though
        // seven animations start together.
        if (then is not null)
            size.Completed += (_, _) => then();
        zoom.BeginAnimation(ScaleTransform.ScaleXProperty, size);
        zoom.BeginAnimation(ScaleTransform.ScaleYProperty, Dbl(z0, z1));
        shift.BeginAnimation(TranslateTransform.XProperty, Dbl(s0.X, s1.X));
        shift.BeginAnimation(TranslateTransform.YProperty, Dbl(s0.Y, s1.Y));
        header.BeginAnimation(OpacityProperty, Dbl(o0, o1));
        footer.BeginAnimation(OpacityProperty, Dbl(o0, o1));
        // The panel itself dims only to 0.6, never to 0, while the header and footer fade
        // completely. It is not eased.
        panel.BeginAnimation(OpacityProperty, new DoubleAnimation(o0 == 0 ? 0.6 : 1, o1 == 0 ? 0.6 : 1, time));
    }

    /// <summary>The row at the top of the panel: the word that says it's an ad,
    /// the ad's name, "More from us", and its two controls.</summary>
    private static FrameworkElement Header_(HouseAd ad, out Border sound, out Border close)
    {
        Border tag = new()
        {
            Background = Art.B("#FF1F2933"),
            CornerRadius = new(3),
            Padding = new(6, 1, 6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "Ad", FontSize = Art.T(10), FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            }
        };
        TextBlock name = new()
        {
            Text = ad.Name, FontSize = Art.T(13), FontWeight = FontWeights.Bold,
            Foreground = Art.B("#FF1B232B"), Margin = new(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlock push = new()
        {
            Text = "More from us", FontSize = Art.T(10), Foreground = Art.B("#FF5B6670"),
            Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        sound = Round("\uE767", "Sound off");
        close = Round("\uE711", "Close (Esc)");
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Children = { sound, close } };
        StackPanel left = new()
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Children = { tag, name, push }
        };
        // With LastChildFill off, the buttons keep their own width at the right instead of
        // stretching across the row.
        DockPanel row = new()
        {
            Height = Header, LastChildFill = false,
            Children = { left, buttons }
        };
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(buttons, Dock.Right);
        return row;
    }

    /// <summary>The row under the clip: the ad's line, a link to remove ads,
    /// and a button to get the game.</summary>
    private static FrameworkElement Footer_(HouseAd ad, bool fromStore, Action getIt, Action removeAds)
    {
        TextBlock line = new()
        {
            Text = ad.Line, FontSize = Art.T(11), Foreground = Art.B("#FF3B4650"),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        TextBlock skip = new()
        {
            Text = "Remove ads", FontSize = Art.T(10.5), FontWeight = FontWeights.SemiBold,
            Foreground = Art.B("#FF1E6B78"), TextDecorations = TextDecorations.Underline,
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            Margin = new(14, 0, Pad, 0), ToolTip = "Take the ads away for good"
        };
        skip.MouseLeftButtonUp += (_, e) => { e.Handled = true; removeAds(); };
        // The tooltip names the Store only when fromStore is set and the ad has a StoreId; where
        // the click actually leads is up to getIt.
        Border get = new()
        {
            Background = Art.B("#FF1E6B78"), CornerRadius = new(5),
            Padding = new(14, 4, 14, 5),
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = fromStore && ad.StoreId is not null
                          ? "See " + ad.Name + " in the Microsoft Store"
                          : "See " + ad.Name + " on our website",
            Child = new TextBlock
            {
                Text = "Get it", FontSize = Art.T(11), FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            }
        };
        get.MouseLeftButtonUp += (_, e) => { e.Handled = true; getIt(); };
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Children = { skip, get } };
        // The line is the last child, so it fills whatever width the docked actions leave and
        // trims with an ellipsis.
        DockPanel row = new()
        {
            Height = Footer, Margin = new(0, 4, 0, 0),
            Children = { actions,
                         line }
        };
        DockPanel.SetDock(actions, Dock.Right);
        return row;
    }

    /// <summary>
    /// A 28-unit square with radius 14 makes a circle. The font list falls back to the second icon
    /// font when the first is absent.
    /// </summary>
    private static Border Round(string glyph, string tip) => new()
    {
        Width = 28, Height = 28, CornerRadius = new(14),
        Background = Art.B("#FFEEF1F4"), Margin = new(6, 0, 0, 0),
        Cursor = Cursors.Hand, ToolTip = tip, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = glyph, FontFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 12, Foreground = Art.B("#FF1B232B"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        }
    };
}
