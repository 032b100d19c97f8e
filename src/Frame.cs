namespace ValdaLia;

// One picture of a screen: Width by Height pixels, four bytes each (blue, green, red, unused).
internal sealed class Frame
{
    public int Width { get; init; }
    public int Height { get; init; }
    public byte[] Pixels { get; init; } = [];
}
