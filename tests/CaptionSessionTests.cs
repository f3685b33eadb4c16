/*
 * Tests the live caption session: what it sends to start, how a refusing server's reply fails
 * StartAsync, and how the server's messages reach the events and the history. A small scripted
 * WebSocket server on loopback plays the service. On Linux no audio device opens, so the messages
 * after start are handed to HandleMessage directly.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace Jalvavel.Subtitle.Tests;

public class CaptionSessionTests
{
    /// <summary>
    /// Both tests share these settings. The start message must carry both targets and the complete
    /// mode.
    /// </summary>
    private static readonly AppSettings Settings = new() { SessionToken = "token", Targets = ["en", "ja"], TranslationMode = "complete" };

    [Fact]
    public async Task StartSendsTargetsAndModeAndFailsWithTheServersRefusal()
    {
        // The first reply grants only realtime when complete was asked for, and the client is
        // expected to refuse it. The second reply passes the server's own error code through.
        foreach (var (reply, code) in new[] {
            ("""{"type":"ready","translationMode":"realtime"}""", "TRANSLATION_MODE_UNAVAILABLE"),
            ("""{"type":"error","code":"QUOTA_EXCEEDED"}""", "QUOTA_EXCEEDED") })
        {
            // The handler fills this in, and it is read only after StartAsync has failed.
            JsonElement start = default;
            var builder = WebApplication.CreateBuilder();
            // Port 0 lets the OS pick a free port, and the real address is read back from
            // server.Urls.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            await using var server = builder.Build();
            server.UseWebSockets();
            server.Run(async context =>
            {
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                var buffer = new byte[4096];
                // A single receive into 4096 bytes expects the whole start message to arrive in
                // one frame.
                var received = await socket.ReceiveAsync(buffer, default);
                start = JsonDocument.Parse(buffer.AsMemory(0, received.Count)).RootElement.Clone();
                await socket.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, default);
                // Waiting for another frame keeps the handler from returning, which would end the
                // request, before the client has read the reply. The exception appears when the
                // client drops the connection.
                try { await socket.ReceiveAsync(buffer, default); } catch (WebSocketException) { }
            });
            await server.StartAsync();

            await using var session = new CaptionSession(Settings, new Uri(server.Urls.Single().Replace("http", "ws") + "/live"));
            Assert.Equal(code, (await Assert.ThrowsAsync<InvalidOperationException>(() => session.StartAsync(default))).Message);
            // GetRawText compares the exact JSON, so key order and spacing matter.
            Assert.Equal("""{"type":"start","targets":["en","ja"],"translationMode":"complete"}""", start.GetRawText());
        }
    }

    [Fact]
    public async Task MessagesReachTheEventsAndTheHistoryUntilComplete()
    {
        // StartAsync is never called, so no connection to this address is attempted.
        await using var session = new CaptionSession(Settings, new Uri("ws://127.0.0.1:9/live"));
        var received = new List<object>();
        session.TranscriptReceived += received.Add;
        session.TranslationReceived += received.Add;
        // The boolean from HandleMessage tells the caller whether to keep reading, and only
        // complete returns false.
        bool Handle(string json) => session.HandleMessage(JsonDocument.Parse(json).RootElement);

        Assert.True(Handle("""{"type":"transcript","sequence":0,"text":"hello","final":true}"""));
        Assert.True(Handle("""{"type":"translation","sequence":0,"target":"en","text":"hi","final":true,"revision":1}"""));
        // Dropped: a negative sequence, and a complete-mode translation without a revision.
        Assert.True(Handle("""{"type":"transcript","sequence":-1,"text":"lost","final":true}"""));
        Assert.True(Handle("""{"type":"translation","sequence":1,"target":"ja","text":"lost","final":true}"""));
        // An unknown type raises no event but keeps the session reading.
        Assert.True(Handle("""{"type":"unknown"}"""));
        Assert.False(Handle("""{"type":"complete"}"""));

        // Only the first two messages raised events. Their source is "system" although the JSON
        // carries none, and records compare by value.
        Assert.Equal([new Transcript("system", 0, "hello", true), new TranslationUpdate("system", 0, "en", "hi", true, 1)], received);
        // History holds the final transcript and then its translation.
        Assert.Equal(2, session.History.Count);
        Assert.EndsWith("[system] hello", session.History[0]);
        Assert.Equal("[en] hi", session.History[1]);
    }
}
