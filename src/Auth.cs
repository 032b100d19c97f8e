using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ValdaLia;

// Logging in: the controller proves it knows a password without sending it, and may show the
// device ticket the host gave it last time. The host counts wrong passwords by where they come from.
internal static class Auth
{
    public enum Role : byte { Controller = 1, Listener = 2 }

    // What a lane may ask for after its port. A tunnel asks for nothing more, so a lane carrying a
    // flag is no tunnel.
    public enum LaneFlag : byte { None = 0, Key = 1 }

    // What a host offers the one logging in, told with its welcome.
    [Flags] public enum Offer : byte { None = 0, Tunnels = 1, Nvda = 2 }

    const byte Login = 1, Welcome = 1, Refusal = 0;
    const int Iterations = 20_000;
    public const int ProofBytes = 32;
    public const int WrongPasswordsBlocked = 6;
    const long BlockedForMs = 30 * 60_000;

    // The password, stretched with the host's salt, keyed over this connection's transcript: it
    // proves the password to this connection alone, and tells nothing of it to anyone listening.
    public static byte[] Proof(string password, byte[] salt, byte[] transcript)
    {
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return HMACSHA256.HashData(key, SHA256.HashData(transcript));
    }

    public static byte[] LoginMessage(byte[] proof, byte[]? ticket) =>
        [Login, .. proof, (byte)(ticket?.Length ?? 0), .. ticket ?? []];

    // The proof and the ticket (null when none), or null for anything that is not a login.
    public static (byte[] Proof, byte[]? Ticket)? ReadLogin(ReadOnlySpan<byte> m)
    {
        if (m.Length < 2 + ProofBytes || m[0] != Login) return null;
        int ticketLength = m[1 + ProofBytes];
        if (m.Length != 2 + ProofBytes + ticketLength || ticketLength is not (0 or HostIdentity.TicketBytes)) return null;
        return (m.Slice(1, ProofBytes).ToArray(), ticketLength == 0 ? null : m[(2 + ProofBytes)..].ToArray());
    }

    public static byte[] WelcomeMessage(Role role, Offer offers, byte[]? ticket, string version) =>
        [Welcome, (byte)role, (byte)offers, (byte)(ticket?.Length ?? 0), .. ticket ?? [], .. Encoding.UTF8.GetBytes(version)];

    public static byte[] RefusalMessage(string why) => [Refusal, .. Encoding.UTF8.GetBytes(why)];

    // What the host answered: the role, its offers, a new ticket or null, and its version; a
    // refusal throws with the host's own words.
    public static (Role Role, Offer Offers, byte[]? Ticket, string Version) ReadAnswer(ReadOnlySpan<byte> m)
    {
        if (m.Length >= 1 && m[0] == Refusal) throw new InvalidOperationException(Encoding.UTF8.GetString(m[1..]));
        if (m.Length < 4 || m[0] != Welcome || m[1] is not ((byte)Role.Controller or (byte)Role.Listener)
            || m[3] is not (0 or HostIdentity.TicketBytes) || m.Length < 4 + m[3])
            throw new InvalidOperationException("The PC answered with something this Melvofen does not understand. Update Melvofen on both PCs.");
        return ((Role)m[1], (Offer)m[2], m[3] == 0 ? null : m.Slice(4, m[3]).ToArray(), Encoding.UTF8.GetString(m[(4 + m[3])..]));
    }

    // Wrong passwords by where they came from: an IPv4 address, or the first half of an IPv6 one,
    // which is one network (and, for a PC through the relay, one PC). Six in a row block it for
    // half an hour; a right one clears the count.
    public sealed class Failures
    {
        readonly ConcurrentDictionary<string, (int Count, long Last)> _by = new();

        static string Key(IPAddress a)
        {
            if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            var b = a.GetAddressBytes();
            return Convert.ToHexString(b, 0, Math.Min(b.Length, 8));
        }

        public bool Blocked(IPAddress a) =>
            _by.TryGetValue(Key(a), out var f) && f.Count >= WrongPasswordsBlocked && Environment.TickCount64 - f.Last < BlockedForMs;

        public void Failed(IPAddress a) =>
            _by.AddOrUpdate(Key(a), _ => (1, Environment.TickCount64), (_, f) =>
                (Environment.TickCount64 - f.Last < BlockedForMs ? f.Count + 1 : 1, Environment.TickCount64));

        public void Passed(IPAddress a) => _by.TryRemove(Key(a), out _);
    }
}
