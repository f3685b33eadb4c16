/*
 * Tests CaptionTimeline: revision ordering (older revisions ignored, an equal revision only confirms,
 * empty text removes and blocks that revision, failures block older revisions), immutable final
 * entries, eviction by entry count and by characters with evicted sequences staying rejected, and
 * truncation that keeps the text's end after "…" without splitting a surrogate pair.
 */
namespace Jalvavel.Subtitle.Tests;

using Change = CaptionTimeline.Change;

public class CaptionTimelineTests
{
    [Fact]
    public void AcceptOrdersUpdatesByRevision()
    {
        var timeline = new CaptionTimeline();
        // A default timeline does not make final entries immutable. At an equal revision,
        // different text is ignored unless the update is final, which only confirms: the entry
        // keeps "a" and gains Final.
        Assert.Equal(Change.Inserted, timeline.Accept(1, 1, "a", false));
        Assert.Equal(Change.Ignored, timeline.Accept(1, 0, "old", false));
        Assert.Equal(Change.Ignored, timeline.Accept(1, 1, "other", false));
        Assert.Equal(Change.Confirmed, timeline.Accept(1, 1, "other", true));
        Assert.Equal(new CaptionTimeline.Entry(1, 1, "a", true), timeline.Find(1));
        // A higher revision replaces even a final entry here, because this timeline allows it.
        Assert.Equal(Change.Replaced, timeline.Accept(1, 2, "ab", true));
        // Empty text removes the entry and its characters, but revision 3 stays recorded. A late
        // revision 3 is then ignored, while revision 4 inserts.
        Assert.Equal(Change.Removed, timeline.Accept(1, 3, "", false));
        Assert.Null(timeline.Find(1));
        Assert.Equal(0, timeline.CharacterCount);
        Assert.Equal(Change.Ignored, timeline.Accept(1, 3, "late", false));
        Assert.Equal(Change.Inserted, timeline.Accept(1, 4, "again", false));

        // A failure at revision 4 adds nothing, since that revision was already accepted. One at
        // revision 5 raises LatestRevision to 5 and blocks revision 4. A sequence never seen
        // reports -1.
        Assert.False(timeline.RecordFailure(1, 4));
        Assert.True(timeline.RecordFailure(1, 5));
        Assert.Equal(5, timeline.LatestRevision(1));
        Assert.Equal(Change.Ignored, timeline.Accept(1, 4, "stale", false));
        Assert.Equal(-1, timeline.LatestRevision(9));
    }

    [Fact]
    public void FinalEntriesAreImmutableOnlyWhenRequested()
    {
        // Once an entry is final on an immutable timeline, it takes neither a newer revision nor a
        // failure.
        var immutable = new CaptionTimeline(finalIsImmutable: true);
        immutable.Accept(1, 0, "a", true);
        Assert.Equal(Change.Ignored, immutable.Accept(1, 1, "b", false));
        Assert.False(immutable.RecordFailure(1, 1));
        var mutable = new CaptionTimeline();
        mutable.Accept(1, 0, "a", true);
        Assert.Equal(Change.Replaced, mutable.Accept(1, 1, "b", false));
    }

    [Fact]
    public void EvictsOldestByEntriesAndCharactersAndIgnoresThemLater()
    {
        // With room for two entries, inserting sequence 3 evicts sequence 1. Sequence 1 then stays
        // rejected, while sequence 2 can still be replaced.
        var byCount = new CaptionTimeline(maximumEntries: 2);
        byCount.Accept(1, 0, "a", false);
        byCount.Accept(2, 0, "b", false);
        byCount.Accept(3, 0, "c", false);
        Assert.Equal([2L, 3L], byCount.Entries.Select(e => e.Sequence));
        Assert.Equal(Change.Ignored, byCount.Accept(1, 1, "a2", false));
        Assert.False(byCount.RecordFailure(1, 1));
        Assert.Equal(Change.Replaced, byCount.Accept(2, 1, "b2", false));

        // "abc" plus "def" is 3 + 3 = 6 characters, over the limit of 5, so the older entry is
        // evicted and 3 remain.
        var byCharacters = new CaptionTimeline(maximumCharacters: 5);
        byCharacters.Accept(1, 0, "abc", false);
        byCharacters.Accept(2, 0, "def", false);
        Assert.Equal([2L], byCharacters.Entries.Select(e => e.Sequence));
        Assert.Equal(3, byCharacters.CharacterCount);
        Assert.Equal(Change.Ignored, byCharacters.Accept(1, 1, "x", false));
    }

    [Fact]
    public void TruncationKeepsTheEndWithoutSplittingSurrogatePairs()
    {
        // "abcdefgh" has 8 characters, over the limit of 5. Its last 4 are kept after "…", which
        // gives 5.
        var timeline = new CaptionTimeline(maximumCharacters: 5);
        timeline.Accept(1, 0, "abcdefgh", false);
        Assert.Equal("…efgh", timeline.Find(1)!.Text);
        Assert.Equal(5, timeline.CharacterCount);
        // "abc\U0001F600xyz" is 8 UTF-16 units. Its last 4 would begin with the emoji's low
        // surrogate, so that half is dropped and "…xyz" is left.
        timeline.Accept(2, 0, "abc\U0001F600xyz", false);
        Assert.Equal("…xyz", timeline.Find(2)!.Text);
    }
}
