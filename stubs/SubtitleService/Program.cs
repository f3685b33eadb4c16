/*
 * A plain stand-in for the subtitle service, which can't be had here: the account API, the live
 * captioning WebSocket and the update check, at the paths AccountClient, CaptionSession and
 * AppUpdater use. Users come from --user NAME:PASSWORD (repeatable) and live only in memory;
 * everyone is on the free plan, so it answers unpaid. It can't recognise speech: for each segment
 * of about two seconds of audio it sends a transcript saying what it measured (length and peak
 * level) and, for each target, that text marked with the target as the translation. --release
 * PATH offers that .exe as an update while its file version is newer than the caller's.
 *   dotnet run --project stubs/SubtitleService -- --urls http://127.0.0.1:5180 --user NAME:PASSWORD
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalvavel.Subtitle;

public static class SubtitleService
{
    /// <summary>
    /// The free plan's minutes of live audio; the stand-in has no other plan.
    /// </summary>
    private const int FreeMinutes = 60;
    /// <summary>
    /// 16 kHz, 16-bit mono PCM, so two seconds make one segment.
    /// </summary>
    private const int BytesPerSecond = 32000, SegmentBytes = 2 * BytesPerSecond;
    private static readonly string[] Targets = ["zh", "zh-TW", "en", "ja", "ko", "fr", "de", "es"];

    private sealed record User(string Id, string Username, string Password);
    private sealed record Session(User User, long ExpiresAt);
    private sealed record Login(string? Username, string? Password);

    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>
    /// Maps the endpoints without starting the server, so a test can host it in its own process.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var users = new Dictionary<string, User>();
        string? release = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--user" && args[++i].Split(':', 2) is [var name, var password]) users[name] = new("u" + (users.Count + 1), name, password);
            else if (args[i] == "--release") release = Path.GetFullPath(args[++i]);
        }
        var sessions = new ConcurrentDictionary<string, Session>();
        var usedBytes = new ConcurrentDictionary<string, long>();
        string Token(HttpRequest request) => request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";
        Session? SignedIn(HttpRequest request) =>
            sessions.TryGetValue(Token(request), out var session) && session.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? session : null;
        object Describe(User user) => new { id = user.Id, username = user.Username, nickname = user.Username };

        var app = WebApplication.CreateBuilder(args).Build();
        app.UseWebSockets();
        app.MapPost("/account/login", (Login login) =>
        {
            if (!users.TryGetValue(login.Username ?? "", out var user) || user.Password != login.Password) return Results.Unauthorized();
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            var session = sessions[token] = new(user, DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds());
            return Results.Json(new { token, expiresAt = session.ExpiresAt, user = Describe(user) });
        });
        app.MapGet("/account/me", (HttpRequest request) =>
        {
            if (SignedIn(request) is not { } session) return Results.Unauthorized();
            double used = (double)usedBytes.GetValueOrDefault(session.User.Id) / BytesPerSecond;
            return Results.Json(new
            {
                user = Describe(session.User), expiresAt = session.ExpiresAt, serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                quota = new { usedSeconds = used, limitMinutes = FreeMinutes, remainingMinutes = (int)Math.Max(0, FreeMinutes - used / 60) },
                membership = new { plan = "free", expiresAt = (long?)null, status = "active" }
            });
        });
        app.MapPost("/account/logout", (HttpRequest request) => { sessions.TryRemove(Token(request), out _); return Results.NoContent(); });
        app.Map("/live", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest || SignedIn(context.Request) is not { } session) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await LiveAsync(socket, bytes => usedBytes.AddOrUpdate(session.User.Id, bytes, (_, used) => used + bytes), context.RequestAborted);
        });
        app.MapGet("/app/update", (HttpRequest request, string version) =>
        {
            // Compared on three parts, as the app compares them.
            static Version Three(Version value) => new(value.Major, value.Minor, Math.Max(value.Build, 0));
            if (release == null || !Version.TryParse(FileVersionInfo.GetVersionInfo(release).FileVersion, out var offered)
                || !Version.TryParse(version, out var running) || Three(offered) <= Three(running)) return Results.NoContent();
            return Results.Json(new
            {
                version = offered.ToString(), notes = $"{Path.GetFileName(release)} {offered}",
                url = $"{request.Scheme}://{request.Host}/app/download", sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(release)))
            });
        });
        app.MapGet("/app/download", () => release == null ? Results.NotFound() : Results.File(release, "application/octet-stream"));
        return app;
    }

    /// <summary>
    /// Answers the start command, then turns the binary audio into captions segment by segment
    /// until the stop command, which finishes the last segment and sends complete.
    /// </summary>
    private static async Task LiveAsync(WebSocket socket, Func<long, long> addBytes, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        var segment = new MemoryStream();
        string[] targets = [];
        string? mode = null;
        long sequence = 0;
        bool partialSent = false;
        Task Send(JsonObject value) => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, cancellationToken);
        async Task Caption(bool final)
        {
            var samples = MemoryMarshal.Cast<byte, short>(segment.GetBuffer().AsSpan(0, (int)segment.Length & ~1));
            int peak = 0;
            foreach (var sample in samples) peak = Math.Max(peak, Math.Abs((int)sample));
            var text = string.Create(CultureInfo.InvariantCulture, $"Segment {sequence + 1}: {(double)segment.Length / BytesPerSecond:0.0} s of audio, peak {peak / 32768.0:P0}");
            await Send(new JsonObject { ["type"] = "transcript", ["sequence"] = sequence, ["text"] = text, ["final"] = final });
            foreach (var target in targets)
            {
                var translation = new JsonObject { ["type"] = "translation", ["sequence"] = sequence, ["target"] = target, ["text"] = $"[{target}] {text}", ["final"] = final };
                if (mode == "complete") translation["revision"] = final ? 1 : 0;
                await Send(translation);
            }
            if (final) { sequence++; partialSent = false; segment.SetLength(0); }
        }
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                if (mode == null) continue;
                addBytes(message.Length);
                message.WriteTo(segment);
                if (!partialSent && segment.Length >= SegmentBytes / 2) { await Caption(false); partialSent = true; }
                if (segment.Length >= SegmentBytes) await Caption(true);
                continue;
            }
            var command = JsonNode.Parse(message.ToArray())!;
            switch ((string?)command["type"])
            {
                case "start":
                    targets = command["targets"]!.Deserialize<string[]>()!;
                    var requested = (string?)command["translationMode"] == "complete" ? "complete" : "realtime";
                    if (targets.Except(Targets).Any()) { await Send(new JsonObject { ["type"] = "error", ["code"] = "LANGUAGE_UNSUPPORTED" }); return; }
                    if (addBytes(0) >= FreeMinutes * 60L * BytesPerSecond) { await Send(new JsonObject { ["type"] = "error", ["code"] = "QUOTA_EXCEEDED" }); return; }
                    mode = requested;
                    await Send(new JsonObject { ["type"] = "ready", ["translationMode"] = mode });
                    break;
                case "stop":
                    if (segment.Length > 0) await Caption(true);
                    await Send(new JsonObject { ["type"] = "complete" });
                    return;
            }
        }
    }
}
