using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ValdaLia;

/// <summary>One computer saved on a remote's list: where it is, its password, an optional wake
/// address, an optional name, and any port forwards.</summary>
internal sealed class SavedPc
{
    public string Address { get; set; } = "";
    public int Port { get; set; } = 47120;

    public string PasswordEnc { get; set; } = "";

    public string Wake { get; set; } = "";
    public string Name { get; set; } = "";
    public List<SavedTunnel> Tunnels { get; set; } = new List<SavedTunnel>();

    /// <summary>What the remote's list shows - a through-the-relay computer by the number the
    /// relay gave it, the rest by name, else by address, with the port when it is not the
    /// default.</summary>
    public override string ToString()
    {
        // A name of only spaces counts as no name, and any real name is shown even for a relayed
        // address.
        if (Name.Trim().Length > 0) return Name.Trim();
        if (Relay.IsByPassword(Address)) return Relay.Shown(Address) + ", through the relay";
        // Keep 47120 equal to the Port default above, or entries on the default port show it.
        return Port == 47120 ? Address : $"{Address}, port {Port}";
    }
}

/// <summary>One saved forward: a port on the remote carried to a port on this machine.</summary>
internal sealed class SavedTunnel
{
    public int RemotePort { get; set; }
    public int LocalPort { get; set; }
}
