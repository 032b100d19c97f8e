// Stand-in for Windows' key injection (SendInput), which has no keyboard here to press keys on:
// every key that reaches it is written to the diagnostic log instead.
namespace ValdaLia;

internal static partial class Native
{
    static void Inject(Key k) =>
        DiagLog.Write("Key " + (k.Up ? "up" : "down") + ": virtual key 0x" + k.Vk.ToString("X2") +
            ", scan code 0x" + k.Scan.ToString("X2") + (k.Extended ? ", extended." : "."));
}
