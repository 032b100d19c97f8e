/*
 * Wake-on-LAN helpers that list this machine's up, physical, IPv4-bearing network cards as "MACHEX
 * ip/prefix" text and turn such text back into MAC and directed-broadcast pairs. Send builds one
 * magic packet, sends it to the limited broadcast address, caller-supplied private addresses and
 * every local card's directed broadcast, and does three rounds to each target.
 */
namespace ValdaLia;

/// <summary>
/// Wake-on-LAN: describes this PC's wake-capable cards, parses such a description
/// into (MAC, directed broadcast) pairs, and sends magic packets.
/// </summary>
internal static class Wake
{
    /// <summary>Card cap.</summary>
    public const int MaxCards = 8;

    /// <summary>This PC's wake-capable NICs as "MACHEX ip/prefix" lines.</summary>
    public static string Describe()
    {
        List<string> lines = [];
        try
        {
            // Any exception ends the scan, and the lines gathered so far are still returned.
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                var type = nic.NetworkInterfaceType;
                if (type != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet &&
                    type != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 &&
                    type != System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet) continue;
                var name = (nic.Description + " " + nic.Name).ToLowerInvariant();
                // Adapters whose description or name contains any of these words are skipped, so
                // only physical cards are reported.
                if (name.Contains("virtual") || name.Contains("tailscale") || name.Contains("vpn") ||
                    name.Contains("hyper-v") || name.Contains("vethernet") || name.Contains("loopback")) continue;
                var mac = nic.GetPhysicalAddress().GetAddressBytes();
                // Empty, non-6-byte or all-zero hardware addresses cannot be woken.
                if (mac.Length != 6 || mac.All(b => b == 0)) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    // A card with several IPv4 addresses yields one line per address, each with
                    // the same MAC.
                    lines.Add($"{Convert.ToHexString(mac)} {ua.Address}/{ua.PrefixLength}");
                }
            }
        }
        catch { }
        return string.Join("\n", lines.Distinct());
    }

    public static bool IsPrivate(System.Net.IPAddress a)
    {
        if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        var b = a.GetAddressBytes();
        // For 172, masking the second byte with 0xf0 matches 16–31: 172.20 gives 0x14 & 0xf0 = 16.
        // 169.254 link-local addresses also count as private.
        return (b[0] == 10) || (b[0] == 172 && (b[1] & 0xf0) == 16) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>Parse "MACHEX ip/prefix" lines → (mac, directed broadcast).
    /// Only the first <see cref="MaxCards"/> lines.</summary>
    public static List<(byte[] mac, System.Net.IPAddress? directed)> Parse(string text) => Parse(text, true);

    /// <summary>See <see cref="Parse(string)"/>.</summary>
    private static List<(byte[] mac, System.Net.IPAddress? directed)> Parse(string text, bool privateOnly)
    {
        List<(byte[], System.Net.IPAddress?)> cards = [];
        // Null text parses as empty. Lines are trimmed and blank ones dropped, so parts[0] below
        // always exists.
        foreach (var raw in (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The cap counts cards added, so rejected lines do not use it up.
            if (cards.Count >= MaxCards) break;
            var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            byte[] mac;
            // Odd-length or non-hex text throws and the line is skipped.
            try { mac = Convert.FromHexString(parts[0]); }
            catch { continue; }
            if (mac.Length != 6) continue;
            System.Net.IPAddress? directed = null;
            // A valid MAC with a missing or unusable address part is still kept, with directed
            // left null.
            if (parts.Length > 1)
            {
                var ip = parts[1].Split('/');
                if (ip is { Length: 2 }
                    && System.Net.IPAddress.TryParse(ip[0], out var addr)
                    && int.TryParse(ip[1], out var prefix)
                    && prefix is >= 8 and <= 30
                    && addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    uint v = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(addr.GetAddressBytes());
                    uint mask = 0xffffffffu >> prefix;
                    var b = new byte[4];
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b, v | mask);
                    directed = new System.Net.IPAddress(b);
                    // With privateOnly, both the host address and its broadcast must be private,
                    // or no directed target is kept.
                    if (privateOnly && (!IsPrivate(addr) || !IsPrivate(directed))) directed = null;
                }
            }
            cards.Add((mac, directed));
        }
        return cards;
    }

    /// <summary>The magic packet: 6×FF then the MAC 16 times.</summary>
    public static byte[] MagicPacket(byte[] mac)
    {
        // The packet is 102 bytes: 6 sync bytes of 0xFF, then 16 six-byte copies of the MAC.
        var p = new byte[6 + 16 * 6];
        for (int i = 0; i < 6; i++) p[i] = 0xff;
        // A MAC shorter than 6 bytes makes BlockCopy throw.
        for (int r = 0; r < 16; r++) Buffer.BlockCopy(mac, 0, p, 6 + r * 6, 6);
        return p;
    }

    /// <summary>Send a wake. `also` = extra broadcast targets, private addresses only.
    /// Returns how many datagrams were put on the wire.</summary>
    public static int Send(byte[] mac, IEnumerable<System.Net.IPAddress> also)
    {
        var packet = MagicPacket(mac);
        // The HashSet drops repeated addresses, so a target listed twice is sent only once per
        // round.
        HashSet<System.Net.IPAddress> targets = [System.Net.IPAddress.Broadcast];
        // Null and non-private entries are ignored. Entries from also stop being added once the
        // set holds 9 addresses.
        foreach (var a in also)
            if (a != null && IsPrivate(a) && targets.Count < 9) targets.Add(a);
        // Local cards are parsed without the private filter, so their directed broadcasts are
        // added even on public subnets.
        foreach (var card in Parse(Describe(), false))
        {
            if (card.directed != null) targets.Add(card.directed);
        }
        int sent = 0;
        using var udp = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork) { EnableBroadcast = true };
        // Three rounds to every target.
        for (int round = 0; round < 3; round++)
            foreach (var target in targets)
                try { udp.Send(packet, packet.Length, new System.Net.IPEndPoint(target, 9)); sent++; } catch { }
        return sent;
    }
}
