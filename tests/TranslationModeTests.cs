/*
 * Tests TranslationMode: Normalize keeps only "complete" and turns anything else into realtime, and
 * ValidateReady accepts a ready reply whose mode matches, refuses another or a non-string mode, and
 * refuses "complete" when the reply names no mode.
 */
using System.Text.Json;

namespace Jalvavel.Subtitle.Tests;

public class TranslationModeTests
{
    private static JsonElement Reply(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void NormalizeKeepsOnlyComplete()
    {
        Assert.Equal("complete", TranslationMode.Normalize("complete"));
        Assert.Equal("realtime", TranslationMode.Normalize("Complete"));
        Assert.Equal("realtime", TranslationMode.Normalize(null));
    }

    [Fact]
    public void ValidateReadyAcceptsOnlyTheRequestedMode()
    {
        TranslationMode.ValidateReady(Reply("""{"type":"ready","translationMode":"complete"}"""), "complete");
        TranslationMode.ValidateReady(Reply("""{"type":"ready"}"""), "realtime");
        foreach (var (json, mode) in new[] {
            ("""{"type":"ready","translationMode":"realtime"}""", "complete"),
            ("""{"type":"ready","translationMode":1}""", "realtime"),
            ("""{"type":"ready"}""", "complete") })
            Assert.Equal("TRANSLATION_MODE_UNAVAILABLE",
                Assert.Throws<InvalidOperationException>(() => TranslationMode.ValidateReady(Reply(json), mode)).Message);
        Assert.Equal("INVALID_READY",
            Assert.Throws<InvalidOperationException>(() => TranslationMode.ValidateReady(Reply("""{"type":"error"}"""), "realtime")).Message);
    }
}
