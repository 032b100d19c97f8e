// Stand-in for Windows Media Foundation's H.264 decoder (the Microsoft H264 Video Decoder MFT),
// which is not here: every H.264 picture is refused for want of a decoder, and VideoCanvas then
// says it cannot decode, so the viewer asks the host for still pictures instead.
using System.Drawing;

namespace ValdaLia;

internal static partial class Mf
{
    public enum Decoded { Drawn, Damaged, NoDecoder }

    public const string NoH264 = "Windows Media Foundation's H.264 decoder is not available on this system.";

    // Decodes one H.264 picture of width by height into the canvas; a key picture starts afresh.
    public static Decoded DecodeH264(ReadOnlySpan<byte> picture, int width, int height, bool key, Bitmap into, out string why)
    {
        why = NoH264;
        return Decoded.NoDecoder;
    }
}
