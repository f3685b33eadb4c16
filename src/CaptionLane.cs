/*
 * One translation lane as the main window's lane list shows it: the target language and that
 * language's caption entries. Assigning Entries raises PropertyChanged, so a lane already on screen
 * redraws when a translation arrives.
 */
using System.ComponentModel;

namespace Jalvavel.Subtitle;

public sealed class CaptionLane(Language language) : INotifyPropertyChanged {
  private IReadOnlyList<CaptionTimeline.Entry> entries = [];

  public event PropertyChangedEventHandler? PropertyChanged;

  public Language Language { get; } = language;

  public IReadOnlyList<CaptionTimeline.Entry> Entries {
    get => entries;
    set { entries = value; PropertyChanged?.Invoke(this, new(nameof(Entries))); }
  }
}
