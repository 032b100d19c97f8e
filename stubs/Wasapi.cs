// Stand-in for Windows' audio output (WASAPI), which has no device here: what is played goes
// nowhere, and is only counted.
namespace ValdaLia;

internal static class Wasapi
{
    public static int Played;

    public static void Play(short[] stereo, int rate) => Interlocked.Increment(ref Played);
}
