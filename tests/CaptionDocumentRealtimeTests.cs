/*
 * Tests CaptionDocument in realtime mode: transcripts move to the next revision only when their text
 * changes, stale or repeated input returns false, a final transcript is immutable and adds exactly
 * one history line, and translation failures (reported, or produced by the Chinese guard) are kept
 * in Failures until a translation at the same or a newer revision supersedes them.
 */
namespace Jalvavel.Subtitle.Tests;

public class CaptionDocumentRealtimeTests
{
    [Fact]
    public void TranscriptRevisesOnlyChangedTextAndDropsStaleInput()
    {
        var document = new CaptionDocument("realtime", ["en"]);
        Assert.True(document.Transcript(new("mic", 2, "hel", false)));
        Assert.False(document.Transcript(new("mic", 2, "hel", false)));
        Assert.Equal(0, document.Original.Find(2)!.Revision);
        Assert.True(document.Transcript(new("mic", 2, "hello", false)));
        Assert.Equal(1, document.Original.Find(2)!.Revision);
        Assert.False(document.Transcript(new("mic", 1, "late", false)));
        Assert.Null(document.Original.Find(1));
        Assert.Empty(document.History);
    }

    [Fact]
    public void FinalTranscriptIsImmutableAndAddsOneHistoryLine()
    {
        var document = new CaptionDocument("realtime", ["en"]);
        document.Transcript(new("mic", 1, "hello", false));
        Assert.True(document.Transcript(new("mic", 1, "hello", true)));
        Assert.False(document.Transcript(new("mic", 1, "hello", true)));
        Assert.False(document.Transcript(new("mic", 1, "changed", true)));
        Assert.Equal("hello", document.Original.Find(1)!.Text);
        Assert.EndsWith("[mic] hello", Assert.Single(document.History));
    }

    [Fact]
    public void FailureIsKeptUntilANewerTranslationClearsIt()
    {
        var document = new CaptionDocument("realtime", ["en", "zh"]);
        Assert.False(document.Failure(new(5, "de", 2)));
        Assert.True(document.Failure(new(5, "en", 2)));
        Assert.Equal((5L, 2L), document.Failures["en"]);
        Assert.False(document.Translation(new("mic", 5, "en", "old", false, 1)));
        Assert.Equal((5L, 2L), document.Failures["en"]);
        Assert.True(document.Translation(new("mic", 5, "en", "new", false, 2)));
        Assert.False(document.Failures.ContainsKey("en"));
        Assert.False(document.Translation(new("mic", 5, "en", "new", false, null)));
        Assert.Equal(["[en] new"], document.History);

        Assert.False(document.Translation(new("mic", 6, "zh", "これは日本語の文章です。", false, null)));
        Assert.Equal((6L, 0L), document.Failures["zh"]);
        Assert.Null(document.Translations["zh"].Find(6));
        Assert.True(document.Translation(new("mic", 6, "zh", "这是中文句子。", false, null)));
        Assert.False(document.Failures.ContainsKey("zh"));
        Assert.Equal(1, document.Translations["zh"].Find(6)!.Revision);
    }
}
