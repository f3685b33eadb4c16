/*
 * Tests AudioPeakWindow: Read gives the highest level added within the last 1000 units and drops it
 * after that, a louder level displaces earlier quieter ones, input is clamped to 0..1, and Decibels
 * maps 1 to 0 dB and 0 to negative infinity.
 */
namespace Jalvavel.Subtitle.Tests;

public class AudioPeakWindowTests
{
    [Fact]
    public void ReadGivesThePeakOfTheLastThousandUnits()
    {
        var window = new AudioPeakWindow();
        window.Add(0.8f, 0);
        window.Add(0.2f, 100);
        window.Add(0.4f, 200);
        Assert.Equal(0.8f, window.Read(999));
        Assert.Equal(0.4f, window.Read(1000));
        Assert.Equal(0f, window.Read(1200));

        window.Add(float.NaN, 2000);
        Assert.Equal(0f, window.Read(2000));
        window.Add(3f, 2000);
        Assert.Equal(1f, window.Read(2000));
    }

    [Fact]
    public void DecibelsOfSilenceIsNegativeInfinity()
    {
        Assert.Equal(double.NegativeInfinity, AudioPeakWindow.Decibels(0));
        Assert.Equal(0, AudioPeakWindow.Decibels(1));
        Assert.Equal(-20, AudioPeakWindow.Decibels(0.1f), 3);
    }
}
