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
        var heard = new ConcurrentQueue<uint>();
        Native.KeySink = (vk, scan, up, ext) => { keys.Enqueue((vk, up)); return true; };
        MicIn.TestHeard = (seq, ticks) => heard.Enqueue(seq);
        try
        {
            l.SendKey(0x41, 0, false, false);
            for (ushort i = 0; i < 10; i++) { c.SendKey((ushort)(0x30 + i), 0, false, false); c.SendKey((ushort)(0x30 + i), 0, true, false); }
            Assert.True(TunnelTest.Until(() => keys.Count >= 20, 3000));
            Assert.Equal(Enumerable.Range(0, 20).Select(i => ((ushort)(0x30 + i / 2), i % 2 == 1)), keys);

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
