using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace ValdaLia;

// Files and the clipboard between the controller and the host, over a lane of their own; one on
// each end per logged-in controller. Every message on the lane is one SecureLink message: its kind
// (the constants below), a number it is about (u32), two numbers (i32, i64), then bytes, all
// little-endian. A transfer goes one at a time each way: the sending end offers it, the receiving
// end answers from which entry to go on, and the sending end counts it done only once the
// receiving end says it landed, so a lane that broke midway resumes on the next one from there.
internal sealed class FileChannel : IDisposable
{
    // The first answer on a lane: message 129, then one of these, then words for the user.
    public enum Status : byte
    {
        Ok = 0,
        NotReached = 1,
        TooMany = 2,
        Tunnel = 129,
    }

    // From the sending end, about transfer id: Begin (a entries, b bytes, then a flags byte, 1 for
    // the clipboard, and its name), Entry (a its index, b its size or -1 for an empty folder, then
    // its name, folders joined by '/'), Data (entry a from offset b), EntryEnd (entry a), Done, and
    // Drop (entry a, or -1 for all of it).
    internal const byte Begin = 1, Entry = 2, Data = 3, EntryEnd = 4, Done = 5, Drop = 6;
    // From the receiving end: Go (from entry a, knowing the first b entries), Landed, and Refuse
    // (entry a, or -1 for all of it, then why).
    internal const byte Go = 16, Landed = 17, Refuse = 18;
    // Clipboard text in parts, the last one marked; a folder asked for (id numbers the question),
    // and the answer in parts.
    internal const byte Text = 32, TextEnd = 33, Ask = 40, List = 41, ListEnd = 42;
    internal const int Head = 17;
    // A chunk of a file with its head fits a message of the default SecureLink.
    const int Chunk = 60 * 1024;
    const int MaxEntries = 1 << 20;
    const int MaxText = 16 << 20;
    // How long the controller's ExpectClipboard waits for what it asked the host for.
    const int ExpectMs = 120000;

    // Where files land and where they are written while they come; null: the user's Downloads,
    // and a "Melvofen" folder in the system's temp.
    public static string? DownloadsOverride, StagingOverride;

    readonly bool _atHost;
    readonly string _peer;
    readonly Action<string> _status;
    readonly Func<bool>? _locked;
    readonly object _gate = new();
    // Unfinished transfers both ways, in the order they began; finished ones are forgotten here.
    readonly List<Transfer> _going = [];
    readonly Queue<Transfer> _queue = new();
    // Messages other than a transfer's own, in order: for one lane (replies), or for whichever
    // lane is there, waiting for one if none is.
    readonly Queue<(Lane? To, byte[][] Messages)> _outbox = new();
    readonly Dictionary<uint, (TaskCompletionSource<string> Answer, MemoryStream Parts)> _asked = [];
    Lane? _lane;
    Transfer? _out;
    In? _in;
    // The incoming transfer that ended last, and whether it landed: its sender may ask again
    // after a lane broke before it heard.
    (uint Id, bool Ok)? _lastIn;
    uint _nextOut, _nextAsk;
    long _expectUntil;
    bool _sending, _posting, _disposed;
    string? _staging;

    public event Action<string>? ClipboardReceived;
    public event Action<string[]>? ClipboardFilesReceived;
    // Raised on the lane's own thread, just before Attach returns, when it broke with no other
    // lane in its place: the controller's end dials again.
    public event Action? LaneLost;

    public FileChannel(bool atHost, string peer, Action<string> status, Func<bool>? locked = null)
    {
        _atHost = atHost;
        _peer = peer;
        _status = status;
        _locked = locked;
    }

    public bool Connected { get { lock (_gate) return _lane != null; } }

    public IReadOnlyList<Transfer> Transfers { get { lock (_gate) return _going.ToArray(); } }

    // One transfer, one way, as the transfers window shows it.
    public sealed class Transfer
    {
        internal readonly uint Id;
        internal readonly bool Clipboard;
        internal readonly Action<Transfer>? Ended;
        internal readonly List<Item> List;
        // The sending end's: the receiving end's Go on a lane, and whether it said Landed.
        internal (Lane Lane, int Next, int Known)? Going;
        internal bool Arrived;
        long _done, _markAt, _markDone;
        double _rate;
        volatile bool _finished, _failed, _queued, _waiting;
        volatile string? _result;

        internal Transfer(bool outgoing, uint id, string what, string peer, long total, bool clipboard,
            Action<Transfer>? ended, List<Item> items)
        {
            Outgoing = outgoing; Id = id; What = what; Peer = peer; Total = total;
            Clipboard = clipboard; Ended = ended; List = items;
        }

        public bool Outgoing { get; }
        public string What { get; }
        public string Peer { get; }
        public long Total { get; }
        public long Done => Interlocked.Read(ref _done);
        public bool Finished => _finished;
        public bool Failed => _failed;
        public string? Result => _result;
        public bool Queued { get => _queued; internal set => _queued = value; }
        public bool Waiting { get => _waiting; internal set => _waiting = value; }
        public IReadOnlyList<Item> Items { get { lock (List) return List.ToArray(); } }

        public double BytesPerSecond
        {
            get
            {
                lock (List)
                {
                    if (_rate > 0) return _rate;
                    // Before a whole second has passed: what came since it started.
                    var ms = Environment.TickCount64 - _markAt;
                    return _markAt == 0 || ms < 250 ? 0 : (Done - _markDone) * 1000.0 / ms;
                }
            }
        }

        public TimeSpan? Left
        {
            get
            {
                var rate = BytesPerSecond;
                if (Finished || Queued || Waiting || rate <= 0) return null;
                return TimeSpan.FromSeconds(Math.Max(0, Total - Done) / rate);
            }
        }

        internal Item At(int index) { lock (List) return List[index]; }

        // Progress, and the speed sampled once a second: each second weighs half, all before it
        // the other half, so a moment's pause does not read as a stall.
        internal void Moved(Item item, long n)
        {
            item.Add(n);
            var done = Interlocked.Add(ref _done, n);
            var now = Environment.TickCount64;
            lock (List)
            {
                if (_markAt == 0) { _markAt = now; _markDone = done; }
                else if (now - _markAt >= 1000)
                {
                    var rate = (done - _markDone) * 1000.0 / (now - _markAt);
                    _rate = _rate <= 0 ? rate : (_rate + rate) / 2;
                    _markAt = now;
                    _markDone = done;
                }
            }
        }

        // An entry starting again from its beginning, after a lane broke.
        internal void Restart(Item item)
        {
            Interlocked.Add(ref _done, -item.Restart());
            lock (List) _markAt = 0;
        }

        // Once only: whatever ends it first says how.
        internal bool End(bool failed, string result)
        {
            lock (List)
            {
                if (_finished) return false;
                _failed = failed;
                _result = result;
                _finished = true;
                _queued = _waiting = false;
                return true;
            }
        }
    }

    // One file, or empty folder, of a transfer.
    public sealed class Item(string name, long total, string? from)
    {
        // The sending end's file; the receiving end's mark that it was moved into Downloads.
        internal readonly string? From = from;
        internal bool Landed;
        long _done;
        volatile bool _stopped;

        public string Name { get; } = name;
        public long Total { get; } = total;
        public long Done => Interlocked.Read(ref _done);
        public bool Stopped { get => _stopped; internal set => _stopped = value; }
        internal void Add(long n) => Interlocked.Add(ref _done, n);
        internal long Restart() => Interlocked.Exchange(ref _done, 0);
    }

    // A lane as it is used; clipboard text in parts is gathered per lane, so a lane that broke
    // midway leaves no half text in front of the next.
    internal sealed class Lane(TcpClient tcp, SecureLink link)
    {
        public readonly TcpClient Tcp = tcp;
        public readonly NetworkStream Stream = tcp.GetStream();
        public readonly SecureLink Link = link;
        public readonly MemoryStream Text = new();
        public bool TextTooLong;
        public void Close() { try { Tcp.Close(); } catch { } }
    }

    // What the receiving end keeps of the transfer coming in.
    sealed class In(Transfer t, int count)
    {
        public readonly Transfer T = t;
        public readonly int Count = count;
        public FileStream? File;
        public string? FilePath;
        public int FileIndex = -1;
        // A folder's name as sent, and where it landed; and what landed at the top, for the clipboard.
        public readonly Dictionary<string, string> Tops = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Landed = [];

        public void Close(bool delete)
        {
            File?.Dispose();
            File = null;
            if (delete && FilePath != null) try { System.IO.File.Delete(FilePath); } catch { }
            FilePath = null;
            FileIndex = -1;
        }
    }

    // Serves this lane on the calling thread until it breaks or a later Attach takes its place;
    // the caller closes it afterwards. What was going waits meanwhile and goes on here.
    public void Attach(TcpClient tcp, SecureLink link)
    {
        Lane lane;
        // A socket closed before it came here is a lane lost at once.
        try { lane = new Lane(tcp, link); }
        catch (Exception e) when (e is InvalidOperationException or ObjectDisposedException) { Lost(); return; }
        try
        {
            tcp.NoDelay = true;
            lane.Stream.ReadTimeout = Timeout.Infinite;
            // A lane the other end stops taking from for a minute is gone.
            lane.Stream.WriteTimeout = 60000;
            tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 60);
            tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10);
            tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5);
        }
        catch { }
        Lane? old;
        var drain = false;
        lock (_gate)
        {
            if (_disposed) return;
            old = _lane;
            _lane = lane;
            // What waited for a lane goes on this one.
            if (!_posting && _outbox.Count > 0) _posting = drain = true;
            Monitor.PulseAll(_gate);
        }
        old?.Close();
        if (drain) ThreadPool.QueueUserWorkItem(_ => Drain());
        byte[]? m = null;
        try
        {
            for (;;)
            {
                var n = lane.Link.Receive(lane.Stream, ref m);
                if (n < Head) continue;
                var then = Handle(lane, m.AsSpan(0, n));
                // Whoever listens cannot break the lane.
                try { then?.Invoke(); } catch (Exception e) { DiagLog.Write("files: " + e.Message); }
            }
        }
        catch { }
        Broke(lane);
        Lost();
    }

    void Lost()
    {
        bool lost;
        lock (_gate) lost = !_disposed && _lane == null;
        if (lost) LaneLost?.Invoke();
    }

    // A lane that failed: if it was the one in use, what was going waits for the next.
    void Broke(Lane lane)
    {
        lock (_gate)
        {
            if (_lane == lane)
            {
                _lane = null;
                if (_out is { Finished: false } o) o.Waiting = true;
                if (_in != null) _in.T.Waiting = true;
                foreach (var (answer, _) in _asked.Values) answer.TrySetResult($"E\tThe connection to {_peer} broke before it answered. Try again.");
                _asked.Clear();
                Monitor.PulseAll(_gate);
            }
        }
        lane.Close();
    }

    bool TrySend(Lane lane, ReadOnlySpan<byte> m, ref byte[]? frame)
    {
        try { lane.Link.Send(lane.Stream, m, ref frame); return true; }
        catch { Broke(lane); return false; }
    }

    // Messages other than a transfer's own go from the pool, one after another: never from a
    // lane's reader (two readers each waiting to send could stall both ends) nor a window's thread.
    void Post(Lane? to, params byte[][] messages)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _outbox.Enqueue((to, messages));
            if (_posting) return;
            _posting = true;
        }
        ThreadPool.QueueUserWorkItem(_ => Drain());
    }

    void Drain()
    {
        byte[]? frame = null;
        for (;;)
        {
            Lane lane;
            byte[][] messages;
            lock (_gate)
            {
                // Replies for a lane that is gone are dropped; the rest wait in order for a lane.
                while (_outbox.Count > 0 && _outbox.Peek().To is { } to && to != _lane) _outbox.Dequeue();
                if (_disposed || _lane == null || _outbox.Count == 0) { _posting = false; return; }
                lane = _outbox.Peek().To ?? _lane;
                messages = _outbox.Peek().Messages;
            }
            var sent = true;
            foreach (var m in messages) if (!(sent = TrySend(lane, m, ref frame))) break;
            // Only one drains at a time, so the head is still the one sent unless Dispose emptied
            // the box; one that did not go stays at the head, whole, for the next lane.
            lock (_gate) if (sent && _outbox.TryPeek(out var head) && head.Messages == messages) _outbox.Dequeue();
        }
    }

    static byte[] Message(byte kind, uint id, int a = 0, long b = 0, ReadOnlySpan<byte> rest = default)
    {
        var m = new byte[Head + rest.Length];
        m[0] = kind;
        BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(1), id);
        BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(5), a);
        BinaryPrimitives.WriteInt64LittleEndian(m.AsSpan(9), b);
        rest.CopyTo(m.AsSpan(Head));
        return m;
    }

    static byte[] Words(string s) => Encoding.UTF8.GetBytes(s);

    // One message, on the lane's reader; returns what to raise once _gate is let go.
    Action? Handle(Lane lane, ReadOnlySpan<byte> m)
    {
        var id = BinaryPrimitives.ReadUInt32LittleEndian(m[1..]);
        var a = BinaryPrimitives.ReadInt32LittleEndian(m[5..]);
        var b = BinaryPrimitives.ReadInt64LittleEndian(m[9..]);
        var rest = m[Head..];
        lock (_gate)
        {
            if (_disposed) return null;
            switch (m[0])
            {
                case Begin: case Entry: case Data: case EntryEnd: case Done: case Drop:
                    return Incoming(lane, m[0], id, a, b, rest);
                case Go:
                    if (_out?.Id == id && a >= 0 && b >= 0 && a <= _out.List.Count && b <= _out.List.Count)
                        _out.Going = (lane, a, (int)b);
                    Monitor.PulseAll(_gate);
                    break;
                case Landed:
                    if (_out?.Id == id) _out.Arrived = true;
                    Monitor.PulseAll(_gate);
                    break;
                case Refuse:
                    if (_out is not { } t || t.Id != id) break;
                    var why = Shown(Encoding.UTF8.GetString(rest), 300);
                    if (a < 0) Finish(t, true, why.Length > 0 ? why : $"{_peer} stopped {t.What}.");
                    else if (a < t.List.Count) t.At(a).Stopped = true;
                    break;
                case Text: case TextEnd:
                    if (!lane.TextTooLong && lane.Text.Length + rest.Length <= MaxText) lane.Text.Write(rest);
                    else lane.TextTooLong = true;
                    if (m[0] == Text) break;
                    var whole = lane.TextTooLong ? null : Encoding.UTF8.GetString(lane.Text.GetBuffer(), 0, (int)lane.Text.Length);
                    lane.Text.SetLength(0);
                    lane.Text.Capacity = 0;
                    lane.TextTooLong = false;
                    if (whole == null) { DiagLog.Write("files: clipboard text over 16 MB was dropped"); break; }
                    // A host cannot put text on its controller's clipboard unasked.
                    if (!_atHost && !Expected()) { DiagLog.Write("files: clipboard text the host sent unasked was dropped"); break; }
                    return () => ClipboardReceived?.Invoke(whole);
                case Ask:
                    var path = Encoding.UTF8.GetString(rest);
                    // Listing a big folder takes a while; the lane goes on meanwhile. Only the
                    // host lists its folders: the controller's are not the host's to look into.
                    ThreadPool.QueueUserWorkItem(_ => Post(lane, Parts(List, ListEnd, id, Words(_atHost ? Listing(path) :
                        "E\tThe controlling PC does not list its folders."))));
                    break;
                case List: case ListEnd:
                    if (!_asked.TryGetValue(id, out var q)) break;
                    if (q.Parts.Length + rest.Length > MaxText) { _asked.Remove(id); q.Answer.TrySetResult("E\tThe list of that folder is too long."); break; }
                    q.Parts.Write(rest);
                    if (m[0] == ListEnd) { _asked.Remove(id); q.Answer.TrySetResult(Encoding.UTF8.GetString(q.Parts.ToArray())); }
                    break;
                // Anything else is from a newer Melvofen, and left alone.
            }
            return null;
        }
    }

    bool Expected()
    {
        if (Environment.TickCount64 >= _expectUntil) return false;
        _expectUntil = 0;
        return true;
    }

    // On the controller's end: the next clipboard text or files from the host are taken.
    public void ExpectClipboard()
    {
        lock (_gate) _expectUntil = Environment.TickCount64 + ExpectMs;
    }

    public void SendClipboard(string text)
    {
        var all = Words(text);
        if (all.Length > MaxText) { _status("The clipboard holds too much text to send. Copy less of it."); return; }
        Post(null, Parts(Text, TextEnd, 0, all));
    }

    static byte[][] Parts(byte part, byte last, uint id, byte[] all)
    {
        var parts = new List<byte[]>();
        var at = 0;
        do
        {
            var n = Math.Min(Chunk, all.Length - at);
            parts.Add(Message(at + n >= all.Length ? last : part, id, rest: all.AsSpan(at, n)));
            at += n;
        } while (at < all.Length);
        return [.. parts];
    }

    // On the controller's end: the host's folder at path, as the host answers it.
    public Task<string> ListFolder(string path)
    {
        var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        uint id;
        if (Words(path).Length > Chunk) return Task.FromResult("E\tThat is too long for a folder's name.");
        lock (_gate)
        {
            if (_atHost || _disposed) return Task.FromResult("E\tOnly the controlling PC lists the other's folders.");
            id = ++_nextAsk;
            _asked[id] = (answer, new MemoryStream());
        }
        Post(null, Message(Ask, id, rest: Words(path)));
        return Answered(id, answer.Task);
    }

    async Task<string> Answered(uint id, Task<string> answer)
    {
        try { return await answer.WaitAsync(TimeSpan.FromSeconds(30)); }
        catch (TimeoutException)
        {
            lock (_gate) _asked.Remove(id);
            return $"E\t{_peer} did not answer. Try again in a moment.";
        }
    }

    // The host's answer to a folder asked for: a refusal starts "E\t"; otherwise a line per entry,
    // "D\tname" for a folder and "F\tname\tbytes" for a file, folders first.
    string Listing(string path)
    {
        // Shares of other PCs and device paths (\\server\share, \\?\..., \\.\...) are never
        // listed: only this PC's own folders, named from their drive or root.
        static bool Far(string p) => p.Length >= 2 && p[0] is '\\' or '/' && p[1] is '\\' or '/';
        const string only = "E\tOnly this PC's own folders are listed, not shares of other PCs or devices.";
        try
        {
            if (_locked?.Invoke() == true)
                return "E\tThis PC's screen is locked, so its folders are not listed until it is unlocked. Files and the clipboard still work.";
            if (Far(path)) return only;
            if (!Path.IsPathFullyQualified(path)) return "E\tGive the folder's whole path, from its drive.";
            var dir = new DirectoryInfo(Path.GetFullPath(path));
            if (Far(dir.FullName)) return only;
            if (!dir.Exists) return $"E\tThere is no folder {path} on this PC.";
            var all = dir.EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true }).ToList();
            var order = StringComparer.CurrentCultureIgnoreCase;
            return string.Join("\n", all.OfType<DirectoryInfo>().OrderBy(d => d.Name, order).Select(d => "D\t" + Shown(d.Name, int.MaxValue))
                .Concat(all.OfType<FileInfo>().OrderBy(f => f.Name, order).Select(f => $"F\t{Shown(f.Name, int.MaxValue)}\t{f.Length}")));
        }
        catch (Exception e) { return $"E\tThis PC could not read {path}: {e.Message}"; }
    }

    // Sends files and whole folders, in turn after any already going; asClipboard puts them on
    // the other PC's clipboard too once they land. what names it to a person (by default the
    // first name, and how many more); ended is called once it has ended, however it did. Null
    // when there was nothing to send.
    public Transfer? SendFiles(IReadOnlyList<string> paths, bool asClipboard, string? what = null, Action<Transfer>? ended = null)
    {
        var items = new List<Item>();
        var names = new List<string>();
        foreach (var p in paths)
        {
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(p));
            if (name.Length == 0) name = "drive " + p.TrimEnd('\\', '/', ':');
            var before = items.Count;
            Gather(p, name, items);
            if (items.Count > before) names.Add(name);
            else _status($"{p} was not found, so it was not sent.");
        }
        if (items.Count == 0) return null;
        what ??= names.Count == 1 ? names[0] : $"{names[0]} and {names.Count - 1} more";
        lock (_gate)
        {
            if (_disposed) return null;
            var t = new Transfer(true, ++_nextOut, what, _peer, items.Sum(i => Math.Max(0, i.Total)), asClipboard, ended, items) { Queued = true };
            _going.Add(t);
            _queue.Enqueue(t);
            if (!_sending)
            {
                _sending = true;
                new Thread(SendAll) { IsBackground = true, Name = "Melvofen files out" }.Start();
            }
            return t;
        }
    }

    // A file as one entry; a folder as every file under it, named from the folder's own name
    // down, and an empty one as an entry of its own so it arrives too. Folders reached through
    // links are left out, so a link to a folder above cannot loop.
    static void Gather(string path, string name, List<Item> items)
    {
        if (File.Exists(path)) { items.Add(new Item(name, new FileInfo(path).Length, path)); return; }
        if (!Directory.Exists(path)) return;
        var before = items.Count;
        FileSystemInfo[] all;
        try { all = new DirectoryInfo(path).GetFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 }); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { all = []; }
        foreach (var e in all)
            if (e is FileInfo f) items.Add(new Item(name + "/" + f.Name, f.Length, f.FullName));
            else if (!e.Attributes.HasFlag(FileAttributes.ReparsePoint)) Gather(e.FullName, name + "/" + e.Name, items);
        if (items.Count == before) items.Add(new Item(name, -1, path));
    }

    // The sending end's one thread: each transfer in turn, until none is left.
    void SendAll()
    {
        for (;;)
        {
            Transfer t;
            lock (_gate)
            {
                while (_queue.Count > 0 && _queue.Peek().Finished) _queue.Dequeue();
                if (_disposed || _queue.Count == 0) { _sending = false; _out = null; return; }
                t = _queue.Dequeue();
                t.Queued = false;
                _out = t;
            }
            try { Run(t); }
            catch (Exception e) { Finish(t, true, $"{t.What} was not sent: {e.Message}"); }
        }
    }

    void Run(Transfer t)
    {
        var items = t.Items;
        var chunk = new byte[Head + Chunk];
        byte[]? frame = null;
        byte[] begin = Message(Begin, t.Id, items.Count, t.Total, [t.Clipboard ? (byte)1 : (byte)0, .. Words(Shown(t.What, 4000))]);
        while (!t.Finished)
        {
            Lane lane;
            int next, known;
            lock (_gate)
            {
                while (_lane == null && !_disposed && !t.Finished) { t.Waiting = true; Monitor.Wait(_gate); }
                if (t.Finished || _disposed) return;
                t.Waiting = false;
                t.Going = null;
                lane = _lane!;
            }
            if (!TrySend(lane, begin, ref frame)) continue;
            lock (_gate)
            {
                while (t.Going?.Lane != lane && _lane == lane && !t.Finished) Monitor.Wait(_gate);
                if (t.Finished) return;
                if (_lane != lane) continue;
                (_, next, known) = t.Going!.Value;
            }
            var through = true;
            for (var i = known; i < items.Count && through; i++)
                through = TrySend(lane, Message(Entry, t.Id, i, items[i].Total, Words(Shown(items[i].Name, 4000))), ref frame);
            for (var i = next; i < items.Count && through && !t.Finished; i++)
            {
                if (!items[i].Stopped) t.Restart(items[i]);
                through = SendEntry(lane, t, i, chunk, ref frame);
            }
            if (!through || t.Finished || !TrySend(lane, Message(Done, t.Id), ref frame)) continue;
            lock (_gate)
            {
                while (!t.Arrived && _lane == lane && !t.Finished) Monitor.Wait(_gate);
                if (!t.Arrived) continue;
            }
            var stopped = items.Count(i => i.Stopped);
            Finish(t, stopped == items.Count, stopped == 0 ? $"Sent {t.What}." : stopped == items.Count ? $"Stopped {t.What}." :
                $"Sent {t.What}, but for {stopped} of its {items.Count} that were stopped or could not be read.");
        }
    }

    // One entry from its start: an empty folder needs only its end; a file goes in chunks. One
    // stopped, or that cannot be read or stops short of its size, is dropped on both ends, by
    // this thread so the drop comes before Done. False when the lane broke.
    bool SendEntry(Lane lane, Transfer t, int index, byte[] chunk, ref byte[]? frame)
    {
        var item = t.List[index];
        if (!item.Stopped && item.Total >= 0)
        {
            FileStream? file = null;
            try { file = new FileStream(item.From!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            using (file)
            {
                Message(Data, t.Id, index).AsSpan().CopyTo(chunk);
                long at = 0;
                while (at < item.Total && !item.Stopped && !t.Finished)
                {
                    var n = 0;
                    try { n = file?.Read(chunk, Head, (int)Math.Min(Chunk, item.Total - at)) ?? 0; }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                    if (n <= 0)
                    {
                        item.Stopped = true;
                        _status($"{item.Name} could not be read, so it was not sent.");
                        break;
                    }
                    BinaryPrimitives.WriteInt64LittleEndian(chunk.AsSpan(9), at);
                    if (!TrySend(lane, chunk.AsSpan(0, Head + n), ref frame)) return false;
                    at += n;
                    t.Moved(item, n);
                }
            }
        }
        return t.Finished || TrySend(lane, Message(item.Stopped ? Drop : EntryEnd, t.Id, index), ref frame);
    }

    // The receiving end, under _gate. A message that does not fit what came before ends the
    // transfer on both ends rather than the lane.
    Action? Incoming(Lane lane, byte kind, uint id, int a, long b, ReadOnlySpan<byte> rest)
    {
        if (kind == Begin) return Begun(lane, id, a, b, rest);
        if (_in is not { } at || at.T.Id != id) return null;
        var t = at.T;
        try
        {
            if (kind == Entry)
            {
                if (a != t.List.Count || a >= at.Count || b < -1) throw new InvalidDataException();
                lock (t.List) t.List.Add(new Item(Plain(Encoding.UTF8.GetString(rest)), b, null));
                return null;
            }
            if (kind == Done)
            {
                if (t.List.Count != at.Count || t.List.Any(i => !i.Landed && !i.Stopped)) throw new InvalidDataException();
                var landed = at.Landed.ToArray();
                var stopped = t.List.Count(i => i.Stopped);
                var into = Path.GetFileName(Path.TrimEndingDirectorySeparator(Downloads()));
                EndIn(stopped == t.List.Count, stopped == 0 ? $"Received {t.What} into {into}." : stopped == t.List.Count ? $"Stopped {t.What}." :
                    $"Received {t.What} into {into}, but for {stopped} of its {t.List.Count} that were stopped.");
                Post(lane, Message(Landed, id));
                return t.Clipboard && landed.Length > 0 ? () => ClipboardFilesReceived?.Invoke(landed) : null;
            }
            if (kind == Drop && a < 0) { EndIn(true, $"{_peer} stopped sending {t.What}."); return null; }
            var item = t.At(a);
            if (item.Stopped || item.Landed) return null;
            if (kind == Drop) { item.Stopped = true; if (at.FileIndex == a) at.Close(true); }
            else if (kind == Data)
            {
                if (b == 0)
                {
                    at.Close(true);
                    t.Restart(item);
                    at.FilePath = Path.Combine(Staging(), $"{id}-{a}");
                    at.File = new FileStream(at.FilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                    at.FileIndex = a;
                }
                else if (at.FileIndex != a || at.File!.Position != b) throw new InvalidDataException();
                if (b + rest.Length > item.Total) throw new InvalidDataException();
                at.File.Write(rest);
                t.Moved(item, rest.Length);
            }
            else if (kind == EntryEnd && item.Total < 0)
            {
                at.Close(true);
                Land(at, item, null);
            }
            else if (kind == EntryEnd)
            {
                if (item.Total == 0 && at.FileIndex != a)
                {
                    at.Close(true);
                    at.FilePath = Path.Combine(Staging(), $"{id}-{a}");
                    File.Create(at.FilePath).Dispose();
                }
                else if (at.FileIndex != a || at.File!.Position != item.Total) throw new InvalidDataException();
                at.File?.Dispose();
                at.File = null;
                Land(at, item, at.FilePath!);
                at.FilePath = null;
                at.FileIndex = -1;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            var words = e is InvalidDataException ? $"{t.What} came damaged, so it was stopped." : $"{t.What} could not be saved: {e.Message}";
            EndIn(true, words);
            Post(lane, Message(Refuse, id, -1, 0, Words(words)));
        }
        return null;
    }

    Action? Begun(Lane lane, uint id, int count, long total, ReadOnlySpan<byte> rest)
    {
        if (_in is { } now && now.T.Id == id)
        {
            // The same transfer again, after a broken lane: on from the first entry not yet here.
            now.Close(true);
            now.T.Waiting = false;
            var next = now.T.List.FindIndex(i => !i.Landed && !i.Stopped);
            Post(lane, Message(Go, id, next < 0 ? now.T.List.Count : next, now.T.List.Count));
            return null;
        }
        if (_lastIn is var (last, ok) && last == id)
        {
            Post(lane, ok ? Message(Landed, id) : Message(Refuse, id, -1, 0, Words("It had ended already.")));
            return null;
        }
        if (_in != null) EndIn(true, $"{_peer} stopped sending {_in.T.What}.");
        var what = rest.Length > 1 ? Shown(Encoding.UTF8.GetString(rest[1..]), 200) : "files";
        var clipboard = rest.Length > 0 && (rest[0] & 1) != 0;
        string? no = null;
        // A host cannot put files on its controller's PC unasked.
        if (!_atHost && !Expected()) no = "The PC it was sent to did not ask for it, so it was refused.";
        else if (count < 1 || count > MaxEntries || total < 0) no = $"It was not taken: it holds no files, or more than {MaxEntries}.";
        if (no != null)
        {
            _lastIn = (id, false);
            Post(lane, Message(Refuse, id, -1, 0, Words(no)));
            return () => _status($"{_peer} sent {what}, and this PC refused it: {no}");
        }
        var t = new Transfer(false, id, what, _peer, total, clipboard, null, []);
        _going.Add(t);
        _in = new In(t, count);
        Post(lane, Message(Go, id, 0, 0));
        return null;
    }

    // The incoming transfer has ended, one way or another; under _gate.
    void EndIn(bool failed, string words)
    {
        var at = _in!;
        at.Close(true);
        _in = null;
        _lastIn = (at.T.Id, !failed);
        Finish(at.T, failed, words);
    }

    // Moves an entry that came whole into the downloads folder, never over anything already
    // there: a folder sent lands under one new name with everything in it.
    void Land(In at, Item item, string? staged)
    {
        var downloads = Path.GetFullPath(Downloads());
        var parts = item.Name.Split('/');
        var dir = downloads;
        if (parts.Length > 1)
        {
            if (!at.Tops.TryGetValue(parts[0], out var top))
            {
                top = Free(downloads, parts[0], false);
                Directory.CreateDirectory(top);
                at.Tops[parts[0]] = top;
                at.Landed.Add(top);
            }
            dir = Path.Combine([top, .. parts[1..^1]]);
        }
        Directory.CreateDirectory(dir);
        for (var tries = 0; ; tries++)
        {
            var target = Free(dir, parts[^1], staged != null);
            if (!Path.GetFullPath(target).StartsWith(downloads + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
            try
            {
                if (staged == null) Directory.CreateDirectory(target);
                else File.Move(staged, target);
                if (parts.Length == 1) at.Landed.Add(target);
                item.Landed = true;
                return;
            }
            // Another program took the name meanwhile: the next free one.
            catch (IOException) when (tries < 5 && Path.Exists(target)) { }
        }
    }

    // name in dir, or "name (2)", "name (3)"... the first that nothing has yet.
    static string Free(string dir, string name, bool file)
    {
        var stem = file ? Path.GetFileNameWithoutExtension(name) : name;
        var ext = file ? Path.GetExtension(name) : "";
        for (var n = 1; ; n++)
        {
            var p = Path.Combine(dir, n == 1 ? name : $"{stem} ({n}){ext}");
            if (!Path.Exists(p)) return p;
        }
    }

    static readonly HashSet<string> Devices = new(
        ["CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$", .. Enumerable.Range(1, 9).SelectMany(i => new[] { "COM" + i, "LPT" + i })],
        StringComparer.OrdinalIgnoreCase);

    // A name from the other PC made plain: '/' between folders, and each part a name both
    // Windows and Linux keep as given, so none climbs out, names a drive or a device, or hides a
    // trailing dot or space that Windows would drop.
    internal static string Plain(string name)
    {
        var parts = new List<string>();
        foreach (var raw in name.Split('/', '\\'))
        {
            var p = new string(raw.Select(c => c < 32 || "<>:\"|?*".Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
            if (p.Length == 0) continue;
            if (p.Length > 200) p = p[..(char.IsHighSurrogate(p[199]) ? 199 : 200)];
            if (Devices.Contains(p.Split('.')[0].TrimEnd(' '))) p = "_" + p;
            parts.Add(p);
        }
        return parts.Count == 0 ? "file" : string.Join('/', parts);
    }

    // Words from the other PC, as one line of at most max characters.
    static string Shown(string s, int max)
    {
        var line = new string(s.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        return line.Length > max ? line[..max] : line;
    }

    static string Downloads()
    {
        if (DownloadsOverride is { } o) return o;
        var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        if (OperatingSystem.IsWindows() && SHGetKnownFolderPath(ref id, 0, 0, out var p) == 0)
            try { return Marshal.PtrToStringUni(p)!; } finally { Marshal.FreeCoTaskMem(p); }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);

    // This channel's own folder in the staging folder, so cleaning it touches no other session's.
    string Staging()
    {
        _staging ??= Path.Combine(StagingOverride ?? Path.Combine(Path.GetTempPath(), "Melvofen"), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_staging);
        return _staging;
    }

    // Ends a transfer once, and tells the person and whoever started it, away from any lock.
    void Finish(Transfer t, bool failed, string words)
    {
        lock (_gate)
        {
            if (!t.End(failed, words)) return;
            _going.Remove(t);
            Monitor.PulseAll(_gate);
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { _status($"{t.Peer}: {words}"); t.Ended?.Invoke(t); }
            catch (Exception e) { DiagLog.Write("files: " + e.Message); }
        });
    }

    // Stops a whole transfer (item -1) or one entry of it, on both ends; name, when given, finds
    // the entry if the list moved since it was shown. Returns what to say.
    public string Stop(Transfer t, int item, string? name)
    {
        lock (_gate)
        {
            if (t.Finished) return "That one has already ended.";
            var incoming = !t.Outgoing && _in?.T == t;
            if (item < 0)
            {
                if (incoming) { EndIn(true, $"Stopped {t.What}."); Post(null, Message(Refuse, t.Id, -1, 0, Words("It was stopped on the PC receiving it."))); }
                else
                {
                    if (!t.Queued) Post(null, Message(Drop, t.Id, -1));
                    Finish(t, true, $"Stopped {t.What}.");
                }
                return $"Stopped {t.What}.";
            }
            var items = t.Items;
            var i = name != null && (item >= items.Count || items[item].Name != name) ? items.ToList().FindIndex(x => x.Name == name) : item;
            if (i < 0 || i >= items.Count) return "That one is not in the transfer any more.";
            var it = items[i];
            if (it.Stopped) return $"{it.Name} is already stopped.";
            if (it.Landed || (it.Total > 0 && it.Done >= it.Total)) return $"{it.Name} has already arrived.";
            it.Stopped = true;
            if (incoming)
            {
                if (_in!.FileIndex == i) _in.Close(true);
                Post(null, Message(Refuse, t.Id, i));
            }
            // An entry sent from here is dropped by the sending thread, when it comes to it.
            return $"Stopped {it.Name}.";
        }
    }

    public void StopAll()
    {
        foreach (var t in Transfers) Stop(t, -1, null);
    }

    // Words for a person: "512 bytes", "24.0 MB".
    public static string Size(long bytes)
    {
        if (bytes < 1024) return bytes == 1 ? "1 byte" : $"{Math.Max(0, bytes)} bytes";
        string[] units = ["KB", "MB", "GB", "TB"];
        double v = bytes / 1024.0;
        var u = 0;
        for (; v >= 1024 && u < units.Length - 1; u++) v /= 1024;
        return v.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[u];
    }

    public static string Speed(double bytesPerSecond) => Size((long)bytesPerSecond) + " a second";

    // The session ended: whatever was going fails, and what was written for it is removed.
    public void Dispose()
    {
        Lane? lane;
        lock (_gate)
        {
            if (_disposed) return;
            foreach (var t in _going.ToArray())
                Finish(t, true, $"The connection to {_peer} ended, so {t.What} was not finished.");
            _disposed = true;
            lane = _lane;
            _lane = null;
            _queue.Clear();
            _outbox.Clear();
            _in?.Close(true);
            _in = null;
            foreach (var (answer, _) in _asked.Values) answer.TrySetResult($"E\tThe connection to {_peer} ended.");
            _asked.Clear();
            Monitor.PulseAll(_gate);
        }
        lane?.Close();
        if (_staging != null) try { Directory.Delete(_staging, true); } catch { }
    }
}
