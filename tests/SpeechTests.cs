using System.Diagnostics;

namespace ValdaLia.Tests;

// What the controller says of the remote PC's NVDA: cleaned, split and held to its flood limit.
[Collection("static switches")]
public class SpeechTests
{
    [Fact]
    public void ControlAndDirectionCharactersGoAndACutKeepsCharactersWhole()
    {
        // Direction marks, the bell, NEL and CR LF go, while the tab, accented letters and emoji
        // in the next case stay.
        Assert.Equal("Back on this PCx", Speech.Clean("Back on \u202Ethis PC\a\u200F\u2066x\u0085\r\n", 1000));
        Assert.Equal("tab\there café 😀", Speech.Clean("tab\there café 😀", 1000));
        // The emoji is a surrogate pair, so a cut at 3 drops it whole rather than leaving half a
        // pair.
        Assert.Equal("ab", Speech.Clean("ab😀", 3));
        Assert.Equal(1000, Speech.Clean(new string('a', 1_000_000), 1000).Length);
    }

    [Fact]
    public void AFloodIsSaidAsItCameThenJoinedThenDroppedAndSpeechComesBack()
    {
        const long t = 5_000_000_000_000;
        var burst = Speech.PrepareRemote([.. Enumerable.Range(0, 200).Select(i => "line " + i)], t, out var dropped);
        Assert.False(dropped);
        Assert.Equal(50, burst.Count);
        Assert.Equal("line 48", burst[48]);
        // The first 49 lines come out as they came, and the 50th joins all the rest.
        Assert.StartsWith("line 49 line 50 ", burst[49]);

        int spoke = 0, joined = 0, drops = 0;
        for (int i = 0; i < 40; i++)
        {
            var got = Speech.PrepareRemote([.. Enumerable.Range(0, 10).Select(j => "flood " + i + "." + j)], t + 10_000 + i * 10L, out var d);
            if (d) drops++;
            // Each flood line has two words, so a line with more than two is a joined one.
            foreach (var l in got) if (l.Split(' ').Length > 2) joined++; else spoke++;
        }
        Assert.Equal((100, 20, 10), (spoke, joined, drops));
        // This comes well after the last flood burst at t + 10_390, so one line is said again and
        // nothing is dropped.
        Assert.Single(Speech.PrepareRemote(["after a second"], t + 11_500, out dropped));
        Assert.False(dropped);
    }

    // The speech log is also what securitytest nvda live latency reads: the time from each line's
    // stamp to its arrival.
    [Fact]
    public void OnlyAnOrdinaryCopyWritesTheSpeechLogAndItsStampedLinesGiveTheLatency()
    {
        var log = Path.Combine(Path.GetTempPath(), "melvofen-test-speechlog-" + Guid.NewGuid().ToString("N") + ".txt");
        Environment.SetEnvironmentVariable("MELVOFEN_SPEECH_LOG", log);
        try
        {
            Speech.PrivilegedForTest = true;
            Speech.ReloadTestLogForTest();
            Speech.Speak("elevated line");
            Speech.Braille("elevated braille");
            // A privileged copy writes no log even with the variable set.
            Assert.False(File.Exists(log));
            Speech.PrivilegedForTest = false;
            Speech.ReloadTestLogForTest();
            Speech.Remote(["ordinary \u202Eremote line"]);
            Assert.Contains("remote NVDA: ordinary remote line", File.ReadAllText(log));
            // The stamp is 150 ms in the past and in local time.
            Speech.Remote(["melvofen latency " + DateTime.Now.AddMilliseconds(-150).ToString("HH:mm:ss.fff")]);
            using var latency = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Melvofen.dll"), "securitytest", "nvda", "live", "latency", log]) { RedirectStandardOutput = true })!;
            Assert.Equal("passed", latency.StandardOutput.ReadToEnd().Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELVOFEN_SPEECH_LOG", null);
            // Null puts the switch back to its default for later tests.
            Speech.PrivilegedForTest = null;
            Speech.ReloadTestLogForTest();
            File.Delete(log);
        }
    }

    [Fact]
    public void OnlyTheControllerDllWithTheRightBytesIsHeld()
    {
        var dll = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(dll, "MZ planted"u8.ToArray());
            var right = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(dll)));
            Assert.Null(Speech.OpenTrustedController(dll, new string('0', 64), out var why));
            Assert.Contains("not the one", why);
            using var held = Speech.OpenTrustedController(dll, right, out _);
            Assert.NotNull(held);
        }
        finally { File.Delete(dll); }
    }
}
