using System.Security.Cryptography;

namespace ValdaLia;

// What a host and a controller agree on before anything is sent. The host speaks first: "TRM",
// the protocol's version, two nonces, an ephemeral P-256 key for this connection alone, the host's
// identity, its signature over all of that, and a check of the whole. The controller answers only
// once the signature holds and the identity is the one it knows: its own ephemeral key and a nonce.
// Both then derive the keys of the connection's SecureLink from the two keys and the whole hello.
internal static class Protocol
{
    public const byte Version = 1;
    public const int NonceBytes = 16;
    public const int KeyBytes = 65;          // an uncompressed P-256 point
    const int SignedBytes = 4 + 2 * NonceBytes + 2 * KeyBytes;
    const int CheckBytes = 8;
    public const int HelloBytes = SignedBytes + HostIdentity.SignatureBytes + CheckBytes;
    public const int AnswerBytes = KeyBytes + NonceBytes;
    public static ReadOnlySpan<byte> Greeting => "TRM"u8;

    // What is wrong with a port typed as text, or null when it is one.
    public static string? PortProblem(string text, out int port)
    {
        if (int.TryParse(text.Trim(), out port) && port is >= 1 and <= 65535) return null;
        port = 0;
        return "A port is a number from 1 to 65535.";
    }

    public static ECDiffieHellman NewExchange() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public static byte[] MakeHello(byte[] nonce, byte[] salt, ECDiffieHellman exchange, HostIdentity identity)
    {
        var h = new byte[HelloBytes];
        Greeting.CopyTo(h);
        h[3] = Version;
        nonce.CopyTo(h, 4);
        salt.CopyTo(h, 4 + NonceBytes);
        Point(exchange).CopyTo(h, 4 + 2 * NonceBytes);
        identity.Public.CopyTo(h, 4 + 2 * NonceBytes + KeyBytes);
        identity.Sign(h.AsSpan(0, SignedBytes)).CopyTo(h, SignedBytes);
        AddCheck(h);
        return h;
    }

    // The last eight bytes: the start of the SHA-256 of all before them, so a hello damaged on the
    // way is told from one signed by someone else.
    public static void AddCheck(byte[] hello) =>
        SHA256.HashData(hello.AsSpan(0, hello.Length - CheckBytes)).AsSpan(0, CheckBytes).CopyTo(hello.AsSpan(hello.Length - CheckBytes));

    public sealed record Hello(byte[] Nonce, byte[] Salt, byte[] Exchange, byte[] Identity, byte[] Bytes);

    // A hello as the controller takes it; what is wrong with it throws.
    public static Hello ReadHello(byte[] h)
    {
        if (h.Length != HelloBytes || !h.AsSpan(0, 3).SequenceEqual(Greeting))
            throw new InvalidOperationException("That is not a PC hosting Melvofen, or its port is wrong.");
        if (h[3] != Version)
            throw new InvalidOperationException("That PC runs a Melvofen this one cannot talk to. Update Melvofen on both PCs.");
        var check = h[^CheckBytes..];
        AddCheck(h);
        if (!check.AsSpan().SequenceEqual(h.AsSpan(h.Length - CheckBytes)))
            throw new InvalidOperationException("The PC's greeting was damaged on the way. Try again.");
        var identity = h[(SignedBytes - KeyBytes)..SignedBytes];
        if (!HostIdentity.Verify(identity, h.AsSpan(0, SignedBytes), h.AsSpan(SignedBytes, HostIdentity.SignatureBytes)))
            throw new InvalidOperationException("The PC's greeting was not signed properly, so nothing was sent to it. Something may be pretending to be that PC.");
        return new Hello(h[4..20], h[20..36], h[36..(36 + KeyBytes)], identity, h);
    }

    public static byte[] Point(ECDiffieHellman key)
    {
        var q = key.ExportParameters(false).Q;
        return [4, .. q.X!, .. q.Y!];
    }

    // The keys of a connection, the same on both ends: controller to host, host to controller, the
    // key its lanes are proven with, the id its lanes and datagrams name it by, and its datagrams'
    // key. The transcript is the hello and the controller's answer.
    public static (byte[] Up, byte[] Down, byte[] Lanes, ulong Id, byte[] Udp) Keys(ECDiffieHellman mine, byte[] theirs, byte[] transcript)
    {
        using var other = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = theirs[1..33], Y = theirs[33..65] },
        });
        var secret = mine.DeriveRawSecretAgreement(other.PublicKey);
        var all = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 136, SHA256.HashData(transcript), "Melvofen session 1"u8.ToArray());
        CryptographicOperations.ZeroMemory(secret);
        return (all[..32], all[32..64], all[64..96], BitConverter.ToUInt64(all, 96), all[104..]);
    }

    // A lane is another connection of a logged-in controller's, for one job: a tunnel to a port,
    // the files, the screen. It answers the host's hello with a request instead of a login: the
    // lane's magic, its session's id, 16 bytes saying what it is for, 16 of its own nonce, and a
    // proof over those and the hello's nonce, made with the session's lane key for that kind.
    public const int LaneBytes = 76;
    public static readonly byte[] TunnelMagic = "TRMT"u8.ToArray();
    public static readonly byte[] FileMagic = "TRML"u8.ToArray();
    public static readonly byte[] ScreenMagic = "TRMV"u8.ToArray();
    // A picture of a whole screen may be far bigger than a session's messages.
    public const int ScreenMax = (1 << 25) + (1 << 20);

    public static byte[] LaneProof(byte[] key, byte[] nonce, ReadOnlySpan<byte> what, ReadOnlySpan<byte> mine, char kind)
    {
        byte[] all = [(byte)kind, .. nonce, .. what, .. mine];
        return HMACSHA256.HashData(key, all);
    }

    // The first byte of a message on a session's link, besides an NVDA event's 144.
    public const byte NvdaTextWanted = 2;   // controller to host: 1 to be sent the host's NVDA, 0 to stop
    public const byte HelperState = 145;    // host to controller: 1 the add-on is there, 2 a secure screen shows
    public const byte Key = 3;              // controller to host: vk, scan (two bytes each), 1 up | 2 extended
    public const byte InstallHelper = 4;    // controller to host: install the Melvofen Helper in the host's NVDA; answered by Told
    public const byte Told = 146;           // host to controller: words for the person
    public const byte MicStep = 147;        // host to controller: the OpusSteps step to send the microphone at
    public const byte WakeCards = 148;      // host to controller: its wake cards, as Wake.Describe() gives them

    // A datagram of a session, either way: its id, a counter, then what it carries sealed with the
    // session's datagram key (the counter and the way it goes are the nonce).
    public const byte Ping = 1, Pong = 2, Mic = 3;
    public const byte Sound = 4;            // host to controller and listener: its sound, as the microphone's is sent
    public const int DatagramHead = 16, DatagramTag = 16;

    public static byte[] Seal(AesGcm key, ulong id, ulong counter, bool fromHost, ReadOnlySpan<byte> what)
    {
        var d = new byte[DatagramHead + what.Length + DatagramTag];
        BitConverter.TryWriteBytes(d, id);
        BitConverter.TryWriteBytes(d.AsSpan(8), counter);
        key.Encrypt(Nonce(counter, fromHost), what, d.AsSpan(DatagramHead, what.Length), d.AsSpan(d.Length - DatagramTag), d.AsSpan(0, DatagramHead));
        return d;
    }

    // What a datagram carries, or null when it was not sealed with this key that way.
    public static byte[]? Open(AesGcm key, ReadOnlySpan<byte> d, bool fromHost)
    {
        if (d.Length < DatagramHead + 1 + DatagramTag) return null;
        var what = new byte[d.Length - DatagramHead - DatagramTag];
        try { key.Decrypt(Nonce(BitConverter.ToUInt64(d[8..]), fromHost), d[DatagramHead..^DatagramTag], d[^DatagramTag..], what, d[..DatagramHead]); }
        catch (CryptographicException) { return null; }
        return what;
    }

    static byte[] Nonce(ulong counter, bool fromHost)
    {
        var n = new byte[12];
        BitConverter.TryWriteBytes(n, counter);
        n[8] = (byte)(fromHost ? 1 : 0);
        return n;
    }

    // The lane's own keys, controller to host and back.
    public static (byte[] Up, byte[] Down) LaneKeys(byte[] key, byte[] nonce, ReadOnlySpan<byte> mine, char kind)
    {
        var all = HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 64, [.. nonce, .. mine], [(byte)kind]);
        return (all[..32], all[32..]);
    }

    // The Opus bitrates a microphone's sound may be sent at, in bits per second. A listener that
    // starves steps up, to a lower bitrate that a crowded line carries in time; one that plays
    // cleanly steps back down to Step 4, good speech in stereo. The richer steps below 4 are for
    // sound that is more than speech.
    public static readonly int[] OpusSteps = [128_000, 96_000, 64_000, 48_000, 32_000, 24_000, 16_000, 12_000];
}
