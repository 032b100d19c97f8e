using Concentus;

namespace ValdaLia;

internal sealed class MicIn : IDisposable
{
    private readonly object _gate = new();
    private readonly Action<string> _log;
    private readonly Func<string> _capturedId;
    private Player? _player;
    private string? _playingOn, _playingName;
    private readonly short[] _pcm = new short[11520];
    private IOpusDecoder? _decoder;
    private uint _next;
    private bool _haveNext;
    private long _lastPacket;
    private int _cleanCalls, _starvedCalls;

    public int Step { get; private set; } = 4;
    public volatile string? Chosen;

    // What we decided to do with a device. Deciding again twice a second means
    // asking the system for every device it has, which it does not enjoy during
    // a game, and would print a refusal to the log twice a second.
    private (string? Id, string? Name, string? Why) _resolved;
    /// <summary>
    /// Half of long.MinValue, so that "now minus this" cannot overflow and the first time check
    /// always passes.
    /// </summary>
    private long _resolvedAt = long.MinValue / 2, _refusedAt = long.MinValue / 2;
    private string? _toldOn, _refusedWhy;

    public MicIn(Func<string> capturedId, Action<string> log)
    {
        _capturedId = capturedId;
        _log = log;
    }

    // The device chosen, found among every device there may be.
    public (string? Id, string? Name, string? Why) Resolve()
    {
        var play = Wasapi.OutputDevices();
        string? cap = _capturedId();
        // An id that is no longer present falls back to the default output device.
        string? captured = cap is not null && play.Exists(d => d.Id == cap) ? cap : Wasapi.DefaultOutputId();
        string? chosen = Chosen;
        string capturedName = play.Find(d => d.Id == captured).Name ?? "";

        // The one thing that would be worse than nothing: playing what we
        // record back into what we record from. Every program would hear its
        // own voice a third of a second late, and nobody connected to the game
        // could hear what it said to them.
        //
        // Judged by name as well as by id, because the devices there may be
        // two halves of one virtual cable: what the remote plays into becomes
        // what a program there records, and what it records becomes what the
        // remote plays into.
        bool same(string id, string? name) =>
            id == captured || SameCable(name, capturedName);

        if (!string.IsNullOrEmpty(chosen))
        {
            var one = play.Find(d => d.Id == chosen);
            if (one.Id is null)
                return (null, null, "Your microphone has nowhere to go: the sound " +
                    "device chosen for it on the remote PC is not connected.");
            if (same(one.Id, one.Name))
                return (null, null,
                    "Your microphone is not played on the remote PC: the device chosen " +
                    "for it there, " + one.Name + ", is also what it " +
                    "sends you, so you would hear yourself. Choose another there, in " +
                    "Settings, Play the controlling PC's microphone into.");
            return (one.Id, one.Name, null);
        }

        // The first hint matching any usable device wins, so specific names come before broad ones
        // such as CABLE and Virtual.
        foreach (string hint in new[] { "Hi-Fi Cable", "CABLE-A", "CABLE-B", "CABLE-C", "CABLE-D", "Melvofen", "CABLE", "VB-Audio", "Voicemeeter", "Virtual" })
        {
            foreach (var d in play)
            {
                // A device sharing a cable with the one we send from is skipped even when its name
                // matches a hint.
                if (same(d.Id, d.Name)) continue;
                if (d.Name.Contains(hint, StringComparison.OrdinalIgnoreCase)) return (d.Id, d.Name, null);
            }
        }
        // The only device there may be the one the microphone comes in on;
        // the answer then is a second cable, named in the error.
        bool onlyOne = play.Exists(d => d.Id == captured) && play.Count == 1;
        return (null, null, onlyOne
            ? "Your microphone has nowhere to go on the remote PC: its only " +
              "sound device is the one it sends you, so you would hear yourself. " +
              "Install a second virtual cable there, such as VB-Audio's Hi-Fi " +
              "Cable, and Melvofen uses it by itself."
            : "Your microphone has nowhere to go on the remote PC: it has no " +
              "virtual cable apart from the one it sends you. Install one there, " +
              "such as VB-Audio's Hi-Fi Cable, or choose a device there in Settings, " +
              "Play the controlling PC's microphone into.");
    }

    // Two halves of the same cable end in the same "(Device Name)", and the
    // word Cable in it says the pair belongs to one virtual cable driver.
    private static bool SameCable(string? a, string? b)
    {
        static string tail(string s)
        {
            int i = s.LastIndexOf('(');
            return i < 0 ? "" : s[i..];
        }
        // Both names must end in the same bracketed part containing "Cable", as "Line 1 (Virtual
        // Cable)" and "Line 2 (Virtual Cable)"; a name without a bracket never matches.
        string ta = tail(a!), tb = tail(b!);
        return ta.Length > 0 && ta == tb && ta.Contains("Cable", StringComparison.OrdinalIgnoreCase);
    }

    public void Push(uint seq, int ticks, ReadOnlySpan<byte> opus, Action<string> tell)
    {
        lock (_gate)
        {
            // The microphone only runs when the remote asks for it, so there
            // being packets is the remote asking for it.
            _lastPacket = Environment.TickCount64;
            if (_player is null && !Open(tell)) return;

            // A restart is not a gap. Filling one with silence would put the
            // whole stream that far behind.
            int n = 0;
            try
            {
                if (_haveNext)
                {
                    // Sequence numbers wrap, so the unsigned difference is read as signed: with
                    // _next at 4294967295 and seq at 2, gap is 3. A negative gap is a late or
                    // repeated packet, which is counted and dropped.
                    int gap = unchecked((int)(seq - _next));
                    if (gap < 0)
                    {
                        _player?.CountLate(ticks);
                        return;
                    }
                    // More than 400 ticks missing is taken as a restart: the decoder starts fresh
                    // and nothing is filled in.
                    if (gap > 400) { _decoder!.ResetState(); _haveNext = false; }
                    else if (gap > 0 && gap <= 24)
                    {
                        // Short gaps are filled by the decoder's loss concealment.
                        for (int left = gap; left > 0;)
                        {
                            // A tick is 240 samples per channel, so at most 12 ticks (2880
                            // samples) are concealed per call; a gap of 20 becomes 12 then 8.
                            int f = Math.Min(left, 12);
                            int d = _decoder!.Decode(ReadOnlySpan<byte>.Empty, _pcm, f * 240, false);
                            // Output is interleaved stereo, hence twice d. Starting at seq minus
                            // left places the first filled tick exactly at _next.
                            if (d > 0) _player!.Push(seq - (uint)left, _pcm.AsSpan(0, d * 2), f, true, 0);
                            left -= f;
                        }
                    }
                }
                // Half of _pcm is 5760 samples per channel, the most one Opus packet can hold at
                // 48 kHz stereo (120 ms).
                n = _decoder!.Decode(opus, _pcm, _pcm.Length / 2, false);
            }
            catch { n = 0; }
            // Advanced even when decoding failed, so a bad packet is not filled in again as a gap
            // by the next one.
            _next = seq + (uint)ticks;
            _haveNext = true;
            if (n <= 0) return;

            TestHeard?.Invoke(seq, ticks);
            _player.Push(seq, _pcm.AsSpan(0, n * 2), ticks, false, Player.Now);
        }
    }

    // The sequence number and length of every packet that is played, for the
    // test build only.
    public static Action<uint, int>? TestHeard;

    // Open the loop from the currently chosen device. False if there is
    // nowhere for it to go.
    private bool Open(Action<string> tell)
    {
        // After a refusal Open waits 5 seconds, since Push calls it for every packet.
        if (Environment.TickCount64 - _refusedAt < 5000) return false;
        string? id;
        string? name;
        string? why;
        if (TestHeard is not null)
        {
            // The test build's own device, which has no twin and cannot be
            // chosen away from.
            id = "-"; name = "the test";
            why = null;
        }
        else if (Environment.TickCount64 - _resolvedAt < 2000)
        {
            (id, name, why) = _resolved;
        }
        else
        {
            (id, name, why) = Resolve();
        }
        if (id is null)
        {
            _refusedAt = Environment.TickCount64;
            // A refusal is told only when its reason differs from the last one.
            if (why != _refusedWhy) { _refusedWhy = why; tell(why!); _log("Microphone not played: " + why); }
            return false;
        }
        _refusedWhy = null;
        _decoder = OpusCodecFactory.CreateDecoder(48000, 2);
        _haveNext = false;
        _player = new Player(id, m => _log("Microphone: " + m)) { RideOut = false };
        _playingOn = id;
        _playingName = name;
        _cleanCalls = _starvedCalls = 0;
        _log("Playing the controlling PC's microphone into " + name + ".");
        // Reopening on the same device does not repeat the message; Stop clears this.
        if (_toldOn != id)
        {
            _toldOn = id;
            tell("Your microphone is on the remote PC now" + RecordingSide(name));
        }
        return true;
    }

    // What using it means, in the words of the kind of program picking it.
    // The side of a cable that is being played gives nobody anything, so it
    // is always the name a program would pick from its list.
    private static string RecordingSide(string? playName) =>
        playName == "the test" ? "." :
        playName.Contains("Input", StringComparison.OrdinalIgnoreCase) ? ": programs there can use " + playName.Replace("Input", "Output", StringComparison.OrdinalIgnoreCase) + " as their microphone." :
        playName.StartsWith("Melvofen", StringComparison.OrdinalIgnoreCase) ? ": programs there can use CABLE Output as their microphone." :
        ", playing into " + playName + ".";

    // Called about twice a second. Collects what the player counted since the
    // last call and changes the bitrate if that is what would help. Returns
    // the new step if it changed, so the caller can tell the remote.
    public int Tick(Action<string> tell)
    {
        // Looked up before the lock is taken, because it asks the system
        // about every device there is.
        (string? Id, string? Name, string? Why) decided = default;
        bool open;
        // Resolving continues for 10 seconds after the last packet even while closed, so Open
        // finds a fresh answer.
        lock (_gate) open = _player is not null || Environment.TickCount64 - _lastPacket < 10000;
        if (open && TestHeard is null)
        {
            decided = Resolve();
            lock (_gate) { _resolved = decided; _resolvedAt = Environment.TickCount64; }
        }

        lock (_gate)
        {
            if (_player is null) return -1;
            if (Environment.TickCount64 - _lastPacket > 10000) { Close(); return -1; }
            if (TestHeard is null)
            {
                var (id, _, why) = decided;
                if (id != _playingOn)
                {
                    _log("Microphone: its device changed; " + (why ?? "reopening."));
                    Close();
                    // Storing the refusal makes Open wait and stay quiet; without a reason, the
                    // next packet reopens on the new device.
                    if (why is not null) { tell?.Invoke(why); _refusedWhy = why; _refusedAt = Environment.TickCount64; }
                    return -1;
                }
            }
            var (ticks, under, _) = _player.TakeStats();
            if (ticks == 0) return -1;
            // Share of ticks the player starved, e.g. 12 of 100 is 0.12.
            double starvedShare = (double)under / Math.Max(1, ticks);
            int before = Step;
            if (starvedShare > 0.1)
            {
                _cleanCalls = 0;
                // Two starved calls in a row (about a second) move the step up, to the last step
                // at most.
                if (++_starvedCalls >= 2 && Step < Protocol.OpusSteps.Length - 1)
                { Step++; _starvedCalls = 0; }
            }
            else if (starvedShare < 0.02)
            {
                _starvedCalls = 0;
                // Ten clean calls in a row (about five seconds) move it down, never below 4.
                if (++_cleanCalls >= 10 && Step > 4)
                { Step--; _cleanCalls = 0; }
            }
            else { _starvedCalls = 0; _cleanCalls = 0; }
            return Step != before ? Step : -1;
        }
    }

    /// <summary>
    /// Forgets what was told and refused, so the next session announces itself and may open at
    /// once.
    /// </summary>
    public void Stop() { lock (_gate) { Close(); _toldOn = null; _refusedWhy = null; _refusedAt = long.MinValue / 2; Step = 4; } }
    // The loop runs for as long as the remote asks for it, so whether we are
    // putting their microphone into this PC is whether there is a loop, not
    // a flag we have to remember to set.
    public bool Playing { get { lock (_gate) return _player != null; } }
    public string? PlayingName { get { lock (_gate) return _player is null ? null : _playingName; } }

    private void Close()
    {
        var p = _player; _player = null; _playingOn = null; _haveNext = false;
        // Disposal runs on the thread pool, outside the lock.
        if (p is not null) { _log("Stopped playing the controlling PC's microphone."); ThreadPool.QueueUserWorkItem(_ => p.Dispose()); }
    }
    public void Dispose() => Stop();
}
