// Stands in for the real services the game talks to: the licence service (every activation and
// check-in is refused, with the reason), the report service (each report or log is stored as a
// file) and the version file (the JSON file it is given). Binds to 127.0.0.1 only.
using System.Net;
using System.Text;
using System.Text.Json;

namespace CaveDive.Services;

public sealed class Server : IDisposable
{
    readonly HttpListener listener = new();
    readonly string reports;
    readonly string? versionFile;
    int stored;

    public Server(int port, string reports, string? versionFile)
    {
        this.reports = reports;
        this.versionFile = versionFile;
        Directory.CreateDirectory(reports);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    public string Address => listener.Prefixes.First().TrimEnd('/');

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            try { await Answer(context); }
            catch (Exception e) { await Reply(context.Response, 500, new { error = e.Message }); }
        }
    }

    async Task Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        string body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
        Console.WriteLine($"{request.HttpMethod} {path}");
        switch (request.HttpMethod, path)
        {
            case ("POST", "/licence/activate"):
            case ("POST", "/licence/checkin"):
                var key = Read(body, "key");
                var reason = string.IsNullOrWhiteSpace(key)
                    ? "No key was given."
                    : $"The key {key.Trim()} is not one this service has issued.";
                await Reply(context.Response, 200, new { ok = false, message = reason });
                break;
            case ("POST", "/reports"):
                var name = $"report-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref stored)}-{Read(body, "kind") ?? "unknown"}.json";
                await File.WriteAllTextAsync(Path.Combine(reports, name), body);
                await Reply(context.Response, 200, new { stored = name });
                break;
            case ("GET", _) when versionFile != null && Path.GetFileName(path) == Path.GetFileName(versionFile):
                context.Response.ContentType = "application/json";
                await Write(context.Response, 200, await File.ReadAllTextAsync(versionFile));
                break;
            default:
                await Reply(context.Response, 404, new { error = $"No route {request.HttpMethod} {path}" });
                break;
        }
    }

    static string? Read(string json, string property)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(property, out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    static Task Reply(HttpListenerResponse response, int status, object answer)
    {
        response.ContentType = "application/json";
        return Write(response, status, JsonSerializer.Serialize(answer));
    }

    static async Task Write(HttpListenerResponse response, int status, string text)
    {
        response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(text);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    public void Dispose() => listener.Close();
}
