/*
 * Streams captured audio to a realtime captioning WebSocket and turns its JSON replies into
 * caption events. StartAsync connects, sends a start command, runs the receive loop and waits for
 * the server's ready reply before it creates the audio input. Captured chunks pass through a
 * bounded channel to a single sender task, which sends them as binary frames and then a stop
 * command. Fail, StopAsync and DisposeAsync share the cancellation source, the first terminal
 * error and the stopping/disposing flags, so whichever runs first decides how both loops end.
 */
using System.IO;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;

namespace Jalvavel.Subtitle;

public sealed record Transcript(string Source, long Sequence, string Text, bool Final);
public sealed record TranslationUpdate(string Source, long Sequence, string Language, string Text, bool Complete, long? Revision);
public sealed record TranslationIssue(long Sequence, string Language, long? Revision);

public sealed class CaptionSession : IAsyncDisposable {
  private readonly AppSettings settings;
  private readonly ClientWebSocket socket = new();
  private readonly CancellationTokenSource lifetime = new();
  /// <summary>
  /// Holds at most 30 chunks; the capture callback uses TryWrite, so a full queue fails the session
  /// instead of blocking capture.
  /// </summary>
  private readonly Channel<byte[]> audio = Channel.CreateBounded<byte[]>(
    new BoundedChannelOptions(30) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
  /// <summary>
  /// Asynchronous continuations keep StartAsync from resuming inside the receive loop when
  /// TrySetResult or TrySetException runs.
  /// </summary>
  private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
  private readonly string source;
  private readonly Uri endpoint;
  private readonly CaptionDocument captions;
  private AudioInput? input; private Task? sender, receiver;
  private bool stopping, disposing; private Exception? terminalError;
  public event Action<Transcript>? TranscriptReceived;
  public event Action<TranslationUpdate>? TranslationReceived;
  public event Action<TranslationIssue>? TranslationFailed;
  public event Action<string, float>? AudioLevel; public event Action<Exception>? Failed;
  internal event Action<string, int, float>? SourceActivity;
  public IReadOnlyList<string> History => captions.History;
  internal long SentAudioBytes { get; private set; }
  public CaptionSession(AppSettings settings) : this(settings, new Uri((Environment.GetEnvironmentVariable("JALVAVEL_SUBTITLE_API") ?? "https://api.captions.example/app/api/subtitle/").Replace("https://", "wss://").Replace("http://", "ws://") + "live")) { }
  internal CaptionSession(AppSettings settings, Uri endpoint) {
    this.settings=settings.Copy(); this.endpoint=endpoint; captions=new(TranslationMode.Normalize(settings.TranslationMode), settings.Targets); Languages.Validate(settings.Targets);
    // Label attached to every transcript, translation and level event: Both gives "mixed", System
    // gives "system", any other value gives "microphone".
    source=settings.Source==AudioSource.Both?"mixed":settings.Source==AudioSource.System?"system":"microphone";
  }
  /// <summary>
  /// The 20-second limit covers both connecting and the ready reply, and caller cancellation still
  /// applies.
  /// </summary>
  public async Task StartAsync(CancellationToken cancellationToken) {
    if (string.IsNullOrEmpty(settings.SessionToken)) throw new InvalidOperationException("SESSION_EXPIRED");
    using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    timeout.CancelAfter(TimeSpan.FromSeconds(20));
    try {
    socket.Options.SetRequestHeader("Authorization","Bearer "+settings.SessionToken); socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(15);
    await socket.ConnectAsync(endpoint,timeout.Token);
    await SendCommandAsync(new{ type="start", targets=settings.Targets, translationMode=settings.TranslationMode });
    receiver=ReceiveAsync();
    await ready.Task.WaitAsync(timeout.Token);
    // Fail may have recorded an error even though ready completed, so the first error is rethrown
    // here with its stack.
    if (terminalError!=null) ExceptionDispatchInfo.Capture(terminalError).Throw();
    timeout.Token.ThrowIfCancellationRequested();
    input=new(settings);
    // After StopAsync completes the writer, TryWrite would return false, so the stopping check
    // keeps late chunks from being reported as backpressure.
    input.PcmAvailable+=data=>{ if (!stopping && !audio.Writer.TryWrite(data)) Fail(new IOException("AUDIO_BACKPRESSURE")); };
    input.Level+=value=>AudioLevel?.Invoke(source,value);
    input.SourceActivity+=(name,samples,peak)=>SourceActivity?.Invoke(name,samples,peak);
    input.Failed+=Fail; sender=SendAsync(); input.Start();
    } catch (Exception startupError) { var failure=terminalError??startupError; await DisposeAsync(); ExceptionDispatchInfo.Capture(failure).Throw(); throw; }
  }
  private Task SendCommandAsync(object value)=>socket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(value)),WebSocketMessageType.Text,true,lifetime.Token);
  private async Task SendAsync() {
    try {
      // The stop command is sent from this task after the last chunk, so two sends never overlap,
      // because ClientWebSocket allows only one pending send. SentAudioBytes grows only after a
      // send completes.
      await foreach (var bytes in audio.Reader.ReadAllAsync(lifetime.Token)) { await socket.SendAsync(new ArraySegment<byte>(bytes),WebSocketMessageType.Binary,true,lifetime.Token); SentAudioBytes+=bytes.Length; }
      await SendCommandAsync(new{ type="stop" });
    } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { } catch (Exception exception) { Fail(exception); }
  }
  private async Task ReceiveAsync() {
    var buffer=new byte[16*1024];
    try {
      while (!lifetime.IsCancellationRequested) {
        using var message=new MemoryStream(); WebSocketReceiveResult result;
        // Fragments are joined into one message, and a message may grow to 1,000,000 bytes. A
        // close frame counts as a failure even when it arrives mid-message.
        do { result=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),lifetime.Token); if (result.MessageType==WebSocketMessageType.Close) throw new IOException("SUBTITLE_DISCONNECTED"); message.Write(buffer,0,result.Count); if (message.Length>1000000) throw new IOException("RESPONSE_TOO_LARGE"); } while (!result.EndOfMessage);
        // A "complete" message ends the loop normally. Parse errors, missing properties and server
        // errors reach Fail.
        using var json=JsonDocument.Parse(message.ToArray()); if (!HandleMessage(json.RootElement)) return;
      }
    } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { } catch (Exception exception) { Fail(exception); }
  }
  internal bool HandleMessage(JsonElement item) {
    // Unknown types are ignored and return true, so the receive loop keeps running.
    var type=item.GetProperty("type").GetString(); switch(type){
      case "ready": TranslationMode.ValidateReady(item,settings.TranslationMode); ready.TrySetResult(); break;
      case "complete": return false;
      // The exception leaves through ReceiveAsync, which hands it to Fail and ends the session.
      case "error": var code=item.GetProperty("code").GetString(); throw new InvalidOperationException(code);
      // A missing or negative sequence, or a revision that is present but invalid, drops the
      // message silently. An absent revision is passed on as null.
      case "translation_error": { var seq=Integer(item,"sequence"); if (!seq.HasValue||!ValidRevision(item))return true; var issue=new TranslationIssue(seq.Value,item.GetProperty("target").GetString()!,Integer(item,"revision")); if (captions.Failure(issue))TranslationFailed?.Invoke(issue); break; }
      // Only the JSON literal true marks a transcript final. An absent field or any other value
      // counts as not final.
      case "transcript": { var seq=Integer(item,"sequence"); if (!seq.HasValue)return true; var transcript=new Transcript(source,seq.Value,item.GetProperty("text").GetString()!,item.TryGetProperty("final",out var final)&&final.ValueKind==JsonValueKind.True); if (captions.Transcript(transcript))TranscriptReceived?.Invoke(transcript); break; }
      // With no final field, the update is final unless the mode is "complete". If the captions
      // reject it but hold a failure for this target at the same sequence, that failure is raised
      // again with its stored revision.
      case "translation": { var seq=Integer(item,"sequence"); if (!seq.HasValue)return true; if (!ValidRevision(item))return true; var target=item.GetProperty("target").GetString()!; var translation=new TranslationUpdate(source,seq.Value,target,item.GetProperty("text").GetString()!,item.TryGetProperty("final",out var final)?final.ValueKind==JsonValueKind.True:settings.TranslationMode!=TranslationMode.Complete,Integer(item,"revision")); if (captions.Translation(translation))TranslationReceived?.Invoke(translation); else if (captions.Failures.TryGetValue(target,out var failure)&&failure.Sequence==seq.Value)TranslationFailed?.Invoke(new(seq.Value,target,failure.Revision)); break; }
    } return true;
  }
  private static bool ValidRevision(JsonElement item)=>!item.TryGetProperty("revision",out _)||Integer(item,"revision")!=null;
  /// <summary>
  /// Returns null for a missing, non-numeric, fractional, out-of-range or negative value. For
  /// example, 3.5 and -1 both give null.
  /// </summary>
  private static long? Integer(JsonElement item,string name)=>item.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out var number)&&number>=0?number:null;
  /// <summary>
  /// Only the first error is kept, and it also faults the ready wait. Cancelling lifetime stops
  /// both loops, and Failed stays silent during an orderly stop.
  /// </summary>
  private void Fail(Exception error) { if (disposing) return; Interlocked.CompareExchange(ref terminalError,error,null); ready.TrySetException(terminalError!); input?.Dispose(); lifetime.Cancel(); if (!stopping) Failed?.Invoke(error); }
  /// <summary>
  /// Completing the writer lets the sender drain queued audio and send stop. The receiver then gets
  /// up to 20 seconds for the server's complete message, and a timeout still ends in disposal.
  /// </summary>
  public async Task StopAsync() { if (disposing) return; stopping=true; input?.Dispose(); audio.Writer.TryComplete(); try { if (sender!=null) await sender.WaitAsync(TimeSpan.FromSeconds(4)); if (receiver!=null) await receiver.WaitAsync(TimeSpan.FromSeconds(20)); } finally { await DisposeAsync(); } }
  /// <summary>
  /// Abort unblocks pending socket calls so both loops can be awaited. The socket and token source
  /// are disposed only after both loops have exited.
  /// </summary>
  public async ValueTask DisposeAsync() { if (disposing) return; disposing=stopping=true; input?.Dispose(); lifetime.Cancel(); audio.Writer.TryComplete(); socket.Abort(); foreach (var task in new[]{sender,receiver}) if (task!=null) try{await task;}catch{} socket.Dispose(); lifetime.Dispose(); }
}
