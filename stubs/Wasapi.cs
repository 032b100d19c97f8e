// Stand-in for Windows' audio devices and output (WASAPI), which have no device here. There is one
// output device, the test device "-", and it is the default. What is played goes nowhere and is
// counted, but an output still takes its sound at a real device's pace: a clock pulls one 5 ms
// tick from its Player every 5 ms, so what the Player counts (played, starved, late) is real.
using System.Diagnostics;

namespace ValdaLia;

internal static class Wasapi
{
    const string TestDevice = "-";

    public static int Played;

    public static void Play(short[] stereo, int rate) => Interlocked.Increment(ref Played);

    // Every output device there is, as its id and the name people know it by.
    public static List<(string Id, string Name)> OutputDevices() => [(TestDevice, "the test")];

    public static string DefaultOutputId() => TestDevice;

    // Each tick an output plays, and the Player it came from, for the tests.
    public static Action<Player, short[]>? TestPlayed;

    // 48 kHz stereo 16-bit, pulled from its Player in ticks of 240 samples per channel.
    public sealed class Output : IDisposable
    {
        const int TickSamples = 480;
        // Ticks a clock that fell this far behind (a paused process, a starved machine) gives up
        // on, as a device drops what it had no time to play, rather than pulling them all at once.
        const int MostBehind = 40;

        readonly Player _from;
        readonly ManualResetEventSlim _stop = new();
        readonly Thread _clock;

        // The default device is the one asked for with an empty id.
        public Output(string device, Player from)
        {
            if (string.IsNullOrEmpty(device)) device = DefaultOutputId();
            if (!OutputDevices().Exists(d => d.Id == device))
                throw new IOException("The sound device " + device + " is not connected.");
            _from = from;
            _clock = new Thread(Run) { IsBackground = true, Name = "Melvofen sound output" };
            _clock.Start();
        }

        void Run()
        {
            var tick = new short[TickSamples];
            var clock = Stopwatch.StartNew();
            long pulled = 0;
            while (!_stop.IsSet)
            {
                long due = clock.ElapsedTicks * 200 / Stopwatch.Frequency;
                if (due - pulled > MostBehind) pulled = due - 1;
                for (; pulled < due; pulled++)
                {
                    _from.Fill(tick);
                    TestPlayed?.Invoke(_from, tick);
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
}
