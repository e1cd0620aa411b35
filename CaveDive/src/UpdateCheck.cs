/*
 * Checks a published version file for a newer release and reports the outcome through State,
 * Newest, PageUrl, Problem and CheckedAt, raising Changed after every state change. The
 * constructor decides whether checking is offered at all (never in a packaged install) and whether
 * it starts switched on. Start then arms a ten-second one-shot timer and a six-hour repeating one,
 * and both end in CheckAsync. CheckAsync fetches the file, hands the text to Read, and compares
 * its version with Running through IsNewer, which both reduce versions to major, minor and build.
 * A busy flag keeps a second check from starting while one is in flight.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using Microsoft.Win32;

namespace CaveDive;

// Checking for updates.
//
// Cave Dive asks mivira.com/cavedive/downloads/version.json for
// the newest version number. Only the program's name and version are sent,
// Cave Dive works without the answer, and a page that won't answer costs
// nothing but a warning in the log.
//
// The Microsoft Store copy finds its own updates and asks this site about nothing.
// The other copies check under HTTPS and only ever offer a newer version than the
// one running, which cannot be guaranteed either way after a man in the middle
// already won.
internal sealed class UpdateCheck
{
    /// <summary>
    /// One client is shared by every check; its 15-second timeout shows up as a
    /// TaskCanceledException, which CheckAsync reports as no answer in time.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // The version this copy is asking about, written the way the checker reads it.
    public static Version Running { get; } = Trim(Assembly.GetEntryAssembly()?.GetName().Version);

    public enum Status { Off, NotYet, Checking, Latest, Available, Unknown, Store }

    public const string DownloadUrl = "https://mivira.com/cavedive/";
    public const string VersionUrl = "https://mivira.com/cavedive/downloads/version.json";

    const string SiteHost = "mivira.com";
    const string PagePath = "/cavedive/";

    const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    readonly string versionUrl;
    /// <summary>
    /// Start arms this even when the switch is off, so a tick with enabled false just reports Off,
    /// and turning the switch on later needs no restart.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromHours(6) };
    /// <summary>
    /// A one-shot timer: its tick handler stops it before checking.
    /// </summary>
    readonly DispatcherTimer first = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Set for the span of one request; a CheckAsync that arrives meanwhile, from a tick or from
    /// Check now, returns without doing anything.
    /// </summary>
    bool busy;
    bool enabled;

    public UpdateCheck(bool enabled, string? versionUrl = null)
    {
        // A packaged copy can never be enabled, whatever the setting says, so the later guards on
        // IsOffered and enabled always agree.
        this.enabled = enabled && IsOffered;
        this.versionUrl = versionUrl ?? VersionUrl;
        State = !IsOffered
            ? Status.Store
            : (enabled ? Status.NotYet : Status.Off);

        // Ten seconds in, so the first check doesn't compete with a dive loading;
        // then four times a day for as long as the app runs and the switch stays on.
        first.Tick += async (_, _) => { first.Stop(); await CheckAsync(); };
        timer.Tick += async (_, _) => await CheckAsync();
    }

    public event Action? Changed;

    public Status State { get; private set; }
    public Version? Newest { get; private set; }
    public DateTime? CheckedAt { get; private set; }

    public string PageUrl { get; private set; } = DownloadUrl;
    public string Problem { get; private set; } = "";

    // The Microsoft Store copy gets its updates from the Store, so the check is
    // only offered to copies that are not packaged.
    public bool IsOffered { get; } = !IsPackaged();

    // True when this process is running as an MSIX package, which is how the
    // Microsoft Store installs it. GetCurrentPackageFullName only succeeds for a
    // packaged process, so a regular install and a `dotnet run` copy both fall
    // through to the website check.
    internal static bool IsPackaged()
    {
        try
        {
            var length = 0;
            // A zero length with a null buffer only asks for the size; any result other than
            // APPMODEL_ERROR_NO_PACKAGE, including a buffer-too-small answer, counts as packaged.
            return GetCurrentPackageFullName(ref length, null) != APPMODEL_ERROR_NO_PACKAGE;
        }
        catch (EntryPointNotFoundException)
        {
            // Windows builds that old do not implement the call at all, so there is
            // no package to be in.
            return false;
        }
    }

    public void Start()
    {
        if (!IsOffered)
        {
            return;
        }

        timer.Start();

        // The early check is armed only when the switch is on at start; otherwise the first tick
        // comes six hours in and reports Off.
        if (enabled)
        {
            first.Start();
        }
    }

    public void Stop()
    {
        first.Stop();
        timer.Stop();
    }

    // Switched on in Settings: check at once rather than make someone wait for the
    // timer; switched off: stop asking.
    public async Task SetEnabledAsync(bool on)
    {
        if (!IsOffered)
        {
            return;
        }

        enabled = on;

        if (on)
        {
            // If a check is already running, this call returns at once and that check's result
            // stands.
            await CheckAsync();
        }
        else
        {
            Set(Status.Off);
        }
    }

    // "Check now" passes asked, which checks even with the Settings switch off. A timer's re-check
    // with the switch off goes nowhere: opting out in Settings is opting out.
    public async Task CheckAsync(bool asked = false)
    {
        if (busy || !IsOffered)
        {
            return;
        }

        if (!asked && !enabled)
        {
            Set(Status.Off);
            return;
        }

        busy = true;
        // Listeners see Checking before the request goes out, then Available or Latest on success,
        // or Unknown on a handled failure.
        Set(Status.Checking);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, versionUrl);

            // Name the program gently and ask past any cached copy, without which "Check now" would keep showing
            // the last version and agree that a release the server has already published does not exist.
            request.Headers.UserAgent.ParseAdd($"CaveDive/{Running}");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using var response = await Http.SendAsync(request);
            // A non-success status throws HttpRequestException, which the filter below turns into
            // Unknown.
            response.EnsureSuccessStatusCode();

            var (latest, page) = Read(await response.Content.ReadAsStringAsync());
            // Newest and PageUrl change only after Read succeeds, so a failed check leaves the
            // last good values in place.
            Newest = latest;
            PageUrl = page;
            Problem = "";
            CheckedAt = DateTime.Now;

            Set(IsNewer(latest, Running) ? Status.Available : Status.Latest);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or FormatException or InvalidOperationException)
        {
            // No cancellation token is passed, so a cancellation here comes from the client
            // timeout and is worded as no answer; other messages lose a trailing period so they
            // read well inside a sentence.
            Problem = ex is TaskCanceledException ? "mivira.com didn't answer in time" : ex.Message.TrimEnd('.');
            AppLog.Warn($"Update check failed: {Problem}");

            // The time is recorded on failure too, so the settings can show when the last attempt
            // was made.
            CheckedAt = DateTime.Now;
            Set(Status.Unknown);
        }
        finally
        {
            // Cleared in finally, so an exception that escapes the filter cannot leave every later
            // check blocked.
            busy = false;
        }
    }

    void Set(Status state)
    {
        State = state;
        Changed?.Invoke();
    }

    // Reads version.json, written by the site's build, and throws unless there is
    // a number to compare: asking with nothing to check against is the same as no
    // check at all, and the settings window says so rather than guessing.
    public static (Version Version, string Page) Read(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        var raw = root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("version", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;

        // Example: "v2.3" trims to "2.3" and parses as 2.3 with build -1, which Trim makes 2.3.0;
        // an empty, unparsable, missing or non-string version throws FormatException instead.
        if (string.IsNullOrWhiteSpace(raw) || !Version.TryParse(raw.Trim().TrimStart('v', 'V'), out var version))
        {
            throw new FormatException($"The version file names no version Cave Dive can read (\"{raw}\").");
        }

        // The page the button takes you to, accepted only as an https address on mivira.com
        // under the Cave Dive page, so a rewritten version file cannot send someone elsewhere. Anything else
        // falls back to DownloadUrl.
        var page = DownloadUrl;

        // Example: an http address, another host, or a path outside PagePath each fail one test
        // and keep DownloadUrl; a malformed address fails TryCreate the same way.
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("page", out var pageValue) && pageValue.ValueKind == JsonValueKind.String &&
            pageValue.GetString() is { } pageText && Uri.TryCreate(pageText, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            (uri.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("www." + SiteHost, StringComparison.OrdinalIgnoreCase)) &&
            uri.AbsolutePath.StartsWith(PagePath, StringComparison.OrdinalIgnoreCase))
        {
            page = uri.ToString();
        }

        return (Trim(version), page);
    }

    // Whether the published version is newer than the running one. Versions are
    // compared by major, minor and build only; the revision number is ignored.
    public static bool IsNewer(Version published, Version running) => Trim(published) > Trim(running);

    static Version Trim(Version? version) => version is null
        ? new Version(0, 0, 0)
        : new Version(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));
}
