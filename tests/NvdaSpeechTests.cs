using System.Collections.Concurrent;

namespace ValdaLia.Tests;

// The host's NVDA, heard on the controller, between a Host and a Client on this machine.
public class NvdaSpeechTests
{
    static Client Connect(Host host, string password) =>
        Client.Connect("127.0.0.1", host.ListeningPort, password, new Player("-", _ => { }), _ => { }, new LoginTests.MemoryTrust(), 5000);

    [Fact]
    public void AControllerGetsTheHostsNvdaWholeAndInOrderAndAListenerNone()
    {
        using var identity = HostIdentity.Create();
        using var host = new Host(0, "secret-password", "listen-password", _ => { }, null, identity);
        using var c = Connect(host, "secret-password");
        using var l = Connect(host, "listen-password");
        Assert.True(c.CanNvda && l.CanNvda);
        var got = new ConcurrentQueue<NvdaEvent>();
        var heardL = 0;
        c.NvdaEventArrived += got.Enqueue;
        l.NvdaSpoke += _ => Interlocked.Increment(ref heardL);
        c.NvdaText = l.NvdaText = true;
        Thread.Sleep(300);

        host.NvdaLines(["a line only controllers may have"]);
        var lines = Enumerable.Range(0, 2000).Select(i => "C:\\> line " + i).ToArray();
        foreach (var line in lines.Take(1000)) host.NvdaEventNow(NvdaEvent.Speak(new NvdaSpeechPart(line)));
        host.NvdaEventNow(NvdaEvent.Cancel());
        foreach (var line in lines.Skip(1000)) host.NvdaEventNow(NvdaEvent.Speak(new NvdaSpeechPart(line)));

        var want = "a line only controllers may have " + string.Join(" ", lines.Take(1000)) + " <cancel> " + string.Join(" ", lines.Skip(1000));
        string Said() => string.Join(" ", got.Select(e => e.Kind == NvdaEventKind.Speak ? e.SpokenText : "<cancel>"));
        Assert.True(TunnelTest.Until(() => Said().Length >= want.Length, 10000));
        Assert.Equal(want, Said());
        Assert.True(got.Count < 2002);
        Assert.Equal(0, heardL);
    }

    [Fact]
    public void TextOnlyPausesTheSoundExceptOnASecureScreenWhichIsToldOnce()
    {
        using var identity = HostIdentity.Create();
        using var host = new Host(0, "secret-password", null, _ => { }, null, identity) { TestHelperConnected = true };
        using var c = Connect(host, "secret-password");
        var notes = new ConcurrentQueue<string>();
        var there = new ConcurrentQueue<bool>();
        c.NvdaNote += notes.Enqueue;
        c.NvdaHelperThere += there.Enqueue;
        c.SoundOff = true;
        c.NvdaText = true;
        Assert.True(TunnelTest.Until(() => c.SoundPausedForTest, 3000));

        host.TestSecureScreen = true;
        host.SetSecureScreen(true);
        Assert.True(TunnelTest.Until(() => !c.SoundPausedForTest && notes.Count == 1, 3000));
        host.TestSecureScreen = false;
        host.SetSecureScreen(false);
        Assert.True(TunnelTest.Until(() => c.SoundPausedForTest, 3000));

        // Without the add-on the sound is on already: the controller is told it is missing, and a
        // secure screen adds nothing to say.
        host.TestHelperConnected = false;
        Assert.True(TunnelTest.Until(() => there.Contains(false), 3000));
        host.TestSecureScreen = true;
        host.SetSecureScreen(true);
        Thread.Sleep(300);
        Assert.Equal(["The remote PC is showing a secure screen, so you hear its sound."], notes);
        Assert.False(c.SoundPausedForTest);
    }
}
