/*
 * Keeps crash reports and sends them. Crashed saves a report (the error and the recent log) in
 * the log folder and asks through the crash prompt, or sends it at once when the player chose to
 * always send. A report that could not be sent stays pending, and one the player declines is
 * dropped; SendPendingAsync offers the pending ones again. SendLogsAsync sends the recent log with
 * a note, from Settings > Help. Reports go to the report service named by --report-service; with
 * none, nothing is sent and reports stay pending.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using CaveDive;

namespace BravoTra.Diagnostics;

public static class CrashReporter
{
    const string AppName = "Cave Dive";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Where reports are sent; null sends nothing.</summary>
    public static string? Service { get; set; }

    /// <summary>The game's own settings once its window holds them, so a choice made here is not
    /// saved over by the window.</summary>
    internal static Settings? Choices { get; set; }

    static Settings Current => Choices ?? Settings.Load();

    static string Folder => Path.Combine(AppLog.Folder.Length > 0 ? AppLog.Folder : Settings.DataFolder, "Crashes");

    /// <summary>The saved reports not sent yet, oldest first.</summary>
    public static IReadOnlyList<string> Pending() => Directory.Exists(Folder)
        ? Directory.GetFiles(Folder, "crash-*.txt").OrderBy(f => f).ToList() : [];

    /// <summary>An unhandled exception: save the report, then send it or ask.</summary>
    public static void Crashed(Exception error)
    {
        AppLog.Error("Unhandled exception", error);
        var report = Save(error);
        var settings = Current;
        if (settings.AutoSendReports && report != null && Send(report, "", ""))
        {
            CrashDialog.Show(new CrashPrompt(CrashPromptMode.CrashAlreadySent, AppName, "", true));
            return;
        }
        var answer = CrashDialog.Show(new CrashPrompt(CrashPromptMode.Crash, AppName, report != null ? File.ReadAllText(report) : error.ToString(), settings.AutoSendReports));
        if (answer == null) return;
        Remember(answer.AlwaysSend);
        if (report == null) return;
        if (answer.Send) Send(report, answer.Note, answer.Email);
        else File.Delete(report);
    }

    /// <summary>Sends a report and waits for it on the calling thread, which may be the UI thread:
    /// the send runs off it, so its awaits never need the thread that waits for them.</summary>
    internal static bool Send(string file, string note, string email) => Task.Run(() => SendAsync(file, note, email)).GetAwaiter().GetResult();

    /// <summary>Writes the report file; null when it could not be written.</summary>
    internal static string? Save(Exception error)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var file = Path.Combine(Folder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
            File.WriteAllText(file, $"{AppName} {UpdateCheck.Running} crashed at {DateTime.Now:u}{Environment.NewLine}{error}{Environment.NewLine}{Environment.NewLine}Recent log:{Environment.NewLine}{AppLog.Tail()}");
            return file;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("The crash report couldn't be saved", e);
            return null;
        }
    }

    /// <summary>Offers the reports still pending, or sends them when the player always sends.</summary>
    public static async Task SendPendingAsync()
    {
        var pending = Pending();
        if (pending.Count == 0 || Service == null) return;
        var settings = Current;
        var note = "";
        var email = "";
        if (!settings.AutoSendReports)
        {
            var answer = CrashDialog.Show(new CrashPrompt(CrashPromptMode.Pending, AppName, File.ReadAllText(pending[^1]), false));
            if (answer == null) return;
            Remember(answer.AlwaysSend);
            // Not sending means the player doesn't want them: they are dropped, not asked about again.
            if (!answer.Send) { foreach (var file in pending) File.Delete(file); return; }
            (note, email) = (answer.Note, answer.Email);
        }
        foreach (var file in pending) await SendAsync(file, note, email);
    }

    /// <summary>Settings > Help > Send logs: the recent log with the player's note.</summary>
    public static async Task<SendLogsOutcome> SendLogsAsync()
    {
        var tail = AppLog.Tail();
        var answer = CrashDialog.Show(new CrashPrompt(CrashPromptMode.SendLogs, AppName, tail, Current.AutoSendReports));
        if (answer is not { Send: true }) return SendLogsOutcome.Canceled;
        return await PostAsync("logs", tail, answer.Note, answer.Email) ? SendLogsOutcome.Sent : SendLogsOutcome.Failed;
    }

    /// <summary>Sends one saved report and deletes it once the service has stored it.</summary>
    internal static async Task<bool> SendAsync(string file, string note, string email)
    {
        if (!await PostAsync("crash", File.ReadAllText(file), note, email)) return false;
        File.Delete(file);
        return true;
    }

    static async Task<bool> PostAsync(string kind, string text, string note, string email)
    {
        if (Service == null) return false;
        try
        {
            using var response = await Http.PostAsJsonAsync(Service.TrimEnd('/') + "/reports",
                new { kind, app = AppName, version = UpdateCheck.Running.ToString(), note, email, text });
            AppLog.Info($"Report ({kind}) sent: {(int)response.StatusCode}");
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            AppLog.Warn($"The report ({kind}) couldn't be sent", e);
            return false;
        }
    }

    static void Remember(bool alwaysSend)
    {
        var settings = Current;
        if (settings.AutoSendReports == alwaysSend) return;
        settings.AutoSendReports = alwaysSend;
        settings.Save();
    }
}
