namespace ValdaLia;

// What a controller knows of the hosts it has logged in to, by Client.TrustKey: each one's identity,
// and the device ticket it gave after a password login.
internal interface IHostTrust
{
    (byte[] Identity, byte[] Ticket) Known(string pc);
    void Remember(string pc, byte[] identity, byte[] ticket);
}
