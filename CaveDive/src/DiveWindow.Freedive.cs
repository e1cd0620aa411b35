/*
 * Runs the free-dive breath-hold mode and routes controller input for the window. FreeStep
 * rebuilds the card for each step (setup, countdown, hold, result), resetting freeStart and the
 * padA/padB/padLeft/padRight actions that PadFrame calls. FreeFrame runs every frame: the
 * countdown calls StartHold once five seconds pass, and HoldFrame drives the diver here and in a
 * separate FreediveWindow placed under the scene. Depth comes from FreeDepth, a function of
 * elapsed hold time, until StopHold freezes it and the diver rises faster. Surfacing ends by
 * switching to the result step, which reports heldFor and reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using BravoTra.Diagnostics;
using Color = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;

namespace CaveDive;

internal sealed partial class DiveWindow : Window
{
    /// <summary>
    /// Switches the free dive to a step and rebuilds its card; freeStart is reset here, so each
    /// step's FreeFrame timing starts at zero.
    /// </summary>
    private void FreeStep(Free step)
    {
        free = step;
        freeStart = clock.Elapsed.TotalSeconds;
        // ring, freeBig and freeSmall are reused across steps, and a WPF element can have only one
        // parent, so each is detached before the new panel can take it.
        foreach (var element in new FrameworkElement[] { ring, freeBig, freeSmall })
            if (element.Parent is Panel parent) parent.Children.Remove(element);

        var panel = new StackPanel();
        freeCard.Child = panel;
        freeBig.FontSize = Art.T(step == Free.Countdown ? 28 : 20);
        freeCard.Visibility = Visibility.Visible;

        // Clears every controller action so a button left from the previous step does nothing
        // unless this step sets it again.
        padA = padB = padLeft = padRight = null;
        switch (step)
        {
            case Free.Setup:
                panel.Children.Add(Heading("Free dive"));
                panel.Children.Add(Body("Hold your breath while your diver goes down the rope and back up."));
                var time = new TextBlock
                {
                    Text = Clock(settings.FreediveSeconds), FontSize = Art.T(20), FontWeight = FontWeights.SemiBold,
                    Foreground = MediaBrushes.White, Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 2),
                    Children =
                    {
                        Body("Hold for", inline: true),
                        Button("−", false, () => { settings.FreediveSeconds = Math.Max(5, settings.FreediveSeconds - 5); time.Text = Clock(settings.FreediveSeconds); settings.Save(); Layout(); }),
                        time, Button("+", false, () => { settings.FreediveSeconds += 5; time.Text = Clock(settings.FreediveSeconds); settings.Save(); Layout(); })
                    }
                });
                panel.Children.Add(Body("Sit or lie down, on dry land. Don't breathe fast first, and breathe whenever you want to.", small: true));
                panel.Children.Add(Buttons(("Start", true, () => FreeStep(Free.Countdown)), ("Back", false, CloseFreedive)));
                padA = () => FreeStep(Free.Countdown);
                padB = CloseFreedive;
                padLeft = () => { settings.FreediveSeconds = Math.Max(5, settings.FreediveSeconds - 5); time.Text = Clock(settings.FreediveSeconds); settings.Save(); Layout(); };
                padRight = () => { settings.FreediveSeconds += 5; time.Text = Clock(settings.FreediveSeconds); settings.Save(); Layout(); };
                break;

            case Free.Countdown:
                panel.Children.Add(Heading("Get ready"));
                freeBig.Text = "5";
                {
                    // The countdown digit sits on top of the ring, which FreeFrame shrinks in time
                    // with each second.
                    var halo = new Grid { Width = 70, Height = 70, Margin = new Thickness(0, 2, 0, 2), Children = { ring, freeBig } };
                    panel.Children.Add(halo);
                }
                panel.Children.Add(freeSmall);
                panel.Children.Add(Buttons(("Stop", false, CloseFreedive)));
                padB = CloseFreedive;
                // The dive window is placed and sized before the hold, with its depth at half the
                // hold time, the deepest point FreeDepth can reach (a 60 s hold goes to 30 m).
                PlaceFreeWindow();
                freeWindow?.SetDepth(settings.FreediveSeconds / 2.0);
                freeWindow?.Show();
                break;

            case Free.Hold:
                panel.Children.Add(Heading("Holding"));
                panel.Children.Add(freeBig);
                panel.Children.Add(freeSmall);
                panel.Children.Add(Buttons(("Breathe", true, StopHold)));
                padA = padB = StopHold;
                break;

            case Free.Result:
                freeWindow?.Hide();
                // The 0.05 s allowance counts a hold as complete even when heldFor lands just
                // under holdSeconds.
                panel.Children.Add(Heading(heldFor >= holdSeconds - 0.05 ? "Dive complete" : "Welcome back"));
                panel.Children.Add(Body($"You held for {Clock(heldFor)}. Your diver reached {reached:0} m ({reached * 3.28084:0} ft)."));
                panel.Children.Add(Body(FunFact(reached), small: true, italic: true));
                panel.Children.Add(Buttons(("Again", true, () => FreeStep(Free.Countdown)), ("Back", false, CloseFreedive)));
                padA = () => FreeStep(Free.Countdown);
                padB = CloseFreedive;
                break;
        }

        Layout();
    }

    /// <summary>
    /// Resets every per-hold value before FreeStep(Hold) restarts freeStart, so the hold clock and
    /// depth both begin at zero.
    /// </summary>
    private void StartHold()
    {
        AppLog.Info("Free dive: hold started");
        holdSeconds = settings.FreediveSeconds;
        stopped = surfacing = false;
        heldFor = reached = 0;
        Sound.Play("splash", 0.5);
        FreeStep(Free.Hold);
    }

    /// <summary>
    /// Ignored outside the hold or once the diver is already stopped or surfacing, so repeated
    /// Breathe presses have no effect. stopDepth must be taken before stopped is set, while
    /// FreeDepth still follows the normal down-and-up path.
    /// </summary>
    private void StopHold()
    {
        if (free != Free.Hold || stopped || surfacing) return;
        double e = clock.Elapsed.TotalSeconds;
        stopDepth = FreeDepth(e - freeStart);
        stoppedAt = e - freeStart;
        stopped = true;
        heldFor = stoppedAt;
    }

    /// <summary>
    /// Without a stop the diver sinks 1 m/s until half the hold, then rises 1 m/s, reaching 0 at
    /// holdSeconds. After a stop he rises 3 m/s from stopDepth: stopped at 20 m, he reaches the
    /// surface about 6.7 s later.
    /// </summary>
    private double FreeDepth(double e)
    {
        return stopped ? Math.Max(0, stopDepth - 3 * (e - stoppedAt))
            : Math.Max(0, e < holdSeconds / 2 ? e : holdSeconds - e);
    }

    private void FreeFrame(double t)
    {
        double e = t - freeStart;
        var below = new Point(sceneSize.Width / 2 + 3, sceneSize.Height - 25);

        switch (free)
        {
            case Free.Countdown:
                // Shows 5, 4, 3, 2, 1 across the first five seconds; Math.Max keeps it at 1 on a
                // frame where e has just reached 5.
                int secondsLeft = CountFrom - (int)e;
                // Within each second the ring shrinks from 66 to 42, eased so it starts and ends
                // slowly.
                double pulse = e % 1, size = 66 - 24 * Ease(pulse);
                ring.Width = ring.Height = size;
                freeBig.Text = Math.Max(1, secondsLeft).ToString();
                freeSmall.Text = $"Take a full, comfortable breath and hold it. Your diver goes down for {Clock(settings.FreediveSeconds)}.";
                freediver.Show(new Point(floatAt.X + Math.Sin(t * 0.5) * 2, floatAt.Y + Math.Sin(t * 1.3) * 1.5));
                if (e >= CountFrom) StartHold();
                break;

            case Free.Setup:
            case Free.Result:
                freediver.Show(new Point(floatAt.X + Math.Sin(t * 0.5) * 4, floatAt.Y + Math.Sin(t * 1.3) * 2));
                break;

            case Free.Hold:
                HoldFrame(t, e, below);
                break;
        }
    }

    /// <summary>
    /// Runs only during the hold: it keeps the deepest depth in reached, writes the card's text,
    /// and moves the diver through the dive-in, the dive window and surfacing.
    /// </summary>
    private void HoldFrame(double t, double e, Point below)
    {
        double depth = FreeDepth(e);
        reached = Math.Max(reached, depth);
        double holdTime = stopped ? stoppedAt : Math.Min(e, holdSeconds);

        // Once surfacing starts, this branch returns early every frame until the result step, so
        // the checks at the end cannot run again.
        if (surfacing)
        {
            // Like surfacing with air: straight up, the last bit held flat so no
            // water darkens the panel while he is there.
            double k = Math.Clamp((t - surfacingStart) / 1.2, 0, 1), e2 = 1 - (1 - k) * (1 - k);
            freediver.Root.Visibility = Visibility.Visible;
            freediver.Show(below + (floatAt - below) * e2, -90 * (1 - Math.Max(0, k - 0.6) / 0.4), 20);
            if (k >= 1) { freeWindow?.Hide(); FreeStep(Free.Result); }
            return;
        }

        // Past the full hold time or after Breathe, the card stops counting and tells the user to
        // breathe.
        freeBig.Text = stopped || e >= holdSeconds ? "Breathe" : Clock(holdTime);
        freeSmall.Text = stopped || e >= holdSeconds
            ? $"Breathe in. Your diver is coming up from {depth:0} m."
            : $"of {Clock(holdSeconds)}. Diver at {depth:0} m ({depth * 3.28084:0} ft).\nClick Breathe whenever you need to.";

        if (e < 1.2 && !stopped)
        {
            // Headfirst, at the same ease the air diver uses.
            double k = e / 1.2;
            freediver.Root.Visibility = Visibility.Visible;
            // Falls with an ease-in (k²) from the float point to the rope's top, turning to 90°
            // within the first third of the 1.2 s.
            freediver.Show(floatAt + (below - floatAt) * (k * k), Math.Min(1, k * 3) * 90, 40);
            freeWindow?.Diver(0, 90, 0);
        }
        else
        {
            freediver.Root.Visibility = Visibility.Collapsed;
            // The diver turns from 90° to -90° over 1.2 s centred on half the hold, where
            // FreeDepth turns upward; after a stop he points up at once.
            double tilt = stopped ? 1 : Math.Clamp((e - holdSeconds / 2 + 0.6) / 1.2, 0, 1);
            freeWindow?.Diver(depth, 90 - 180 * tilt, stopped ? 80 : 20, true);
        }

        // Breath out and up, once he is back to the ring: the same 1.2 s recovery
        // the air diver has on surfacing. Until then, upside down.
        if (depth <= 0.01 && (stopped || e > 1.2))
        {
            // A diver who reached the surface without a stop held for the full time.
            if (!stopped) heldFor = holdSeconds;
            surfacing = true; surfacingStart = t;
            freeWindow?.Diver(0, -90, 0);
        }
    }

    /// <summary>Puts the free dive's window under the scene, down to the bottom of the work area.</summary>
    private void PlaceFreeWindow()
    {
        if (hwnd == nint.Zero) return;
        var rect = SceneRect();
        var work = PanelMonitor().rcWork;
        double scale = Native.GetDpiForWindow(hwnd) / 96.0;
        var bounds = new Native.RECT
        {
            Left = rect.Left,
            Right = rect.Right,
            Top = rect.Bottom - (int)Math.Round(RingSize * scale),
            Bottom = work.Bottom,
        };
        // Any earlier dive window is closed, so only one exists at a time.
        freeWindow?.Close();
        freeWindow = new FreediveWindow(bounds, Entrance.WaterOf(look));
    }

    private Native.MONITORINFO PanelMonitor()
    {
        var monitors = Native.Monitors();
        // rcWork of the monitor PanelIndex picks gives the work area.
        return monitors[PanelIndex(monitors)].Info;
    }

    /// <summary>
    /// A depth fact can replace the random one: from 10 m there is a 50% chance of the lung fact;
    /// from 30 m, if that misses, another 50% of the pressure fact. So at 35 m: 50%, 25%, then 25%
    /// random.
    /// </summary>
    private static string FunFact(double depth)
    {
        string[] random =
        {
            "The deepest freedive ever, riding a weighted sled down, reached 214 m (702 ft) in 2007.",
            "The deepest freedives with fins now go past 130 m (430 ft), on a single breath.",
            "Dean's Blue Hole in the Bahamas, a famous freediving spot, is about 200 m (660 ft) deep.",
            "Cuvier's beaked whales dive nearly 3,000 m (9,800 ft) on one breath.",
            "Emperor penguins can dive deeper than 500 m (1,640 ft).",
            "Japan's ama divers have gathered shellfish on a single breath for centuries.",
            "The Statue of Liberty, from its base to the torch, is about 93 m (305 ft) tall.",
        };
        if (depth >= 10 && Random.Shared.NextDouble() < 0.5)
            return "At 10 m (33 ft), the air in your lungs is squeezed to half its size.";
        if (depth >= 30 && Random.Shared.NextDouble() < 0.5)
            return "At 30 m (98 ft) the water presses four times as hard as the air at the surface.";
        return random[Random.Shared.Next(random.Length)];
    }

    /// <summary>
    /// Cosine ease from 0 to 1, slow at both ends; 0.5 gives 0.5, and input outside 0..1 is
    /// clamped.
    /// </summary>
    private static double Ease(double t) => 0.5 - 0.5 * Math.Cos(Math.Clamp(t, 0, 1) * Math.PI);


    private static TextBlock Heading(string text) => new()
    {
        Text = text, FontSize = Art.T(15), FontWeight = FontWeights.SemiBold,
        Foreground = MediaBrushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4)
    };

    /// <summary>
    /// Small text is smaller and dimmer; inline swaps the bottom margin for a right one so it sits
    /// in a row.
    /// </summary>
    private static TextBlock Body(string text, bool small = false, bool left = false, bool italic = false, bool inline = false) => new()
    {
        Text = text, FontSize = Art.T(small ? 11 : 12),
        Foreground = Art.B(small ? "#FFB8D8E4" : "#FFE6F4F8"),
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = left ? TextAlignment.Left : TextAlignment.Center,
        FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
        Margin = inline ? new Thickness(0, 0, 10, 0) : new Thickness(0, 0, 0, 5),
        VerticalAlignment = VerticalAlignment.Center, LineHeight = Art.T(small ? 15 : 16)
    };

    /// <summary>The window's own buttons: rounded, bold, in the sea's own colors.</summary>
    private static Border Button(string text, bool main, Action click)
    {
        var chip = new Border
        {
            Background = Art.B(main ? ChipLit : "#40FFFFFF"), CornerRadius = new CornerRadius(9),
            Padding = new Thickness(14, 3, 14, 4), Margin = new Thickness(4, 0, 4, 0),
            Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = Art.T(12.5), FontWeight = FontWeights.SemiBold, Foreground = MediaBrushes.White }
        };
        chip.MouseEnter += (_, _) => chip.Opacity = 0.85;
        chip.MouseLeave += (_, _) => chip.Opacity = 1;
        // The release is marked handled so it does not also reach elements under the button.
        chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return chip;
    }

    private static StackPanel Buttons(params (string Text, bool Main, Action Click)[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0)
        };
        foreach (var (text, main, click) in buttons) row.Children.Add(Button(text, main, click));
        return row;
    }

    /// <summary>
    /// Reads the controller each frame, but acts only while one of this app's windows is focused.
    /// Modes are checked in priority order (free dive, settings, dive, results, sign), and each
    /// returns, so one press does one thing.
    /// </summary>
    private void PadFrame(double t)
    {
        bool active = IsActive || caveWindows.Any(w => w.IsActive) || freeWindow?.IsActive == true;
        pad.Update(active, t);
        // On connect or disconnect, the hint and lesson are refreshed so they name the controller
        // buttons or the keys.
        if (pad.Connected != padShown)
        {
            padShown = pad.Connected;
            AppLog.Info(padShown ? "A controller is connected" : "No controller connected");
            if (hint.Child is TextBlock block) block.Text = HintText();
            ShowLesson();
        }
        if (!active) return;

        if (free != Free.None)
        {
            // The dive's own windows, same buttons as the mouse: A is the main one,
            // B stops and goes up.
            if (pad.Pressed(Pad.A)) padA?.Invoke();
            else if (pad.Pressed(Pad.B)) padB?.Invoke();
            else if (pad.Pressed(Pad.Left)) padLeft?.Invoke();
            else if (pad.Pressed(Pad.Right)) padRight?.Invoke();
            return;
        }

        if (settingsCard.Visibility == Visibility.Visible)
        {
            if (pad.Pressed(Pad.B) || pad.Pressed(Pad.Start)) CloseSettings();
            return;
        }
        if (dive != null) { if (pad.Pressed(Pad.B)) Escape(); return; }

        if (ResultsShown)
        {
            if (pad.Pressed(Pad.A)) DiveAgain();
            else if (pad.Pressed(Pad.B) || pad.Pressed(Pad.Start)) CloseResults();
            return;
        }

        // FocusSign needs at least one row, since Math.Clamp throws when its max is below its min;
        // this check gives it that.
        if (sign.Visibility != Visibility.Visible || signRows.Children.Count == 0) return;
        if (pad.Pressed(Pad.Up)) FocusSign(signFocus < 0 ? 0 : signFocus - 1);
        else if (pad.Pressed(Pad.Down)) FocusSign(signFocus < 0 ? 0 : signFocus + 1);
        else if (pad.Pressed(Pad.A) || pad.Pressed(Pad.Start))
        {
            // The first A or Start only highlights the first row; the next one chooses it.
            if (signFocus < 0) FocusSign(0);
            else if (signRows.Children[signFocus] is FrameworkElement { Tag: SignChoice choice }) choice.Choose();
        }
    }

    private void FocusSign(int index)
    {
        // Clamping keeps Up at the first row and Down at the last instead of wrapping.
        signFocus = Math.Clamp(index, 0, signRows.Children.Count - 1);
        for (int i = 0; i < signRows.Children.Count; i++)
            if (signRows.Children[i] is FrameworkElement { Tag: SignChoice choice })
                choice.Highlight(i == signFocus);
    }

    /// <summary>
    /// The hint names the controller controls or the keyboard ones, depending on whether a
    /// controller is connected.
    /// </summary>
    private string HintText() => pad.Connected
        ? "Left stick to swim, hold A to go faster,\nor press in the light around your diver and drag.\nB ends the dive."
        : "Arrow keys or W A S D to swim, Shift to go faster,\nor press in the light around your diver and drag.\nEsc ends the dive.";

    /// <summary>
    /// An empty bold block in the Lcd colour, with no text of its own.
    /// </summary>
    private static TextBlock LcdValue() => new()
    {
        FontSize = Art.T(10.5), FontWeight = FontWeights.Bold, Foreground = Art.B(Lcd), Margin = new Thickness(0, 0, 0, 1)
    };
}
