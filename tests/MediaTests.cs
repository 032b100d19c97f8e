using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using Concentus;
using Concentus.Enums;

namespace ValdaLia.Tests;

// Sound, the microphone, the remote screen's pictures and the screens they come from, through the
// real classes and the device stand-ins. One class, so the static test hooks are set one at a time.
[Collection("static switches")]
public class MediaTests
{
    static short[] Ticks(int count, int first)
    {
        // 480 samples a tick, all holding first plus the tick's index: Ticks(4, 9) holds 9, 10,
        // 11, 12.
        var pcm = new short[count * 480];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(first + i / 480);
        return pcm;
    }

    static bool Wait(Func<bool> done, int ms = 3000)
    {
        // False once ms pass with done still false.
        for (var sw = Stopwatch.StartNew(); !done(); Thread.Sleep(5)) if (sw.ElapsedMilliseconds > ms) return false;
        return true;
    }

    [Fact]
    public void ThePlayerPlaysInOrderAtItsPaceDropsWhatIsLateAndCountsStarving()
    {
        var played = new ConcurrentQueue<short>();
        // RideOut off, so a starved spell is counted instead of ridden out.
        using var player = new Player("-", _ => { }) { RideOut = false };
        // Every pushed tick is non-zero, so zero ticks are left out as not the test's.
        Wasapi.TestPlayed = (from, tick) => { if (from == player && tick[0] != 0) played.Enqueue(tick[0]); };
        try
        {
            var sw = Stopwatch.StartNew();
            // Ticks 0 to 11 as three packets, the middle one last; tick n holds n + 1.
            player.Push(0, Ticks(4, 1), 4, false, Player.Now);
            // Sent out of order; played in order.
            player.Push(8, Ticks(4, 9), 4, false, Player.Now);
            player.Push(4, Ticks(4, 5), 4, false, Player.Now);
            Assert.True(Wait(() => played.Count == 12));
            // 12 ticks of 5 ms are 60 ms; 55 allows for timer slack.
            Assert.True(sw.ElapsedMilliseconds >= 55, sw.ElapsedMilliseconds + " ms for 60 ms of sound");
            Assert.Equal(Enumerable.Range(1, 12).Select(n => (short)n), played);

            // Starved for 200 ms, it stops counting and waits; what comes for a tick played is late.
            Thread.Sleep(400);
            // Ticks from 2 on have already played, so these are late.
            player.Push(2, Ticks(4, 100), 4, false, Player.Now);
            player.CountLate(3);
            // 52 ticks are the 12 played and 40 starved (200 ms of 5 ms ticks); 7 late are the 4
            // just pushed and the 3 counted.
            Assert.Equal((52, 40, 7), player.TakeStats());
            Assert.Equal(12, played.Count);
        }
        finally { Wasapi.TestPlayed = null; }
    }

    [Fact]
    public void APlayerRidingOutAStarvedSpellLosesNothingAndAnUnknownDeviceIsSaid()
    {
        var played = new ConcurrentQueue<short>();
        using var player = new Player("-", _ => { });
        Wasapi.TestPlayed = (from, tick) => { if (from == player && tick[0] != 0) played.Enqueue(tick[0]); };
        try
        {
            player.Push(0, Ticks(4, 1), 4, false, Player.Now);
            Assert.True(Wait(() => played.Count == 4));
            Thread.Sleep(50);
            player.Push(4, Ticks(4, 5), 4, false, Player.Now);
            Assert.True(Wait(() => played.Count == 8));
            Assert.Equal(Enumerable.Range(1, 8).Select(n => (short)n), played);
            var (ticks, under, late) = player.TakeStats();
            // The 50 ms gap is about 10 starved ticks; at least 5 allows for slack, and every
            // starved tick is counted in ticks too.
            Assert.True(under >= 5 && ticks == 8 + under && late == 0, (ticks, under, late).ToString());
        }
        finally { Wasapi.TestPlayed = null; }

        string? told = null;
        // A device by a name not there is reported through the callback, not thrown.
        using var nowhere = new Player("speakers that are not there", m => told = m);
        nowhere.Push(0, Ticks(1, 1), 1, false, Player.Now);
        Assert.Contains("not connected", told);
    }

    [Fact]
    public void TheMicrophoneIsHeardInOrderFromOpusPackets()
    {
        var enc = OpusCodecFactory.CreateEncoder(48000, 2, OpusApplication.OPUS_APPLICATION_VOIP);
        enc.Bitrate = Protocol.OpusSteps[4];
        var heard = new ConcurrentQueue<(uint, int)>();
        int loud = 0;
        MicIn.TestHeard = (seq, ticks) => heard.Enqueue((seq, ticks));
        Wasapi.TestPlayed = (_, tick) => { if (tick.Any(s => Math.Abs((int)s) > 1000)) Interlocked.Increment(ref loud); };
        using var mic = new MicIn(() => "-", _ => { });
        try
        {
            // 20 ms packets (4 ticks) of a 440 Hz tone. Packet 5 is lost, and comes after packet 8.
            var pcm = new short[960 * 2];
            var packets = new List<byte[]>();
            for (int p = 0; p < 10; p++)
            {
                for (int i = 0; i < 960; i++)
                    pcm[2 * i] = pcm[2 * i + 1] = (short)(Math.Sin(2 * Math.PI * 440 * (p * 960 + i) / 48000) * 12000);
                var opus = new byte[1500];
                // Only the bytes the encoder wrote are kept.
                packets.Add(opus[..enc.Encode(pcm, 960, opus, opus.Length)]);
            }
            foreach (int p in new[] { 0, 1, 2, 3, 4, 6, 7, 8, 5, 9 })
            {
                // Each 20 ms packet moves the sequence on by four ticks.
                mic.Push((uint)(1000 + p * 4), 4, packets[p], _ => { });
                Thread.Sleep(20);
            }
            Assert.True(mic.Playing);
            // Packet 5, coming after 8, is dropped and never heard.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 6, 7, 8, 9 }.Select(p => ((uint)(1000 + p * 4), 4)), heard);
            // At least 20 ticks louder than 1000 show the tone was decoded and played.
            Assert.True(Wait(() => Volatile.Read(ref loud) >= 20), loud + " ticks of the tone played");
        }
        finally { MicIn.TestHeard = null; Wasapi.TestPlayed = null; }
    }

    /// <summary>
    /// NV12 is pitch × rows of luma plus pitch × half the rows (rounded up) of chroma: 1920 × 1080
    /// × 1.5 = 3,110,400, and 1081 rows give 1920 × (1081 + 541) = 3,114,240. A pitch under the
    /// width or rows under the height never fits, and the sums must not overflow.
    /// </summary>
    [Theory]
    [InlineData(3_110_400L, 1920, 1080, true)]
    [InlineData(3_110_399L, 1920, 1080, false)]
    [InlineData(3_342_336L, 2048, 1088, true)]
    [InlineData(3_342_335L, 2048, 1088, false)]
    [InlineData(1L << 40, 0, 1080, false)]
    [InlineData(1L << 40, -1920, 1080, false)]
    [InlineData(1L << 40, 1919, 1080, false)]
    [InlineData(1L << 40, 1920, 1079, false)]
    [InlineData((long)int.MaxValue, int.MaxValue, 65535, false)]
    [InlineData(long.MaxValue, int.MaxValue, int.MaxValue, true)]
    [InlineData(3_114_239L, 1920, 1081, false)]
    [InlineData(3_114_240L, 1920, 1081, true)]
    public void AnNv12BufferFitsOnlyWhenEveryRowItIsReadAsIsInIt(long bytes, int pitch, int rows, bool fits) =>
        Assert.Equal(fits, Mf.Nv12Fits(bytes, pitch, rows, 1920, 1080));

    [Fact]
    public void AScreenSentAsAStillPictureShowsItsColours()
    {
        var screens = new TestScreens();
        using var canvas = new VideoCanvas();
        foreach (var s in screens.All)
        {
            var still = VideoCanvas.Still(s.Take(0));
            // One per 64 rows, rounded up: 1080 rows give 17.
            Assert.Equal((s.Height + 63) / 64, canvas.Apply(still, 0));
            foreach (var (x, y) in new[] { (0, 0), (s.Width - 1, s.Height - 1), (s.SquareX + 5, s.SquareY + 5), (s.Width / 2, s.Height - 3) })
                Assert.True(TestScreen.Near(s.At(x, y), canvas.At(x, y), 1), $"{x},{y} of {s.Width}x{s.Height}: {canvas.At(x, y)}");
        }
        var last = screens.All[^1];
        // The same bytes as a change apply to that picture, and not to one of another size.
        var change = VideoCanvas.Still(last.Take(0));
        change[5] = 0;
        Assert.Equal(8, canvas.Apply(change, 0));
        var first = VideoCanvas.Still(screens.All[0].Take(0));
        first[5] = 0;
        // -1 when the change is for a picture of another size.
        Assert.Equal(-1, canvas.Apply(first, 0));
        Assert.True(TestScreen.Near(last.At(30, 30), canvas.At(30, 30), 1));
    }

    static byte[] OneRectangle(int length, byte[]? png = null)
    {
        var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // A 64 by 64 picture with one 64 by 64 rectangle at 0,0, its declared length written
        // before its bytes.
        w.Write((byte)1); w.Write((ushort)64); w.Write((ushort)64); w.Write((byte)1); w.Write((ushort)1);
        w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)64); w.Write((ushort)64); w.Write(length);
        w.Write(png ?? new byte[16]);
        return ms.ToArray();
    }

    [Fact]
    public void APictureTooBigDamagedOrInVideoIsNotTaken()
    {
        using var canvas = new VideoCanvas();
        // 1 << 25 is 33,554,432; one byte over is "too big", while exactly that is refused for
        // another reason.
        var e = Assert.Throws<InvalidDataException>(() => canvas.Apply(OneRectangle((1 << 25) + 1), 0));
        Assert.Contains("too big", e.Message);
        Assert.DoesNotContain("too big", Assert.Throws<InvalidDataException>(() => canvas.Apply(OneRectangle(1 << 25), 0)).Message);
        // Sixteen zero bytes are no picture: -1, with no exception.
        Assert.Equal(-1, canvas.Apply(OneRectangle(16), 0));
        Assert.Equal(-1, canvas.Apply(new byte[5], 5, 0));

        Assert.False(canvas.CannotDecode);
        byte[] video = [2, 64, 0, 64, 0, 1, 0, 0, 0, 1, 0x67];
        Assert.True(canvas.Apply(video, 0, video.Length) < 0);
        // Video that cannot be decoded is marked, not thrown.
        Assert.True(canvas.CannotDecode);
    }

    [Fact]
    public void ScreenSourceGivesTheTestScreensHere()
    {
        var test = new TestScreens();
        using var source = new ScreenSource();
        Assert.Equal(test.Screens(), source.Screens());
        var f = source.Take(0, 1, 0, out bool changed);
        Assert.True(changed);
        Assert.Equal(test.All[1].Take(0).Pixels, f!.Pixels);
        // An unchanged screen gives back the same frame object.
        Assert.Same(f, source.Take(0, 1, 0, out changed));
        Assert.False(changed);

        var small = source.Take(320, 7, 0, out _);
        Assert.Equal((320, 180), (small!.Width, small.Height));
        // Pixel (100, 90) of a 320-wide picture, four bytes each, in blue, green, red order.
        int i = (90 * 320 + 100) * 4;
        var want = test.All[0].At(201, 181);
        Assert.True(TestScreen.Near(want, Color.FromArgb(small.Pixels[i + 2], small.Pixels[i + 1], small.Pixels[i]), 1));
    }
}
