/*
 * Shows one ad as a small fading panel in the app's own layout: an icon, its name and two round
 * buttons above a 16:9 clip. It starts invisible, and Loaded fades it in. MediaOpened restarts the
 * clip from zero, plays it and shows the picture 250 ms later, and the clip plays once. Every way
 * out (the close button, the clip ending or the clip failing) goes through Shrink. Shrink fades
 * the panel out, releases the clip, stamps the shared LastClosed time and raises Done. The Muted
 * property keeps the clip's mute state, the button's text and its tooltip together, and
 * mutedChanged passes each toggle back to the caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using Media = System.Windows.Media;

namespace CaveDive.Ads;

/// <summary>
/// An ad in a small panel: a row with its icon, its name, and buttons for its
/// sound and for closing, above its clip. It fades in once loaded, and fades
/// out when closed, when its clip ends, or when the clip fails to play.
/// </summary>
internal sealed class AdWall : StackPanel
{
    /// <param name="ad">The ad.</param>
    /// <param name="path">The player's copy of its clip.</param>
    /// <param name="width">The width of its clip.</param>
    /// <param name="volume">How loud the clip is meant to play, 0 to 1.</param>
    /// <param name="muted">Whether it starts without its sound.</param>
    /// <param name="mutedChanged">Told when its sound is toggled, with whether
    /// it's now muted.</param>
    public AdWall(HouseAd ad, string path, double width, double volume, bool muted, Action<bool> mutedChanged)
    {
        // Height is rounded to 16:9, so a width of 320 gives 180.
        double height = Math.Round(width * 9d / 16d);
        Opacity = 0;

        // A click flips the mute state through Muted, which also updates the button, then reports
        // the new state.
        sound = Round("", "Sound off", () => { Muted = !media.IsMuted; mutedChanged(media.IsMuted); });
        Border close = Round("\uE711", "Close (Esc)", Shrink);
        TextBlock name = new()
        {
            Text = ad.Name, FontSize = Art.T(10), FontWeight = FontWeights.Bold,
            Foreground = B(Ink), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = ad.Line
        };
        // The ad's icon, animated when it is.
        Image icon = AnimatedIcon.Make(ad.Icon, 18);
        icon.Margin = new(0, 0, 5, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Children = { sound, close } };
        // The name is added last, so it fills the space between the docked icon and buttons and
        // trims with an ellipsis.
        DockPanel top = new() { Margin = new(0, 0, 0, 5), LastChildFill = true };
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(buttons, Dock.Right);
        top.Children.Add(icon);
        top.Children.Add(buttons);
        top.Children.Add(name);
        media = new()
        {
            Source = new(path),
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            Volume = volume,
            Stretch = Media.Stretch.UniformToFill,
            IsMuted = muted,
            Opacity = 0
        };
        // Going through the setter gives the sound button the glyph and tooltip that match the
        // starting state.
        Muted = muted;
        Border picture = new()
        {
            Width = width, Height = height,
            Background = B("#FF1F2933"),
            Child = media,
            Clip = new Media.RectangleGeometry(new(0, 0, width, height), 5, 5)
        };
        // A click on the picture hands the clip, from where it is, to the large player.
        picture.Cursor = Cursors.Hand;
        picture.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            media.Pause();
            Enlarge?.Invoke(media.Position, new Rect(picture.PointToScreen(new()), picture.PointToScreen(new(width, height))));
        };
        Children.Add(top);
        Children.Add(picture);
        // The clip plays once: reaching its end marks Finished and closes the panel.
        media.MediaEnded += (_, _) => { Finished = true; Shrink(); };
        media.MediaFailed += (_, e) =>
        {
            // A clip that won't play: say so, and close the ad.
            AppLog.Warn("Couldn't play the ad's clip for " + ad.Name, e.ErrorException);
            Shrink();
        };
        // The clip always starts from zero here. Until the timer fires, the picture stays hidden
        // and only the dark background shows.
        media.MediaOpened += (_, _) =>
        {
            media.Position = TimeSpan.Zero;
            media.Play();
            // The picture shows a moment after the clip starts.
            DispatcherTimer show = new() { Interval = TimeSpan.FromMilliseconds(250) };
            show.Tick += (_, _) => { show.Stop(); media.Opacity = 1; };
            show.Start();
            if (!media.HasAudio)
                sound.Visibility = Visibility.Collapsed;
        };

        Loaded += (_, _) =>
        {
            // If Shrink already ran, fading in would overwrite its fade-out animation on the same
            // property.
            if (closing)
                return;                                // already closed before it was shown.
            media.Pause();
            BeginAnimation(OpacityProperty, new DoubleAnimation(1, Time));
        };
    }

    private const int ShowAfter = 250;
    private const string Ink = "#FF1B232B";

    private readonly MediaElement media;
    private readonly Border sound;
    private bool closing;

    /// <summary>Whether its clip played to its end.</summary>
    public bool Finished { get; private set; }

    /// <summary>Fired once it has faded out, however it was closed.</summary>
    public event Action? Done;

    /// <summary>Its picture was clicked: where the clip was, and the picture's rectangle in
    /// screen pixels.</summary>
    public event Action<TimeSpan, Rect>? Enlarge;

    /// <summary>Plays on after the large player gave the clip back.</summary>
    public void Resume() { if (!closing) media.Play(); }

    /// <summary>When an ad panel was last closed.</summary>
    public static DateTime LastClosed { get; private set; }

    /// <summary>Whether the clip plays without its sound; the sound button
    /// follows it.</summary>
    public bool Muted
    {
        // Reading this goes straight to the clip, so it is always its current state.
        get => media.IsMuted;
        set
        {
            media.IsMuted = value;
            ((TextBlock)sound.Child).Text = value ? "\uE74F" : "\uE767";
            sound.ToolTip = value ? "Sound on" : "Sound off";
        }
    }

    // The fade time; none when the system turns animations off.
    private static Duration Time => SystemParameters.ClientAreaAnimation ? Fade : TimeSpan.Zero;
    private static readonly Duration Fade = TimeSpan.FromMilliseconds(300);

    /// <summary>Fade it out, release its clip, and fire <see cref="Done"/>.</summary>
    public void Shrink()
    {
        // Only the first call counts: the close button, the clip's end and a failure can all
        // arrive, but the fade and Done happen once.
        if (closing)
            return;
        closing = true;
        DoubleAnimation hide = new(0, Time);
        // The clip is stopped, closed and its source dropped only after the fade, so it stays
        // visible while it fades. LastClosed is static, so every ad panel shares it, and it uses
        // local time.
        hide.Completed += (_, _) => { media.Stop(); media.Close(); media.Source = null;
                                      LastClosed = DateTime.Now; Done?.Invoke(); };
        BeginAnimation(OpacityProperty, hide);
    }

    /// <summary>A small round button that handles its own clicks.</summary>
    private static Border Round(string glyph, string tip, Action click)
    {
        Border b = new()
        {
            Width = 22, Height = 22, CornerRadius = new(11),
            Background = B("#FFEEF1F4"), BorderBrush = B("#FFC9D0D7"), BorderThickness = new(1),
            Margin = new(4, 0, 0, 0), Cursor = Cursors.Hand, ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = glyph, FontFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 10, Foreground = B(Ink),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // Handling the press as well keeps both halves of the click from reaching the elements
        // around the button.
        b.MouseLeftButtonDown += (_, e) => e.Handled = true;
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    /// <summary>
    /// Each call parses the colour string into a new brush; none are shared.
    /// </summary>
    private static Media.SolidColorBrush B(string color) =>
        (Media.SolidColorBrush)new Media.BrushConverter().ConvertFromString(color)!;
}
