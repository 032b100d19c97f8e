using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ValdaLia;

// One connection's messages, encrypted and authenticated both ways with AES-GCM. A frame is the
// message's length (four bytes, little-endian, authenticated too), the encrypted message and its
// tag. Each way has its own key and counts its frames, so a frame replayed, dropped or moved is
// refused. Sends may come from several threads; receiving is one reader's.
internal sealed class SecureLink : IDisposable
{
    const int TagBytes = 16;
    public const int MainMax = 65536;

    readonly AesGcm _send, _receive;
    readonly int _max;
    readonly object _sendGate = new();
    ulong _sent, _received;
    byte[]? _sendBuffer;

    public SecureLink(byte[] sendKey, byte[] receiveKey, int maxMessage = MainMax)
    {
        _send = new AesGcm(sendKey, TagBytes);
        _receive = new AesGcm(receiveKey, TagBytes);
        _max = maxMessage;
    }

    public void Send(Stream s, byte[] message)
    {
        lock (_sendGate) Send(s, message, ref _sendBuffer);
    }

    // The frame is built in buffer, grown as needed, and goes out in one write.
    public void Send(Stream s, ReadOnlySpan<byte> message, ref byte[]? buffer)
    {
        if (message.Length > _max) throw new ArgumentException("message too big");
        int total = 4 + message.Length + TagBytes;
        if (buffer == null || buffer.Length < total) buffer = new byte[Math.Max(total, 256)];
        lock (_sendGate)
        {
            BinaryPrimitives.WriteInt32LittleEndian(buffer, message.Length);
            Span<byte> nonce = stackalloc byte[12];
            BinaryPrimitives.WriteUInt64LittleEndian(nonce, _sent++);
            _send.Encrypt(nonce, message, buffer.AsSpan(4, message.Length), buffer.AsSpan(4 + message.Length, TagBytes), buffer.AsSpan(0, 4));
            s.Write(buffer, 0, total);
        }
    }

    // The next message into buffer, grown as needed; its length is returned. A closed connection
    // throws EndOfStreamException, anything not sent by the other end InvalidDataException.
    public int Receive(Stream s, ref byte[]? buffer)
    {
        Span<byte> head = stackalloc byte[4];
        s.ReadExactly(head);
        int n = BinaryPrimitives.ReadInt32LittleEndian(head);
        if (n < 0 || n > _max) throw new InvalidDataException("A message too big.");
        if (buffer == null || buffer.Length < n + TagBytes) buffer = new byte[Math.Max(n + TagBytes, 256)];
        s.ReadExactly(buffer, 0, n + TagBytes);
        Span<byte> nonce = stackalloc byte[12];
        BinaryPrimitives.WriteUInt64LittleEndian(nonce, _received++);
        // Decrypted where it lies: the message takes the place of its own ciphertext.
        try { _receive.Decrypt(nonce, buffer.AsSpan(0, n), buffer.AsSpan(n, TagBytes), buffer.AsSpan(0, n), head); }
        catch (CryptographicException) { throw new InvalidDataException("A message that the other end did not send."); }
        return n;
    }

    public byte[] Receive(Stream s)
    {
        byte[]? buffer = null;
        int n = Receive(s, ref buffer);
        return buffer.AsSpan(0, n).ToArray();
    }

    public void Dispose()
    {
        _send.Dispose();
        _receive.Dispose();
    }
}
