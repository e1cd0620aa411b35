/*
 * Runs the services Server on a loopback port and sends the app's clients to it. It covers AdFree
 * and AppLicence activation and check-in, CrashReporter saving and sending, and fetching the
 * version file. Through IClassFixture, xUnit makes one Services per test class, shares it across
 * that class's tests and disposes it afterwards. The classes that touch files or the static
 * CrashReporter and App.Args values join the "Files" collection, and xUnit does not run classes in
 * the same collection in parallel with each other.
 */
using System.Net;
using System.Net.Sockets;
using BravoTra.Diagnostics;
using CaveDive.Licensing;
using CaveDive.Services;

namespace CaveDive.Tests;

/// <summary>The services stand-in on a free loopback port, with its own report folder.</summary>
public sealed class Services : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each fixture its own reports folder, so a search for "*crash.json"
    /// finds only what its own server received.
    /// </summary>
    public readonly string Reports = Path.Combine(TestData.Home, "reports-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every fixture writes the same content to this one shared path.
    /// </summary>
    public readonly string VersionFile = Path.Combine(TestData.Home, "version.json");
    public readonly Server Server;

    public Services()
    {
        File.WriteAllText(VersionFile, """{"version":"v9.1","page":"https://mivira.com/cavedive/v9/"}""");
        // Port 0 makes the OS pick a free port. The listener is stopped again so that Server can
        // bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new Server(port, Reports, VersionFile);
    }

    public void Dispose() => Server.Dispose();
}

[Collection("Files")]
public class AdFreeTests : IClassFixture<Services>
{
    readonly Services services;
    /// <summary>
    /// App.Args is static and one test sets it, so each test starts from an empty list.
    /// </summary>
    public AdFreeTests(Services services) { this.services = services; App.Args = []; }

    static string NewFolder() => Path.Combine(TestData.Home, "licence-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task NoWayToBuyMeansNoAdsButAFolderOrServiceShowsThem()
    {
        // With no folder and no service there is no way to buy, and the ads count as removed. A
        // folder alone allows buying by key rather than from the store, and it leaves the ads on.
        var none = new AdFree();
        await none.RefreshAsync();
        Assert.False(none.CanBuy);
        Assert.True(none.Removed);

        var keyed = new AdFree(NewFolder(), null);
        await keyed.RefreshAsync();
        Assert.True(keyed.CanBuy);
        Assert.False(keyed.FromStore);
        Assert.False(keyed.Removed);
    }

    [Fact]
    public async Task TheAdsSwitchForcesAdsOn()
    {
        // The "--ads" switch keeps ads on even when nothing can be bought. The finally clears it
        // so that later tests in the collection start without it.
        App.Args = ["--ads"];
        try
        {
            var forced = new AdFree();
            await forced.RefreshAsync();
            Assert.False(forced.Removed);
        }
        finally { App.Args = []; }
    }

    [Fact]
    public async Task AnActivationTheServiceRefusesLeavesTheAdsOnWithItsReason()
    {
        var folder = NewFolder();
        // Changed is subscribed only after RefreshAsync, so only changes made by activation are
        // counted. The server refuses the key, so the call returns false with a message naming the
        // key, raises no Changed and writes no licence.json. An empty key fails as well.
        var ads = new AdFree(folder, services.Server.Address);
        await ads.RefreshAsync();
        var changed = 0;
        ads.Changed += () => changed++;
        var (ok, message) = await ads.ActivateAsync("CAVE-1234");
        Assert.False(ok);
        Assert.Contains("CAVE-1234", message);
        Assert.False(ads.Removed);
        Assert.Equal(0, changed);
        Assert.False(File.Exists(Path.Combine(folder, "licence.json")));
        Assert.False((await ads.ActivateAsync("")).Ok);
    }

    [Fact]
    public async Task AnUnreachableOrMissingServiceIsAMessage()
    {
        // A failed connection comes back as a "Couldn't reach" message rather than an exception,
        // and a null service address gives a "no licence service" message.
        var (ok, message) = await new AdFree(NewFolder(), "http://127.0.0.1:9").ActivateAsync("CAVE-1234");
        Assert.False(ok);
        Assert.Contains("Couldn't reach", message);
        Assert.Contains("no licence service", (await new AppLicence(NewFolder(), null).ActivateAsync("CAVE-1234")).Message);
    }

    [Fact]
    public async Task ACheckInTheServiceRefusesTakesOwnershipAway()
    {
        var folder = NewFolder();
        Directory.CreateDirectory(folder);
        // A saved key with a confirmation time makes IsOwned true. Without a service address
        // CheckInAsync keeps ownership, while the server's refusal clears it and leaves a notice
        // containing "refused".
        File.WriteAllText(Path.Combine(folder, "licence.json"), """{"Key":"CAVE-9","ConfirmedAt":"2026-01-01T00:00:00Z"}""");
        var offline = new AppLicence(folder, null);
        Assert.True(offline.IsOwned);
        await offline.CheckInAsync();
        Assert.True(offline.IsOwned);

        var licence = new AppLicence(folder, services.Server.Address);
        await licence.CheckInAsync();
        Assert.False(licence.IsOwned);
        Assert.Contains("refused", licence.Notice);
    }
}

[Collection("Files")]
public class CrashReportTests : IClassFixture<Services>
{
    readonly Services services;
    public CrashReportTests(Services services) => this.services = services;

    /// <summary>
    /// Pending reports are kept in one place shared by these tests, so each test clears them first
    /// and counts only its own.
    /// </summary>
    static void ClearPending() { foreach (var f in CrashReporter.Pending()) File.Delete(f); }

    [Fact]
    public async Task ASavedReportIsSentToTheServiceAndNoLongerPending()
    {
        ClearPending();
        // Choices and Service are static, and the finally sets them back to null so that no
        // address lingers for other tests.
        CrashReporter.Choices = new Settings { AutoSendReports = true };
        CrashReporter.Service = services.Server.Address;
        try
        {
            // Save returns the path of the report it wrote, and Pending then lists exactly that
            // one file.
            var file = CrashReporter.Save(new InvalidOperationException("the lamp went out"));
            Assert.Equal([file], CrashReporter.Pending());
            Assert.Contains("the lamp went out", File.ReadAllText(file!));
            await CrashReporter.SendPendingAsync();
            Assert.Empty(CrashReporter.Pending());
            // The server stores each report it receives as a "*crash.json" file in the fixture's
            // folder, and exactly one of them must hold this message.
            Assert.Single(Directory.GetFiles(services.Reports, "*crash.json"), f => File.ReadAllText(f).Contains("the lamp went out"));
        }
        finally { CrashReporter.Service = null; CrashReporter.Choices = null; }
    }

    /// <summary>The UI thread while it waits: nothing posted to it runs.</summary>
    sealed class WaitingUIThread : SynchronizationContext
    {
        /// <summary>
        /// Dropping every posted callback means that a continuation trying to resume on this
        /// context never runs, so a Send that waited on such a continuation would never return.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public void AReportSentWhileTheUIThreadWaitsForItArrives()
    {
        ClearPending();
        CrashReporter.Service = services.Server.Address;
        try
        {
            var file = CrashReporter.Save(new InvalidOperationException("the line snapped"))!;
            var sent = false;
            // Send runs synchronously on a thread whose context swallows posts. Finishing within
            // ten seconds shows that it completes without that context.
            var ui = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WaitingUIThread());
                sent = CrashReporter.Send(file, "", "");
            }) { IsBackground = true };
            ui.Start();
            Assert.True(ui.Join(TimeSpan.FromSeconds(10)), "the send waited for the thread that waits for it");
            Assert.True(sent);
            Assert.Empty(CrashReporter.Pending());
            Assert.Single(Directory.GetFiles(services.Reports, "*crash.json"), f => File.ReadAllText(f).Contains("the line snapped"));
        }
        finally { CrashReporter.Service = null; }
    }

    [Fact]
    public async Task AReportStaysPendingWithNoAddressOrNoAnswer()
    {
        ClearPending();
        CrashReporter.Choices = new Settings { AutoSendReports = true };
        try
        {
            // With no address, or with one that does not answer, SendPendingAsync leaves the
            // report pending for a later try.
            CrashReporter.Save(new InvalidOperationException("no air"));
            CrashReporter.Service = null;
            await CrashReporter.SendPendingAsync();
            Assert.Single(CrashReporter.Pending());
            CrashReporter.Service = "http://127.0.0.1:9";
            await CrashReporter.SendPendingAsync();
            Assert.Single(CrashReporter.Pending());
        }
        finally { CrashReporter.Service = null; CrashReporter.Choices = null; ClearPending(); }
    }
}

public class VersionFileTests : IClassFixture<Services>
{
    readonly Services services;
    public VersionFileTests(Services services) => this.services = services;

    [Fact]
    public async Task TheFetchedVersionFileReadsAsANewerVersion()
    {
        using var http = new HttpClient();
        // The server returns the fixture's file at "/version.json", and reading it yields 9.1.0,
        // which is newer than 1.0.
        var (version, page) = UpdateCheck.Read(await http.GetStringAsync(services.Server.Address + "/version.json"));
        Assert.Equal(new Version(9, 1, 0), version);
        Assert.Equal("https://mivira.com/cavedive/v9/", page);
        Assert.True(UpdateCheck.IsNewer(version, new Version(1, 0)));
    }
}
