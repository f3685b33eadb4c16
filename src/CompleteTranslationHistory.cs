/*
 * Decides, in "complete" translation mode, whether a translation appends, replaces or removes a
 * line of the caption document's history. It keeps one line per (language, sequence), mirrors
 * the document's line count (AppendUnkeyed counts the lines the document adds itself) and moves
 * the indices along when a line is removed or the oldest lines pass the capacity. A key whose line
 * was dropped is forgotten, and prunedThrough then ignores its later updates, as in CaptionTimeline.
 */
namespace Jalvavel.Subtitle;

internal sealed class CompleteTranslationHistory
{
    public enum Kind { Ignored, Append, Replace, Remove }
    public readonly record struct Change(Kind Kind, int Index);

    /// <summary>
    /// Index is -1 while the key has no line; Revision and Failed are -1 until set.
    /// </summary>
    private sealed class State
    {
        public int Index = -1;
        public long Revision = -1, Failed = -1;
        public bool Complete;
    }

    private static readonly Change Ignored = new(Kind.Ignored, -1);
    private readonly int capacity;
    private readonly Dictionary<(string Language, long Sequence), State> keys = new();
    private readonly Dictionary<string, long> prunedThrough = new(StringComparer.Ordinal);
    private int count;

    public CompleteTranslationHistory(int capacity) => this.capacity = capacity;

    public Change Accept(string language, long sequence, long revision, string text, bool complete)
    {
        var state = Find(language, sequence);
        if (state == null || revision < state.Revision || revision < state.Failed) return Ignored;
        // An equal revision counts only when it turns an incomplete line complete.
        if (revision == state.Revision)
        {
            if (state.Index < 0 || state.Complete || !complete) return Ignored;
            state.Complete = true;
            return new(Kind.Replace, state.Index);
        }

        if (text.Length == 0)
        {
            if (state.Index < 0) return Ignored;
            int removed = state.Index;
            foreach (var other in keys.Values) if (other.Index > removed) other.Index--;
            count--;
            (state.Index, state.Revision, state.Complete) = (-1, revision, complete);
            Forget();
            return new(Kind.Remove, removed);
        }

        (state.Revision, state.Complete) = (revision, complete);
        if (state.Index >= 0) return new(Kind.Replace, state.Index);
        keys[(language, sequence)] = state;
        var change = new Change(Kind.Append, state.Index = count);
        AppendUnkeyed();
        return change;
    }

    /// <summary>
    /// A failure must be newer than the key's revision and no older than its stored failure.
    /// </summary>
    public bool RecordFailure(string language, long sequence, long revision)
    {
        var state = Find(language, sequence);
        if (state == null || revision <= state.Revision || revision < state.Failed) return false;
        state.Failed = revision;
        keys[(language, sequence)] = state;
        Forget();
        return true;
    }

    /// <summary>
    /// Counts a line the document appended itself, then drops the lines past the capacity the way
    /// the document drops them.
    /// </summary>
    public void AppendUnkeyed()
    {
        count++;
        if (count <= capacity) return;
        int dropped = count - capacity;
        count = capacity;
        foreach (var (key, state) in keys.Where(pair => pair.Value.Index >= 0).ToArray())
        {
            state.Index -= dropped;
            if (state.Index < 0) Prune(key);
        }
    }

    /// <summary>
    /// Returns the key's state, a new one for a key never seen, or null for a forgotten key.
    /// </summary>
    private State? Find(string language, long sequence) =>
        keys.TryGetValue((language, sequence), out var state) ? state
        : sequence <= prunedThrough.GetValueOrDefault(language, -1) ? null : new State();

    /// <summary>
    /// Keeps what is remembered of keys without a line bounded: past twice the capacity, those of
    /// the lowest sequences are forgotten.
    /// </summary>
    private void Forget()
    {
        if (keys.Count <= 2 * capacity) return;
        foreach (var key in keys.Where(pair => pair.Value.Index < 0).Select(pair => pair.Key)
                     .OrderBy(key => key.Sequence).Take(keys.Count - 2 * capacity).ToArray())
            Prune(key);
    }

    private void Prune((string Language, long Sequence) key)
    {
        keys.Remove(key);
        prunedThrough[key.Language] = Math.Max(prunedThrough.GetValueOrDefault(key.Language, -1), key.Sequence);
    }
}
