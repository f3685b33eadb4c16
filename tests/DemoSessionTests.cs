/*
 * Runs the demo for a few captions into a realtime document, joined the way MainWindow.StartDemo
 * joins it, and checks what reached the timelines and that cancelling ends it quietly.
 */

namespace Jalvavel.Subtitle.Tests;

[Collection("Loc")]
public class DemoSessionTests {
  [Fact]
  public async Task PlaysCaptionsUntilCancelled() {
    string[] targets = ["en", "fr"];
    var document = new CaptionDocument("realtime", targets);
    var callbacks = 0;
    using var stop = new CancellationTokenSource();
    var run = DemoSession.RunAsync(targets,
      transcript => { Interlocked.Increment(ref callbacks); document.Transcript(transcript); },
      update => { Interlocked.Increment(ref callbacks); document.Translation(update); },
      stop.Token);

    // Two captions give a partial, a final and two translations each; a busy machine may take
    // longer than their two intervals.
    for (var waited = 0; Volatile.Read(ref callbacks) < 8 && waited < 20000; waited += 50) await Task.Delay(50);
    stop.Cancel();
    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    var seen = Volatile.Read(ref callbacks);
    await Task.Delay(DemoSession.CaptionMilliseconds + 200);
    Assert.Equal(seen, Volatile.Read(ref callbacks));

    var original = document.Original.Entries;
    Assert.True(original.Count(entry => entry.Final) >= 2);
    Assert.All(original.Where(entry => entry.Final), entry => Assert.Equal(Loc.CaptionPlaceholder(Loc.Language), entry.Text));
    foreach (var target in targets) {
      var lane = document.Translations[target].Entries;
      Assert.True(lane.Count >= 2);
      Assert.All(lane, entry => Assert.Equal(Loc.CaptionPlaceholder(target), entry.Text));
    }
  }
}
