using System.Diagnostics;

namespace ValdaLia;

// The sound output a connection plays into: the device it was given ("-" is the test's own
// device), and what it tells of itself. Sound comes as 48 kHz stereo 16-bit in ticks of 240
// samples per channel (5 ms), numbered in sequence, and often unevenly: it is held until as much
// is here as the arrivals' jitter needs, then the device takes one tick every 5 ms in order.
// What comes after its tick was played is dropped as late.
internal sealed class Player : IDisposable
{
    const int TickSamples = 480;
    // A tick this far (2 s) from the one due starts a new stream rather than filling a gap.
    const int NewStream = 400;
    // Ticks starved in a row (200 ms) before the player stops and waits to fill up again: the
    // sender has stopped, and waiting is not starving.
    const int GiveUp = 40;
    // The most sound held (300 ms): beyond it the oldest is dropped, as late as it now is.
    const int MostTicks = 60;

    readonly string _device;
    readonly Action<string> _status;
    readonly object _gate = new();
    readonly Dictionary<uint, (short[] Pcm, bool Concealed)> _held = new();
    readonly Stack<short[]> _spare = new();
    Wasapi.Output? _output;
    bool _failed, _disposed, _playing, _haveNext;
    uint _next;
    int _starved, _waited;
    int _taken, _under, _late;
    // Arrival jitter in milliseconds, the running estimate of RFC 3550, from real packets only.
    double _jitter = 10;
    bool _arrived;
    uint _lastSeq;
    long _lastAt;

    // Whether a starved player waits for the tick it was about to play (true: nothing is lost and
    // everything after comes that much later) or lets the time go by (false: the delay stays as
    // it was, and what was missing is late when it comes). A microphone keeps its delay.
    public bool RideOut { get; set; } = true;

    // The clock arrival times are given in, in milliseconds.
    public static long Now => (long)Stopwatch.GetElapsedTime(0).TotalMilliseconds;

    public Player(string device, Action<string> status)
    {
        _device = device;
        _status = status;
    }

    // Ticks as deep as twice the jitter, and at least 10 ms, are held before playing starts.
    int Target => Math.Clamp((int)Math.Ceiling(_jitter * 2 / 5) + 1, 2, MostTicks / 2);

    // Concealed ticks were made up for lost ones: a real tick that still comes in time replaces
    // them. At is when the sound arrived (Now), or 0 when it did not arrive at all.
    public void Push(uint seq, ReadOnlySpan<short> pcm, int ticks, bool concealed, long at)
    {
        lock (_gate)
        {
            if (_disposed || _failed) return;
            if (!concealed && at != 0) Arrived(seq, at);
            int n = Math.Min(ticks, pcm.Length / TickSamples);
            for (int i = 0; i < n; i++)
            {
                uint s = seq + (uint)i;
                var one = pcm.Slice(i * TickSamples, TickSamples);
                if (_haveNext)
                {
                    int ahead = unchecked((int)(s - _next));
                    if (ahead is > NewStream or < -NewStream) Restart();
                    else if (ahead < 0) { _late++; continue; }
                }
                if (_held.TryGetValue(s, out var had))
                {
                    if (had.Concealed && !concealed) { one.CopyTo(had.Pcm); _held[s] = (had.Pcm, false); }
                    else _late++;
                    continue;
                }
                var buf = _spare.Count > 0 ? _spare.Pop() : new short[TickSamples];
                one.CopyTo(buf);
                _held[s] = (buf, concealed);
            }
            CatchUp();
            // The device is opened with the first sound, so a connection that never plays any
            // keeps no device open.
            if (_output is null)
                try { _output = new Wasapi.Output(_device, this); }
                catch (IOException e) { _failed = true; _status(e.Message); Restart(); }
        }
    }

    void Arrived(uint seq, long at)
    {
        if (_arrived)
        {
            int after = unchecked((int)(seq - _lastSeq));
            // A packet out of order says nothing new of the stream's pace; a new stream starts over.
            if (after is <= 0 and >= -NewStream) return;
            // How much sooner or later than its place in the stream this packet came.
            if (after is > 0 and <= NewStream) _jitter += (Math.Abs(at - _lastAt - after * 5.0) - _jitter) / 16;
        }
        _arrived = true; _lastSeq = seq; _lastAt = at;
    }

    // What is held belongs to a stream that has ended.
    void Restart()
    {
        foreach (var t in _held.Values) _spare.Push(t.Pcm);
        _held.Clear();
        _playing = _haveNext = false;
    }

    // Holding more than MostTicks means the sound is coming faster than it plays, or came in a
    // heap after an outage: the oldest goes, down to the depth the jitter needs.
    void CatchUp()
    {
        if (_held.Count == 0) return;
        uint from = _haveNext ? _next : Lowest(), high = from;
        foreach (var k in _held.Keys) if (unchecked((int)(k - high)) > 0) high = k;
        if (unchecked((int)(high - from)) < MostTicks) return;
        uint keep = high - (uint)Target + 1;
        for (uint s = from; s != keep; s++)
            if (_held.Remove(s, out var t)) { _spare.Push(t.Pcm); _late++; }
        if (_haveNext) _next = keep;
    }

    uint Lowest()
    {
        bool any = false;
        uint low = 0;
        foreach (var k in _held.Keys) if (!any || unchecked((int)(k - low)) < 0) { low = k; any = true; }
        return low;
    }

    // The device's pull: the next 5 ms, or silence.
    public void Fill(Span<short> tick)
    {
        lock (_gate)
        {
            if (!_playing)
            {
                // Filling up: nothing is due yet, so nothing is counted. Sound that stays short of
                // the depth starts all the same once it has waited as long, so a short sound plays.
                if (_disposed || _held.Count == 0) { _waited = 0; tick.Clear(); return; }
                if (Depth() < Target && ++_waited < Target) { tick.Clear(); return; }
                _playing = _haveNext = true;
                _waited = 0;
                _next = Lowest();
                _starved = 0;
            }
            _taken++;
            if (_held.Remove(_next, out var t))
            {
                t.Pcm.CopyTo(tick);
                _spare.Push(t.Pcm);
                _next++;
                _starved = 0;
                return;
            }
            tick.Clear();
            _under++;
            // With later ticks here, the missing one is lost: its time passes as silence.
            if (_held.Count > 0 || !RideOut) _next++;
            if (++_starved >= GiveUp) _playing = false;
        }
    }

    // Ticks from the lowest held to the highest, gaps included.
    int Depth()
    {
        uint low = Lowest(), high = low;
        foreach (var k in _held.Keys) if (unchecked((int)(k - high)) > 0) high = k;
        return unchecked((int)(high - low)) + 1;
    }

    // Sound its sender found too late to push.
    public void CountLate(int ticks) { lock (_gate) _late += ticks; }

    // Since the last call: ticks the device took while playing, how many of them found nothing
    // to play, and ticks dropped (late, repeated, or past the most held).
    public (int Ticks, int Under, int Late) TakeStats()
    {
        lock (_gate)
        {
            var r = (_taken, _under, _late);
            _taken = _under = _late = 0;
            return r;
        }
    }

    public void Dispose()
    {
        Wasapi.Output? o;
        lock (_gate) { _disposed = true; o = _output; _output = null; Restart(); }
        // Outside the lock: the device's clock may be waiting for it.
        o?.Dispose();
    }
}
