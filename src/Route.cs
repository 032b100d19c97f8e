/*
 * Turns a typed address and password into a Found record holding the address, port, an optional
 * problem and whether the user may carry on despite it. An address containing '@' is only
 * validated; any other is parsed as a relay target, known relays on the same host at a non-default
 * port are tried first, and then a relay check and a direct TCP probe run side by side. A relay
 * reporting the host present wins, then a host answering directly, then a relay that is up with
 * its reason, and last a direct route with an error the user may override. KnownRelays collects
 * relay addresses from saved settings for Find to try.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ValdaLia;

// Decides how the next connection is made from what the typed address answers as: a relay that can
// hear the host is used, otherwise the host itself when it answers, otherwise the relay with its reason.
internal static class Route
{
    private const int DefaultRelayPort = MelvofenRelayWire.Wire.DefaultPort;
    /// <summary>
    /// Used for relay-tagged results, and for the direct probe when no port was typed.
    /// </summary>
    private const int HostPort = 47120;

    /// <summary>
    /// Takes each saved PC whose address Relay.IsByPassword accepts, in its Relay.Shown form, then
    /// the configured relay as host:port; duplicates are left for Find to remove with Distinct.
    /// </summary>
    public static List<string> KnownRelays(Settings s)
    {
        var relays = new List<string>();
        foreach (SavedPc pc in s.SavedPcs)
        {
            if (Relay.IsByPassword(pc.Address))
            {
                relays.Add(Relay.Shown(pc.Address));
            }
        }

        if (s.RelayAddress.Length > 0)
        {
            relays.Add(s.RelayAddress + ":" + s.RelayPort);
        }

        return relays;
    }

    public static async Task<Found> Find(string typed, string password, IEnumerable<string>? knownRelays = null)
    {
        typed = typed.Trim();
        if (typed.Length == 0)
        {
            return new Found("", 0, "Enter the address of the PC or of a Melvofen Relay.", false);
        }

        if (typed.Contains('@'))
        {
            if (Relay.Parse(typed, DefaultRelayPort, out string? error) is null)
            {
                return new Found("", 0, error ?? "That address cannot be used.", false);
            }

            return new Found(typed, HostPort, null, false);
        }

        // The "x@" prefix lets a plain address go through the relay parser, giving its host and
        // port, with DefaultRelayPort when no port was typed.
        Relay.Target? target = Relay.Parse("x@" + typed, DefaultRelayPort, out string? problem);
        if (target is null)
        {
            return new Found("", 0, problem ?? "That address cannot be used.", false);
        }

        // Any non-default port counts as typed, while the default port counts only when it
        // literally ends the text; so "host" alone sends the direct probe to HostPort, 47120.
        bool portTyped = target.RelayPort != DefaultRelayPort || typed.EndsWith(":" + DefaultRelayPort);
        int directPort = portTyped ? target.RelayPort : HostPort;
        // An IPv6 host, which contains ':', is bracketed so that a port can be appended without
        // ambiguity.
        string bare = target.RelayHost.Contains(':') ? "[" + target.RelayHost + "]" : target.RelayHost;
        string relayAt = bare + (target.RelayPort != DefaultRelayPort ? ":" + target.RelayPort : "");
        // The channel is derived from the password once, on a worker thread, and reused for every
        // relay check below.
        string channel = await Task.Run(() => Relay.Channel(password));

        // a relay already known on this host at another port is tried first when no port was typed
        if (!portTyped && knownRelays != null)
        {
            // Only known relays on the same host, compared ignoring case, at a non-default port
            // are tried, and the first that is up with the host present wins.
            foreach (string known in knownRelays.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Relay.Target? saved = Relay.Parse("x@" + known, DefaultRelayPort, out _);
                if (saved is null
                    || !string.Equals(saved.RelayHost, target.RelayHost, StringComparison.OrdinalIgnoreCase)
                    || saved.RelayPort == DefaultRelayPort)
                {
                    continue;
                }

                string at = bare + ":" + saved.RelayPort;
                Relay.CheckResult check = await Task.Run(() => Relay.Check(at, channel));
                if (check.Up && check.HostHere == true)
                {
                    return new Found(Relay.Tagged(at, password), HostPort, null, false);
                }
            }
        }

        Task<Relay.CheckResult> relay = Task.Run(() => Relay.Check(relayAt, channel));
        Task<bool> direct = Task.Run(() => Answers(target.RelayHost, directPort));

        // The continuation completes as soon as the direct probe does, whatever its result, so
        // this wait ends once the direct probe finishes even if the relay check is still running.
        await Task.WhenAny(Task.WhenAll(relay, direct), direct.ContinueWith(d => d.Result && relay.IsCompleted));

        // the host answered itself: give the relay a little longer before going direct
        if (!relay.IsCompleted && direct.IsCompleted && direct.Result)
        {
            // A relay that still has not answered after 2000 ms more is abandoned in favour of the
            // direct route.
            await Task.WhenAny(relay, Task.Delay(2000));
            if (!relay.IsCompleted)
            {
                return new Found(target.RelayHost, directPort, null, false);
            }
        }

        await Task.WhenAll(relay, direct);
        Relay.CheckResult result = relay.Result;

        if (result.Up && result.HostHere == true)
        {
            return new Found(Relay.Tagged(relayAt, password), HostPort, null, false);
        }

        if (direct.Result)
        {
            return new Found(target.RelayHost, directPort, null, false);
        }

        if (result.Up)
        {
            bool hostMissing = result.HostHere == false;
            // A relay that is up but says the host is absent returns its own message with
            // CanCarryOn set; when HostHere is null no problem is reported.
            return new Found(Relay.Tagged(relayAt, password), HostPort, hostMissing ? result.Said : null, hostMissing);
        }

        // Nothing answered, so the direct route is returned with an error the user may choose to
        // pass.
        return new Found(target.RelayHost, directPort, "Could not reach " + typed + ", either as a PC hosting Melvofen or as a Melvofen Relay. Check the address, and that the PC is turned on and hosting.", true);
    }

    // whether a host greets with "TRM" on that port
    private static bool Answers(string host, int port)
    {
        try
        {
            using var client = new TcpClient(AddressFamily.InterNetworkV6);
            // An IPv6 socket in dual mode can also connect to IPv4 addresses returned by DNS.
            client.Client.DualMode = true;
            IPAddress[] addresses = Dns.GetHostAddresses(host);
            if (addresses.Length == 0 || !client.ConnectAsync(addresses, port).Wait(5000) || !client.Connected)
            {
                return false;
            }

            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 4000;
            byte[] greeting = new byte[3];
            int read = 0;
            // A read can return fewer bytes than asked, so reading repeats until all three arrive;
            // zero means the peer closed the connection.
            while (read < 3)
            {
                int got = stream.Read(greeting, read, 3 - read);
                if (got <= 0)
                {
                    return false;
                }

                read += got;
            }

            return greeting[0] == 'T' && greeting[1] == 'R' && greeting[2] == 'M';
        }
        catch
        {
            // Any failure, such as an unresolved name, a refused connection or the 4000 ms read
            // timeout, counts as the host not answering.
            return false;
        }
    }

    /// <summary>
    /// Address is empty and Port is 0 when the typed text could not be used at all.
    /// </summary>
    internal sealed record Found(string Address, int Port, string? Problem, bool CanCarryOn);
}
