using System;
using System.Security.Cryptography;

namespace ValdaLia;

// This PC's identity: one P-256 key pair. The public half and its fingerprint identify the host to
// others, and a key derived from the secret half signs and checks tickets.
internal sealed class HostIdentity : IDisposable
{
    public const int PublicBytes = 65;       // uncompressed P-256 point: 04 || X || Y
    public const int SignatureBytes = 64;
    public const int TicketBytes = 32;

    private readonly ECDsa _key;
    private readonly byte[] _ticketKey;

    public byte[] Public { get; }

    private HostIdentity(ECDsa key)
    {
        _key = key;
        ECParameters p = key.ExportParameters(true);
        Public = new byte[PublicBytes];
        Public[0] = 04;
        p.Q.X.CopyTo(Public, 1);
        p.Q.Y.CopyTo(Public, 33);
        // The ticket key is a function of the secret, so every holder of the same secret
        // recognises the same tickets.
        _ticketKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, p.D, TicketBytes,
            info: "Melvofen device tickets 1"u8.ToArray());
        // Only the exported copy of the secret is wiped here; _key still holds it for signing and
        // export.
        CryptographicOperations.ZeroMemory(p.D);
    }

    public static HostIdentity Create() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public static HostIdentity FromPkcs8(byte[] pkcs8)
    {
        // Null, empty or unreadable input, and any key that is not P-256, gives null rather than
        // an exception.
        if (pkcs8 == null || pkcs8.Length == 0) return null;
        try
        {
            var k = ECDsa.Create();
            k.ImportPkcs8PrivateKey(pkcs8, out _);
            ECParameters p = k.ExportParameters(false);
            Oid oid = p.Curve.Oid;
            // Platforms report the curve by OID or by differing friendly names, so any of them
            // counts as P-256.
            bool p256 = oid?.Value == "1.2.840.10045.3.1.7"
                     || oid?.FriendlyName is "nistP256" or "ECDSA_P256" or "secP256r1";
            if (k.KeySize != 256 || !p256) { k.Dispose(); return null; }
            return new HostIdentity(k);
        }
        catch { return null; }
    }

    public byte[] ExportPkcs8() => _key.ExportPkcs8PrivateKey();
    public byte[] SubjectPublicKeyInfo() => _key.ExportSubjectPublicKeyInfo();

    public byte[] Sign(ReadOnlySpan<byte> data) =>
        _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> data, ReadOnlySpan<byte> sig)
    {
        // Only an uncompressed point and a 64-byte r||s signature are accepted; anything else is
        // refused before any parsing.
        if (publicKey.Length != PublicBytes || publicKey[0] != 04 || sig.Length != SignatureBytes) return false;
        try
        {
            var p = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint {
                X = publicKey.Slice(1, 32).ToArray(),
                Y = publicKey.Slice(33, 32).ToArray() } };
            using var k = ECDsa.Create(p);
            return k.VerifyData(data, sig, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException or ArgumentException)
        { return false; }
    }

    // 16 hex digits in four groups: enough to compare by eye.
    public static string Fingerprint(ReadOnlySpan<byte> publicKey)
    {
        // The first 8 bytes of SHA-256 as upper-case hex, grouped as in "1A2B 3C4D 5E6F 7081".
        string h = Convert.ToHexString(SHA256.HashData(publicKey))[..16];
        return string.Join(" ", h[..4], h[4..8], h[8..12], h[12..]);
    }

    // 32 bytes: 16 random, 16 proving the issuer knows the secret.
    public byte[] NewTicket()
    {
        var t = new byte[TicketBytes];
        RandomNumberGenerator.Fill(t.AsSpan(0, 16));
        // The proof is the first 16 bytes of HMAC-SHA256 over the 16 random bytes, keyed by the
        // ticket key.
        HMACSHA256.HashData(_ticketKey, t.AsSpan(0, 16)).AsSpan(0, 16).CopyTo(t.AsSpan(16));
        return t;
    }

    public bool TicketOk(ReadOnlySpan<byte> ticket)
    {
        if (ticket.Length != TicketBytes) return false;
        Span<byte> proof = stackalloc byte[TicketBytes];
        HMACSHA256.HashData(_ticketKey, ticket[..16], proof);
        // The fixed-time compare keeps timing from showing how many proof bytes matched.
        return CryptographicOperations.FixedTimeEquals(proof[..16], ticket[16..]);
    }

    public void Dispose() => _key.Dispose();
}

// Raised when a known host answers with a different identity than the one saved for it.
internal sealed class HostChangedException : InvalidOperationException
{
    public string Pc { get; }
    public byte[] NewIdentity { get; }
    public HostChangedException(string pc, string shown, byte[] known, byte[] now)
        : base($"{shown} answered with a different identity than the one this PC knows for it, so nothing " +
               "was sent to it. This happens if Melvofen was set up again on that PC, or if something is " +
               $"pretending to be it. It was {HostIdentity.Fingerprint(known)} and is now " +
               $"{HostIdentity.Fingerprint(now)}.")
    { Pc = pc; NewIdentity = now; }
}
