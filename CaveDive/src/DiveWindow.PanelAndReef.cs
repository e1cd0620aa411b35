/*
 * Builds and runs the panel window: the constructor assembles every part in code and hooks frame,
 * session and key events, and OnSourceInitialized adds a window-message hook and schedules the
 * first cave build. Display, DPI and work-area messages are merged into one queued rebuild, which
 * ends any dive, places the panel on its monitor and rebuilds the cave. Opening the reef starts
 * its process, hides its window until it shows itself, then fades and hides the panel. A second
 * poll waits for the reef to ask for the panel back. Both polls share the reefWait timer, and
 * panelFadingOut links the fade to ReefClosed.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using CaveDive.Ads;

namespace CaveDive;

internal sealed partial class DiveWindow : Window
{
    // ── Ads ──────────────────────────────────────────────────────────────────────
    private readonly Grid adFace = new();
    private readonly DispatcherTimer adTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly Border adCard = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock adCardNews = new();
    private readonly StackPanel adStack = new() { Margin = new Thickness(AdRoom) };
    private DispatcherTimer? adRest;

    /// <summary>
    /// Child order sets drawing order: scene goes in first so everything built after it draws
    /// above, and the end button and caption are added last so they sit on top.
    /// </summary>
    public DiveWindow()
    {
        // ── Title, dock, look ────────────────────────────────────────────────────
        Title = "Cave Dive";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        Topmost = settings.KeepOnTop;
        // WPF allows a transparent window only with WindowStyle.None, which is why that is set
        // first; both must be set before the window is shown.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        // These are unscaled sizes; Place later sets the real pixel size for the monitor's DPI
        // through SetWindowPos.
        Width = 372;
        Height = 296;

        Content = frame;
        frame.Children.Add(root);
        // root is inset 16 on the left and top; its width loses 32 so the margin holds on both
        // sides, and its height loses only the top 16. A 372×296 frame gives a 340×280 root, and
        // Math.Max keeps a tiny frame from producing a negative size, which WPF rejects.
        Canvas.SetLeft(root, 16);
        Canvas.SetTop(root, 16);
        frame.SizeChanged += ResizeTown;

        // The lamp fades to nothing around the edge of its cone, so the beam has soft sides.
        lampMask.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0));
        // Opaque at the centre, still nearly opaque halfway out, fully clear at the rim.
        lampMask.GradientStops.Add(new GradientStop(Color.FromArgb(240, 0, 0, 0), 0.5));
        lampMask.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1));

        // The look is remembered between dives; --look previews another one now.
        int previewLook = Array.IndexOf(App.Args, "--look");
        // "--look 3" gives 3. A trailing "--look" with nothing after it, or a value that isn't a
        // number, falls back to the saved look, which is only read here, not overwritten.
        look = previewLook >= 0 && previewLook + 1 < App.Args.Length
            && int.TryParse(App.Args[previewLook + 1], out int chosen)
            ? chosen
            : settings.Look;
        // Out-of-range values are pulled to the ends: -2 becomes 0, and anything past the last
        // entrance becomes the last one.
        look = Math.Clamp(look, 0, Entrance.Names.Length - 1);

        root.Children.Add(scene);
        BuildAds();
        BuildSign();
        BuildHud();
        BuildResults();
        BuildLesson();     // the diving lesson, before any dive
        BuildFreeCard();   // the breath circle, before any freedive
        // The pill only acts while a dive is running, and it starts collapsed.
        endButton = Pill("End dive", () => { if (dive != null) EndDive(DiveEnd.GaveUp); });
        endButton.Visibility = Visibility.Collapsed;
        Canvas.SetRight(endButton, 8);
        Canvas.SetBottom(endButton, 14);
        root.Children.Add(endButton);
        BuildCaption();
        StartSound();

        root.SizeChanged += Clipped;

        // The per-frame Rendering handler is added here and removed in Closed and when the panel
        // hides behind the reef; ShowPanelAgain adds it back, so each removal must stay paired
        // with an addition. The reef is queued at Background priority so the panel is up before it
        // opens.
        Loaded += OnLoaded;
        // SessionSwitch is a static event, so leaving it subscribed would keep this window alive.
        // Settings are saved last, after everything else has stopped.
        Closed += Park;

        KeyDown += KeyPressed;
        ShowSign("");
    }

    /// <summary>
    /// The window handle exists only from this point on, so the message hook and Place wait for it;
    /// Place returns early while hwnd is still zero.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        hwnd = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
        Place();

        // A seed of 0 means none chosen yet. Next's upper bound is exclusive, so the seed falls
        // between 1 and int.MaxValue − 1 and is saved, and the same cave comes back on the next
        // start.
        if (settings.CaveSeed == 0)
        {
            settings.CaveSeed = Random.Shared.Next(1, int.MaxValue);
            settings.Save();
        }
        ScheduleRebuild();
    }

    /// <summary>
    /// The hook never sets handled and always returns zero, so WPF still processes every message;
    /// it only queues a rebuild.
    /// </summary>
    private nint WndProc(nint h, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // WM_SETTINGCHANGE with SPI_SETWORKAREA: the work area moved.
        if (msg is Native.WM_DISPLAYCHANGE or Native.WM_DPICHANGED
            || (msg == Native.WM_SETTINGCHANGE && wParam == Native.SPI_SETWORKAREA))
            ScheduleRebuild();
        return nint.Zero;
    }

    private static string? ReefPath()
    {
        // Installed, the screensaver sits beside this panel. In the source tree it
        // is built next to its source, in reef/Build.
        string installed = System.IO.Path.Combine(AppContext.BaseDirectory, "Reef", "Reef.exe");
        if (System.IO.File.Exists(installed)) return installed;

        // Walks up from the program's folder through every parent to the drive root, so the
        // nearest reef/Build copy wins; null when none exists.
        for (var dir = new System.IO.DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string built = System.IO.Path.Combine(dir.FullName, "reef", "Build", "Reef.exe");
            if (System.IO.File.Exists(built)) return built;
        }
        return null;
    }

    /// <summary>
    /// The screen saver: after ScreenSaverMinutes with no input, the reef covers every screen
    /// until the next input ends it. Not while the screen is kept on (a film), a program runs full
    /// screen, the session is locked, the reef is already open, or CAVEDIVE_SAVER is "0".
    /// </summary>
    private void WatchIdle()
    {
        if (!ShowSaver || idleWatch != null) return;
        idleWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        idleWatch.Tick += (_, _) =>
        {
            if (saver is { HasExited: true }) { saver.Dispose(); saver = null; }
            if (saver != null || reef != null || locked || settings.ScreenSaverMinutes <= 0) return;
            if (Native.IdleSeconds() < settings.ScreenSaverMinutes * 60 || Native.ScreenKeptOn() || Native.FullScreenAppRunning()) return;
            if (ReefPath() is not { } path) return;
            var start = new ProcessStartInfo(path) { UseShellExecute = false };
            start.ArgumentList.Add("-popupwindow");
            start.ArgumentList.Add("--saver");
            AppLog.Info("Starting the screen saver");
            saver = Process.Start(start);
        };
        idleWatch.Start();
    }

    private void OpenReef()
    {
        // Only one reef at a time. Any dive or freedive is ended before the panel hides.
        if (reef != null) return;
        string? path = ReefPath();
        if (path == null)
        {
            ShowSign("The reef isn't built yet.");
            return;
        }
        if (dive != null) EndDive(DiveEnd.GaveUp);
        if (free != Free.None) CloseFreedive();
        // Saved right away, so the next start reopens the reef through the check in Loaded.
        settings.ReefOpen = true;
        settings.Save();

        var start = new ProcessStartInfo(path) { UseShellExecute = false };
        start.ArgumentList.Add("-popupwindow");
        // Of this panel's own arguments, only --greet and --turtle are passed on to the reef.
        foreach (string a in App.Args.Where(a => a is "--greet" or "--turtle"))
            start.ArgumentList.Add(a);
        AppLog.Info("Opening the reef");
        reef = Process.Start(start);
        // If no process object came back, nothing else is set up for the reef.
        if (reef == null) return;
        // Without this, Exited would never fire and ReefClosed would never run.
        reef.EnableRaisingEvents = true;

        // The reef's window is concealed as soon as it appears, until it shows
        // itself; the attempts give up after a while.
        int reefId = reef.Id;
        new Thread(() =>
        {
            var wait = Stopwatch.StartNew();
            // Retries about every millisecond until the window is concealed or ReefShowSeconds have
            // passed.
            while (wait.Elapsed.TotalSeconds < ReefShowSeconds && !Native.ConcealUnityWindow(reefId))
                Thread.Sleep(1);
        })
        { IsBackground = true, Name = "Reef window" }.Start();
        // Exited is raised off the UI thread, so ReefClosed is sent to the dispatcher.
        reef.Exited += (_, _) => Dispatcher.BeginInvoke(ReefClosed);
        WaitForReef();

        // The panel's own sounds fade out; the reef brings its own.
        parkSound?.FadeTo(0, 1);
        waterSound?.FadeTo(0, 1);
        soundTargets = (-1, -1);
    }

    /// <summary>
    /// Once the reef's window shows itself, or after a while if it never does,
    /// the panel fades out of its way.
    /// </summary>
    private void WaitForReef()
    {
        // Stops any earlier poll so only one timer ever drives reefWait.
        reefWait?.Stop();

        var since = Stopwatch.StartNew();

        reefWait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        reefWait.Tick += (_, _) =>
        {
            if (reef is null or { HasExited: true }) { reefWait?.Stop(); return; }
            // An alpha of zero or less means the reef hasn't shown itself yet; polling continues
            // until ReefShowSeconds have passed, then the fade goes ahead anyway.
            if (Native.UnityWindowAlpha(reef.Id) <= 0)
            {
                if (since.Elapsed.TotalSeconds < ReefShowSeconds) return;
            }

            reefWait?.Stop();
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
            fadeOut.Completed += (_, _) =>
            {
                // ReefClosed clears panelFadingOut if the reef ends mid-fade, and the panel then
                // stays shown.
                if (!panelFadingOut) return;
                panelFadingOut = false;
                Hide();
                // A finished animation keeps holding the property, so it is cleared and Opacity
                // set back to 1, ready for the next show.
                BeginAnimation(OpacityProperty, null);
                Opacity = 1;
                CompositionTarget.Rendering -= OnFrame;
                WatchReefLeaving();
            };
            panelFadingOut = true;
            BeginAnimation(OpacityProperty, fadeOut);
        };
        reefWait.Start();
    }

    /// <summary>
    /// While the panel is hidden, the reef asking to go back is what brings it back.
    /// </summary>
    private void WatchReefLeaving()
    {
        reefWait?.Stop();
        // Reusing reefWait means ReefClosed's Stop also ends this watch. The reef keeps running;
        // only the exact ReefBackToSpring value brings the panel back.
        reefWait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        reefWait.Tick += (_, _) =>
        {
            if (reef is null or { HasExited: true }) { reefWait?.Stop(); return; }
            if (Native.ReefLeaving(reef.Id) != ReefBackToSpring) return;
            reefWait?.Stop();
            ShowPanelAgain();
        };
        reefWait.Start();
    }

    private void ShowPanelAgain()
    {
        // Returning while visible also keeps Rendering from being subscribed twice.
        if (IsVisible) return;

        // The reef may have changed the shared settings while it was up.
        ReadReefChoices();

        // The held animation is dropped so the new fade starts from 0.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;
        Show();
        CompositionTarget.Rendering += OnFrame;
        BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
    }

    // The reef's mark: a coral fan and a striped fish.
    private static FrameworkElement ReefIcon()
    {
        // Drawn on a 32×32 canvas and shrunk by the Viewbox to 17×17, with a 5-pixel right gap
        // before whatever follows it.
        var art = new Canvas { Width = 32, Height = 32 };
        art.Children.Add(Art.Shape("M 8,30 C -2,22 0,8 8,6 C 16,8 18,22 8,30 Z",
            Art.B("#FFE8502E"), null, 0));
        art.Children.Add(Art.Shape("M 8,30 L 8,12 M 8,22 L 3,14 M 8,20 L 13,12",
            null, Art.B("#FFB8302A"), 1.4));
        art.Children.Add(Art.Shape(
            "M 30,19 Q 25,12 17,16 L 12,12 L 13,19 L 12,26 L 17,22 Q 25,26 30,19 Z",
            Art.B("#FFF0741C"), null, 0));
        art.Children.Add(Art.Shape("M 26,14.2 L 26,23.8 M 20,15 L 20,23", null,
            Art.B("#FFFAF6F0"), 2.4));
        art.Children.Add(Art.Ellipse(27.6, 17.8, 1.8, 1.8, Art.B("#FF1A2018")));
        var icon = new Viewbox { Width = 17, Height = 17, Child = art };
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 5, 0);
        return icon;
    }

    private void ReefClosed()
    {
        // Guards against running twice. ExitCode is read before Dispose, because it can't be read
        // afterwards.
        if (reef is null) return;
        reefWait?.Stop();
        int code = reef.ExitCode;
        reef.Dispose();
        reef = null;
        AppLog.Info($"The reef closed (exit code {code})");

        ReadReefChoices();
        if (code == 0)
        {
            // The reef closed normally: this goes too.
            Close();
        }
        else
        {
            // Otherwise the reef is no longer open, and the panel comes back.
            settings.ReefOpen = false;
            settings.Save();
            // If the fade is still running, it is replaced by one back to full opacity from the
            // current value. The window hasn't been hidden yet, so ShowPanelAgain then returns
            // early.
            if (panelFadingOut)
            {
                panelFadingOut = false;
                BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(300)));
            }
            ShowPanelAgain();
            // Displays may have changed while the panel was hidden.
            ScheduleRebuild();

            // Crash reports still waiting are sent once things are idle.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, async () => await CrashReporter.SendPendingAsync());
        }
    }

    /// <summary>
    /// The reef saves its choices to the same settings file. Taking the volume's
    /// and the cave's choices across gives the panel the same ones, and the
    /// volume is applied again.
    /// </summary>
    private void ReadReefChoices()
    {
        // A fresh load from the file. Only the fields below are copied over; every other setting
        // keeps its in-memory value.
        var open = Settings.Load();
        settings.Muted = open.Muted;
        settings.SoundLevel = open.SoundLevel;
        settings.MonitorIndex = open.MonitorIndex;
        settings.ReefEdge = open.ReefEdge;
        settings.ReefHeight = open.ReefHeight;
        settings.ReefMakeRoom = open.ReefMakeRoom;
        settings.ReefWallpaper = open.ReefWallpaper;
        settings.ReefGuideAt = open.ReefGuideAt;
        settings.ReefSurface = open.ReefSurface;
        settings.ReefOpacity = open.ReefOpacity;
        settings.Breathing = open.Breathing;
        (settings.BreathIn, settings.BreathHold, settings.BreathOut, settings.BreathRest) = (open.BreathIn, open.BreathHold, open.BreathOut, open.BreathRest);
        ApplyVolume();
        ShowVolume();
    }

    // Asked for at most once per burst of display messages.
    private bool rebuildPending;

    private void ScheduleRebuild()
    {
        if (rebuildPending) return;
        rebuildPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            rebuildPending = false;
            // Any running dive or freedive ends first, because the cave it runs in is about to be
            // rebuilt.
            if (dive != null) EndDive(DiveEnd.GaveUp);
            if (free != Free.None) CloseFreedive();
            Place();
            BuildCave();

            // A few test switches that don't touch the saved settings.
            if (!startedFromArgs && LessonWanted
                && !Array.Exists(App.Args, a => a == "--reef"))
            {
                startedFromArgs = true;
                StartLesson();
            }
            else if (!startedFromArgs && Array.Exists(App.Args, a => a == "--dive"))
            {
                startedFromArgs = true;
                StartDive(Challenge.Treasure);
            }
            else if (!startedFromArgs && Array.Exists(App.Args, a => a == "--shipwreck"))
            {
                startedFromArgs = true;
                StartDive(Challenge.Shipwreck);
            }
            else if (!startedFromArgs && Array.Exists(App.Args, a => a == "--results-wreck"))
            {
                startedFromArgs = true;
                ShowResults(Challenge.Shipwreck, "Shipwreck dive",
                    "All three are up! The bell says she was the Marigold, 1789.",
                    "Bell, compass, spyglass", 281, 260, 36, 2, preview: true);
            }
            else if (!startedFromArgs && Array.Exists(App.Args, a => a == "--results"))
            {
                startedFromArgs = true;
                ShowResults(Challenge.Treasure, "Treasure dive", "The lamp is up!", "The lamp",
                    205, 190, 38, 2, preview: true);
            }
        });
    }

    /// <summary>
    /// Puts the panel at the top of its monitor's work area, on the docked side,
    /// scaled for that monitor and never taller than most of it.
    /// </summary>
    private void Place()
    {
        // With no handle or no monitors, the window is left where it is.
        if (hwnd == nint.Zero) return;
        var monitors = Native.Monitors();
        if (monitors.Count == 0) return;

        var (handle, info) = monitors[PanelIndex(monitors)];
        // At 144 DPI the scale is 1.5, so the width is 558. The height is the smaller of 444 and
        // 65% of the work area: with a 600-pixel work area it becomes 390.
        double scale = Native.Dpi(handle) / 96.0;
        Native.RECT work = info.rcWork;
        int width = (int)Math.Round(372 * scale);
        int height = (int)Math.Round(Math.Min(296 * scale, (work.Bottom - work.Top) * 0.65));
        // Any dock value other than "Left" puts the panel against the right edge; it always sits
        // at the top of the work area.
        int left = settings.Dock == "Left" ? work.Left : work.Right - width;
        Native.SetWindowPos(hwnd, settings.KeepOnTop ? Native.HWND_TOPMOST : Native.HWND_NOTOPMOST,
            left, work.Top, width, height, Native.SWP_NOACTIVATE);
        PlaceAdSide();
    }

    /// <summary>
    /// The monitor the panel sits on: the one named by MonitorIndex while that
    /// is a monitor this machine still has, otherwise the main monitor.
    /// </summary>
    private int PanelIndex(List<(nint Handle, Native.MONITORINFO Info)> monitors)
    {
        int at = settings.MonitorIndex;
        // A saved index of 2 with only two monitors falls back to the primary; if no monitor
        // reports being primary, FindIndex gives −1 and Math.Max turns that into 0.
        return at >= 0 && at < monitors.Count ? at : Math.Max(0, monitors.FindIndex(m => m.Info.IsPrimary));
    }

    /// <summary>
    /// The monitors the cave can show windows on: the panel's, plus the chosen
    /// ones. All the monitors that are there when nothing has been chosen.
    /// </summary>
    private List<(nint Handle, Native.MONITORINFO Info)> CaveMonitors(List<(nint Handle, Native.MONITORINFO Info)> monitors)
    {
        // With no monitors chosen, the full list is returned as it came.
        if (settings.Screens.Count == 0 || monitors.Count == 0) return monitors;

        // By device name, which holds when the monitors' order changes.
        string panelDevice = monitors[PanelIndex(monitors)].Info.Device;
        // The panel's own monitor is always kept, and the list keeps the order it had in monitors.
        return monitors.Where(m => m.Info.Device == panelDevice || settings.Screens.Contains(m.Info.Device)).ToList();
    }
}
