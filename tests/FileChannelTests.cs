using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ValdaLia.Tests;

// Files and the clipboard between the host's end and the controller's, over a loopback lane
// wrapped in a SecureLink pair with random keys, landing in folders of the test's own.
[Collection("static switches")]
public sealed class FileChannelTests : IDisposable
{
    /// <summary>
    /// A folder of this instance's own under the temp folder; Dispose deletes it with everything
    /// landed or staged in it.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "melvofen-files-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>
    /// The static overrides are kept here so Dispose can put them back; the "static switches"
    /// collection keeps tests that set them from running at the same time.
    /// </summary>
    readonly string? _downloads = FileChannel.DownloadsOverride, _staging = FileChannel.StagingOverride;
    /// <summary>
    /// Field initializers run before the constructor, so _ctrl is made before the overrides are set
    /// and _host only after them.
    /// </summary>
    readonly FileChannel _host, _ctrl = new(false, "the host", _ => { });
    /// <summary>
    /// Not readonly: a test that breaks the lane puts the next lane's end here.
    /// </summary>
    TcpClient _ctrlEnd;

    public FileChannelTests()
    {
        Directory.CreateDirectory(_root);
        FileChannel.DownloadsOverride = Path.Combine(_root, "downloads");
        FileChannel.StagingOverride = Path.Combine(_root, "staging");
        _host = new(true, "the controller", _ => { });
        _ctrlEnd = Connect(_ctrl).Tcp;
    }

    public void Dispose()
    {
        _host.Dispose();
        _ctrl.Dispose();
        FileChannel.DownloadsOverride = _downloads;
        FileChannel.StagingOverride = _staging;
        // A folder still in use must not turn a passed test into a failed one.
        try { Directory.Delete(_root, true); } catch { }
    }

    static string Downloads => FileChannel.DownloadsOverride!;

    // A new lane to the host's end; its other end served by ctrl, or left to the test when null.
    (TcpClient Tcp, SecureLink Link) Connect(FileChannel? ctrl)
    {
        // Port 0 lets the system choose a free port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var a = new TcpClient();
        a.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
        var b = l.AcceptTcpClient();
        // Only the one lane is needed; the accepted client stays open after the listener stops.
        l.Stop();
        // Each end gets the two keys swapped, so what one end sends with, the other receives with.
        byte[] up = RandomNumberGenerator.GetBytes(32), down = RandomNumberGenerator.GetBytes(32);
        var mine = new SecureLink(up, down);
        // The host's end is always served. With ctrl null, a and mine are left for the test to
        // write raw messages on.
        Serve(_host, b, new SecureLink(down, up));
        if (ctrl != null) Serve(ctrl, a, mine);
        // No message may go before both ends are attached.
        Assert.True(Until(() => _host.Connected && (ctrl == null || ctrl.Connected)));
        return (a, mine);
    }

    /// <summary>
    /// Attach holds the thread for the lane's life; on return the lane and its link are disposed. A
    /// background thread cannot keep the test process alive.
    /// </summary>
    static void Serve(FileChannel end, TcpClient tcp, SecureLink link) =>
        new Thread(() => { using (tcp) using (link) end.Attach(tcp, link); }) { IsBackground = true }.Start();

    static bool Until(Func<bool> done, int ms = 30000)
    {
        // TickCount64 does not wrap. done is checked once more after the deadline, so a late
        // success still counts.
        for (var t = Environment.TickCount64 + ms; !done() && Environment.TickCount64 < t;) Thread.Sleep(5);
        return done();
    }

    string Source(string name, int bytes, int seed)
    {
        var path = Path.Combine(_root, "src", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var data = new byte[bytes];
        // A fixed seed gives the same bytes each run; each test uses its own seed.
        new Random(seed).NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    static void NothingStaged() =>
        Assert.Empty(Directory.Exists(FileChannel.StagingOverride) ? Directory.GetFiles(FileChannel.StagingOverride, "*", SearchOption.AllDirectories) : []);

    [Fact]
    public async Task ClipboardTextGoesBothWaysTheHostsOnlyWhenAsked()
    {
        var atHost = new ConcurrentQueue<string>();
        var atCtrl = new ConcurrentQueue<string>();
        _host.ClipboardReceived += atHost.Enqueue;
        _ctrl.ClipboardReceived += atCtrl.Enqueue;
        _ctrl.SendClipboard("to the host");
        Assert.True(Until(() => atHost.Count == 1));
        Assert.Equal("to the host", atHost.Single());

        _host.SendClipboard("not asked for");
        // The listing comes back on the same lane after the text, so by then it was dropped.
        await _ctrl.ListFolder(_root);
        Assert.Empty(atCtrl);
        // Only after this is the host's clipboard taken.
        _ctrl.ExpectClipboard();
        // 256,000 characters (8000 lines of 32), each line with a non-ASCII letter and CR LF, must
        // come back unchanged.
        var text = string.Concat(Enumerable.Repeat("ä line of the host's clipboard\r\n", 8000));
        _host.SendClipboard(text);
        Assert.True(Until(() => atCtrl.Count == 1));
        Assert.Equal(text, atCtrl.Single());
    }

    // The test plays the controller's end, message by message, with names no Melvofen sends.
    [Fact]
    public void NamesThatClimbOutLandInsideDownloads()
    {
        var (tcp, link) = Connect(null);
        using var _ = tcp;
        var s = tcp.GetStream();
        s.ReadTimeout = 10000;
        static byte[] M(byte kind, int a, long b, ReadOnlySpan<byte> rest = default)
        {
            // As written: the kind at 0, a 4-byte value at 1, a at 5, b at 9, and the rest from
            // Head on.
            var m = new byte[FileChannel.Head + rest.Length];
            m[0] = kind;
            BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(1), 9);
            BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(5), a);
            BinaryPrimitives.WriteInt64LittleEndian(m.AsSpan(9), b);
            rest.CopyTo(m.AsSpan(FileChannel.Head));
            return m;
        }
        string[]? landed = null;
        _host.ClipboardFilesReceived += p => landed = p;
        // a is 2 and b is 5, matching the two entries below and their 3 + 2 bytes.
        link.Send(s, M(FileChannel.Begin, 2, 5, [1, .. "two"u8]));
        // Nothing goes until the host answers Go.
        Assert.Equal(FileChannel.Go, link.Receive(s)[0]);
        link.Send(s, M(FileChannel.Entry, 0, 3, "../x"u8));
        // Both separator kinds and a drive name: this lands as the folder C_ holding _CON.
        link.Send(s, M(FileChannel.Entry, 1, 2, @"..\..\C:\CON"u8));
        link.Send(s, M(FileChannel.Data, 0, 0, "abc"u8));
        link.Send(s, M(FileChannel.EntryEnd, 0, 0));
        link.Send(s, M(FileChannel.Data, 1, 0, "de"u8));
        link.Send(s, M(FileChannel.EntryEnd, 1, 0));
        link.Send(s, M(FileChannel.Done, 0, 0));
        Assert.Equal(FileChannel.Landed, link.Receive(s)[0]);
        Assert.True(Until(() => landed != null));
        // Only the top-level items are listed: the file x and the folder C_.
        Assert.Equal([Path.Combine(Downloads, "x"), Path.Combine(Downloads, "C_")], landed);
        Assert.Equal("abc", File.ReadAllText(Path.Combine(Downloads, "x")));
        Assert.Equal("de", File.ReadAllText(Path.Combine(Downloads, "C_", "_CON")));
        // No file anywhere under the test's folder lies outside Downloads.
        Assert.All(Directory.GetFiles(_root, "*", SearchOption.AllDirectories), f => Assert.StartsWith(Downloads, f));
        link.Dispose();
    }

    [Fact]
    public void ATransferWaitsThroughABrokenLaneAndFinishesOnTheNext()
    {
        // 48 << 20 is 50,331,648 bytes, enough that the transfer is still going when the lane
        // breaks.
        var src = Source("big.bin", 48 << 20, 3);
        var lost = 0;
        _ctrl.LaneLost += () => Interlocked.Increment(ref lost);
        string[]? landed = null;
        _host.ClipboardFilesReceived += p => landed = p;
        var t = _ctrl.SendFiles([src], true)!;
        Assert.True(SpinWait.SpinUntil(() => t.Done > 0, 10000));
        // Breaking the lane from the controller's side, mid-transfer.
        _ctrlEnd.Close();
        // Both ends wait for a new lane instead of failing.
        Assert.True(Until(() => t.Waiting && _host.Transfers.Single().Waiting && !_ctrl.Connected));
        Assert.Equal(1, Volatile.Read(ref lost));
        Assert.Null(t.Left);

        // A new lane to the same two ends; the waiting transfer goes on over it.
        _ctrlEnd = Connect(_ctrl).Tcp;
        Assert.True(Until(() => landed != null && t.Finished));
        Assert.False(t.Failed);
        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(landed![0]));
        // Staged parts are cleared once the file lands.
        NothingStaged();
    }

    [Fact]
    public void OneEntryOfTwoIsStoppedAndTheOtherLands()
    {
        var first = Source("first.bin", 32 << 20, 1);
        var second = Source("second.bin", 1 << 20, 2);
        var t = _ctrl.SendFiles([first, second], false)!;
        // A send while another is going is queued behind it.
        var after = _ctrl.SendFiles([second], false, "the second again")!;
        Assert.True(after.Queued);
        Assert.Equal("first.bin and 1 more", t.What);
        Assert.Equal("Stopped first.bin.", _ctrl.Stop(t, 0, "first.bin"));
        // A second stop of the same entry is answered with words, not an error.
        Assert.Equal("first.bin is already stopped.", _ctrl.Stop(t, 0, "first.bin"));
        Assert.True(Until(() => t.Finished && after.Finished));
        Assert.False(t.Failed);
        Assert.True(t.Items[0].Stopped);
        Assert.False(File.Exists(Path.Combine(Downloads, "first.bin")));
        Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(Downloads, "second.bin")));
        // A name already in Downloads gets " (2)" before its extension.
        Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(Downloads, "second (2).bin")));
        NothingStaged();
    }

    [Fact]
    public void TheHostsFilesAreRefusedUnasked()
    {
        var src = Source("pushed.bin", 1000, 4);
        // Sent by the host with nothing asked for, as clipboard files and as files.
        var asClipboard = _host.SendFiles([src], true)!;
        var asFiles = _host.SendFiles([src], false)!;
        Assert.True(Until(() => asClipboard.Finished && asFiles.Finished));
        Assert.True(asClipboard.Failed && asFiles.Failed);
        Assert.Contains("did not ask", asFiles.Result);
        // Downloads may be missing or empty; either way nothing landed.
        Assert.False(Directory.Exists(Downloads) && Directory.EnumerateFileSystemEntries(Downloads).Any());
    }

    [Fact]
    public void TheSessionEndingFailsWhatWasGoingAndCleansUp()
    {
        var t = _ctrl.SendFiles([Source("big.bin", 48 << 20, 5)], false)!;
        // Waiting for bytes at the host means both ends hold a transfer.
        Assert.True(SpinWait.SpinUntil(() => _host.Transfers.FirstOrDefault()?.Done > 0, 10000));
        var there = _host.Transfers.Single();
        _host.Dispose();
        _ctrl.Dispose();
        // Checked at once, with no wait: Dispose alone finishes both ends' transfers.
        Assert.True(t.Finished && t.Failed && there.Finished && there.Failed);
        Assert.Contains("ended", t.Result);
        Assert.Empty(_ctrl.Transfers);
        NothingStaged();
    }

    [Fact]
    public void SizesAndSpeedsAreWordsForAPerson()
    {
        // 24 << 20 is 25,165,824 bytes; sizes are counted in 1024s with one decimal.
        Assert.Equal("24.0 MB", FileChannel.Size(24 << 20));
        Assert.Equal("512 bytes", FileChannel.Size(512));
        Assert.Equal("3.1 MB a second", FileChannel.Speed(3.1 * 1024 * 1024));
    }
}
