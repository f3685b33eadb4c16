/*
 * Tests CaptionDocument in "complete" translation mode, where CompleteTranslationHistory decides
 * whether each translation appends, replaces or removes a history line, and where the indices it
 * hands back must keep pointing at the right lines.
 */
namespace Jalvavel.Subtitle.Tests;

public class CaptionDocumentCompleteTests
{
    /// <summary>
    /// The fifth argument is the update's final flag, and it defaults to true in this helper.
    /// </summary>
    private static TranslationUpdate Update(string language, long sequence, long revision, string text, bool complete = true) =>
        new("system", sequence, language, text, complete, revision);

    [Fact]
    public void TranslationsAppendReplaceAndRemoveTheirOwnLines()
    {
        var document = new CaptionDocument("complete", ["en", "ja"]);
        // In complete mode even the non-final en update takes a history line, so the en line, the
        // transcript line and the ja line make three.
        Assert.True(document.Translation(Update("en", 1, 0, "one", complete: false)));
        Assert.True(document.Transcript(new Transcript("system", 1, "hello", true)));
        Assert.True(document.Translation(Update("ja", 1, 0, "ichi")));
        Assert.Equal(3, document.History.Length);

        // At revision 0 a final update is accepted once, and a second one at that revision is
        // refused. Only a higher revision replaces the line, and it does so in place, so "[en]
        // one!" stays at index 0, while an older revision is stale.
        Assert.True(document.Translation(Update("en", 1, 0, "one.")));
        Assert.False(document.Translation(Update("en", 1, 0, "one again")));
        Assert.True(document.Translation(Update("en", 1, 1, "one!")));
        Assert.False(document.Translation(Update("en", 1, 0, "stale")));
        Assert.Equal("[en] one!", document.History[0]);

        // Empty text at a newer revision removes the en line, and that sequence then refuses
        // revision 1. The ja line moves up from index 2 to index 1, yet its own replacement still
        // finds it.
        Assert.True(document.Translation(Update("en", 1, 2, "")));
        Assert.False(document.Translation(Update("en", 1, 1, "after removal")));
        Assert.True(document.Translation(Update("ja", 1, 1, "ni")));
        var history = document.History;
        Assert.Equal(2, history.Length);
        Assert.EndsWith("[system] hello", history[0]);
        Assert.Equal("[ja] ni", history[1]);
        // A sequence with no line has nothing for empty text to remove, so the call reports no
        // change.
        Assert.False(document.Translation(Update("ja", 2, 0, "")));
    }

    [Fact]
    public void DroppingTheOldestLinesKeepsTheIndicesAndForgetsTheirKeys()
    {
        var document = new CaptionDocument("complete", ["en", "ja"]);
        Assert.True(document.Translation(Update("en", 0, 0, "first")));
        // This leaves en at index 0, transcripts 1 to 5000 at indices 1 to 5000, and the ja line
        // at 5001. The next 5000 transcripts make 10,002 lines, and the oldest two are dropped, so
        // the ja line should sit at 5001 - 2 = 4999.
        for (var sequence = 1; sequence <= 5000; sequence++) document.Transcript(new Transcript("system", sequence, "line", true));
        Assert.True(document.Translation(Update("ja", 1, 0, "middle")));
        for (var sequence = 5001; sequence <= 10_000; sequence++) document.Transcript(new Transcript("system", sequence, "line", true));

        Assert.True(document.Translation(Update("ja", 1, 1, "changed")));
        var history = document.History;
        Assert.Equal(10_000, history.Length);
        Assert.Equal("[ja] changed", history[4999]);
        Assert.DoesNotContain("[ja] middle", history);
        // The en line for sequence 0 was dropped, and its key with it, so a newer revision is
        // refused instead of being appended.
        Assert.False(document.Translation(Update("en", 0, 1, "first again")));
    }

    [Fact]
    public void AFailureBlocksOlderRevisionsUntilANewerTranslationClearsIt()
    {
        var document = new CaptionDocument("complete", ["en"]);
        // A failure at revision 3 blocks revision 2, whether it comes as a failure or as a
        // translation. Failures keeps the pair (sequence, revision) until a translation at
        // revision 3 clears it, after which the same failure is already superseded.
        Assert.True(document.Failure(new TranslationIssue(2, "en", 3)));
        Assert.False(document.Failure(new TranslationIssue(2, "en", 2)));
        Assert.False(document.Translation(Update("en", 2, 2, "late")));
        Assert.Equal((2L, 3L), document.Failures["en"]);
        Assert.True(document.Translation(Update("en", 2, 3, "on time")));
        Assert.Empty(document.Failures);
        Assert.False(document.Failure(new TranslationIssue(2, "en", 3)));
    }
}
