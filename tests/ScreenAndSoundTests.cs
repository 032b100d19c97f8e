namespace ValdaLia.Tests;

public class ScreenAndSoundTests
{
    [Fact]
    public void WhatAHostTellsOfItsScreensComesBackAndJunkIsRefused()
    {
        var told = new ScreenChoice { Screens = new TestScreens().Screens(), Shown = 2, Asked = 2, Gone = true };
        var body = told.Body();
        // Read from offset 1, so the leading byte is not part of the body.
        var back = ScreenChoice.From([132, .. body], 1, body.Length);
        Assert.Equal(told.Screens, back!.Screens);
        Assert.Equal((2, 2, false, true), (back.Shown, back.Asked, back.Refused, back.Gone));
        // One byte short is refused.
        Assert.Null(ScreenChoice.From(body, 0, body.Length - 1));
        body[2] = 3;
        Assert.Null(ScreenChoice.From(body, 0, body.Length));
    }

    [Fact]
    public void ABeepIsMadeAsAskedAndOnlyARealWaveIsRead()
    {
        var (samples, rate) = NvdaSounds.MakeBeep(1000, 100, 100, 0);
        // 100 ms at 44100 Hz is 4410 frames of two channels, 8820 samples; every second sample is
        // silent.
        Assert.Equal((44100, 8820), (rate, samples.Length));
        Assert.All(samples.Where((_, i) => i % 2 == 1), s => Assert.Equal(0, s));
        Assert.True(samples.Max() > 5000);

        // A mono 8-bit file of three samples, with an odd-sized chunk before its data.
        byte[] wav = [.. "RIFF"u8, 0, 0, 0, 0, .. "WAVE"u8, .. "fmt "u8, 16, 0, 0, 0, 1, 0, 1, 0, 0x22, 0x56, 0, 0, 0x22, 0x56, 0, 0, 1, 0, 8, 0,
            .. "junk"u8, 1, 0, 0, 0, 9, 0, .. "data"u8, 3, 0, 0, 0, 128, 255, 0];
        // The junk chunk is one byte long but padded to two, as RIFF chunks are. 8-bit samples are
        // unsigned: 128 reads as 0, 255 as 127 << 8, 0 as -128 << 8, each given to both channels.
        var read = NvdaSounds.ParseWav(wav);
        Assert.Equal(22050, read!.Rate);
        Assert.Equal(new short[] { 0, 0, 127 << 8, 127 << 8, -128 << 8, -128 << 8 }, read.Samples);
        // No fmt or data chunk: null.
        Assert.Null(NvdaSounds.ParseWav("RIFF\0\0\0\0WAVEjunk"u8.ToArray()));
    }
}
