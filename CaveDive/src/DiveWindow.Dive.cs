/*
 * Runs a dive from start to finish in the cave game. A per-frame tick drives everything: it pauses
 * while the session is locked, hands over to the freedive or the pool animation when those are
 * active, and otherwise calls Swim and then a throttled Draw. Swim turns keys, gamepad, autopilot
 * or mouse into a smoothed velocity and moves the diver with wall sliding. It also drains air,
 * stirs silt, lays the line back, and checks pickups, surfacing and running out of air. Surfacing
 * plays an animation through the pool that ends in EndDive, which saves records and shows results.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BravoTra.Diagnostics;

namespace CaveDive;

/// <summary>
/// The diving game: the swim loop, the air, the silt, the finds, the way
/// back up through the pool, and the freedive rope and card.
/// </summary>
sealed partial class DiveWindow
{
    /// <summary>
    /// Clears all dive state and restores the pool view. Unless the player gave up or no cave is
    /// loaded, it scores the dive, updates the best time and stars, and builds the results text.
    /// </summary>
    void EndDive(DiveEnd how)
    {
        // The challenge is copied into finished because dive is set to null a few lines down and
        // everything after that still needs it.
        if (dive is not { } finished) return;
        AppLog.Info($"Dive ended: {finished}, {how}");
        FinishLesson();
        PilotEvent("end");
        pilotLegs = null;
        dive = null;
        steering = false;
        transit = Transit.None;
        floater.Carried.Visibility = Visibility.Collapsed;
        foreach (var w in caveWindows) w.Hide();
        hud.Visibility = hint.Visibility = Visibility.Collapsed;
        floater.Root.Visibility = Visibility.Visible;
        downLine.Visibility = Visibility.Collapsed;
        // Giving up, or having no cave, skips scoring and records entirely and only resets the
        // sign.
        if (how == DiveEnd.GaveUp || cave == null)
        {
            ShowSign("");
            return;
        }

        var success = how == DiveEnd.Done;
        var key = finished.ToString();
        // With no treasure chosen, the lamp's data stands in.
        var what = Treasures.Of(treasure ?? Treasure.Lamp);
        var stars = Score.Stars(success, air, elapsed, diveTarget);
        var brokeRecord = false;
        if (success)
        {
            // A best time is written only when there is no earlier time for this challenge or the
            // new time is strictly faster. Stars are only ever raised, never lowered. The settings
            // are saved on successful dives only.
            brokeRecord = !settings.Best.TryGetValue(key, out var old) || elapsed < old;
            if (brokeRecord) settings.Best[key] = elapsed;
            if (stars > settings.Stars.GetValueOrDefault(key)) settings.Stars[key] = stars;
            settings.Save();
        }
        var title = finished switch
        {
            Challenge.Treasure => "Treasure dive",
            Challenge.Rescue => "Rescue dive",
            Challenge.Shipwreck => "Shipwreck dive",
            _ => "Survey",
        };
        // Indices of the aboard flags are cast to WreckFind, so flag k belongs to find k. Finds
        // taken and finds still missing are listed separately for the text.
        var aboardList = Enumerable.Range(0, aboard.Length).Where(k => aboard[k]).Select(k => (WreckFind)k).ToList();
        var missing = Enumerable.Range(0, aboard.Length).Where(k => !aboard[k]).Select(k => (WreckFind)k).ToList();
        var ship = cave.Wreck;
        var bell = ship != null && aboard[(int)WreckFind.Bell] ? $" The bell says she was the {ship.Name}, {ship.Year}." : "";
        // A shipwreck dive that brought anything up, without running out of air, names what came
        // up even if the dive failed. Other successes name the goal, capitalising the treasure
        // name: "old lamp" becomes "Old lamp". Failures get no line.
        var line = finished == Challenge.Shipwreck && aboardList.Count > 0 && how != DiveEnd.OutOfAir
            ? Wrecks.Short(aboardList)
            : success ? finished switch
            {
                Challenge.Treasure => what.Name[0].ToString().ToUpper() + what.Name[1..],
                Challenge.Rescue => "The lost diver",
                _ => "All three spots",
            } : null;
        var text = how switch
        {
            DiveEnd.Done => (finished switch
            {
                Challenge.Treasure => what.Up,
                Challenge.Rescue => "You got the lost diver out!",
                Challenge.Shipwreck => "All three are up!" + bell,
                _ => "All three spots are mapped!",
            }) + (stars == 3 ? " All three stars!" : ""),
            DiveEnd.OutOfAir => "Out of air. Your buddy got you out.",
            _ => "Back at the pool. " + (finished switch
            {
                Challenge.Treasure => "The find is still down there.",
                Challenge.Rescue => "The lost diver is still waiting.",
                Challenge.Shipwreck => $"{Wrecks.List(missing, true)} {(missing.Count == 1 ? "is" : "are")} still aboard.{bell}",
                _ => "Some spots are still unmapped.",
            }),
        };
        AppLog.Info($"Dive results: {finished}, {how}, {stars} stars, {Clock(elapsed)} (target {Clock(diveTarget)}), {air:0}% air");
        ShowResults(finished, title, text, line, elapsed, diveTarget, air, stars, brokeRecord);
    }

    // Locking or leaving the computer pauses the game; coming back carries on.
    void SessionSwitched(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // The session is taken as locked on a console or remote disconnect or a session lock, and
        // as unlocked on a connect or unlock. Every other reason is ignored.
        var locking = e.Reason is Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect or Microsoft.Win32.SessionSwitchReason.RemoteDisconnect or Microsoft.Win32.SessionSwitchReason.SessionLock;
        bool unlocking = e.Reason is Microsoft.Win32.SessionSwitchReason.ConsoleConnect or Microsoft.Win32.SessionSwitchReason.RemoteConnect or Microsoft.Win32.SessionSwitchReason.SessionUnlock;
        if (!locking && !unlocking) return;
        // The event can arrive off the UI thread, so the flag is set through the dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            locked = locking;
            AppLog.Info(locked ? "Windows locked: pausing" : "Windows unlocked: carrying on");
        });
    }
    /// <summary>
    /// Runs every frame. Ambient animation, gamepad and sound always run, and then at most one of
    /// freedive, idle bobbing, pool transit or swimming takes the frame.
    /// </summary>
    void OnFrame(object sender, EventArgs e)
    {
        var t = clock.Elapsed.TotalSeconds;
        // The step is capped at 0.05 seconds, so a stall such as a long lock does not launch the
        // diver. lastT is still updated while locked.
        var dt = Math.Min(t - lastT, 0.05);
        lastT = t;
        if (locked)
        {
            // The game itself is paused: nothing moves.
            SoundFrame(t);
            return;
        }
        Entrance.Animate(t);
        AnimateIcon(t);
        PadFrame(t);
        var inDive = dive != null;
        // Settings are offered only at the pool, never during a dive or a freedive.
        settingsButton.Visibility = inDive || free != Free.None ? Visibility.Collapsed : Visibility.Visible;
        endButton.Visibility = inDive ? Visibility.Visible : Visibility.Collapsed;
        SoundFrame(t);
        if (free != Free.None) { FreeFrame(t); return; }
        // The floater bobs at the pool until the player dives in.
        if (dive == null)
        {
            // At rest the floater drifts 6 pixels sideways and 2 pixels vertically on two
            // unrelated sine rates.
            floater.Show(new Point(floatAt.X + Math.Sin(t * 0.5) * 6, floatAt.Y + Math.Sin(t * 1.3) * 2), 0, 0, false);
            return;
        }
        if (transit != Transit.None) { ThroughThePool(t); return; }
        // The dive pauses when no game window has focus, unless the mouse is steering or the
        // autopilot legs are running.
        var diverFocused = IsActive || caveWindows.Any(w => w.IsActive);
        paused = !diverFocused && !steering && pilotLegs == null;
        if (!paused) Swim(dt, t);
        if (dive == null) return;   // a lesson of the walkthrough ran its course while the player watched
        // Drawing is throttled: Draw runs only once that interval has passed since lastDraw,
        // whatever the frame rate.
        if (t - lastDraw >= 0.03133333333333333) Draw(t, t - lastDraw);
    }
    /// <summary>
    /// Advances the dive by dt. Only OnFrame calls it, and only while not paused and not in pool
    /// transit.
    /// </summary>
    void Swim(double dt, double t)
    {
        if (cave == null) return;
        // Fish further than 700 pixels from the diver on either axis are not stepped.
        elapsed += dt;
        // The cave's fish swim their own paths, away from the diver.
        foreach (var f in caveFish)
            if (Math.Abs(f.X - pos.X) < 700 && Math.Abs(f.Y - pos.Y) < 700) f.Step(dt, pos, fishRng);

        var targetVel = new Vector();
        // Keys count only while one of the game's windows is active. Arrows and WASD both work,
        // and opposite keys cancel each other.
        var keysLive = IsActive || caveWindows.Any(w => w.IsActive);
        double right = keysLive ? (Native.Down(Native.VK_RIGHT) || Native.Down(Native.VK_D) ? 1 : 0) : 0,
               left = keysLive ? (Native.Down(Native.VK_LEFT) || Native.Down(Native.VK_A) ? 1 : 0) : 0,
               down = keysLive ? (Native.Down(Native.VK_DOWN) || Native.Down(Native.VK_S) ? 1 : 0) : 0,
               up = keysLive ? (Native.Down(Native.VK_UP) || Native.Down(Native.VK_W) ? 1 : 0) : 0;
        var steer = new Vector(right - left, down - up);
        var kicking = keysLive && (Native.Down(Native.VK_SHIFT) || pad.Fast);
        // What the diver carries weighs them down: the bag of finds, or the treasure.
        double hold = !carrying ? 1 : dive == Challenge.Shipwreck ? BagWeight(aboard.Count(a => a)) : Treasures.Of(treasure ?? Treasure.Lamp).Weight;
        // Speed example: kicking while leading the lost diver gives Kick × 1 × 0.85. Kicking with
        // a shipwreck bag gives Kick × BagWeight for the number of finds in the bag.
        var speed = (kicking ? Kick : Cruise) * hold * (rescued ? 0.85 : 1);
        // Inputs are tried in priority order: keys, gamepad stick, autopilot (only when not
        // mouse-steering), then the held mouse button. Key input is normalised, so a diagonal like
        // (1,1) becomes (0.707,0.707) × speed.
        if (steer.Length > 0) targetVel = steer / steer.Length * speed;
        else if (pad.Move.Length > 0) targetVel = pad.Move * speed;
        else if (!steering && autopilot && AutopilotWant(dt, speed) is { } help) targetVel = help;
        else if (steering && Native.Down(Native.VK_LBUTTON))
        {
            Native.GetCursorPos(out var p);
            var toward = new Point(p.X / mainScale, p.Y / mainScale) - pos;
            // Mouse steering ignores the cursor within 16 pixels and slows down inside 80. At 40
            // pixels away the diver swims at half speed.
            if (toward.Length > 16) targetVel = toward / toward.Length * speed * Math.Min(1, toward.Length / 80);
        }
        // The coach answers what the diver did with the stick and the button.
        coach?.Update(dt, targetVel.X != 0 || targetVel.Y != 0, kicking && (targetVel.X != 0 || targetVel.Y != 0));
        // Velocity eases toward the target. At the capped dt of 0.05 it closes 14% of the gap per
        // frame.
        vel += (targetVel - vel) * Math.Min(1, dt * 2.8);
        Move(vel * dt);
        // Heading changes only above a speed of 12, so a diver drifting to a stop keeps facing the
        // same way.
        if (vel.Length > 12) heading = Math.Atan2(vel.Y, vel.X) * 180 / Math.PI;

        // the air tank
        var drain = vel.Length < 20 ? DrainHold : kicking ? DrainKick : DrainSwim;
        if (carrying) drain *= 1.15;
        if (rescued) drain *= 1.6;
        air = Math.Max(0, air - drain * drainScale * dt);

        // silt: swimming fast close to the rock stirs it up, more so inside the wreck
        siltTimer -= dt;
        // Silt rises only away from the entry, when the diver's clearance from rock is under 7 (14
        // inside the hull), at speeds above 35. It rises at most once every 0.12 seconds.
        if ((pos - cave.Entry).Length > 120 && cave.Inside(pos) - DiverRadius < (cave.Wreck?.InHull(pos) == true ? 14 : 7) && vel.Length > 35 && siltTimer <= 0)
        {
            AddPuff(pos + new Vector(Random.Shared.NextDouble() * 16 - 8, 6));
            siltTimer = 0.12;
        }

        // the line back
        if ((pos - trail[^1]).Length > 14) AddToLine(pos);
        // The spare tank can be taken once per dive, and air is capped at 100.
        if (!tankTaken && (cave.Tank - pos).Length < 32)
        {
            // the spare tank an earlier dive left behind
            tankTaken = true;
            foreach (var w in caveWindows) w.TakeTank();
            air = Math.Min(100, air + TankAir);
            Sound.Play("bell-1", 0.5);
            Say("A spare tank, left by an earlier dive: +45% air", t, 3.5);
        }
        if (dive == Challenge.Treasure && !carrying && (cave.Lamp - pos).Length < 36)
        {
            carrying = true;
            foreach (var w in caveWindows) w.TakeTreasure();
            Sound.Play("bell-2", 0.6);
            var what = Treasures.Of(treasure ?? Treasure.Lamp);
            // Treasure weighing under 0.85 gets the slower-swimming note.
            goalText.Text = "You have " + what.Name + ". Find your way back up" + (what.Weight < .85 ? " (it's heavy, so you're slower)" : "");
            Say(what.Found, t, 3.5);
        }
        if (dive == Challenge.Rescue && !rescued && (cave.LostDiver - pos).Length < 40)
        {
            rescued = true;
            Sound.Play("bell-2", 0.6);
            goalText.Text = "They're with you, breathing from your tank. Lead them back up";
            Say("Found them! They're low on air, so you're sharing yours", t, 4);
        }
        if (dive == Challenge.Shipwreck && cave.Wreck is { } wreck)
        {
            // Each find within 34 is bagged, possibly several in one frame, and the goal
            // text then lists what is still aboard.
            for (var f = 0; f < aboard.Length; f++)
                if (!aboard[f] && (wreck.Finds[f] - pos).Length <= 34)
                {
                    aboard[f] = true;
                    carrying = true;   // the finds in the bag weigh the diver down
                    foreach (var w in caveWindows) w.TakeFind(f);
                    Sound.Play("bell-2", 0.6);
                    var missing = Enumerable.Range(0, aboard.Length).Where(k => !aboard[k]).Select(k => (WreckFind)k).ToList();
                    goalText.Text = missing.Count > 0 ? $"Still aboard: {Wrecks.List(missing, false)} ({aboard.Count(a => a)} of 3 in your bag)" : "All three are in your bag. Find your way back up";
                    Say(Wrecks.Found((WreckFind)f, wreck), t, 3.5);
                }
        }
        if (dive == Challenge.Survey)
        {
            for (var f = 0; f < mapped.Length; f++)
                if (!mapped[f] && (cave.Unmapped[f] - pos).Length <= 34)
                {
                    mapped[f] = true;
                    foreach (var w in caveWindows) w.MapSpot(f);
                    var count = mapped.Count(m => m);
                    goalText.Text = count == mapped.Length ? "All three are mapped. Head back up" : $"Find the three unmapped spots ({count} of {mapped.Length})";
                    Say(count == mapped.Length ? "That's the last one. Back to the surface!" : $"Mapped! ({count} of {mapped.Length})", t, 2.5);
                }
        }
        // the diver you're leading trails behind along the line
        if (rescued)
        {
            // The lost diver eases toward the fourth-newest point of the line, so they follow a
            // few points behind the player.
            var target = trail.Count > 4 ? trail[^4] : pos;
            lostPos += (target - lostPos) * Math.Min(1, dt * 2);
        }

        // Running low is worth saying once, before the empty tank makes it final.
        if (!thirdWarned && air < 100.0 * 2 / 3 && !GoalMet)
        {
            thirdWarned = true;
            Say("A third of your air is used. Real cave divers turn back here", t, 4);
        }

        var done = GoalMet;
        var surfaced = (pos - cave.Entry).Length < 30;
        WatchAutopilot();
        // Surfacing needs the diver within 30 pixels of the entry and either the goal met after 2
        // seconds, or swimming upward faster than 25 after 3 seconds. Because surfacing is checked
        // first, reaching the entry on the last breath still counts.
        if (surfaced && (done && elapsed > 2 || vel.Y < -25 && elapsed > 3)) Surface(t, done);
        else if (air <= 0) EndDive(DiveEnd.OutOfAir);
    }

    /// <summary>
    /// Starts the rise through the pool. surfacedWithGoal is stored here because ThroughThePool
    /// reads it when the animation ends to pick Done or Surfaced.
    /// </summary>
    void Surface(double t, bool done)
    {
        surfacedWithGoal = done;
        PilotEvent("surface");
        pilotLegs = null;
        transit = Transit.Up;
        transitStart = t;
        Sound.Play("splash", 0.6);
        steering = false;
        foreach (var w in caveWindows) w.Hide();
        floater.Carried.Visibility = carrying ? Visibility.Visible : Visibility.Collapsed;
        floater.Root.Visibility = Visibility.Visible;
    }

    void ThroughThePool(double t)
    {
        // Both directions last TransitTime, with a running from 0 to 1.
        var a = Math.Clamp((t - transitStart) / TransitTime, 0, 1);
        var bottom = new Point(floatAt.X, sceneSize.Height - 25);
        if (transit == Transit.Down)
        {
            // Going down eases in: at a = 0.5 the floater has covered a² = 25% of the drop. It
            // turns to 90 degrees during the first third.
            var e = a * a;
            floater.Show(floatAt + (bottom - floatAt) * e, Math.Min(1, a * 3) * 90, 30 + 80 * a, a > .2);
            if (a >= 1)
            {
                transit = Transit.None;
                floater.Root.Visibility = Visibility.Collapsed;
                pos = cave?.Entry ?? pos;
                // The quadratic ease ends at a speed of 2 × drop ÷ TransitTime, so the swim starts
                // at that same downward speed.
                vel = new Vector(0, 2 * (bottom.Y - floatAt.Y) / TransitTime);   // carry the drop into the swim
                heading = 90;
                // Resetting lastDraw makes the next frame draw again straight after this one.
                lastDraw = 0;
                Draw(t, 0);
            }
        }
        else
        {
            // Going up eases out: at a = 0.5 it has covered 75%. The tilt stays at -90 until a =
            // 0.6 and then straightens by a = 1.
            var e = 1 - (1 - a) * (1 - a);
            floater.Show(bottom + (floatAt - bottom) * e, -90 * (1 - Math.Max(0, a - .6) / .4), 80 * (1 - a) + 10, a < .8);
            if (a >= 1) EndDive(surfacedWithGoal ? DiveEnd.Done : DiveEnd.Surfaced);
        }
    }

    /// <summary>Move, refusing anything the diver would not fit in.</summary>
    void Move(Vector step)
    {
        // A point fits when its clearance from rock is at least DiverRadius and it is outside the
        // closed shaft above the entry.
        bool Fits(Point p)
        {
            // The shaft above the entry is closed to the diver.
            if (p.Y < cave!.Entry.Y - 6 && Math.Abs(p.X - cave.Entry.X) <= 80)
                return false;
            return cave.Inside(p) >= DiverRadius;
        }
        if (cave == null || step.Length < 1e-3) return;
        var to = pos + step;
        if (Fits(to)) { pos = to; return; }
        // A diver who already doesn't fit may move only to where there is more clearance, so they
        // can work free but never get deeper in.
        if (!Fits(pos)) { if (cave.Inside(to) > cave.Inside(pos)) pos = to; return; }

        // the rock: slide along it
        var normal = WallNormal(pos);
        var away = step * normal;
        if (away < 0)
        {
            var along = step - away * normal;
            // The slide first tries a slight 0.3-pixel lift off the wall, then the plain slide. If
            // one fits, the velocity heading into the wall is removed.
            double[] tucks = [.3, 0];
            foreach (var tuck in tucks)
            {
                var slide = pos + along + normal * tuck;
                if (Fits(slide))
                {
                    pos = slide;
                    var inward = vel * normal;
                    if (inward < 0) vel -= inward * normal;
                    return;
                }
            }
        }
        // If sliding fails, moving on just one axis is tried, damping the other axis to 30%. With
        // neither axis possible, all velocity is damped.
        var onX = pos + new Vector(step.X, 0);
        var onY = pos + new Vector(0, step.Y);
        if (Fits(onX)) { pos = onX; vel.Y *= .3; }
        else if (Fits(onY)) { pos = onY; vel.X *= .3; }
        else vel *= .3;
    }

    /// <summary>
    /// Finds the direction of growing clearance by central differences 1.5 pixels either side. It
    /// returns a zero vector with no cave or a flat gradient.
    /// </summary>
    Vector WallNormal(Point p)
    {
        if (cave is not { } c) return new Vector();
        var d = new Vector(c.Inside(p + new Vector(1.5, 0)) - c.Inside(p - new Vector(1.5, 0)), c.Inside(p + new Vector(0, 1.5)) - c.Inside(p - new Vector(0, 1.5)));
        if (d.Length < 1e-9) return new Vector();
        d.Normalize();
        return d;
    }

    /// <summary>Add a point to the line back along the way the diver came, starting a
    /// new stretch every 30 points and handing it to the windows that show it.</summary>
    void AddToLine(Point p)
    {
        trail.Add(p);
        if (stretch == null || stretch.Count >= 30)
        {
            // Each new stretch starts with the previous stretch's last point so the drawn pieces
            // join. The very first stretch starts with p itself and returns, so p is not added
            // twice.
            var last = stretch is { Count: > 0 } ? stretch[^1] : p;
            stretch = [last];
            if (ShowLine) foreach (var w in caveWindows) w.AddLine(stretch);
            if (last == p) return;
        }
        stretch.Add(p);
    }
    void AddPuff(Point at)
    {
        var brush = new RadialGradientBrush(Color.FromArgb(0xA0, 0x8C, 0x74, 0x55), Color.FromArgb(0, 0x8C, 0x74, 0x55));
        foreach (var w in caveWindows) w.AddSilt(at, brush);
        silt.Add(new Puff { At = at, Fill = brush });
        // At most 160 puffs are kept. The oldest is dropped, with its brush removed from every
        // window.
        if (silt.Count > 160)
        {
            foreach (var w in caveWindows) w.RemoveSilt(silt[0].Fill);
            silt.RemoveAt(0);
        }
    }
    /// <summary>
    /// Sums nearby silt, weighted by distance and freshness, capped at 1. A fresh puff 40 pixels
    /// away adds 0.09 × 1 × 0.5 = 0.045.
    /// </summary>
    double SiltHere()
    {
        double v = 0;
        foreach (var p in silt)
        {
            var d = (p.At - pos).Length;
            if (d < 80) v += .09 * (1 - p.Age / 28.0) * (1 - d / 80.0);
        }
        return Math.Min(1, v);
    }
    void Say(string text, double t, double seconds)
    {
        message = text;
        messageUntil = t + seconds;
    }

    /// <summary>
    /// The frame: the silt ages and settles, the lamp dims in it, and every
    /// cave window draws the same view.
    /// </summary>
    void Draw(double t, double dt)
    {
        lastDraw = t;
        // Ageing uses dt capped at 0.1 seconds. Puffs fade linearly over 28 seconds and are then
        // removed, iterating backwards so removal keeps the indices valid.
        dt = Math.Min(dt, 0.1);
        foreach (var p in silt)
        {
            p.Age += dt;
            p.Fill.Opacity = Math.Max(0, 1 - p.Age / 28);
        }
        for (var i = silt.Count - 1; i >= 0; i--)
            if (silt[i].Age >= 28)
            {
                foreach (var w in caveWindows) w.RemoveSilt(silt[i].Fill);
                silt.RemoveAt(i);
            }
        // Silt shrinks the lamp by up to 70%: at SiltHere = 0.5 the radius is 0.65 × LampRadius.
        // seeCave lights everything.
        var lampRadius = seeCave ? 9000.0 : LampRadius * (1 - .7 * SiltHere());
        lampMask.Center = pos;
        lampMask.GradientOrigin = pos;
        lampMask.RadiusX = lampRadius;
        lampMask.RadiusY = lampRadius;
        var towards = pos - lostPos;
        var (ring, ringAge) = LessonRing(t);
        // The pause notice overrides any message. Messages show at full strength until their last
        // half second, then fade out.
        var voice = paused ? "Paused. Click the light around your diver to carry on" : t < messageUntil ? message : "";
        var voiceAlpha = paused ? 1.0 : t < messageUntil ? Math.Min(1, (messageUntil - t) * 2) : 0.0;
        var view = new CaveWindow.View(
            pos, heading, vel.Length, carrying, dive == Challenge.Rescue,
            lostPos, rescued && towards.Length > 4 ? Math.Atan2(towards.Y, towards.X) * 180 / Math.PI : 180,
            rescued ? 60 : 4, lampRadius, air, voice, voiceAlpha, ring, ringAge);
        foreach (var w in caveWindows) w.Draw(in view);
        UpdateHud();
        // The hint fades over its final second and is then collapsed.
        hint.Opacity = Math.Clamp(hintUntil - t, 0, 1);
        if (hint.Opacity <= 0) hint.Visibility = Visibility.Collapsed;
    }

    void Escape()
    {
        // During a lesson, Escape only ends the lesson and the dive carries on.
        if (coach != null)
        {
            FinishLesson();
            return;
        }
        if (dive != null) EndDive(DiveEnd.GaveUp);
    }

    /// <summary>
    /// Whole seconds are shown as minutes and seconds: 125.7 becomes "2:05".
    /// </summary>
    static string Clock(double seconds) => $"{(int)seconds / 60}:{(int)seconds % 60:00}";

    /// <summary>A rounded, labelled button.</summary>
    static Border Pill(string text, Action click)
    {
        var b = new Border { Background = Art.B("#D01E5A66"), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 3, 12, 4), Cursor = Cursors.Hand };
        b.Child = new TextBlock { Text = text, FontSize = Art.T(12), Foreground = Brushes.White };
        // Marking the event handled keeps the click from reaching whatever lies underneath.
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    /// <summary>The card the freedive shows on.</summary>
    void BuildFreeCard()
    {
        freeCard.Background = Art.B("#E00C2B52");
        freeCard.CornerRadius = new CornerRadius(11);
        freeCard.Padding = new Thickness(12, 9, 12, 10);
        Canvas.SetLeft(freeCard, 8);
        Canvas.SetTop(freeCard, ContentTop);
        root.Children.Add(freeCard);
        freediver.Root.Visibility = Visibility.Collapsed;
    }

    void OpenFreedive()
    {
        // Freediving cannot start while a dive is under way.
        if (dive != null) return;
        sign.Visibility = Visibility.Collapsed;
        floater.Root.Visibility = Visibility.Collapsed;
        freediver.Root.Visibility = Visibility.Visible;
        freeRope.Visibility = Visibility.Visible;
        FreeStep(Free.Setup);
    }
    void CloseFreedive()
    {
        // Clearing free hands the frame back to the floater bobbing at the pool.
        free = Free.None;
        freeCard.Visibility = Visibility.Collapsed;
        freeWindow?.Hide();
        freediver.Root.Visibility = Visibility.Collapsed;
        freeRope.Visibility = Visibility.Collapsed;
        floater.Root.Visibility = Visibility.Visible;
        ShowSign("");
    }

    /// <summary>The rope down from where the floater rests, to the bottom of the pool.</summary>
    void BuildRope(double w, double h)
    {
        freeRope.Children.Clear();
        // The rope hangs at a fixed offset right of centre, from just below the floater's resting
        // height to the given height, with a float and a band at its top.
        var x = w / 2 + 16;
        var top = floatAt.Y + 2;
        freeRope.Children.Add(Art.Shape($"M {x},{top} L {x},{h}", null, Art.B("#FFE9DDB8"), 1.8));
        freeRope.Children.Add(new System.Windows.Shapes.Path
        {
            Data = new EllipseGeometry(new Point(x, top - 1), 6.5, 5),
            Fill = Art.B("#FFF27A3A"), Stroke = Art.B("#FF8A3A18"), StrokeThickness = 1
        });
        freeRope.Children.Add(Art.Shape($"M {x - 6},{top - 1} L {x + 6},{top - 1}", null, Art.B("#FFFFF1DD"), 1.6));
        // The rope is cleared and rebuilt on each call but added to the scene only once.
        if (!scene.Children.Contains(freeRope)) scene.Children.Add(freeRope);
    }
}
