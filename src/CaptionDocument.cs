/*
 * Merges transcript and translation updates into one timeline per language and a shared text
 * history, all under a lock on the document. Each update is checked against its sequence and
 * revision, so stale or repeated input changes nothing and the call returns false. Translations
 * run in two modes: in "complete" mode, CompleteTranslationHistory decides whether each
 * translation appends, replaces or removes a history line. Otherwise, a history line is added
 * whenever a translation is new or changed. Failures keeps the newest failed translation per
 * language until a later translation supersedes it.
 */
namespace Jalvavel.Subtitle;

internal sealed class CaptionDocument
{
    private readonly HashSet<string> targetSet;
    private readonly CompleteTranslationHistory completeHistory;
    private readonly List<string> history;
    private string mode;
    /// <summary>
    /// Starts at -1, meaning no transcript has been accepted yet.
    /// </summary>
    private long newestOriginal;

    public CaptionDocument(string mode, IEnumerable<string> targets)
    {
        this.mode = mode;
        Original = new CaptionTimeline(1000, 120_000, true);
        Translations = new Dictionary<string, CaptionTimeline>();
        Failures = new Dictionary<string, (long, long)>();
        targetSet = targets.ToHashSet();
        completeHistory = new CompleteTranslationHistory(10_000);
        history = [];
        newestOriginal = -1;
    }

    public CaptionTimeline Original { get; }
    public Dictionary<string, CaptionTimeline> Translations { get; }
    public Dictionary<string, (long Sequence, long Revision)> Failures { get; }

    public string[] History
    {
        get
        {
            // Returns a copy taken under the lock, so callers can enumerate it while updates
            // continue.
            lock (this) { return [.. history]; }
        }
    }

    public bool Transcript(Transcript item)
    {
        lock (this)
        {
            CaptionTimeline.Entry? existing = Original.Find(item.Sequence);
            // A sequence that is absent and not newer than the newest accepted one is dropped
            // rather than re-added.
            if (existing == null && item.Sequence <= newestOriginal) return false;

            long previous = Original.LatestRevision(item.Sequence);
            // Unchanged text keeps the current revision, at least 0; changed or new text moves to
            // the next one, e.g. previous 2 becomes 3.
            long revision = existing?.Text == item.Text ? Math.Max(0, previous) : Increment(previous);
            if (Original.Accept(item.Sequence, revision, item.Text, item.Final) == CaptionTimeline.Change.Ignored)
            {
                return false;
            }

            newestOriginal = Math.Max(newestOriginal, item.Sequence);
            // Only the first time a sequence becomes final adds a history line; later final
            // revisions do not.
            if (item.Final && existing?.Final != true)
            {
                AddHistory($"[{DateTimeOffset.Now:HH:mm:ss}] [{item.Source}] {item.Text}");
            }

            return true;
        }
    }

    public bool Translation(TranslationUpdate item)
    {
        lock (this)
        {
            // Rejects languages that were not requested and negative numbers; "complete" mode also
            // requires an explicit revision.
            if (!targetSet.Contains(item.Language)
                || item.Sequence < 0
                || item.Revision is < 0
                || mode == TranslationMode.Complete && item.Revision is null)
            {
                return false;
            }

            CaptionTimeline lane = Lane(item.Language);
            // Without an explicit revision, the revision is derived as for transcripts: same text
            // keeps it, other text increments it.
            long revision = item.Revision ?? (lane.Find(item.Sequence)?.Text == item.Text
                ? Math.Max(0, lane.LatestRevision(item.Sequence))
                : Increment(lane.LatestRevision(item.Sequence)));
            // Rejected text is recorded as a failure at the computed revision and is never stored.
            if (ChineseTranslationGuard.Rejects(item.Language, item.Text))
            {
                Failure(new TranslationIssue(item.Sequence, item.Language, revision));
                return false;
            }

            // History indices returned here refer to the history list. AddHistory informs
            // completeHistory of every line appended outside it.
            if (mode == TranslationMode.Complete)
            {
                CompleteTranslationHistory.Change change = completeHistory.Accept(
                    item.Language, item.Sequence, revision, item.Text, item.Complete);
                switch (change.Kind)
                {
                    case CompleteTranslationHistory.Kind.Ignored: return false;
                    case CompleteTranslationHistory.Kind.Append:
                        AppendHistory("[" + item.Language + "] " + item.Text);
                        break;
                    case CompleteTranslationHistory.Kind.Replace:
                        history[change.Index] = "[" + item.Language + "] " + item.Text;
                        break;
                    case CompleteTranslationHistory.Kind.Remove:
                        history.RemoveAt(change.Index);
                        break;
                }

                // The lane's own result is not checked here; completeHistory has already decided
                // whether the update counts.
                lane.Accept(item.Sequence, revision, item.Text, item.Complete);
            }
            else
            {
                CaptionTimeline.Change change = lane.Accept(item.Sequence, revision, item.Text, item.Complete);
                if (change == CaptionTimeline.Change.Ignored) return false;
                // Empty text and unchanged updates add no history line.
                if (item.Text.Length > 0 && change is CaptionTimeline.Change.Inserted or CaptionTimeline.Change.Replaced)
                {
                    AddHistory("[" + item.Language + "] " + item.Text);
                }
            }

            // A later sequence, or the same sequence at an equal or higher revision, clears the
            // failure. With a failure at (5, 2), revision 2 of sequence 5 clears it, but revision
            // 1 does not.
            if (Failures.TryGetValue(item.Language, out var failure)
                && (item.Sequence > failure.Sequence || item.Sequence == failure.Sequence && revision >= failure.Revision))
            {
                Failures.Remove(item.Language);
            }

            return true;
        }
    }

    public bool Failure(TranslationIssue issue)
    {
        lock (this)
        {
            if (!targetSet.Contains(issue.Language)
                || issue.Sequence < 0
                || issue.Revision is < 0
                || mode == TranslationMode.Complete && issue.Revision is null)
            {
                return false;
            }

            CaptionTimeline lane = Lane(issue.Language);
            // Without an explicit revision, the failure takes the next revision after the lane's
            // latest.
            long revision = issue.Revision ?? Increment(lane.LatestRevision(issue.Sequence));
            if (mode == TranslationMode.Complete && !completeHistory.RecordFailure(issue.Language, issue.Sequence, revision))
            {
                return false;
            }

            if (!lane.RecordFailure(issue.Sequence, revision)) return false;
            long latest = lane.Entries.LastOrDefault()?.Sequence ?? -1;
            // Failures only tracks issues at or beyond the lane's last entry, and only if they are
            // newer than the one already stored.
            if (issue.Sequence >= latest
                && (!Failures.TryGetValue(issue.Language, out var failure)
                    || issue.Sequence > failure.Sequence
                    || issue.Sequence == failure.Sequence && revision >= failure.Revision))
            {
                Failures[issue.Language] = (issue.Sequence, revision);
            }

            return true;
        }
    }

    private CaptionTimeline Lane(string target)
    {
        if (!Translations.TryGetValue(target, out CaptionTimeline? lane))
        {
            // Lanes are created on first use for a target language.
            Translations[target] = lane = new CaptionTimeline(1000, 120_000, false);
        }

        return lane;
    }

    private void AddHistory(string text)
    {
        // Keeps completeHistory's count of lines in step with history.
        completeHistory.AppendUnkeyed();
        AppendHistory(text);
    }

    private void AppendHistory(string text)
    {
        history.Add(text);
        // Keeps the newest 10,000 lines; at 10,001 the oldest one is removed.
        if (history.Count > 10_000) history.RemoveRange(0, history.Count - 10_000);
    }

    /// <summary>
    /// Saturates at long.MaxValue instead of overflowing.
    /// </summary>
    private static long Increment(long value) => value >= long.MaxValue ? long.MaxValue : value + 1;
}
