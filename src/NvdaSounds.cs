using System.Buffers.Binary;

namespace ValdaLia;

// The sounds the remote PC's NVDA made, made again here: its beeps, and its sounds by name from
// this PC's own NVDA waves folder, never from a path the remote PC gives.
internal static class NvdaSounds
{
    public const int Rate = 44100;

    public sealed record Sound(short[] Samples, int Rate);

    static readonly Dictionary<string, Sound?> Waves = new();

    // Two channels of 16-bit sound: a sine at hz for ms, each side at its volume out of 100.
    public static (short[] Samples, int Rate) MakeBeep(int hz, int ms, int left, int right)
    {
        int frames = Rate * ms / 1000;
        var s = new short[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            double v = Math.Sin(2 * Math.PI * hz * i / Rate) * 16000;
            s[2 * i] = (short)(v * left / 100);
            s[2 * i + 1] = (short)(v * right / 100);
        }
        return (s, Rate);
    }

    // A PCM wave file of 8 or 16 bits, one or two channels, as two channels of 16-bit sound; null
    // for anything else.
    public static Sound? ParseWav(byte[] b)
    {
        if (b.Length < 12 || b.AsSpan(0, 4).SequenceEqual("RIFF"u8) == false || !b.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return null;
        int channels = 0, rate = 0, bits = 0;
        for (int at = 12; at + 8 <= b.Length;)
        {
            var id = b.AsSpan(at, 4);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at + 4));
            at += 8;
            if (size > b.Length - at) size = b.Length - at;
            if (id.SequenceEqual("fmt "u8) && size >= 16)
            {
                if (BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at)) != 1) return null;
                channels = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at + 14));
                if (channels is < 1 or > 2 || bits is not (8 or 16) || rate is < 1000 or > 192000) return null;
            }
            else if (id.SequenceEqual("data"u8) && channels > 0)
            {
                int width = bits / 8, frames = (int)size / (width * channels);
                var s = new short[frames * 2];
                for (int i = 0; i < frames; i++)
                    for (int c = 0; c < 2; c++)
                    {
                        int p = at + (i * channels + Math.Min(c, channels - 1)) * width;
                        s[2 * i + c] = width == 2 ? BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(p)) : (short)((b[p] - 128) << 8);
                    }
                return new Sound(s, rate);
            }
            at += (int)size + (int)(size & 1);
        }
        return null;
    }

    public static void Beep(int hz, int ms, int left, int right)
    {
        var (samples, rate) = MakeBeep(hz, ms, left, right);
        Wasapi.Play(samples, rate);
    }

    // One of NVDA's own sounds, by the name NvdaEvent has already checked.
    public static void Wave(string name)
    {
        Sound? sound;
        lock (Waves)
            if (!Waves.TryGetValue(name, out sound))
            {
                // Beside NVDA in either Program Files folder, as NvdaTrust takes it: 32-bit NVDA is
                // in Program Files (x86).
                var file = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                    .Select(Environment.GetFolderPath).Where(root => root.Length > 0)
                    .Select(root => Path.Combine(root, "NVDA", "waves", name + ".wav")).FirstOrDefault(File.Exists);
                try { sound = file != null ? ParseWav(File.ReadAllBytes(file)) : null; } catch (IOException) { sound = null; }
                Waves[name] = sound;
            }
        if (sound != null) Wasapi.Play(sound.Samples, sound.Rate);
    }
}
