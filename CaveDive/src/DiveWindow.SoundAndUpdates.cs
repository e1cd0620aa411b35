/*
 * Runs part of the dive window: it fades the looping park and underwater sounds, schedules breaths
 * and wreck creaks each frame, and drives the version chip that reports update checks and opens
 * the download page. SoundFrame takes a running time t and keeps its schedule in shared fields
 * (nextBreath, nextCreak, breathingOut, breathVariant), which DiveSound resets when a dive starts.
 * OnLoaded hooks the per-frame render and session events, and Park unhooks them and closes
 * whatever is still open, so the two must stay paired. BuildVersionChip must run before
 * ShowUpdate, ChipClicked or OpenUpdatePage do anything, because each returns early while updates
 * is null.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CaveDive.Ads;
using BravoTra.Diagnostics;

namespace CaveDive;

internal sealed partial class DiveWindow : Window
{
    /// <summary>
    /// During a dive SoundFrame treats every transit except Up as under water, and it skips breaths
    /// and creaks while any transit is under way.
    /// </summary>
    enum Transit { None, Down, Up }
    enum Free { None, Setup, Countdown, Hold, Result }
    enum DiveEnd { Done, OutOfAir, GaveUp, Surfaced }
    enum SettingsTab { Panel, Cave, Saver, Help }

    sealed class Puff
    {
        public Point At;
        public double Age;
        /// <summary>
        /// Fill is required, so every Puff is created with its own brush.
        /// </summary>
        public required RadialGradientBrush Fill;
    }

    /// <summary>
    /// The choice is saved at once. Turning it off rebuilds the cave only when diveSeed is set and
    /// no dive is running, so a dive in progress is left alone.
    /// </summary>
    void SetNewCaveEachDive(bool on)
    {
        settings.NewCaveEachDive = on;
        settings.Save();
        AppLog.Info($"New cave each dive: {on}");
        if (!on && diveSeed != 0 && dive == null) BuildCave();
        ShowSettings();
    }

    void NewCave()
    {
        AppLog.Info("New cave");
        // Next(1, int.MaxValue) gives 1 to int.MaxValue - 1, so the seed is never zero. The best
        // times are cleared because they belong to the old cave.
        settings.CaveSeed = Random.Shared.Next(1, int.MaxValue);
        settings.Best.Clear();
        settings.Save();
        BuildCave();
        confirmNewCave = false;
        settingsCard.Visibility = Visibility.Collapsed;
        ShowSign("A new cave is under your screens.");
    }

    // --- Sound ------------------------------------------------------------------------------

    void StartSound()
    {
        ApplyVolume();
        Sound.Start();
        parkSound     = Sound.Loop("park");
        waterSound    = Sound.Loop("underwater");
    }

    /// <summary>
    /// Maps the 0 to 100 level to a 0 to 1 master volume after clamping, so 150 becomes 1.0 and 40
    /// becomes 0.4. Muted always gives 0.
    /// </summary>
    void ApplyVolume() => Sound.Master = settings.Muted ? 0 : Math.Clamp(settings.SoundLevel, 0, 100) / 100.0;

    /// <summary>The loop's two levels, decided by where the window is and whether you're under water.</summary>
    void SoundFrame(double t)
    {
        // Any one of these silences both loops: a minimized or hidden window, an open reef, or a
        // locked state.
        var silent = WindowState == WindowState.Minimized || !IsVisible || reef != null || locked;
        // && binds tighter than ||, so this reads as (diving and not rising) or holding a breath
        // in freedive.
        var underWater = dive != null && transit != Transit.Up || free == Free.Hold;
        // Under water the park loop drops to 0.15 and the water loop plays at 0.55.
        (double Park, double Water) target = silent ? (0, 0)
                   : underWater ? (.15, .55)
                   : (1.0, 0);
        // Fades start only when the target changes, so calling this every frame does not restart
        // them.
        if (target != soundTargets)
        {
            soundTargets = target;
            parkSound?.FadeTo(target.Park, 1.5);
            waterSound?.FadeTo(target.Water, 1.2);
        }
        // Breaths and creaks happen only mid-dive, never while going down or up, while paused or
        // while silent.
        if (dive == null || transit != Transit.None || paused || silent) return;

        // The wreck creaks now and then, louder the nearer it is and panned toward its side.
        if (dive == Challenge.Shipwreck && t >= nextCreak && cave?.Wreck is { } wreck)
        {
            var away = wreck.Origin - pos;
            // The creak is at full volume within 120 units and fades to zero at 620. For example,
            // 370 away gives 1 - 250/500 = 0.5. The pan is X/400 clamped to ±0.6, so 200 to the
            // right pans 0.5. The next creak comes 5 to 13 later.
            var near = Math.Clamp(1 - (away.Length - 120) / 500, 0, 1);
            if (near > 0) Sound.Play($"creak-{Random.Shared.Next(2) + 1}", .55 * near, Math.Clamp(away.X / 400, -.6, .6));
            nextCreak = t + 5 + Random.Shared.NextDouble() * 8;
        }

        // Breathing in, then out; the pause after an out is short while swimming hard.
        if (t < nextBreath) return;
        if (!breathingOut)
        {
            // The value Sound.Play returns is added to t with a 0.2 gap, and that decides when the
            // exhale comes.
            nextBreath = t + Sound.Play($"inhale-{breathVariant % 2 + 1}", .45) + .2;
            breathingOut = true;                                      // a breath is always in before it's out
            return;
        }
        var swimming = Native.Down(Native.VK_SHIFT) && vel.Length > 60;
        // At rest the gap after an exhale is 1.1 plus up to 0.4 at random. Swimming hard
        // (Shift and a speed over 60) makes it a fixed 0.25.
        nextBreath = t + Sound.Play($"exhale-{breathVariant % 2 + 1}", .6)
                       + (swimming ? .25 : 1.1 + Random.Shared.NextDouble() * .4);
        breathingOut = false;
        breathVariant = Random.Shared.Next(2);                        // and whichever of the two it is next
    }

    /// <summary>The splash, and the timing of the first breath and creak, for a dive that's about to start.</summary>
    void DiveSound(double t)
    {
        Sound.Play("splash", .7);
        breathingOut = false;
        // The first breath comes 1.6 after the splash and the first creak 6 after it. Setting
        // breathingOut to false makes the dive open with an inhale.
        nextBreath = t + 1.2 + .4;
        nextCreak = t + 6;
    }

    void ResizeTown(object _, SizeChangedEventArgs __)
    {
        // Keeps root 32 narrower and 16 shorter than frame, clamped at zero when the frame is
        // smaller than that.
        root.Width = Math.Max(0, frame.ActualWidth - 32);
        root.Height = Math.Max(0, frame.ActualHeight - 16);
    }

    void Clipped(object _, SizeChangedEventArgs e)
    {
        Layout();
    }

    void OnLoaded(object _, RoutedEventArgs __)
    {
        // Park undoes both subscriptions. SessionSwitch is a static event, so leaving the handler
        // attached would keep this window alive.
        CompositionTarget.Rendering += OnFrame;
        Microsoft.Win32.SystemEvents.SessionSwitch += SessionSwitched;
        WatchIdle();
        // Return to whatever was running when this surface last closed.
        if (settings.ReefOpen || Array.Exists(App.Args, a => string.Equals(a, "--reef", StringComparison.Ordinal))) Dispatcher.BeginInvoke(new Action(OpenReef), DispatcherPriority.Background);
    }

    /// <summary>
    /// Shuts down in order: it drops the session event, asks the still-running reef and saver
    /// processes to close their windows, stops idle watching and the frame loop, closes the other
    /// windows and sound, and saves the settings last.
    /// </summary>
    void Park(object _, EventArgs __)
    {
        Microsoft.Win32.SystemEvents.SessionSwitch -= SessionSwitched;
        if (reef is { HasExited: false }) Native.CloseUnityWindows(reef.Id);
        if (saver is { HasExited: false }) Native.CloseUnityWindows(saver.Id);
        idleWatch?.Stop();
        CompositionTarget.Rendering -= OnFrame;
        CloseCaveWindows();
        freeWindow?.Close();
        Sound.Stop();
        settings.Save();
    }

    void BuildVersionChip()
    {
        var height = 28;
        versionChip.Height = height;
        versionChip.CornerRadius = new CornerRadius(7);
        versionChip.Padding = new Thickness(8, 0, 9, 0);
        versionChip.Cursor = Cursors.Hand;
        versionChip.Focusable = true;
        versionChip.Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { versionDot, versionText } };
        Canvas.SetLeft(versionChip, 10);
        Canvas.SetTop(versionChip, 4);
        versionChip.MouseEnter += (_, _) => ShowUpdate();
        versionChip.MouseLeave += (_, _) => ShowUpdate();
        // The press is marked handled so it is not routed further, and the click acts on release.
        versionChip.MouseLeftButtonDown += (_, e) => e.Handled = true;
        versionChip.MouseLeftButtonUp += (_, e) => { e.Handled = true; ChipClicked(); };
        versionChip.KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Enter or Key.Space)) return;
            e.Handled = true;
            ChipClicked();
        };
        root.Children.Add(versionChip);

        // "--update-service" takes the next argument as its value. When it is the last argument,
        // fromLaunch stays null.
        var topic = Array.FindIndex(App.Args, a => a.Equals("--update-service", StringComparison.OrdinalIgnoreCase));
        var fromLaunch = topic >= 0 && topic + 1 < App.Args.Length ? App.Args[topic + 1] : null;
        updates = new UpdateCheck(settings.CheckForUpdates, fromLaunch);
        updates.Changed += ShowUpdate;
        ShowUpdate();

        // The check starts only once the window has loaded and stops when it closes.
        Loaded += (_, _) => updates.Start();
        Closed += (_, _) => updates.Stop();
    }

    void ChipClicked()
    {
        if (updates == null) return;
        // A known update opens its page. In every other state the click forces a check by passing
        // true.
        if (updates.State == UpdateCheck.Status.Available) OpenUpdatePage();
        else updates.CheckAsync(true);
    }

    void OpenUpdatePage()
    {
        if (updates == null) return;
        AppLog.Info($"Opening the update page for {updates.Newest}");
        // UseShellExecute lets the shell open the page in the default handler. Only Win32Exception
        // and InvalidOperationException are caught, and anything else propagates.
        try { Process.Start(new ProcessStartInfo(updates.PageUrl) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // No URL handler: say where the new version is instead.
            AppLog.Warn("Couldn't open the update page", ex);
            ToolTipService.SetToolTip(versionChip, "Couldn't open your browser. The new version is at " + updates.PageUrl);
        }
    }

    void ShowUpdate()
    {
        if (updates == null) return;
        var label = $"v{UpdateCheck.Running}";
        // A null CheckedAt gives an empty note, so the messages read cleanly before the first
        // check.
        var checkedNote = updates.CheckedAt is { } at ? $" Checked at {at:h:mm tt}." : "";
        var late = updates.State == UpdateCheck.Status.Available;
        versionText.Text = late ? "Update available" : label;
        versionText.FontWeight = late ? FontWeights.SemiBold : FontWeights.Normal;
        // The dot has three looks: one for an available update, one for the latest version, and a
        // dim white for every other state.
        versionDot.Fill = Art.B(late ? "#FFBFF5EA" : updates.State == UpdateCheck.Status.Latest ? "#FF6BD68A" : "#60FFFFFF");
        versionChip.Background = Art.B(late ? ChipLit : versionChip.IsMouseOver ? ChipHover : ChipBack);
        var news = updates.State switch
        {
            UpdateCheck.Status.Available => $"Cave Dive v{updates.Newest} is out; this is {label}. Click to open Cave Dive's page and download it. Installing it keeps your settings and best times.",
            UpdateCheck.Status.Latest => $"Cave Dive {label} is the newest version.{checkedNote} Click to check again.",
            UpdateCheck.Status.Checking => "Asking cave-updates.example whether there's a newer Cave Dive...",
            UpdateCheck.Status.NotYet => $"Cave Dive {label}. It will look for a newer version in a moment. Click to check now.",
            UpdateCheck.Status.Unknown => $"Cave Dive {label}. Couldn't check for a newer version: {updates.Problem}.{checkedNote} Click to try again.",
            UpdateCheck.Status.Off => $"Cave Dive {label}. Looking for new versions is off (Settings > Help). Click to check once now.",
            _ => $"Cave Dive {label}, from the Microsoft Store, which keeps it up to date.",
        };
        ToolTipService.SetToolTip(versionChip, news);
        AutomationProperties.SetName(versionChip, late ? $"Update available: {updates.Newest}" : $"Version {UpdateCheck.Running}");
        AutomationProperties.SetHelpText(versionChip, news);

        // A Store copy gets an arrow cursor, but the click handlers stay attached, so a click
        // still reaches ChipClicked.
        if (updates.State == UpdateCheck.Status.Store) versionChip.Cursor = Cursors.Arrow;
    }

    void SetCheckForUpdates(bool on)
    {
        AppLog.Info("Check for new versions: " + (on ? "on" : "off"));
        settings.CheckForUpdates = on;
        settings.Save();
        // updates is null until BuildVersionChip has run. After that the change is passed on
        // without being awaited.
        updates?.SetEnabledAsync(on);
        ShowSettings();
    }

    void KeyPressed(object _, KeyEventArgs e)
    {
        // Escape does exactly one thing, in this priority: give up a dive, close the results,
        // close freedive, or shrink the ad wall.
        if (e.Key == Key.Escape && dive != null) Escape();
        else if (e.Key == Key.Escape && ResultsShown) CloseResults();
        else if (e.Key == Key.Escape && free != Free.None) CloseFreedive();
        else if (e.Key == Key.Escape && adWall != null) adWall.Shrink();
    }

    /// <summary>A small glyph button for stepping a value; dimmed and inert without a step.</summary>
    internal static Border StepButton(string glyph, string tip, Action step)
    {
        var button = new Border
        {
            Background = Art.B("#30FFFFFF"),
            CornerRadius = new CornerRadius(8),
            Width = 26,
            Padding = new Thickness(0, 4, 0, 4),
            Margin = new Thickness(0, 1, 0, 1),
            ToolTip = tip,
        };
        // A null step dims the button to 0.35 opacity and leaves it without a click handler.
        button.Opacity = step == null ? .35 : 1;
        button.Child = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 10,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (step != null) Clickable(button, step);
        return button;
    }
}

/// <summary>
/// Holds a choice's two callbacks: Highlight takes an on or off flag, and Choose runs the choice.
/// </summary>
internal sealed record SignChoice(Action<bool> Highlight, Action Choose);
