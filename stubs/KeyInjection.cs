// Stand-in for Windows' key injection (SendInput), which has no keyboard here to press keys on:
// the keys that reach it are counted, and written nowhere, since what is typed may be a password.
namespace ValdaLia;

internal static partial class Native
{
    public static int Injected;

    static void Inject(Key k) => Interlocked.Increment(ref Injected);
}
