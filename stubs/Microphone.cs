// Stand-in for the controller's microphone (Windows' audio capture), which has no device here: it
// hears a steady 440 Hz tone, and hands it on 20 ms at a time at a real microphone's pace, 48 kHz
// stereo 16-bit, so what follows it (Opus, the network, the host's MicIn) does its real work.
namespace ValdaLia;

internal sealed class Microphone : IDisposable
{
    public const int FrameSamples = 960;   // 20 ms at 48 kHz, per channel
    readonly ManualResetEventSlim _stop = new();

    public Microphone(Action<short[]> heard)
    {
        new Thread(() =>
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long sent = 0, at = 0;
            while (!_stop.IsSet)
            {
                var frame = new short[FrameSamples * 2];
                for (int i = 0; i < FrameSamples; i++, at++)
                    frame[2 * i] = frame[2 * i + 1] = (short)(Math.Sin(2 * Math.PI * 440 * at / 48000) * 8000);
                heard(frame);
                sent++;
                var wait = sent * 20 - clock.ElapsedMilliseconds;
                if (wait > 0) _stop.Wait((int)wait);
            }
        }) { IsBackground = true, Name = "Melvofen microphone" }.Start();
    }

    public void Dispose() => _stop.Set();
}
