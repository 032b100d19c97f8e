using System.Collections.Concurrent;

namespace ValdaLia.Tests;

// Keys, the microphone, pings and the screen, between a Host and a Client on this machine.
[Collection("static switches")]
public class KeysSoundScreenTests
{
    [Fact]
    public void KeysArriveInOrderTheMicrophoneIsHeardAndPingsComeBack()
    {
        using var identity = HostIdentity.Create();
        using var host = new Host(0, "secret-password", "listen-password", _ => { }, null, identity);
        using var c = Client.Connect("127.0.0.1", host.ListeningPort, "secret-password", new Player("-", _ => { }), _ => { }, new LoginTests.MemoryTrust(), 5000);
        using var l = Client.Connect("127.0.0.1", host.ListeningPort, "listen-password", new Player("-", _ => { }), _ => { }, new LoginTests.MemoryTrust(), 5000);
        var keys = new ConcurrentQueue<(ushort, bool)>();
        var scans = new ConcurrentQueue<Native.Key>();
        var heard = new ConcurrentQueue<uint>();
        Native.KeySink = (vk, scan, up, ext) => { if (scan == 0) keys.Enqueue((vk, up)); else scans.Enqueue(new(vk, scan, up, ext)); return true; };
        MicIn.TestHeard = (seq, ticks) => heard.Enqueue(seq);
        try
        {
            l.SendKey(0x41, 0, false, false);
            for (ushort i = 0; i < 10; i++) { c.SendKey((ushort)(0x30 + i), 0, false, false); c.SendKey((ushort)(0x30 + i), 0, true, false); }
            Assert.True(TunnelTest.Until(() => keys.Count >= 20, 3000));
            Assert.Equal(Enumerable.Range(0, 20).Select(i => ((ushort)(0x30 + i / 2), i % 2 == 1)), keys);

            // Right Ctrl and then A, as the controller's window gets them (WM_KEYDOWN, WM_SYSKEYUP),
            // arrive with their scan codes and whether they are extended; WM_CHAR is no key.
            Assert.Null(Native.KeyOf(0x102, 0x41, 0x1E0001));
            foreach (var (msg, vk, lParam) in new[] { (0x100, 0xA3, 0x11D0001L), (0x105, 0x41, unchecked((long)0xFFFFFFFFC01E0001)) })
                if (Native.KeyOf(msg, vk, (nint)lParam) is { } k) c.SendKey(k.Vk, k.Scan, k.Up, k.Extended);
            Assert.True(TunnelTest.Until(() => scans.Count >= 2, 3000));
            Assert.Equal([new(0xA3, 0x1D, false, true), new Native.Key(0x41, 0x1E, true, false)], scans);

            c.SetMic(true);
            Assert.True(TunnelTest.Until(() => heard.Count >= 10, 5000));
            c.SetMic(false);
            var seqs = heard.ToArray();
            Assert.True(seqs.Zip(seqs.Skip(1)).All(p => p.Second > p.First));

            long before = c.UdpBytesReceived;
            Assert.True(TunnelTest.Until(() => c.LastPingMs >= 0 && c.UdpBytesReceived > before, 3000));
        }
        finally { Native.KeySink = null; MicIn.TestHeard = null; }
    }

    // The controller plays into the very device the host sends from: the host's sound comes out of
    // it, not while text-only mode holds it back, and never goes round again; silence is not sent.
    [Fact]
    public void TheHostsSoundIsPlayedHereButNotItsSilence()
    {
        using var identity = HostIdentity.Create();
        using var host = new Host(0, "secret-password", null, _ => { }, null, identity);
        var player = new Player("", _ => { });
        using var c = Client.Connect("127.0.0.1", host.ListeningPort, "secret-password", player, _ => { }, new LoginTests.MemoryTrust(), 5000);
        int loud = 0;
        Wasapi.TestPlayed = (from, tick) => { if (from == player && tick.Any(s => Math.Abs((int)s) > 1000)) Interlocked.Increment(ref loud); };
        var tone = new short[48000];
        for (int i = 0; i < tone.Length; i++) tone[i] = (short)(Math.Sin(2 * Math.PI * 440 * (i / 2) / 48000) * 12000);
        // Nothing but pongs comes while nothing plays.
        bool Quiet() { long was = c.UdpBytesReceived; Thread.Sleep(1500); return c.UdpBytesReceived - was < 200; }
        try
        {
            Assert.True(TunnelTest.Until(() => c.LastPingMs >= 0, 3000));
            Assert.True(Quiet());

            host.TestHelperConnected = true;
            c.SoundOff = true;
            c.NvdaText = true;
            Assert.True(TunnelTest.Until(() => c.SoundPausedForTest, 3000));
            Wasapi.Play(tone, 48000);
            Thread.Sleep(1000);
            Assert.Equal(0, Volatile.Read(ref loud));

            c.SoundOff = false;
            Wasapi.Play(tone, 48000);
            Assert.True(TunnelTest.Until(() => Volatile.Read(ref loud) >= 40, 5000), loud + " ticks of the tone played");
            Thread.Sleep(500);
            Assert.True(Quiet());
        }
        finally { Wasapi.TestPlayed = null; }
    }

    // The microphone is played into the virtual cable MicIn finds; the device chosen on the host
    // for it is refused in MicIn's words when it is the one whose sound is sent.
    [Fact]
    public void TheMicrophoneGoesIntoTheCableAndNotIntoWhatIsSent()
    {
        using var identity = HostIdentity.Create();
        using var host = new Host(0, "secret-password", null, _ => { }, null, identity);
        var said = new ConcurrentQueue<string>();
        using var c = Client.Connect("127.0.0.1", host.ListeningPort, "secret-password", new Player("-", _ => { }), said.Enqueue, new LoginTests.MemoryTrust(), 5000);
        int loud = 0;
        using var cable = new Wasapi.Loopback(Wasapi.OutputDevices().Single(d => d.Name.Contains("CABLE")).Id,
            f => { if (f.Any(s => Math.Abs((int)s) > 1000)) Interlocked.Increment(ref loud); });
        try
        {
            c.SetMic(true);
            Assert.True(TunnelTest.Until(() => Volatile.Read(ref loud) >= 10, 5000), loud + " frames of the microphone in the cable");
            Assert.Contains(said, s => s.Contains("can use CABLE Output (VB-Audio Virtual Cable) as their microphone"));

            host.MicChosen = Wasapi.DefaultOutputId();
            Assert.True(TunnelTest.Until(() => said.Any(s => s.Contains("Speakers, is also what it sends you")), 5000));
        }
        finally { c.SetMic(false); }
    }

    [Fact]
    public void AWatchedScreenShowsTheHostsPictureAndKeepsItsOneLane()
    {
        using var identity = HostIdentity.Create();
        using var host = new Host(0, "secret-password", null, _ => { }, null, identity);
        using var c = Client.Connect("127.0.0.1", host.ListeningPort, "secret-password", new Player("-", _ => { }), _ => { }, new LoginTests.MemoryTrust(), 5000);
        using var watch = c.WatchScreen()!;
        Assert.True(TunnelTest.Until(() => watch.Pictures > 0 && watch.Screens != null, 10000));
        var screen = new TestScreens().All[0];
        Assert.True(TestScreen.Near(watch.Canvas.At(screen.SquareX + 5, screen.SquareY + 5), screen.At(screen.SquareX + 5, screen.SquareY + 5), 8));
        Assert.True(TestScreen.Near(watch.Canvas.At(320, 300), screen.At(320, 300), 8));
        Assert.Equal(3, watch.Screens!.Screens.Count);

        // Another screen, chosen, is the one shown.
        watch.ChooseScreen(2);
        var other = new TestScreens().All[2];
        Assert.True(TunnelTest.Until(() => watch.Chosen == 2 && TestScreen.Near(watch.Canvas.At(other.SquareX + 5, other.SquareY + 5), other.At(other.SquareX + 5, other.SquareY + 5), 8), 10000));

        // The test screens never change, so no picture comes now; the viewer drops a lane that is
        // silent for 15 seconds, and a new lane would bring the picture again.
        int pictures = watch.Pictures;
        Thread.Sleep(17000);
        Assert.Equal(0, watch.Reconnects);
        Assert.Equal(pictures, watch.Pictures);
    }
}
