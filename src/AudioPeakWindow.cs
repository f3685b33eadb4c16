/*
 * Reports the highest level added within the last 1000 units of now. Add drops earlier entries no
 * louder than the new one, so levels fall from first to last and Read returns the first one still
 * in the window.
 */
namespace Jalvavel.Subtitle;

internal sealed class AudioPeakWindow
{
    private readonly LinkedList<(long At, float Level)> peaks = new();

    public void Add(float level, long now)
    {
        Prune(now);
        level = float.IsFinite(level) ? Math.Clamp(level, 0, 1) : 0;
        while (peaks.Last is { Value.Level: var oldLevel } && oldLevel <= level)
        {
            peaks.RemoveLast();
        }

        peaks.AddLast((now, level));
    }

    public float Read(long now)
    {
        Prune(now);
        return peaks.First?.Value.Level ?? 0;
    }

    public void Clear() => peaks.Clear();

    private void Prune(long now)
    {
        // Entries are removed once they are 1000 or more older than now.
        while (peaks.First is { Value.At: var oldest } && now - oldest >= 1000)
        {
            peaks.RemoveFirst();
        }
    }

    public static double Decibels(float level) =>
        level > 0 ? 20 * Math.Log10(Math.Min(1, level)) : double.NegativeInfinity;
}
