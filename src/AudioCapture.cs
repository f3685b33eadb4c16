/*
 * Lists the active WASAPI endpoints the settings window offers: capture endpoints (microphones) or
 * render endpoints (outputs, captured by loopback), each with its endpoint id and friendly name.
 */
using NAudio.CoreAudioApi;

namespace Jalvavel.Subtitle;

public sealed record AudioDevice(string Id, string Name);

public static class AudioCapture
{
    public static IReadOnlyList<AudioDevice> Devices(bool microphone)
    {
        using var enumerator = new MMDeviceEnumerator();
        var flow = microphone ? DataFlow.Capture : DataFlow.Render;
        return [.. enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active).Select(device => new AudioDevice(device.ID, device.FriendlyName))];
    }
}
