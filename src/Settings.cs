using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdaLia;

// The user's settings, one JSON file in the user's settings folder: the PCs saved on the list, the
// one last connected to, the relay, the ports opened in the firewall, what is known of the hosts
// logged in to, and this PC's own host identity. Secrets in it (passwords, tickets, the identity)
// are protected for this user, so the file alone gives nobody them.
internal sealed class Settings : IHostTrust
{
    public List<SavedPc> SavedPcs { get; set; } = new();
    public string Address { get; set; } = "";
    public int Port { get; set; } = 47120;
    public string RelayAddress { get; set; } = "";
    public int RelayPort { get; set; } = 47200;
    // Whether this PC hosts through that relay alone, with no port of its own.
    public bool RelayOnly { get; set; }
    public List<int> KnownPorts { get; set; } = new();
    // The device a controlling PC's microphone plays into while this PC hosts; empty: found by itself.
    public string? MicDevice { get; set; }

    // The relay this PC hosts through, as it is typed: relay[:port], or "" for none.
    [JsonIgnore] public string HostRelay => RelayAddress.Length == 0 ? "" : new Relay.Target("x", RelayAddress, RelayPort).ToString()[2..];

    // Whether a host started now goes through the relay alone: when that is asked for and a relay is named.
    [JsonIgnore] public bool HostsRelayOnly => Relay.OnlyUsable(RelayOnly, HostRelay.Length > 0, HostRelay, RelayPort);

    // Keeps the relay typed to host through, and whether through it alone, or says why they cannot be kept.
    public string? KeepRelay(string typed, bool only)
    {
        if (typed.Trim().Length == 0) RelayAddress = "";
        else if (Relay.Parse("x@" + typed, MelvofenRelayWire.Wire.DefaultPort, out var why) is not { } at) return why;
        else (RelayAddress, RelayPort) = (at.RelayHost, at.RelayPort);
        RelayOnly = only;
        return only && !HostsRelayOnly ? "To host through the relay only, type the Melvofen Relay to host through." : null;
    }

    // By Client.TrustKey: the host's identity (base64) and its device ticket (protected).
    [JsonInclude] Dictionary<string, KnownHost> Hosts { get; set; } = new();
    [JsonInclude] string IdentityEnc { get; set; } = "";

    [JsonIgnore] public string? SaveProblem { get; private set; }

    sealed class KnownHost
    {
        public string Identity { get; set; } = "";
        public string TicketEnc { get; set; } = "";
    }

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    static Lazy<Settings> Mine = new(() => Load(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melvofen", "settings.json")));

    readonly object _gate = new();
    string _path = "";

    [JsonConstructor] Settings() { }

    // This process's settings, read at first use.
    public static Settings Load() => Mine.Value;

    // The program's own checks make hosts of fresh identities under the same names run after run,
    // so they keep what they learn in settings of their own, never in the user's.
    internal static void ForChecks() => Mine = new(() => Load(Path.Combine(Path.GetTempPath(), "melvofen-checks-" + Guid.NewGuid().ToString("N")[..8], "settings.json")));

    // A settings object of its own bound to path: a missing or unreadable file gives the defaults.
    public static Settings Load(string path)
    {
        Settings s = null;
        try { s = JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(path), Json); }
        catch (Exception e) when (e is JsonException or NotSupportedException or IOException or UnauthorizedAccessException) { }
        s ??= new Settings();
        // A file may say null where a list belongs.
        s.SavedPcs ??= new();
        s.KnownPorts ??= new();
        s.Hosts ??= new();
        s.Address ??= "";
        s.RelayAddress ??= "";
        s.IdentityEnc ??= "";
        s._path = path;
        return s;
    }

    // Written beside the file and moved over it, so a crash never leaves half a file. Another
    // program (a backup, a virus scanner) holding the file shows as an IOException or as access
    // denied, and a list changed by another thread while it was written as an
    // InvalidOperationException: each is tried again until attempts run out.
    public bool Save(int attempts)
    {
        lock (_gate)
        {
            string tmp = _path + "." + Environment.ProcessId + ".tmp";
            for (int i = 1; ; i++)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                    File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(this, Json));
                    File.Move(tmp, _path, overwrite: true);
                    SaveProblem = null;
                    return true;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    if (i < attempts) { Thread.Sleep(200 * i); continue; }
                    try { File.Delete(tmp); } catch { }
                    // Windows says access denied both for a file held open and for one this user
                    // may not change, so that message names both.
                    SaveProblem = $"Your settings could not be saved to {_path}: " + e switch
                    {
                        UnauthorizedAccessException => "another program may be using the file, or this user may not change it.",
                        IOException => e.Message,
                        _ => "they were being changed while they were written.",
                    } + " Close any program that may be using the file and try again.";
                    return false;
                }
            }
        }
    }

    public static string Protect(string text) => Seal(Encoding.UTF8.GetBytes(text));
    public static string Unprotect(string enc) => Open(enc) is { } b ? Encoding.UTF8.GetString(b) : "";

    static string Seal(byte[] data) =>
        Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));

    // Null for "", for what is not protected data, and for what another user (or PC) protected.
    static byte[]? Open(string enc)
    {
        if (string.IsNullOrEmpty(enc)) return null;
        try { return ProtectedData.Unprotect(Convert.FromBase64String(enc), null, DataProtectionScope.CurrentUser); }
        catch (Exception e) when (e is CryptographicException or FormatException or IOException or UnauthorizedAccessException)
        { return null; }
    }

    public (byte[] Identity, byte[] Ticket) Known(string pc)
    {
        lock (_gate)
        {
            if (!Hosts.TryGetValue(pc, out var k) || string.IsNullOrEmpty(k?.Identity)) return (null, null);
            try { return (Convert.FromBase64String(k.Identity), Open(k.TicketEnc)); }
            catch (FormatException) { return (null, null); }
        }
    }

    // As SecTestLead's MemoryTrust: the old ticket is kept only when the identity is unchanged and
    // no new ticket is given; a new identity drops it.
    public void Remember(string pc, byte[] identity, byte[] ticket)
    {
        ArgumentNullException.ThrowIfNull(identity);
        lock (_gate)
        {
            var (oldIdentity, _) = Known(pc);
            bool same = oldIdentity != null && oldIdentity.AsSpan().SequenceEqual(identity);
            string ticketEnc = ticket != null ? Seal(ticket) : same ? Hosts[pc].TicketEnc : "";
            Hosts[pc] = new KnownHost { Identity = Convert.ToBase64String(identity), TicketEnc = ticketEnc };
            Save(3);
        }
    }

    // This PC's host identity, made and saved the first time it is asked for. Each call gives the
    // caller its own object to dispose. One that cannot be read back (protected by another user,
    // or damaged) is replaced: the hosts' controllers will then be told the identity changed.
    public HostIdentity Identity()
    {
        lock (_gate)
        {
            byte[]? pkcs8 = Open(IdentityEnc);
            HostIdentity? id = HostIdentity.FromPkcs8(pkcs8);
            if (pkcs8 != null) CryptographicOperations.ZeroMemory(pkcs8);
            if (id != null) return id;
            id = HostIdentity.Create();
            pkcs8 = id.ExportPkcs8();
            IdentityEnc = Seal(pkcs8);
            CryptographicOperations.ZeroMemory(pkcs8);
            Save(3);
            return id;
        }
    }
}
