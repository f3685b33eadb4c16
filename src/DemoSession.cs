/*
 * Plays made-up captions without a connection, for trying the window out. Every caption interval
 * it sends the placeholder sentence in the interface language as a partial transcript (its first
 * half) and then as a final one, followed by a complete translation into each target language.
 * It runs until the token is cancelled and then ends with OperationCanceledException.
 */
namespace Jalvavel.Subtitle;

public static class DemoSession {
  /// <summary>
  /// A caption starts every CaptionMilliseconds; its final follows its partial after
  /// PartialMilliseconds.
  /// </summary>
  internal const int CaptionMilliseconds = 1000, PartialMilliseconds = 400;

  public static async Task RunAsync(IEnumerable<string> targets, Action<Transcript> onTranscript, Action<TranslationUpdate> onTranslation, CancellationToken cancellationToken) {
    var languages = targets.ToArray();
    for (long sequence = 0; ; sequence++) {
      var text = Loc.CaptionPlaceholder(Loc.Language);
      // Rounds the half up and never ends it between the two halves of a surrogate pair.
      var half = (text.Length + 1) / 2;
      if (half < text.Length && char.IsLowSurrogate(text[half])) half++;
      cancellationToken.ThrowIfCancellationRequested();
      onTranscript(new("demo", sequence, text[..half], false));
      await Task.Delay(PartialMilliseconds, cancellationToken);
      cancellationToken.ThrowIfCancellationRequested();
      onTranscript(new("demo", sequence, text, true));
      foreach (var language in languages) {
        cancellationToken.ThrowIfCancellationRequested();
        onTranslation(new("demo", sequence, language, Loc.CaptionPlaceholder(language), true, null));
      }
      await Task.Delay(CaptionMilliseconds - PartialMilliseconds, cancellationToken);
    }
  }
}
