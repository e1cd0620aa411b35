/*
 * Keeps the game window's state in fields and runs the house-ad card, which lives in a separate
 * borderless owned window beside it. BuildAds reads licence options from the command line, creates
 * the ad-removal state and the side window, and hooks refresh, timer, key and minimize events;
 * BuildAdNote builds the card, and ShowAd decides whether it may be up at all. While it is up, the
 * timer calls AdTick, which rotates ads through NextAd or starts PlayCommercial when one is due. A
 * commercial widens the card through ResizeAd and, when done, narrows it again and stores when the
 * next may play. PlaceAdSide keeps the side window against the docked edge in device pixels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SWPath = System.Windows.Shapes.Path;
using SWPoint = System.Windows.Point;
using CaveDive.Ads;
using CaveDive.Licensing;

namespace CaveDive;

internal sealed partial class DiveWindow : Window
{
    // --- House ads ---
    private AdFree? adFree;
    /// <summary>
    /// The card inside adStack, rebuilt by BuildAdNote; while it is null, ShowAd and NextAd do
    /// nothing.
    /// </summary>
    private Border? adNote;
    /// <summary>
    /// The ad now on the card; null means none is chosen, and ShowAd then picks one.
    /// </summary>
    private HouseAd? adShown;
    /// <summary>
    /// adShownAt is set when the card comes up and feeds the commercial timing; adMovedAt is set on
    /// every rotation and drives the next one.
    /// </summary>
    private DateTime adShownAt, adMovedAt;
    /// <summary>
    /// The commercial now playing; while it is set, AdTick neither rotates nor starts another, and
    /// PlayCommercial refuses a second.
    /// </summary>
    private AdWall? adWall;
    /// <summary>
    /// Whether the current commercial was asked for, read when it closes to set the next one's
    /// time.
    /// </summary>
    private bool adAsked;
    private Border? adSpeaker;
    /// <summary>
    /// Any AdWall that has finished counts as asked for, as can any call made with true.
    /// </summary>
    private bool adBusy;
    /// <summary>
    /// AdWidth is the card's normal width, AdWideWidth its width while a commercial plays.
    /// </summary>
    private const double AdRadius = 8;
    private const double AdWidth = 168;
    private const double AdWideWidth = 328;
    /// <summary>
    /// A commercial goes into adContent at index 1 while adMiddle is collapsed, and adMiddle comes
    /// back when it closes.
    /// </summary>
    private StackPanel? adContent;
    private StackPanel? adMiddle;
    /// <summary>How far the card overlaps the window's edge and rises above its content, at 96 dpi.</summary>
    private const double AdRoom = 18;
    /// <summary>
    /// The side window that hosts adStack, owned by this window once it is loaded.
    /// </summary>
    private Window? adSide;

    /// <summary>
    /// The speaker button shows MutedGlyph while ads are muted and SoundGlyph otherwise.
    /// </summary>
    private const string MutedGlyph = "\uE74F";
    private const string SoundGlyph = "\uE767";
    private const string PlayGlyph = "\uE768";

    // --- Autopilot ---
    private readonly bool autopilot = Array.IndexOf(App.Args, "--autopilot") >= 0;
    private readonly string? autopilotLog = ArgAfter("--log");
    private List<List<Point>>? pilotLegs;
    private int pilotLeg;
    private int pilotIndex;
    private int pilotStops;
    private double pilotWait;
    private (bool Rescued, int Found, bool Carrying, bool Swam) pilotSeen;
    private readonly List<object> pilotEvents = new();

    private const double PanelWidth = 340, PanelHeight = 280;
    public const double Gap = 16;
    private const double TopRadius = 16;
    private const double Cruise = 125, Kick = 200, DiverRadius = 12;
    private const double DrainHold = 0.55, DrainSwim = 1.10, DrainKick = 1.8, TankAir = 45;
    private const double LampRadius = 170, SiltLife = 28;
    private const double FrameTime = 1.0 / 30;

    private readonly Settings settings = Settings.Load();
    private nint hwnd;

    // ---------- The dive's own room ----------
    private readonly Canvas frame = new();
    private readonly Canvas root = new();
    private readonly Canvas scene = new();
    /// <summary>
    /// ShowLine is on only when the variable is exactly "1"; the two below are on unless it is
    /// exactly "0", so an unset variable turns them on.
    /// </summary>
    private static readonly bool ShowLine = Environment.GetEnvironmentVariable("CAVEDIVE_LINE") == "1";
    private static readonly bool ShowSurvey = Environment.GetEnvironmentVariable("CAVEDIVE_SURVEY") != "0";
    private static readonly bool ShowSaver = Environment.GetEnvironmentVariable("CAVEDIVE_SAVER") != "0";
    private readonly Diver floater = new(Art.B(Art.DiverSuit), Art.B(Art.DiverTanks));
    private readonly SWPath downLine = new() { Stroke = Art.B("#FFE9DDB8"), StrokeThickness = 1.5, IsHitTestVisible = false };
    private readonly Border sign = new();
    private Border? newsNote;
    private readonly StackPanel signRows = new();
    private readonly TextBlock signNews = new();
    private readonly Border hud = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock airText = new();
    private readonly SWPath[] hudStars = new SWPath[3];
    private readonly TextBlock[] hudStarText = new TextBlock[3];
    private double diveTarget;
    private readonly TextBlock goalText = new();
    private readonly Border hint = new() { Visibility = Visibility.Collapsed };
    private readonly Border endButton;
    private Size sceneSize;
    private int look;
    private Point floatAt;
    private readonly List<CaveWindow> caveWindows = new();

    private DiveCave? cave;

    /// <summary>
    /// Primary monitor DPI divided by 96, set by BuildCave; physical pixels are divided by it, so
    /// at 144 dpi (1.5) a 1920 px work area becomes 1280 units wide.
    /// </summary>
    private double mainScale = 1, drainScale = 1;
    private readonly RadialGradientBrush lampMask = new() { MappingMode = BrushMappingMode.Absolute };
    private bool startedFromArgs;
    private readonly bool seeCave = Array.IndexOf(App.Args, "--see-cave") >= 0;

    // --- The dive ---
    private Challenge? dive;
    private Point pos, lostPos;
    /// <summary>
    /// Starts moving straight down at cruising speed, since WPF's y grows downward; the heading of
    /// π/2 points the same way.
    /// </summary>
    private Vector vel = new(0, Cruise);
    private double heading = Math.PI / 2;
    /// <summary>
    /// Each dive starts with a full tank.
    /// </summary>
    private double air = TankAir;
    private double elapsed;
    private double hintUntil;
    private bool tankTaken, carrying, rescued;
    private bool thirdWarned;
    private bool steering, paused;
    private readonly List<SwimmingFish> caveFish = new();
    private readonly Random fishRng = new();
    private Treasure? treasure;
    private readonly bool[] aboard = new bool[3];
    private bool caveWreck;
    private bool[] mapped = new bool[4];
    private readonly List<Point> trail = new();
    private PointCollection? stretch;
    private readonly List<Puff> silt = new();
    private double siltTimer;
    private Transit? transit;
    private double transitStart;
    private const double TransitTime = 1.2;
    private string? message;
    private double messageUntil;
    /// <summary>
    /// Runs from construction; lastT and lastDraw are read against it.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private double lastT, lastDraw;

    private Process? reef;
    private const int ReefBackToSpring = 10;
    /// <summary>How long the reef may take to show its window before the panel goes ahead anyway.</summary>
    private const double ReefShowSeconds = 10;
    private DispatcherTimer? reefWait;
    private bool panelFadingOut;
    private readonly DispatcherTimer newsAway = new() { Interval = TimeSpan.FromSeconds(NewsSeconds) };
    private const double NewsSeconds = 10;
    private int diveSeed;

    private bool surfacedWithGoal;

    private bool locked;

    // --- Freedive: how it behaves ---
    private const double FreeSpeed = 1.0, FreeSink = 1.2;
    private const int CountFrom = 5;

    // --- What the freediver is doing ---
    private Free free;
    private double freeStart;
    private double holdSeconds;

    private double stoppedAt;
    private double stopDepth;
    private double heldFor;
    private double reached;
    private bool stopped;
    private bool surfacing;
    private double surfacingStart;

    // --- The pop-out dive ---
    private FreediveWindow? freeWindow;
    private readonly Border freeCard = new() { Visibility = Visibility.Collapsed };
    private readonly Diver freediver = new(Art.B(Art.DiverSuit), Art.B(Art.DiverTanks), freediver: true);
    private readonly Canvas freeRope = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private readonly Ellipse ring = new() { Stroke = Art.B("#FF8FF0DE"), StrokeThickness = RingWidth, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock freeBig = new() { FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        freeSmall = new() { FontSize = Art.T(10.5), Foreground = Art.B("#FFBFD6E2"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private const double RingSize = 50, RingWidth = 6;

    private readonly SWPath airArc = new() { StrokeThickness = RingWidth };
    private readonly TextBlock ringText = new() { FontSize = Art.T(9), FontWeight = FontWeights.Bold, Foreground = Art.B(Lcd), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock timeText = LcdValue();
    private readonly TextBlock depthText = LcdValue();
    private int shownAir, shownSeconds, shownDepth;
    private const string Lcd = "#FF8FF0DE";
    private const string LcdDim = "#B08FF0DE";
    private const string SlateInk = "#FF1F2A33";
    private int airShade;
    private const string SlateStarEmpty = "#FF9AA3A8";

    private readonly bool?[] hudStarOn = new bool?[3];

    // --- Game controllers ---
    private readonly Gamepad pad = new();
    private int signFocus;
    private bool padShown;
    private Action? padA, padB, padLeft, padRight;

    // --- The lesson ---
    private Coach? coach;
    private readonly Border lessonCard = new() { Visibility = Visibility.Collapsed };
    private readonly StackPanel lessonKeys = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock lessonLine = new() { FontSize = Art.T(11.5), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Rectangle hudAirRing = new() { Stroke = Art.B("#FFFFD98A"), StrokeThickness = 2, Visibility = Visibility.Collapsed };

    // --- Results ---
    private readonly Border resultsCard = new() { Visibility = Visibility.Collapsed };
    private Challenge resultsFor;
    private readonly DispatcherTimer resultsAway = new() { Interval = TimeSpan.FromSeconds(ResultsSeconds) };
    private DispatcherTimer? resultsCount;
    private const double ResultsSeconds = 25;

    // --- Caption buttons and settings ---
    private Process? saver;
    private DispatcherTimer? idleWatch;
    private const double Inset = 4;
    private const double ButtonWidth = 34, ButtonHeight = 28;
    private const double VolumeTrack = 110;
    public const double ContentTop = 38;
    private readonly StackPanel caption = new() { Orientation = Orientation.Horizontal };
    private Border settingsButton;
    private Border soundButton;
    private readonly Border volumeFlyout = new() { Visibility = Visibility.Collapsed };
    private readonly Rectangle volumeFill = new();
    private readonly Ellipse volumeThumb = new();
    private readonly TextBlock volumeText = new();
    private readonly DispatcherTimer volumeHide = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly Border settingsCard = new() { Visibility = Visibility.Collapsed };
    private bool confirmNewCave;
    private SettingsTab settingsTab;
    private string helpNews;
    private const double PageHeight = 146;
    private const double LabelWidth = 92;
    private const string PrivacyUrl = "https://software.example/cavedive/privacy/";

    // --- Icons ---
    private Image iconBubbles, iconMask, iconSnorkel;
    private readonly TranslateTransform iconBob = new();
    private readonly TransformGroup iconBubblesMove = new();

    // --- Sound ---
    private Sound.LoopHandle? parkSound;
    private Sound.LoopHandle? waterSound;
    private (double Park, double Water) soundTargets;
    private double nextBreath, nextCreak;
    private bool breathingOut;
    private int breathVariant;

    // --- Updates ---
    private UpdateCheck? updates;
    private readonly Border versionChip = new();
    private readonly Ellipse versionDot = new() { Width = 7, Height = 7, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock versionText = new() { FontSize = Art.T(9.5), Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
    private const string ChipBack = "#900C2B52";
    private const string ChipHover = "#C01E5A6A";
    private const string ChipLit = "#FF1E7B8A";

    private const string Ink = "#FF2A2219";
    private const string InkSoft = "#FF6B5B45";
    private const string Paper = "#FFF7F2E5";
    private const string Teal = "#FF0E6E66";

    // ---------- Construction ----------

    void BuildAds()
    {
        // A flag counts only when a value follows it; if it is missing or is the last argument,
        // its value is null.
        var port = Array.IndexOf(App.Args, "--licence-service");
        var licenceService = port >= 0 && port + 1 < App.Args.Length ? App.Args[port + 1] : null;
        var licenceFolder = Array.IndexOf(App.Args, "--licence-folder");
        var folder = licenceFolder >= 0 && licenceFolder + 1 < App.Args.Length
            ? App.Args[licenceFolder + 1] : null;
        // Either argument may be null here.
        adFree = new AdFree(folder, licenceService);
        // Any change to ad removal re-evaluates the card, and an open ad card switches to its
        // removed view.
        adFree.Changed += () => { ShowAd(); if (adCard.Visibility == Visibility.Visible && adFree.Removed) ShowRemoveAds(); };
        // The refresh starts only after load, without blocking; its result arrives through
        // Changed.
        Loaded += async (_, _) => await adFree!.RefreshAsync();
        adTimer.Tick += (_, _) => AdTick();
        // ShowAd needs the window loaded before it can set itself as the side window's owner, so
        // it is called again here.
        Loaded += (_, _) => ShowAd();
        // No chrome, transparent, out of the taskbar and not activated on show, so the game keeps
        // focus; it sizes itself to adStack.
        adSide = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false, Title = "Ad",
            SizeToContent = SizeToContent.WidthAndHeight, Content = adStack, FontFamily = FontFamily
        };
        // Any change in size moves the window again, because its x depends on its width when
        // docked right.
        adSide.SizeChanged += (_, _) => PlaceAdSide();
        // Escape shrinks a playing commercial; any other key, or Escape with no commercial, passes
        // on.
        adSide.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || adWall == null) return;
            e.Handled = true;
            adWall.Shrink();
        };
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) adWall?.Shrink(); };
        // The ad card sits in the root canvas just below the caption row, stacked above
        // lower-ordered children.
        adCard.Background = Art.B("#E00C2B52");
        adCard.CornerRadius = new CornerRadius(11);
        adCard.Padding = new Thickness(12, 9, 12, 10);
        Canvas.SetLeft(adCard, 8);
        Canvas.SetTop(adCard, ContentTop);
        Panel.SetZIndex(adCard, 6);
        root.Children.Add(adCard);
    }

    void BuildAdNote()
    {
        // adFace is reused, so it is taken out of the old border before the new one adopts it,
        // since a WPF element can have only one parent.
        if (adNote != null) { adNote.Child = null; adStack.Children.Remove(adNote); }
        adNote = new Border
        {
            Background = Art.B("#FFFDFDFD"), BorderBrush = Art.B("#FFC9D0D7"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(AdRadius),
            Width = AdWidth, Cursor = Cursors.Hand, Visibility = Visibility.Collapsed,
            Child = adFace,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 8, ShadowDepth = 1.5, Opacity = 0.30 }
        };
        // Handling the press keeps the click from reaching anything beneath; the ad opens on
        // release.
        adNote.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        adNote.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenAd(); };
        // Inserted at the front so the card stays first in the stack.
        adStack.Children.Insert(0, adNote);
        // Clearing the shown ad makes the ShowAd below pick and show one afresh.
        adShown = null;
        ShowAd();
    }

    void ShowAd()
    {
        if (adNote == null || adFree == null) return;
        // MayShow weighs removal, a visible sign, sign news, and whether a dive is on or the ad
        // card is open; if it refuses, everything is taken down and adShown cleared so the next
        // allowed call starts over.
        if (!HouseAds.MayShow(adFree.Removed, sign.IsVisible,
                signNews.Text.Length > 0, dive.HasValue || adCard.Visibility == Visibility.Visible))
        { adNote.Visibility = Visibility.Collapsed; adTimer.Stop(); adWall?.Shrink(); adSide?.Hide(); adShown = null; return; }
        // An ad already up is left alone, so repeated calls never rotate it.
        if (adShown != null || adSide == null) return;
        // The owner is set once, and only after load; before that the call returns and the Loaded
        // handler calls again.
        if (adSide.Owner == null) { if (!IsLoaded) return; adSide.Owner = this; }
        NextAd();
        adShownAt = DateTime.Now;
        adNote.Visibility = Visibility.Visible;
        // PlaceAdSide only works on a visible window, so it runs after Show.
        if (!adSide.IsVisible) { adSide.Show(); PlaceAdSide(); }
        ArriveAd(adNote);
        adTimer.Start();
    }

    void NextAd()
    {
        if (adNote == null || adFree == null) return;
        // The index is saved on every rotation, so the order carries on from where it stopped,
        // also across runs.
        settings.AdIndex = HouseAds.Next(settings.AdIndex);
        settings.Save();
        adShown = HouseAds.All[settings.AdIndex];
        adMovedAt = DateTime.Now;
        adFace.Children.Clear();
        adFace.Children.Add(AdContent(adShown));
        // The tooltip gives the ad's line and, below it, where to find it.
        adNote.ToolTip = adShown.Line + "\n" + AdWhere(adShown);
        BravoTra.Diagnostics.AppLog.Info($"Ad shown: {adShown.Name}");
    }

    /// <summary>
    /// The store wording is used only when licensing reports a store install and the ad has a store
    /// id; otherwise the website wording is used.
    /// </summary>
    string AdWhere(HouseAd ad) => adFree?.FromStore == true && ad.StoreId != null
        ? $"See {ad.Name} in the Microsoft Store" : $"See {ad.Name} on our website";

    /// <summary>Moves the card on to the next ad once it has been up long enough, unless it is
    /// under the pointer, and plays a commercial when one is due.</summary>
    void AdTick()
    {
        // Nothing happens without a shown ad or while a commercial plays.
        if (adShown == null || adNote == null || adWall != null) return;
        var now = DateTime.Now;
        // Rotation comes first: a tick that moves to the next ad never also starts a commercial,
        // and an ad under the pointer is held.
        if (now - adMovedAt >= HouseAds.MoveEvery && !adNote.IsMouseOver)
        {
            NextAd();
            adNote.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
            return;
        }
        // Only while the pointer is elsewhere and the window is neither minimized nor locked.
        if (IsMouseOver || adSide?.IsMouseOver == true || WindowState == WindowState.Minimized || locked) return;
        // CommercialDue is given the time now, when the card came up, when a commercial last
        // closed and the stored next time.
        if (HouseAds.CommercialDue(now, adShownAt, AdWall.LastClosed, settings.NextCommercial))
            PlayCommercial(false);
    }

    /// <summary>Plays the shown ad's commercial in the card, widening it first. Whatever closes
    /// it sets when the next one can come.</summary>
    void PlayCommercial(bool asked)
    {
        // An ad with no video path has no commercial, and the call quietly does nothing.
        if (adWall != null || adShown is not { } ad || AdVideoPath(ad) is not { } path || adFree == null) return;
        adAsked = asked;
        BravoTra.Diagnostics.AppLog.Info($"Ad commercial{(asked ? " (asked for)" : "")}: {ad.Name}");
        // Muted if the ads are, or if all sound is and nobody asked for it
        var muted = settings.AdsMuted || (settings.Muted && !asked);
        if (adNote == null || adContent == null || adMiddle == null) return;
        // Kept in locals so the close handler works on the panels this commercial used, even if
        // newer ones have been built since.
        var content = adContent; var middle = adMiddle;
        var wall = new AdWall(ad, path, width: 312,
            volume: AdVolume(), muted: muted,
            mutedChanged: SetAdsMuted);
        wall.Enlarge += (at, from) =>
        {
            // The large player takes over the clip and gives it back when it closes.
            var work = PanelMonitor().rcWork;
            AdPlayer? player = null;
            player = new AdPlayer(ad, path, at, from, new Rect(work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top),
                Native.GetDpiForWindow(hwnd) / 96.0, AdVolume(), adFree.FromStore, OpenAd, () => { player?.Shrink(); OpenRemoveAds(); });
            player.Done += wall.Resume;
            player.Show();
        };
        wall.Done += () =>
        {
            var finished = wall.Finished;
            // Cleared only if no newer commercial has taken its place.
            if (adWall == wall) adWall = null;
            content.Children.Remove(wall);
            middle.Visibility = Visibility.Visible;
            middle.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
            ResizeAd(AdWidth, () =>
            {
                // The glow plays only after a commercial played to its end, while the card is
                // still up with the same content.
                if (finished && adNote?.IsVisible == true && adContent == content)
                    AdGlow.Play(adFace, adNote!, AdRadius, !settings.AdsMuted && !settings.Muted);
            });
            // The next one is set from whether this was asked for or played out.
            settings.NextCommercial = HouseAds.NextCommercial(DateTime.Now, adAsked || finished);
            settings.Save();
        };
        // Set before the widening starts, so ticks and repeat calls stay blocked while it runs.
        adWall = wall;
        middle.Visibility = Visibility.Collapsed;
        ResizeAd(AdWideWidth, () =>
        {
            // The commercial goes in only if it is still current and not already there.
            if (wall == null || adWall != wall || content.Children.Contains(wall)) return;
            content.Children.Insert(1, wall);
        });
    }

    /// <summary>Moves the card between its two widths, and holds off the next step until it
    /// has got there.</summary>
    void ResizeAd(double width, Action then)
    {
        if (adNote is not { } note) return;
        // Clearing the animation first lets the plain value take effect, since an animated value
        // overrides it.
        void Set(double w) { note.BeginAnimation(FrameworkElement.WidthProperty, null); note.Width = w; }
        // With client-area animation off, the width jumps and the next step runs at once, before
        // this returns.
        if (!SystemParameters.ClientAreaAnimation) { Set(width); then(); return; }
        var anim = new DoubleAnimation
        {
            From = note.ActualWidth > 0 ? note.ActualWidth : note.Width, To = width,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        // The final width is set plainly before the next step, so the card stays at it once the
        // animation is gone.
        anim.Completed += (_, _) => { Set(width); then(); };
        note.BeginAnimation(FrameworkElement.WidthProperty, anim);
    }

    /// <summary>
    /// The choice is saved, applied to any playing commercial and shown on the button.
    /// </summary>
    void SetAdsMuted(bool muted) { settings.AdsMuted = muted; settings.Save(); if (adWall != null) adWall.Muted = muted; ShowAdsMuted(); }

    void ShowAdsMuted()
    {
        if (adSpeaker == null) return;
        ((TextBlock)adSpeaker.Child).Text = settings.AdsMuted ? MutedGlyph : SoundGlyph;
        // The tooltip offers the opposite of the current state.
        adSpeaker.ToolTip = settings.AdsMuted ? "Sound on for the ads" : "Mute the ads";
    }

    /// <summary>Fades the card in, and slides it in from the side it is docked on with an ease,
    /// so it appears rather than being painted in.</summary>
    void ArriveAd(Border note)
    {
        // The fade always runs; a fresh transform drops any offset left by an earlier arrival.
        note.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
        var t = new TranslateTransform();
        note.RenderTransform = t;
        if (!SystemParameters.ClientAreaAnimation) return;
        // When docked left the card sits right of the window, so −40 starts it toward the window;
        // docked right, +40 does the same, and it slides outward.
        var from = settings.Dock == "Left" ? -40.0 : 40;
        t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation
        {
            From = from, To = 0, Duration = TimeSpan.FromMilliseconds(450),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    /// <summary>Puts the card beside the window, on the side it is docked to, overlapping the
    /// window's edge and rising a little above it.</summary>
    void PlaceAdSide()
    {
        // Needs the side window shown and this window's handle.
        if (adSide == null || !adSide.IsVisible || hwnd == IntPtr.Zero) return;
        // Lines the card up with the edge it sits against
        var align = settings.Dock == "Left" ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        foreach (var child in adStack.Children) if (child is FrameworkElement fe) fe.HorizontalAlignment = align;
        Native.GetWindowRect(hwnd, out var r);
        // The scale factor is the window's dpi over 96, for example 144 dpi gives 1.5.
        double dpi = Native.GetDpiForWindow(hwnd) / 96.0, w = adSide.ActualWidth;
        // At 1.5 this is round(18 × 1.5) = 27 pixels.
        int room = (int)Math.Round(AdRoom * dpi);
        // At 1.5, y = top + 24 − 27, so the card starts 3 pixels above the window's top.
        int y = r.Top + (int)Math.Round(Gap * dpi) - room;
        // Docked left, the card overlaps the window's right edge by room; docked right, a card 190
        // wide at 1.5 gets x = left − 285 + 27, overlapping the left edge.
        int x = settings.Dock == "Left"
            ? r.Right - room
            : r.Left - (int)Math.Round(w * dpi) + room;
        // The window is only moved: its size, z-order and activation are left as they are.
        Native.SetWindowPos(new WindowInteropHelper(adSide).EnsureHandle(), IntPtr.Zero,
            x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
    }
}
