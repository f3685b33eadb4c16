/*
 * Stores one caption entry per sequence number, orders updates by revision, and evicts oldest
 * sequences to stay within entry and character limits. Accept applies text updates, and
 * RecordFailure records failed revisions. Markers remember removals, and failures for sequences
 * that have no entry, so that stale revisions arriving later are ignored. prunedThrough rejects
 * any sequence at or below the highest evicted one.
 */
namespace Jalvavel.Subtitle;

public sealed class CaptionTimeline {
  public enum Change { Inserted, Replaced, Confirmed, Removed, Ignored }
  public sealed record Entry(long Sequence,long Revision,string Text,bool Final);
  private readonly int maximumEntries, maximumCharacters;
  private readonly bool finalIsImmutable;
  private readonly SortedDictionary<long,Entry> entries=new();
  /// <summary>
  /// Removal markers block revisions up to and including theirs. Failure markers (Removal false)
  /// block only lower revisions.
  /// </summary>
  private readonly SortedDictionary<long,(long Revision,bool Removal)> markers=new();
  private readonly Dictionary<long,long> failures=new();
  private long prunedThrough=-1;
  public CaptionTimeline(int maximumEntries=1000,int maximumCharacters=120000,bool finalIsImmutable=false)=>(this.maximumEntries,this.maximumCharacters,this.finalIsImmutable)=(maximumEntries,maximumCharacters,finalIsImmutable);
  public IReadOnlyList<Entry> Entries=>entries.Values.ToArray();
  public int CharacterCount { get; private set; }
  public Entry? Find(long sequence)=>entries.GetValueOrDefault(sequence);
  /// <summary>
  /// Returns -1 when the sequence has no entry, marker or failure.
  /// </summary>
  public long LatestRevision(long sequence)=>Math.Max(Find(sequence)?.Revision??-1,Math.Max(markers.TryGetValue(sequence,out var marker)?marker.Revision:-1,failures.GetValueOrDefault(sequence,-1)));
  /// <summary>
  /// A failure must be newer than the entry's revision. For example, with an entry at revision 2,
  /// revision 2 is refused and revision 3 is stored.
  /// </summary>
  public bool RecordFailure(long sequence,long revision) { var current=Find(sequence); if (sequence<0||revision<0||(finalIsImmutable&&current?.Final==true)||(current==null&&sequence<=prunedThrough)||revision<=(current?.Revision??-1)||(markers.TryGetValue(sequence,out var marker)&&(marker.Removal?revision<=marker.Revision:revision<marker.Revision))||revision<failures.GetValueOrDefault(sequence,-1))return false; if (current!=null)failures[sequence]=revision; else {markers[sequence]=(revision,false);TrimMarkers();} return true; }
  public Change Accept(long sequence,long revision,string text,bool final) {
    var current=Find(sequence);
    if (sequence<0||revision<0||revision<failures.GetValueOrDefault(sequence,-1)||(markers.TryGetValue(sequence,out var marker)&& (marker.Removal?revision<=marker.Revision:revision<marker.Revision)))return Change.Ignored;
    // An equal revision can only mark a non-final entry final, and its text is ignored.
    if (current!=null) { if (finalIsImmutable && current.Final) return Change.Ignored; if (revision<current.Revision) return Change.Ignored; if (revision==current.Revision) { if (!final||current.Final) return Change.Ignored; entries[sequence]=current with{Final=true}; return Change.Confirmed; } }
    else if (sequence<=prunedThrough) return Change.Ignored;
    // Empty text deletes the entry and leaves a removal marker. It returns Confirmed when there
    // was nothing to delete.
    if (text.Length==0) { failures.Remove(sequence); if (current!=null){CharacterCount-=current.Text.Length;entries.Remove(sequence);} markers[sequence]=(revision,true);TrimMarkers();return current==null?Change.Confirmed:Change.Removed; }
    int cap=Math.Clamp(maximumCharacters,1,1000000); var stored=text;
    // Keeps the last cap-1 characters after an ellipsis: with cap 5 and 8 characters, start is 4
    // and the stored text has 5 characters. One more character is skipped so a surrogate pair is
    // never split.
    if(text.Length>cap){int start=text.Length-cap+1; if(start<text.Length&&char.IsLowSurrogate(text[start])&&start>0&&char.IsHighSurrogate(text[start-1])) start++; stored="…"+text[start..];}
    entries[sequence]=new(sequence,revision,stored,final); CharacterCount+=stored.Length-(current?.Text.Length??0); markers.Remove(sequence); failures.Remove(sequence);
    while(entries.Count>Math.Clamp(maximumEntries,1,10000)||CharacterCount>cap) { var oldest=entries.First(); entries.Remove(oldest.Key); failures.Remove(oldest.Key); CharacterCount-=oldest.Value.Text.Length; prunedThrough=Math.Max(prunedThrough,oldest.Key); }
    // Markers at or below prunedThrough are already covered by that check.
    foreach(var key in markers.Keys.Where(key=>key<=prunedThrough).ToArray())markers.Remove(key);
    return current==null?Change.Inserted:Change.Replaced;
  }
  /// <summary>
  /// Dropping markers raises prunedThrough, so the forgotten sequences stay rejected.
  /// </summary>
  private void TrimMarkers() { while (markers.Count>Math.Clamp(maximumEntries,1,10000)) { var oldest=markers.First(); markers.Remove(oldest.Key); prunedThrough=Math.Max(prunedThrough,oldest.Key); } }
}
