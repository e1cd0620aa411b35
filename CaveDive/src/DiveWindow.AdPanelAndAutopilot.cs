/*
 * Builds the house advert panel and the "Remove ads" noticeboard card, and drives a test autopilot
 * through the chosen dive. AdContent assembles the advert and stores pieces of it in fields. It
 * adds a sound toggle and a play button only when the ad's preview film exists on disk. The card's
 * Store and key handlers share adBusy, so only one request runs at a time, and they reuse a single
 * adCardNews text block that moves into each rebuilt card. For the autopilot, PlanAutopilot routes
 * legs from the entry through each stop and back. AutopilotWant is polled every frame and walks
 * those legs, while WatchAutopilot and PilotEvent append key moments to a JSON log rewritten on
 * each event.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CaveDive.Ads;
using CaveDive.Licensing;
using BravoTra.Diagnostics;
using Media = System.Windows.Media;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Windows.Threading.DispatcherTimer;
using Vector = System.Windows.Vector;

namespace CaveDive;

/// <summary>The dive — a top-down swim through a flooded cave.</summary>
sealed partial class DiveWindow : Window {
    /// <summary>
    /// Besides returning the panel, this stores it in adContent and the art header in adMiddle, and
    /// leaves adSpeaker set only when this ad has a film.
    /// </summary>
    FrameworkElement AdContent(HouseAd ad) {
        // A header strip, the art with the ad's name and line, then the links.
        var panel = new StackPanel { Margin = new Thickness(7, 6, 7, 7) };
        var artHeader = new StackPanel(); // the art row, the name and the line
        var badge = new Border { Background = Art.B("#FF1F2933"), CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 0, 5, 1), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "Ad", FontSize = Art.T(8.5), FontWeight = FontWeights.Bold, Foreground = Brushes.White } };
        var venue = new TextBlock { Text = "More from us", FontSize = Art.T(8.5), Foreground = Art.B("#FF5B6670"), Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5), Children = { badge, venue } });
        var icon = AnimatedIcon.Make(ad.Icon, 40);
        icon.Margin = new Thickness(8, 0, 8, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        // With a film, the art row holds a sound toggle and a play button beside the icon.
        var artRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // Reset first so a previous ad's sound toggle never stays in adSpeaker when this ad has no
        // film.
        adSpeaker = null;
        if (AdVideoPath(ad) is not null) {
            // The toggle flips the saved mute setting through SetAdsMuted and carries an empty
            // tooltip.
            adSpeaker = AdButton(MutedGlyph, "", () => {
                SetAdsMuted(!settings.AdsMuted);
            });
            // Runs only once the new toggle is stored in adSpeaker, so whatever it shows lands on
            // this ad's button.
            ShowAdsMuted();
            var play = AdButton(PlayGlyph, "Watch " + ad.Name, () => PlayCommercial(true));
            icon.Cursor = Cursors.Hand;
            icon.ToolTip = "Watch " + ad.Name;
            // The press is marked handled too, so neither half of the click reaches handlers
            // further up; the film starts on release.
            icon.MouseLeftButtonDown += (_, e) => e.Handled = true;
            icon.MouseLeftButtonUp += (_, e) => { e.Handled = true; PlayCommercial(true); };
            artRow.Children.Add(adSpeaker);
            artRow.Children.Add(icon);
            artRow.Children.Add(play);
        } else {
            artRow.Children.Add(icon);
        }
        artHeader.Children.Add(artRow);
        artHeader.Children.Add(new TextBlock { Text = ad.Name, FontSize = Art.T(10.5), FontWeight = FontWeights.Bold, Foreground = Art.B("#FF1B232B"),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        artHeader.Children.Add(new TextBlock { Text = ad.Line, FontSize = Art.T(9), LineHeight = Art.T(11.5), Foreground = Art.B("#FF5B6670"),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        panel.Children.Add(artHeader);
        var remove = new TextBlock { Text = "Remove ads", FontSize = Art.T(9), FontWeight = FontWeights.SemiBold, Foreground = Art.B("#FF1E6B78"),
            TextDecorations = TextDecorations.Underline, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Take the ads away for good" };
        // Handled, so the release stops here instead of bubbling on to the ad panel's own
        // handlers.
        remove.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenRemoveAds(); };
        var buy = new Border { Background = Art.B("#FF1E6B78"), CornerRadius = new CornerRadius(4), Padding = new Thickness(9, 1, 9, 2), Child = new TextBlock {
            Text = "Get it", FontSize = Art.T(9), FontWeight = FontWeights.SemiBold, Foreground = Brushes.White } };
        var foot = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 7, 0, 0) };
        foot.Children.Add(remove);
        foot.Children.Add(buy);
        // With LastChildFill off, neither child stretches: "Remove ads" sits at the left edge and
        // "Get it" at the right.
        DockPanel.SetDock(remove, Dock.Left);
        DockPanel.SetDock(buy, Dock.Right);
        panel.Children.Add(foot);
        adContent = panel;
        adMiddle = artHeader;
        return panel;
    }

    /// <summary>The ad's preview film, if it ships one.</summary>
    static string? AdVideoPath(HouseAd ad) {
        // No film name and a missing file both give null, so AdContent falls back to the plain
        // icon with no play button.
        if (ad.Video is null) return null;
        var path = Path.Combine(AppContext.BaseDirectory, "Ads", "Video", ad.Video);   // preview films ship next to the game
        return File.Exists(path) ? path : null;
    }

    /// <summary>The ads' sound, 0–1, off the sound level setting.</summary>
    double AdVolume() => Math.Clamp(settings.SoundLevel, 0, 100) / 100.0;

    /// <summary>A small round button for the ad's corner.</summary>
    static Border AdButton(string glyph, string tip, Action click) {
        var button = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Art.B("#FFEEF1F4"), BorderBrush = Art.B("#FFC9D0D7"),
            BorderThickness = new Thickness(1), Cursor = Cursors.Hand, ToolTip = tip, VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = glyph, FontFamily = new Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 10,
                Foreground = Art.B("#FF1B232B"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        // Handling the press as well as the release keeps the whole click inside this button; the
        // action fires on release.
        button.MouseLeftButtonDown += (_, e) => e.Handled = true;
        button.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return button;
    }

    /// <summary>Open the advert's own page.</summary>
    void OpenAd() {
        // Needs both the ad on show and the licence state, because the link chosen depends on
        // whether this copy came from the Store.
        if (adShown is null || adFree is null) return;
        var url = adShown.Link(adFree.FromStore);
        AppLog.Info("Ad opened: " + adShown.Name);
        // Only shell-launch failures are caught and logged; any other exception propagates.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { AppLog.Warn("Couldn't open the ad's page", ex); }
    }

    /// <summary>The "Remove ads" card instead of the sign.</summary>
    void OpenRemoveAds() {
        // Does nothing while a dive is chosen, so the card can't cover a run.
        if (dive is not null) return;
        // Clears any message left from an earlier visit before the card is rebuilt.
        adCardNews.Text = "";
        sign.Visibility = Visibility.Collapsed;
        adCard.Visibility = Visibility.Visible;
        ShowRemoveAds();
        ShowAd();
    }

    void CloseRemoveAds() {
        adCard.Visibility = Visibility.Collapsed;
        ShowSign("");
    }

    /// <summary>The noticeboard card's contents — Store-hosted copies (a Store purchase),
    /// browser-hosted copies (a key to type or paste in), or a "coming soon".</summary>
    void ShowRemoveAds() {
        if (adFree is null) return;
        var panel = new StackPanel();
        panel.Children.Add(Heading(adFree.Removed ? "Thank you!" : "Remove ads"));
        adCardNews.FontSize = Art.T(11);
        adCardNews.Foreground = Art.B("#FFFFD98A");
        adCardNews.TextWrapping = TextWrapping.Wrap;
        adCardNews.TextAlignment = TextAlignment.Center;
        adCardNews.Margin = new Thickness(0, 2, 0, 2);
        // A WPF element can have only one parent, so the shared message block must leave its old
        // card before it is added to the new one; otherwise Add throws.
        if (adCardNews.Parent is Panel oldParent) oldParent.Children.Remove(adCardNews);
        if (adFree.Removed) {
            panel.Children.Add(Body("The ads are gone for good. Enjoy the dives."));
            panel.Children.Add(Buttons(("OK", true, CloseRemoveAds)));
        } else if (adFree.FromStore) {
            panel.Children.Add(Body("Buy it once and the ads are gone for good, wherever you sign in to the Store."));
            panel.Children.Add(adCardNews);
            // The first button is the buy button, which ShowPrice relabels later.
            var buyRow = Buttons(("Remove ads", true, BuyFromStore), ("Not now", false, CloseRemoveAds));
            panel.Children.Add(buyRow);
            // Not awaited, so the card appears at once and the price fills in whenever the Store
            // answers.
            ShowPrice(buyRow);
        } else if (adFree.CanBuy) {
            // A notice from the licence state replaces the default prompt when there is one.
            panel.Children.Add(Body(adFree.Notice ?? "Got a key from our shop? Enter it to remove the ads on this PC.", true));
            var key = new TextBox { FontSize = Art.T(12), Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 2, 0, 2),
                Background = Art.B("#30FFFFFF"), Foreground = Brushes.White, CaretBrush = Brushes.White, BorderBrush = Art.B("#607FE0D0"), ToolTip = "Your product key, as it came in your email" };
            AutomationProperties.SetName(key, "Product key");
            // Enter submits the key exactly as the "Remove ads" button does.
            key.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Activate(key); } };
            panel.Children.Add(key);
            panel.Children.Add(adCardNews);
            var row = Buttons(("Remove ads", true, () => Activate(key)), ("Buy a key", false, () => OpenLink("https://shop.example/cavedive/buy/")),
                ("Not now", false, CloseRemoveAds));
            panel.Children.Add(row);
            // Queued rather than called, so focus is set after adCard.Child below has put the box
            // into the window.
            Dispatcher.BeginInvoke(() => key.Focus(), DispatcherPriority.Input);
        } else {
            panel.Children.Add(Body("The ads can be removed once Cave Dive is on sale."));
            panel.Children.Add(Buttons(("OK", true, CloseRemoveAds)));
        }
        // Fills the root's width less 16, so a 400-wide root gives 384; before layout ActualWidth
        // can be 0, and the floor keeps the width from going negative.
        adCard.Width = Math.Max(0, root.ActualWidth - 16);
        adCard.Child = panel;
    }

    /// <summary>What the "Remove ads" button on the Store costs, once the Store has answered.</summary>
    async Task ShowPrice(StackPanel buttons) {
        if (adFree is null) return;
        // If the Store gives no price, or the first button isn't a Border around a TextBlock, the
        // label stays as it was.
        var price = await adFree.PriceAsync();
        if (price is not null && buttons.Children[0] is Border { Child: TextBlock text })
            text.Text = "Remove ads for " + price;
    }

    /// <summary>Buy through the Store, then refresh the card once the ads are gone.</summary>
    async void BuyFromStore() {
        // adBusy blocks a second purchase, or a key check, while this one awaits.
        if (adFree is null || adBusy) return;
        adBusy = true;
        adCardNews.Text = "Opening the Store...";
        // The Store's answer replaces the "Opening" message, whatever it says.
        adCardNews.Text = await adFree.BuyFromStoreAsync(this);
        adBusy = false;
        // The card is rebuilt only after a successful purchase; otherwise the buy card stays up
        // with the Store's message.
        if (adFree.Removed) ShowRemoveAds();      // thanks instead of the buy
    }

    /// <summary>Try the typed key (a web-hosted copy) and, once it's in, take the ads away.</summary>
    async void Activate(TextBox key) {
        if (adFree is null || adBusy) return;
        // A blank or whitespace-only key is refused before any request, though the untrimmed text
        // is what gets sent.
        if (key.Text.Trim().Length == 0) { adCardNews.Text = "Type or paste your key first."; return; }
        adBusy = true;
        adCardNews.Text = "Checking your key...";
        var (ok, message) = await adFree.ActivateAsync(key.Text);
        adBusy = false;
        // Success clears the message and rebuilds the card; failure shows the reason and leaves
        // the typed key in place.
        adCardNews.Text = ok ? "" : message;
        if (ok) ShowRemoveAds();
    }

    /// <summary>Open an address in the browser.</summary>
    static void OpenLink(string url) {
        // Only shell-launch failures are caught, and they are logged with the address that failed.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { AppLog.Warn("Couldn't open " + url, ex); }
    }

    /// <summary>The command-line value after the given name, or null.</summary>
    internal static string? ArgAfter(string name) {
        // Only the first occurrence counts: with arguments "--log", "a.json", ArgAfter("--log")
        // gives "a.json", and a name in last place gives null.
        var i = Array.IndexOf(App.Args, name);
        return i < 0 || i + 1 >= App.Args.Length ? null : App.Args[i + 1];
    }

    // ---------------------------------------------------------------- autopilot

    /// <summary>Plan a way through the chosen dive's cave: the stops in order, then back to the
    /// entry, each leg routed by Trailer for the autopilot's pursuit.</summary>
    void PlanAutopilot() {
        // Cleared first, so an unsupported dive or a failed route leaves no stale plan and
        // AutopilotWant falls back to the keyboard.
        pilotLegs = null;
        if (!autopilot || cave is null || dive is null) return;
        var stops = new List<Point>();
        switch (dive) {
            case Challenge.Treasure:
                stops.Add(cave.Lamp);
                break;
            case Challenge.Rescue:
                stops.Add(cave.LostDiver);
                break;
            // Without a wreck this case doesn't match, so the dive drops to default and returns
            // with no plan.
            case Challenge.Shipwreck when cave.Wreck is not null: {
                // Orders the finds greedily: from the entry it takes the nearest remaining find,
                // then the nearest to that one, and so on until none are left.
                var left = Enumerable.Range(0, cave.Wreck.Finds.Length).ToList();
                var from = cave.Entry;
                while (left.Count > 0) {
                    int next = left.OrderBy(i => (cave.Wreck.Finds[i] - from).Length).First();
                    stops.Add(cave.Wreck.Finds[next]);
                    from = cave.Wreck.Finds[next];
                    left.Remove(next);
                }
                break;
            }
            default:
                return;
        }
        // The union of all cave areas is passed as the bounding box that every leg is routed
        // within.
        var all = cave.Areas.Aggregate(Rect.Empty, (all, a) => Rect.Union(all, a));
        try {
            var legs = new List<List<Point>>();
            var from = cave.Entry;
            // Appending the entry adds a return leg, so a treasure dive gets two legs (entry to
            // lamp, lamp to entry) with pilotStops at 1.
            foreach (var to in stops.Append(cave.Entry)) {
                legs.Add(Trailer.Route(cave, from, to, all));
                from = to;
            }
            pilotLegs = legs;
            pilotStops = stops.Count;
            // Fresh cursors for AutopilotWant, and a default pilotSeen so WatchAutopilot treats
            // every moment as new.
            pilotLeg = pilotIndex = 0;
            pilotWait = 0;
            pilotSeen = default;
            PilotEvent("start");
            AppLog.Info($"Autopilot: {dive}, {legs.Count} legs, {legs.Sum(l => l.Count)} points");
        } catch (Exception ex) {
            AppLog.Warn("Autopilot: no way through this cave (" + ex.Message + ")");
        }
    }

    /// <summary>Where the autopilot swims this frame, or null to use the real keyboard: a pursuit
    /// point ahead of the diver on its leg, as far along as the straight line there stays clear
    /// of the walls.</summary>
    Vector? AutopilotWant(double dt, double limit) {
        // Null once every leg is done, which hands control back to the keyboard.
        if (pilotLegs is null || cave is null || pilotLeg >= pilotLegs.Count) return null;
        // While pausing at a stop, the countdown uses frame time and the diver holds still.
        if (pilotWait > 0) { pilotWait -= dt;  return new Vector(); }
        var leg = pilotLegs[pilotLeg];
        // the nearest point of the leg ahead of where we were, then stepped along while the
        // straight line to it clears the wall
        int best = pilotIndex;
        // Searches only the next 60 points from the last index, so progress never jumps backward
        // to an earlier stretch that passes nearby.
        for (int i = pilotIndex; i < Math.Min(leg.Count, pilotIndex + 60); i++)
            if ((leg[i] - pos).Length < (leg[best] - pos).Length) best = i;
        int look = Math.Min(best + 1, leg.Count - 1);
        // Aims as far ahead as possible, up to 70 units from the diver, stopping at the first
        // point whose straight line hits a wall.
        for (int j = look + 1; j < leg.Count && (leg[j] - pos).Length < 70; j++) {
            if (!Clear(pos, leg[j])) break;
            look = j;
        }
        pilotIndex = best;
        var toLook = leg[look] - pos;
        bool onLast = look == leg.Count - 1;
        // Arrival counts within 26 units of a stop, since legs before pilotStops end at stops, but
        // within 8 units of the entry at the end.
        if (onLast && toLook.Length < (pilotLeg < pilotStops ? 26 : 8)) {
            if (pilotLeg < pilotStops) pilotWait = 0.9;          // a look around, pretending
            pilotLeg++;
            pilotIndex = 0;
            // The frame that ends the final leg returns one full-speed upward push; after that the
            // method returns null.
            return pilotLeg < pilotLegs.Count ? new Vector() : new Vector(0, -limit);   // lap done: swim up
        }
        // Already on the target: stand still rather than divide by a near-zero length.
        if (toLook.Length < 0.5) return new Vector();
        // Slows only on the final stretch into a stop: 35 units away gives 0.5, anything under
        // 17.5 holds at 0.25, and 70 or more is full speed.
        double ease = onLast && pilotLeg < pilotStops ? Math.Clamp(toLook.Length / 70, 0.25, 1) : 1;
        return toLook / toLook.Length * limit * ease;
    }

    /// <summary>Is the straight swim between two points clear of the walls?</summary>
    bool Clear(Point a, Point b) {
        var d = b - a;
        // Samples about every 4 units, and at least once: a 30-unit line gives 7 samples, ending
        // on b but never testing a itself.
        int steps = Math.Max(1, (int)(d.Length / 4));
        for (int i = 1; i <= steps; i++)
            if (cave!.Inside(a + d * ((double) i / steps)) < 11) return false;
        return true;
    }

    /// <summary>Watch the run for the moments worth testing: the swim starting and each find.</summary>
    void WatchAutopilot() {
        if (!autopilot || dive is null) return;
        // The diver counts as swimming only when no transit is under way.
        bool swimming = transit == Transit.None;
        int found = aboard.Count(a => a);
        // Swam is latched with an OR below, so "cave" is logged once per run.
        if (swimming && !pilotSeen.Swam) PilotEvent("cave");
        if (rescued && !pilotSeen.Rescued) PilotEvent("found");
        // Logs one event per frame in which the count aboard rises, however many were added that
        // frame.
        if (found > pilotSeen.Found) PilotEvent("found");
        if (dive == Challenge.Treasure && carrying && !pilotSeen.Carrying) PilotEvent("found");
        // The snapshot is rescued, count aboard, carrying, and swimming-seen; rescued and carrying
        // are compared only with the last frame, so each fires again if it drops and returns.
        pilotSeen = (rescued, found, carrying, swimming || pilotSeen.Swam);
    }

    /// <summary>Note a moment of the run; rewriting the whole file each time means a watcher can
    /// poll it mid-run.</summary>
    void PilotEvent(string name) {
        // Without a log path from the command line, events are neither kept nor written.
        if (autopilotLog is null) return;
        // Time is Unix seconds to millisecond precision; for example, 1234567 ms is recorded as
        // 1234.567.
        pilotEvents.Add(new { t = Math.Round(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, 3), name, dive = dive?.ToString() });
        // Every event rewrites the whole list, and write failures are only logged, so the run
        // carries on.
        try { File.WriteAllText(autopilotLog, JsonSerializer.Serialize(pilotEvents, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) { AppLog.Warn("Autopilot: couldn't write its log (" + ex.Message + ")"); }
    }
}
