/*
 * Captures system audio (WASAPI loopback of an output), the microphone or both, and turns it into
 * the stream format: 16 kHz, 16-bit little-endian mono PCM in 100 ms chunks. Each capture writes
 * its own format into a buffer; a chain of NAudio sample providers downmixes it to mono and
 * resamples it to 16 kHz, and the chunks from both captures are summed and clipped. Chunks are cut
 * only from audio already captured, so they never come faster than real time.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Jalvavel.Subtitle;

internal sealed class AudioInput : IDisposable
{
    private const int Rate = 16000, ChunkSamples = Rate / 10;
    private readonly Feed[] feeds;
    /// <summary>
    /// Guards the buffers and the event calls, so chunks keep their order when two captures deliver
    /// on their own threads. Handlers therefore must not block.
    /// </summary>
    private readonly object gate = new();
    private readonly float[] part = new float[ChunkSamples];
    private volatile bool disposed;

    public event Action<byte[]>? PcmAvailable;
    public event Action<float>? Level;
    /// <summary>Source name, sample frames and peak of each buffer a capture delivers.</summary>
    public event Action<string, int, float>? SourceActivity;
    public event Action<Exception>? Failed;

    public AudioInput(AppSettings settings)
    {
        using var enumerator = new MMDeviceEnumerator();
        var created = new List<Feed>();
        try
        {
            if (settings.Source != AudioSource.Microphone)
            {
                created.Add(new("system", new WasapiLoopbackCapture(Open(enumerator, settings.OutputId, DataFlow.Render))));
            }

            if (settings.Source != AudioSource.System)
            {
                created.Add(new("microphone", new WasapiCapture(Open(enumerator, settings.MicrophoneId, DataFlow.Capture))));
            }
        }
        catch
        {
            foreach (var feed in created) feed.Capture.Dispose();
            throw;
        }

        feeds = [.. created];
        foreach (var feed in feeds)
        {
            feed.Capture.DataAvailable += (_, e) => Capture(feed, e);
            feed.Capture.RecordingStopped += (_, e) => { if (e.Exception != null && !disposed) Failed?.Invoke(e.Exception); };
        }
    }

    public void Start()
    {
        lock (gate)
        {
            if (disposed) return;
            foreach (var feed in feeds) feed.Capture.StartRecording();
        }
    }

    /// <summary>
    /// WasapiCapture.Dispose joins its capture thread, and this may run on that thread (a handler
    /// failing the session) or while it waits for the gate, so the captures are disposed on the
    /// thread pool. No event is raised once this returns, except by a handler calling it mid-event.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }

        Task.Run(() => { foreach (var feed in feeds) feed.Capture.Dispose(); });
    }

    /// <summary>
    /// A saved endpoint that is gone, disabled or unplugged gives way to the default endpoint.
    /// </summary>
    private static MMDevice Open(MMDeviceEnumerator enumerator, string id, DataFlow flow)
    {
        if (id != "")
        {
            try
            {
                var device = enumerator.GetDevice(id);
                if (device.State == DeviceState.Active && device.DataFlow == flow) return device;
            }
            catch (COMException)
            {
            }
        }

        return enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
    }

    private void Capture(Feed feed, WaveInEventArgs e)
    {
        // WasapiCapture also reports empty buffers on every poll, e.g. loopback while nothing plays.
        if (e.BytesRecorded == 0) return;
        var format = feed.Buffer.WaveFormat;
        var samples = new float[e.BytesRecorded / format.BlockAlign * format.Channels];
        var read = new RawSourceWaveStream(e.Buffer, 0, e.BytesRecorded, format).ToSampleProvider().Read(samples, 0, samples.Length);
        lock (gate)
        {
            if (disposed) return;
            SourceActivity?.Invoke(feed.Name, e.BytesRecorded / format.BlockAlign, Peak(samples.AsSpan(0, read)));
            feed.Buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            // A chunk waits until every capture holds one, but loopback delivers nothing while
            // nothing plays, so once any capture holds two the others are read as they are and
            // padded with silence by their buffers.
            while (!disposed && (feeds.All(f => f.Holds(1)) || feeds.Any(f => f.Holds(2))))
            {
                var mix = new float[ChunkSamples];
                var count = 0;
                foreach (var source in feeds)
                {
                    var got = source.Output.Read(part, 0, ChunkSamples);
                    for (var i = 0; i < got; i++) mix[i] += part[i];
                    count = Math.Max(count, got);
                }

                if (count == 0) break;
                Level?.Invoke(Peak(mix.AsSpan(0, count)));
                PcmAvailable?.Invoke(Pcm16(mix.AsSpan(0, count)));
            }
        }
    }

    private static float Clip(float sample) => float.IsNaN(sample) ? 0 : Math.Clamp(sample, -1f, 1f);

    private static float Peak(ReadOnlySpan<float> samples)
    {
        var peak = 0f;
        foreach (var sample in samples) peak = Math.Max(peak, Math.Abs(Clip(sample)));
        return peak;
    }

    private static byte[] Pcm16(ReadOnlySpan<float> samples)
    {
        var pcm = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)MathF.Round(Clip(samples[i]) * short.MaxValue));
        }

        return pcm;
    }

    private sealed class Feed
    {
        public Feed(string name, WasapiCapture capture)
        {
            Name = name;
            Capture = capture;
            Buffer = new(capture.WaveFormat);
            var samples = Buffer.ToSampleProvider();
            Output = new WdlResamplingSampleProvider(samples.WaveFormat.Channels == 1 ? samples : new Downmix(samples), Rate);
        }

        public string Name { get; }
        public WasapiCapture Capture { get; }
        /// <summary>Pads reads with silence when it runs short (ReadFully).</summary>
        public BufferedWaveProvider Buffer { get; }
        /// <summary>16 kHz mono float.</summary>
        public ISampleProvider Output { get; }

        /// <summary>
        /// 10 ms beyond the chunks covers what the resampler reads ahead.
        /// </summary>
        public bool Holds(int chunks) =>
            Buffer.BufferedBytes >= (long)Buffer.WaveFormat.AverageBytesPerSecond * (chunks * 100 + 10) / 1000;
    }

    /// <summary>
    /// Averages all channels: NAudio's ToMono takes stereo only, and loopback of a surround (e.g. a
    /// 7.1 headset) output has more.
    /// </summary>
    private sealed class Downmix(ISampleProvider source) : ISampleProvider
    {
        private readonly int channels = source.WaveFormat.Channels;
        private float[] frames = [];

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            if (frames.Length < count * channels) frames = new float[count * channels];
            var read = source.Read(frames, 0, count * channels) / channels;
            for (var i = 0; i < read; i++)
            {
                var sum = 0f;
                for (var c = 0; c < channels; c++) sum += frames[i * channels + c];
                buffer[offset + i] = sum / channels;
            }

            return read;
        }
    }
}
