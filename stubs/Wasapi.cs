// Stand-in for Windows' audio devices, their output and their loopback capture (WASAPI), which
// have no device here. There are three output devices: the test device "-", the default speakers
// (whose sound a host sends) and a virtual cable (where a host plays the controlling PC's
// microphone). What is played goes nowhere and is counted, but an output still takes its sound at
// a real device's pace: a clock pulls one 5 ms tick from its Player every 5 ms, so what the Player
// counts (played, starved, late) is real. A loopback capture of a device hears, at the same pace,
// what is played into that device in this process, players' outputs and Play mixed, and silence
// when nothing is. A player of sound that came from a host is not heard by it: with the host and
// its controller in one process, that sound would go round and round.
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ValdaLia;

internal static class Wasapi
{
    const string TestDevice = "-", Speakers = "speakers", Cable = "cable";

    // Played into the default device from now on, as 48 kHz.
    public static void Play(short[] stereo, int rate)
    {
        var at48 = new short[(int)((long)stereo.Length / 2 * 48000 / rate) * 2];
        for (int i = 0; i < at48.Length; i++) at48[i] = stereo[(int)((long)(i / 2) * rate / 48000) * 2 + i % 2];
        Into(DefaultOutputId(), Now, at48);
    }

    // Every output device there is, as its id and the name people know it by.
    public static List<(string Id, string Name)> OutputDevices() =>
        [(TestDevice, "the test"), (Speakers, "Speakers"), (Cable, "CABLE Input (VB-Audio Virtual Cable)")];

    public static string DefaultOutputId() => Speakers;

    // Each tick an output plays, and the Player it came from, for the tests.
    public static Action<Player, short[]>? TestPlayed;

    // Sound frames since the start, at 48 kHz: the one clock that what is played and what is heard
    // of it are placed by.
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static long Now => Clock.Elapsed.Ticks * 6 / 1250;
    static readonly List<Loopback> Loops = [];
    static readonly ConditionalWeakTable<Player, object> FromHost = new();

    // The player a controller plays its host's sound with, which no loopback capture hears.
    public static void NotLooped(Player player) => FromHost.AddOrUpdate(player, player);

    static void Into(string device, long at, ReadOnlySpan<short> stereo)
    {
        lock (Loops) foreach (var l in Loops) if (l.Device == device) l.Add(at, stereo);
    }

    static string Present(string device)
    {
        if (string.IsNullOrEmpty(device)) device = DefaultOutputId();
        if (!OutputDevices().Exists(d => d.Id == device))
            throw new IOException("The sound device " + device + " is not connected.");
        return device;
    }

    // 48 kHz stereo 16-bit, pulled from its Player in ticks of 240 samples per channel.
    public sealed class Output : IDisposable
    {
        const int TickSamples = 480;
        // Ticks a clock that fell this far behind (a paused process, a starved machine) gives up
        // on, as a device drops what it had no time to play, rather than pulling them all at once.
        const int MostBehind = 40;

        readonly Player _from;
        readonly string _device;
        readonly ManualResetEventSlim _stop = new();
        readonly Thread _clock;

        // The default device is the one asked for with an empty id.
        public Output(string device, Player from)
        {
            _device = Present(device);
            _from = from;
            _clock = new Thread(Run) { IsBackground = true, Name = "Melvofen sound output" };
            _clock.Start();
        }

        void Run()
        {
            var tick = new short[TickSamples];
            var clock = Stopwatch.StartNew();
            long pulled = 0, start = Now;
            bool heard = !FromHost.TryGetValue(_from, out _);
            while (!_stop.IsSet)
            {
                long due = clock.ElapsedTicks * 200 / Stopwatch.Frequency;
                if (due - pulled > MostBehind) pulled = due - 1;
                for (; pulled < due; pulled++)
                {
                    _from.Fill(tick);
                    TestPlayed?.Invoke(_from, tick);
                    if (heard) Into(_device, start + pulled * TickSamples / 2, tick);
                }
                // Woken a little early each time, as an audio device's event does.
                _stop.Wait(2);
            }
        }

        public void Dispose()
        {
            _stop.Set();
            if (Thread.CurrentThread != _clock) _clock.Join();
        }
    }

    // What a device plays, heard back 20 ms at a time, 48 kHz stereo 16-bit, a little after it
    // was played.
    public sealed class Loopback : IDisposable
    {
        public const int FrameSamples = 960;
        // Frames held for the mix (4 s), and how long after its time a frame is handed on (30 ms),
        // so that outputs that were late by that much are still in it.
        const int Held = 48000 * 4, After = 1440;

        internal readonly string Device;
        readonly int[] _mix = new int[Held * 2];
        readonly ManualResetEventSlim _stop = new();
        readonly Thread _clock;
        long _read;

        public Loopback(string device, Action<short[]> heard)
        {
            Device = Present(device);
            _read = Now;
            lock (Loops) Loops.Add(this);
            _clock = new Thread(() =>
            {
                while (!_stop.IsSet)
                {
                    while (_read + FrameSamples <= Now - After)
                    {
                        var frame = new short[FrameSamples * 2];
                        lock (_mix)
                        {
                            for (int i = 0; i < frame.Length; i++)
                            {
                                ref int s = ref _mix[(int)((_read + i / 2) % Held) * 2 + i % 2];
                                frame[i] = (short)Math.Clamp(s, short.MinValue, short.MaxValue);
                                s = 0;
                            }
                            _read += FrameSamples;
                        }
                        heard(frame);
                    }
                    _stop.Wait(10);
                }
            }) { IsBackground = true, Name = "Melvofen loopback capture" };
            _clock.Start();
        }

        // Sound played from frame at on: what is already handed on, or too far ahead, is not heard.
        internal void Add(long at, ReadOnlySpan<short> stereo)
        {
            lock (_mix)
                for (int i = 0; i < stereo.Length; i++)
                {
                    long f = at + i / 2;
                    if (f >= _read && f < _read + Held) _mix[(int)(f % Held) * 2 + i % 2] += stereo[i];
                }
        }

        public void Dispose()
        {
            lock (Loops) Loops.Remove(this);
            _stop.Set();
            // Nothing is handed on once this returns.
            if (Thread.CurrentThread != _clock) _clock.Join();
        }
    }
}
