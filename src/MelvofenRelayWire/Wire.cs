using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MelvofenRelayWire
{
    // Everything the relay server and client must agree on lives here: the message types, the
    // timing limits, the name rules, the signed registration material and the 16 bit length
    // prefixed frame. A name has to be the same string on both ends, so matching goes through
    // NameKey, and the registration line has to produce the same bytes on both ends
    // (RegisterSignedBytes).
    //
    // Byte order is explicit: BE16 lengths.
    public static class Wire
    {
        // Who a helper is: a public key plus a name the helper picked. Registration proves
        // possession by signing a fresh challenge, so nobody can take a name without holding the
        // key that owns it.
        public const int DefaultPort = 47200;
        public const int ChallengeBytes = 32;
        /// <summary>
        /// Four magic bytes followed by the 32 byte challenge: 4 + 32 = 36.
        /// </summary>
        public const int ServerHelloBytes = 36; // magic + challenge, read as one unit
        public const int MaxBody = 1024; // no body in here comes close: anything bigger is not a frame
        public const int MaxName = 40;

        // Message types. Client to relay, then relay to client.
        public const byte Register = (byte)'R'; // pk(32) name sig(64); relay answers OK or REFUSED
        public const byte Connect = (byte)'C';  // name; relay answers OK (accepted) or REFUSED
        public const byte Accept = (byte)'A';   // u64 who; relay answers OK or REFUSED
        public const byte Ping = (byte)'P';     // name; relay answers one PingAnswer byte, no record kept
        public const byte Ok = (byte)'O';
        public const byte Refused = (byte)'X';  // one reason byte
        public const byte Incoming = (byte)'I'; // u64 who; only ever to registered helpers

        // Post accept datagram sleeve: only datagrams carrying the session id are accepted.
        public const byte KeepAlive = (byte)'K'; // both ways
        public const int IdBytes = 8;
        public const int TokenBytes = 16;
        /// <summary>
        /// 8 id bytes plus 2 sequence bytes, so a datagram's payload starts at offset 10.
        /// </summary>
        public const int UdpHead = IdBytes + 2; // id + BE16 sequence
        public const byte Udp0 = (byte)'K';
        public const byte Udp1 = (byte)'R';
        public const int MaxUdpPayload = 1500;

        public const int KeepAliveMs = 15000;
        /// <summary>
        /// 50000 / 15000 is about three and a third keepalive intervals of silence before a link
        /// counts as dead.
        /// </summary>
        public const int DeadAfterMs = 50000; // several of the above, so one late message never matters

        public const byte ProbeAsk = 1;
        public const byte ProbeAnswer = 2;
        public const int ProbeMs = 5000; // ask at most this often
        /// <summary>
        /// Three probe intervals: 15000 / 5000.
        /// </summary>
        public const int ProbedDeadAfterMs = 15000; // a live one answers within this with margin

        public const int RelayKeepAliveMs = 10000; // ping cadence; ticks several times within one silence budget so a single late answer never matters
        public const int SilentDeadAfterMs = 35000; // no valid bytes for this long and the link is closed; about three and a half pings
        public const int PairWaitMs = 10000;

        public const int RequestDeadlineMs = 10000;

        public static readonly byte[] Magic = "KRL1"u8.ToArray();

        public static bool NameOk(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > MaxName) return false;
            foreach (char c in name)
                if (!(char.IsAsciiLetterOrDigit(c)) && !(c == '-' || c == '.' || c == '_')) return false;
            return true;
        }

        // Matching is case blind: "Lag" and "lag" are the same name.
        public static string NameKey(string name) => name.ToLowerInvariant();

        // What a helper signs at registration: a fixed tag, the challenge, then the name key.
        public static byte[] RegisterSignedBytes(ReadOnlySpan<byte> challenge, string name)
        {
            byte[] tag = "Melvofen relay register 1"u8.ToArray();
            // Signing the name key rather than the name means a helper registering "Lag" signs the
            // same bytes the relay rebuilds for "lag".
            byte[] n = Encoding.UTF8.GetBytes(NameKey(name));
            byte[] all = new byte[tag.Length + challenge.Length + n.Length];
            tag.CopyTo(all, 0);
            challenge.CopyTo(all.AsSpan(tag.Length));
            n.CopyTo(all, tag.Length + challenge.Length);
            return all;
        }

        // One type byte, BE16 body length, then the body.
        public static void WriteFrame(Stream s, byte type, ReadOnlySpan<byte> body)
        {
            if (body.Length > MaxBody) throw new ArgumentException("frame too big");
            // Three header bytes: the type and the BE16 length. The whole frame goes to a single
            // Write, so header and body are never split across calls.
            byte[] frame = new byte[3 + body.Length];
            frame[0] = type;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(1), (ushort)body.Length);
            body.CopyTo(frame.AsSpan(3));
            s.Write(frame);
            s.Flush();
        }

        // A connection closed mid frame throws EndOfStreamException; a length over MaxBody is a
        // protocol fault.
        public static (byte type, byte[] body) ReadFrame(Stream s)
        {
            var head = new byte[3];
            ReadExactly(s, head);
            ushort len = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(1));
            // Rejected before the body buffer is allocated, since a BE16 length alone would allow
            // up to 65535 bytes.
            if (len > MaxBody) throw new InvalidDataException("frame too big");
            var body = new byte[len];
            ReadExactly(s, body);
            return (head[0], body);
        }

        public static void ReadExactly(Stream s, Span<byte> buf)
        {
            int o = 0;
            while (o < buf.Length)
            {
                int n = s.Read(buf[o..]);
                // Read returns 0 only at end of stream, so a short read keeps looping and only a
                // closed connection aborts.
                if (n <= 0) throw new EndOfStreamException();
                o += n;
            }
        }

        // One length byte, then UTF-8 bytes.
        public static byte[] NameBody(string name)
        {
            byte[] n = Encoding.UTF8.GetBytes(name);
            byte[] b = new byte[1 + n.Length];
            b[0] = (byte)n.Length;
            n.CopyTo(b, 1);
            return b;
        }

        public static string? ReadName(ReadOnlySpan<byte> body, out int used)
        {
            used = 0;
            if (body.Length < 1) return null;
            int len = body[0];
            // A zero length or one over MaxName is refused before decoding, and the body must
            // really hold len bytes after the length byte.
            if (len < 1 || len > MaxName || body.Length < 1 + len) return null;
            string s;
            // Strict decoder: malformed UTF-8 throws and becomes null instead of turning into
            // replacement characters.
            try { s = new UTF8Encoding(false, true).GetString(body.Slice(1, len)); }
            catch { return null; }
            // Length byte plus name, e.g. 4 for "lag", so the caller knows where the next field
            // starts.
            used = 1 + len;
            return NameOk(s) ? s : null;
        }

        public enum PingAnswer : byte { HostAbsent = 0, HostHere = 1, NoName = 2 }
        public enum Reason : byte
        {
            BadRequest = 1,     // frame was not shaped like any request: the peer broke protocol
            NoSuchHost = 2,     // name was valid but nobody is registered under it
            NameTaken = 3,      // that name already had someone under it
            NewNamesOff = 4,    // the relay was started closed: no new names accepted at all
            Busy = 5,           // host is busy
            HostDidNotAnswer = 6, // host was offered and said nothing by the deadline
            BadSignature = 7,   // REGISTER could not be proven to be from whoever owns that name
            TooManyNames = 8,   // this connection is holding its cap
            NameReserved = 10,  // that name is kept for the relay's own use
            WrongVersion = 11,  // the request came in a form this relay does not speak
            Replaced = 9        // (sent to the displaced helper only, on its way out, not to the one that took the name)
        }
    }
}
