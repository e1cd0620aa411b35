/*
 * Holds the fixed list of house ads and the timing rules around them: which ad comes next, whether
 * an ad may show at all, whether a commercial is due, and when the next one may play. Nothing here
 * keeps state. Callers hold the shown index and the times and pass them back in, giving the result
 * of NextCommercial to CommercialDue as its next argument. Each ad picks its own link, a Store
 * page or its web page, from how the app was installed.
 */
using System;

namespace CaveDive.Ads;

/// <summary>
/// One house ad: a product's name, its one-line pitch, its web page, its
/// Store id where it has one, its icon and its video.
/// </summary>
internal sealed record HouseAd(string Name, string Line, string Page, string? StoreId,
                               string Icon, string? Video = null)
{
    /// <summary>
    /// Where the ad goes: the Store page where the app came from the Store
    /// and the product is listed there, otherwise the web page.
    /// </summary>
    /// <param name="fromStore">
    /// Whether this copy of the app was installed from the Store.
    /// </param>
    public string Link(bool fromStore) =>
        fromStore && StoreId is not null
            ? "ms-windows-store://pdp/?productid=" + StoreId
            : Page;
}

/// <summary>
/// Every member is static and read-only, and each method works only on its arguments. With the
/// eleven ads, Next(10) gives 0 and Next(-5) gives (-4 % 11 + 11) % 11 = 7, since C#'s % keeps the
/// sign of its left side. Take an ad shown 12 s ago whose last commercial closed a minute ago.
/// CommercialDue gives false if next is 3 minutes off. It gives true if next is 15 minutes off,
/// because a wait longer than ClosedGap is not honoured.
/// </summary>
internal static class HouseAds
{
    /// <summary>
    /// How often the shown ad changes to the next one.
    /// </summary>
    public static readonly TimeSpan MoveEvery = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long an ad has to be shown, and how long since the last commercial
    /// closed, before a commercial may play.
    /// </summary>
    public static readonly TimeSpan OpenedWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long after a commercial played out or was asked for before the
    /// next one may play.
    /// </summary>
    public static readonly TimeSpan CommercialGap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long after a commercial the reader walked off from before the next
    /// one may play.
    /// </summary>
    public static readonly TimeSpan ClosedGap = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The order here is the rotation order that Next walks. The last two entries have no Store id,
    /// so they always link to their web page, even on a Store install. AnimatedIcon looks up each
    /// icon name under the Ads resources, and its animation files share the icon's name without the
    /// extension.
    /// </summary>
    public static readonly HouseAd[] All =
    [
        new("Neon Rain",
            "Anti-grav street racing through neon cities at nearly 300 MPH.",
            "https://racing-game.example/", "STORE_PRODUCT_ID_1", "neonrain.png", "neonrain.mp4"),
        new("LocoSim",
            "Lay a model railway across your monitors and run the trains.",
            "https://mivira.com/locosim/", "STORE_PRODUCT_ID_2", "locosim.png", "locosim.mp4"),
        new("Island Golf",
            "Golf across your whole desktop, on a fresh course of islands every round.",
            "https://mivira.com/islandgolf/", "STORE_PRODUCT_ID_3", "islandgolf.png", "islandgolf.mp4"),
        new("Chimney Run",
            "Fly Father Christmas over a snowy Victorian town.",
            "https://mivira.com/chimneyrun/", "STORE_PRODUCT_ID_4", "chimneyrun.png", "chimneyrun.mp4"),
        new("TV Browser",
            "Thousands of free TV channels in one list you can search.",
            "https://mivira.com/tvbrowser/", "STORE_PRODUCT_ID_5", "tvbrowser.png", "tvbrowser.mp4"),
        new("FM Browser",
            "About 50,000 internet radio stations, by country, genre or language.",
            "https://mivira.com/fmbrowser/", "STORE_PRODUCT_ID_6", "fmbrowser.png", "fmbrowser.mp4"),
        new("Steampunk Jack's Video Poker",
            "Video poker you play by voice. Play money only.",
            "https://mivira.com/steampunkjack/", "STORE_PRODUCT_ID_7", "steampunkjack.png", "steampunkjack.mp4"),
        new("Icon Alive",
            "Turn a still icon or logo into a smooth looping animation.",
            "https://mivira.com/iconalive/", "STORE_PRODUCT_ID_8", "iconalive.png", "iconalive.mp4"),
        new("SpeakerSync",
            "Every speaker, one sound: play your PC on several speakers in step.",
            "https://mivira.com/speakersync/", "STORE_PRODUCT_ID_9", "speakersync.png", "speakersync.mp4"),
        new("Ditty Bag Alert",
            "Track your makeup: when it expires, and if it's recalled.",
            "https://makeup-tracker.example/", null, "dittybag.png", "dittybag.mp4"),
        new("SomedayDesk",
            "A vision board on your desktop: goals, habits and the day ahead.",
            "https://mivira.com/somedaydesk/", null, "somedaydesk.png", "somedaydesk.mp4"),
    ];

    /// <summary>
    /// The index of the ad after <paramref name="last"/>, wrapping round; a
    /// negative <paramref name="last"/> still lands inside <see cref="All"/>.
    /// </summary>
    public static int Next(int last) => ((last + 1) % All.Length + All.Length) % All.Length;

    /// <summary>
    /// Whether a house ad may be shown at all: the ads haven't been removed,
    /// the sign-up is on, there is no news to carry and nothing else is busy.
    /// </summary>
    public static bool MayShow(bool adsRemoved, bool signUp, bool hasNews, bool busy) =>
        !adsRemoved && signUp && !hasNews && !busy;

    /// <summary>
    /// Whether a commercial may play: <paramref name="shownAt"/> is when the
    /// ad appeared, <paramref name="lastClosed"/> when a commercial last
    /// closed, and <paramref name="next"/> the earliest time set for the next.
    /// A <paramref name="next"/> further off than <see cref="ClosedGap"/> is
    /// not waited for.
    /// </summary>
    public static bool CommercialDue(DateTime now, DateTime shownAt, DateTime lastClosed,
                                     DateTime? next) =>
        now - shownAt >= OpenedWait && now - lastClosed >= OpenedWait &&
        (next is not { } due || now >= due || due - now > ClosedGap);

    /// <summary>
    /// The earliest time the next commercial may play: after
    /// <see cref="CommercialGap"/> where one played out or was asked for,
    /// after <see cref="ClosedGap"/> where the reader walked off.
    /// </summary>
    public static DateTime NextCommercial(DateTime now, bool finishedOrAsked) =>
        now + (finishedOrAsked ? CommercialGap : ClosedGap);
}
