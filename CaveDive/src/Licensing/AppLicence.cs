/*
 * The key licence for copies not from the Store. A key is activated by the licence service, and
 * only the service's yes makes the copy ad-free: that answer is kept in the licence folder, and a
 * check-in asks the service again, losing ownership when it refuses. Without a service nothing can
 * be activated. The shop that sells keys is not open yet.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BravoTra.Diagnostics;

namespace CaveDive.Licensing;

sealed class AppLicence
{
    /// <summary>Whether keys are on sale: the shop's page is still a placeholder.</summary>
    public static bool ShopOpen => false;

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    readonly string folder;
    readonly string? service;

    /// <summary>What the service confirmed: the key it said yes to.</summary>
    sealed record Activation(string Key, DateTime ConfirmedAt);

    /// <summary>The service's answer to an activation or a check-in.</summary>
    sealed record Answer(bool Ok, string? Message);

    public AppLicence(string? folder, string? service)
    {
        this.folder = folder ?? Path.Combine(Settings.DataFolder, "Licence");
        this.service = service?.TrimEnd('/');
    }

    string FilePath => Path.Combine(folder, "licence.json");

    /// <summary>What to tell the player about the licence, or null.</summary>
    public string? Notice { get; private set; }

    /// <summary>An activation the service confirmed is kept in the folder.</summary>
    public bool IsOwned => Kept() != null;

    Activation? Kept()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<Activation>(File.ReadAllText(FilePath)) : null; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Asks the service whether the kept key still holds; a refusal takes it away.</summary>
    public async Task CheckInAsync()
    {
        if (Kept() is not { } kept || service == null) return;
        var answer = await AskAsync("checkin", kept.Key);
        if (answer == null || answer.Ok) return;
        Notice = "Your key was refused: " + answer.Message;
        AppLog.Info("Licence: check-in refused");
        try { File.Delete(FilePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { AppLog.Warn("Couldn't drop the licence", e); }
    }

    public async Task<ActivationResult> ActivateAsync(string key)
    {
        if (service == null) return new(false, "Keys can't be checked yet: there is no licence service.");
        var answer = await AskAsync("activate", key);
        if (answer == null) return new(false, "Couldn't reach the licence service. Check your connection and try again.");
        if (!answer.Ok) return new(false, answer.Message ?? "That key was not accepted.");
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Activation(key, DateTime.UtcNow)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Couldn't keep the licence", e);
            return new(false, "The key was accepted but couldn't be saved on this PC.");
        }
        Notice = null;
        return new(true, answer.Message ?? "Thank you!");
    }

    /// <summary>The service's answer, or null when it could not be reached or read.</summary>
    async Task<Answer?> AskAsync(string route, string key)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync($"{service}/licence/{route}", new { key, machine = Environment.MachineName });
            return await response.Content.ReadFromJsonAsync<Answer>();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or InvalidOperationException)
        {
            AppLog.Warn($"Licence service ({route}) not reached", e);
            return null;
        }
    }
}
