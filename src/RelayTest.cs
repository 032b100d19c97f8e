using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MelvofenRelayWire;

namespace ValdaLia;

/// <summary>
/// Drives the relay path end to end: a host registers on a real relay, a controlling PC
/// connects to it by its code, and keys, the microphone, the clipboard, files, NVDA text and
/// a tunnelled port all go through. It also checks how the relay answers wrong passwords,
/// presence checks and junk traffic.
/// </summary>
static class RelayTest
{
    /// <summary>
    /// This returns 0 when every check passed and 1 otherwise. The same verdict is written as the
    /// last line of the report.
    /// </summary>
    public static int Run(int relayPort, int hostPort)
    {
        var lines = new List<string>();
        bool ok = true;
        void say(string s) { lines.Add($"{DateTime.Now:HH:mm:ss.fff} {s}"); }
        void check(bool good, string what) { say((good ? "ok   " : "FAIL ") + what); ok &= good; }

        // These static test switches remove the wrong-password delay and the lock, so the refusal
        // checks finish quickly. Pipe names are set apart so they do not clash with a running
        // copy.
        Host.WrongPasswordDelayMs = 0;
        Host.TestLocked = false;
        Names.TestPipes = "RelayTest";
        // Eight hex characters of a new GUID give each run its own temporary folder. Received and
        // staged files go there and are deleted in Finish.
        string root = Path.Combine(Path.GetTempPath(), "melvofen-relaytest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(root);
        FileChannel.DownloadsOverride = Path.Combine(root, "received");
        FileChannel.StagingOverride = Path.Combine(root, "staging");

        // A code of a PC named relaytest-pc at this machine's address.
        string hostName = "relaytest-pc";
        string target = hostName + "@127.0.0.1:" + relayPort;

        var hostSaid = new ConcurrentQueue<string>();
        using var hostIdentity = HostIdentity.Create();
        Host? host = null, second = null;
        Client? client = null;
        try
        {
            // This host has both a full and a listen-only password. Later checks connect with the
            // first and refuse others.
            host = new Host(hostPort, "relay-test-password", "relay-listen-password", hostSaid.Enqueue, null, hostIdentity);

            // ---------------- it registers on the relay
            var sw = Stopwatch.StartNew();
            host.UseRelay(Relay.Parse(target, relayPort, out _));
            // Registration is asynchronous. This polls up to 100 × 100 ms = 10 s.
            for (int i = 0; i < 100 && !host.RelayRegistered; i++) Thread.Sleep(100);
            check(host.RelayRegistered, $"the host registered on the relay as {hostName} ({sw.ElapsedMilliseconds} ms)");
            // Without a registered host, every later relay step would fail, so the test stops here
            // and still writes its result file.
            if (!host.RelayRegistered) { return Finish(lines, false, root); }

            // ---------------- a controlling PC reaches it by that name, through the relay
            var controller = new Player("-", s => { });
            sw.Restart();
            client = Client.Connect(target, relayPort, "relay-test-password", controller, s => { });
            check(!client.ListenOnly, $"a controlling PC logged in through the relay ({sw.ElapsedMilliseconds} ms)");

            sw.Restart();
            using (var direct = Client.Connect("127.0.0.1", hostPort, "relay-test-password", new Player("-", s => { }), s => { }))
                say($"for comparison, logging in directly took {sw.ElapsedMilliseconds} ms");

            // This waits up to 5 s for both the host version and a first ping result. LastPingMs
            // stays negative until a ping has been measured.
            for (int i = 0; i < 100 && (client.HostVersion == null || client.LastPingMs < 0); i++) Thread.Sleep(50);
            say($"ping through the relay: {client.LastPingMs} ms");

            // ---------------- keys go to the host and act, through the relay
            var keys = new ConcurrentQueue<(ushort, bool)>();
            Native.KeySink = (vk, scan, up, ext) => { keys.Enqueue((vk, up)); return true; };
            // Each round sends a press then a release, so 10 rounds must produce exactly 20 key
            // events at the sink.
            for (int i = 0; i < 10; i++) { client.SendKey(0x87, 0, false, false); client.SendKey(0x87, 0, true, false); }
            for (int i = 0; i < 100 && keys.Count < 20; i++) Thread.Sleep(20);
            Native.KeySink = null;
            check(keys.Count == 20 && keys.All(k => k.Item1 == 0x87), $"20 key presses and releases arrived through the relay ({keys.Count})");

            // ---------------- the host's line to the relay goes down; it comes back and carries on
            // The host registers again, and the controlling PC already connected keeps working.
            int regsBefore = Volatile.Read(ref RelayHost.Registrations);
            sw.Restart();
            // This cuts the host's relay lines. The loop then waits up to 250 × 20 ms = 5 s for
            // the registration count to rise above its value before the cut.
            int cut = RelayHost.TestDropLines();
            for (int i = 0; i < 250 && Volatile.Read(ref RelayHost.Registrations) == regsBefore; i++) Thread.Sleep(20);
            check(cut > 0 && Volatile.Read(ref RelayHost.Registrations) > regsBefore, $"after its relay line was cut, the host registered again ({sw.ElapsedMilliseconds} ms)");

            keys.Clear();
            Native.KeySink = (vk, scan, up, ext) => { keys.Enqueue((vk, up)); return true; };
            for (int i = 0; i < 5; i++) { client.SendKey(0x87, 0, false, false); client.SendKey(0x87, 0, true, false); }
            for (int i = 0; i < 100 && keys.Count < 10; i++) Thread.Sleep(20);
            Native.KeySink = null;
            check(keys.Count == 10, $"the controlling PC already connected kept working across the host's relay line reconnecting ({keys.Count} of 10 keys)");

            sw.Restart();
            using (var back = Client.Connect(target, relayPort, "relay-test-password", new Player("-", s => { }), s => { }))
                check(!back.ListenOnly, $"a new controlling PC got in right after the line came back ({sw.ElapsedMilliseconds} ms)");

            // UDP byte counts are compared across a 3.5 s wait with no sound playing, so any
            // increase comes from hellos and pongs through the relay.
            long udpBefore = client.UdpBytesReceived;
            Thread.Sleep(3500);
            check(client.UdpBytesReceived > udpBefore, $"UDP came back through the relay ({client.UdpBytesReceived - udpBefore} bytes in 3.5 s of hellos and pongs, no sound playing)");

            // ---------------- the microphone goes through the relay too
            int micTicks = 0;
            MicIn.TestHeard = (seq, t) => { Interlocked.Add(ref micTicks, t); };
            client.SetMic(true);
            for (int i = 0; i < 100 && micTicks == 0; i++) Thread.Sleep(50);
            Thread.Sleep(1000);
            client.SetMic(false);
            MicIn.TestHeard = null;
            // The message converts micTicks to milliseconds at 5 per tick, so 200 ticks are
            // reported as 1000 ms. A zero count also points at a PC with no recording device.
            check(micTicks > 0, $"the microphone reached the host through the relay ({micTicks * 5} ms of it)" + (micTicks == 0 ? " (no recording device here?)" : ""));

            // ---------------- clipboard text both ways
            string? toHost = null, toClient = null;
            host.ClipboardReceived += t => toHost = t;
            client.ClipboardReceived += t => toClient = t;

            // Waits for the controller's file channel first.
            for (int i = 0; i < 100 && host.ControllerFiles == null; i++) Thread.Sleep(50);
            client.SendClipboard("to the host, through the relay");
            for (int i = 0; i < 200 && toHost == null; i++) Thread.Sleep(25);

            // The controller has to be told to expect clipboard content before the host sends it.
            // Otherwise toClient stays null.
            client.Files.ExpectClipboard();
            host.SendClipboard("to the controller, through the relay");
            for (int i = 0; i < 200 && toClient == null; i++) Thread.Sleep(25);
            check(toHost == "to the host, through the relay" && toClient == "to the controller, through the relay", "clipboard text both ways through the relay");

            // ---------------- a file, both ways, through the relay
            var out1 = Path.Combine(root, "to-host.bin");
            var out2 = Path.Combine(root, "to-controller.bin");
            // The fixed seed makes the file contents the same on every run, so a failed byte
            // comparison can be reproduced.
            var rnd = new Random(7);
            var big = new byte[24 * 1024 * 1024];
            var small = new byte[8 * 1024 * 1024];
            rnd.NextBytes(big);
            rnd.NextBytes(small);
            File.WriteAllBytes(out1, big);
            File.WriteAllBytes(out2, small);

            string[]? landedHost = null, landedClient = null;
            host.ClipboardFilesReceived += p => landedHost = p;
            client.ClipboardFilesReceived += p => landedClient = p;

            sw.Restart();
            client.Files.SendFiles(new string[] { out1 }, true, null, null);

            // This allows up to 1200 × 50 ms = 60 s for the 24 MB file before it counts as not
            // arrived.
            for (int i = 0; i < 1200 && landedHost == null; i++) Thread.Sleep(50);
            long toHostMs = sw.ElapsedMilliseconds;

            client.Files.ExpectClipboard();
            host.ControllerFiles!.SendFiles(new string[] { out2 }, true, null, null);
            for (int i = 0; i < 1200 && landedClient == null; i++) Thread.Sleep(50);

            bool file1 = landedHost != null && File.ReadAllBytes(landedHost[0]).AsSpan().SequenceEqual(big);
            bool file2 = landedClient != null && File.ReadAllBytes(landedClient[0]).AsSpan().SequenceEqual(small);
            // Speed uses 24000 / toHostMs: a 24 MB file over toHostMs milliseconds gives MB per
            // second, so 2000 ms reads as 12. It reports 0 when toHostMs is 0, to avoid dividing by zero.
            check(file1 && file2, $"a 24 MB file to the host and an 8 MB file back, through the relay, byte for byte ({(toHostMs > 0 ? 24000 / toHostMs : 0)} MB a second to the host)");

            // ---------------- NVDA text
            string? heard = null;
            client.NvdaSpoke += l => heard = string.Join(" / ", l);
            client.NvdaText = true;
            // This pause gives the NvdaText setting time to reach the host before any lines are
            // sent.
            Thread.Sleep(500);
            host.NvdaLines(new[] { "NVDA through the relay" });
            for (int i = 0; i < 100 && heard == null; i++) Thread.Sleep(20);
            check(heard == "NVDA through the relay", "the host's NVDA text through the relay");

            // ---------------- a port on the host, reached through the relay
            var t0 = Stopwatch.StartNew();
            var tunnelErr = TunnelTest.Full(client, () => host.TestTunnels, 8);
            check(tunnelErr == null, $"a port on the host reached through the relay: 8 MB there and back by hash, six at once, half-closes, closing it ({t0.ElapsedMilliseconds} ms)" + (tunnelErr != null ? ": " + tunnelErr : ""));

            // ---------------- a wrong password through the relay
            // The refusal has to come back through the relay or the controller just times out.
            try
            {
                Client.Connect(target, relayPort, "not-the-password", new Player("-", s => { }), s => { }).Dispose();
                check(false, "a wrong password through the relay was refused");
            }
            catch (InvalidOperationException e)
            {
                check(e.Message.StartsWith("Wrong password"), $"a wrong password through the relay was refused ({e.Message})");
            }

            // ---------------- two PCs claiming the same name on one relay
            var fakeSaid = new ConcurrentQueue<string>();
            // This host's port is offset by one so it does not clash with the first host. It
            // claims the same name on purpose and must see "already hosting".
            second = new Host(hostPort + 1, "another-password", null, fakeSaid.Enqueue, null, null, false);
            second.UseRelay(Relay.Parse(target, relayPort, out _));
            for (int i = 0; i < 100 && !fakeSaid.Any(s => s.Contains("already hosting")); i++) Thread.Sleep(100);
            check(!second.RelayRegistered && fakeSaid.Any(s => s.Contains("already hosting")), "another host claiming the name relaytest-pc was refused");
            second.Dispose();
            second = null;
            // ...and the real host is still there, still the one the name finds.
            using (var still = Client.Connect(target, relayPort, "relay-test-password", new Player("-", s => { }), s => { }))
                check(!still.ListenOnly, "the real host is still the one reached by that name");

            // ---------------- the relay check: without a code, with a PC that is there, and with one that is not
            var byName = Relay.Check("127.0.0.1:" + relayPort, hostName);
            check(byName is { Up: true } and { HostHere: true }, "the relay check says the relay is up and relaytest-pc is on it (" + byName.Said + ")");

            var absent = Relay.Check("127.0.0.1:" + relayPort, "nobody-by-this-name");
            check(absent is { Up: true, HostHere: false }, "the relay check says a PC that is not there is not connected (" + absent.Said + ")");

            var bare = Relay.Check("127.0.0.1:" + relayPort, null);
            check(bare is { Up: true, HostHere: null }, "the relay check with no name says only that it is up (" + bare.Said + ")");

            // Nothing is expected to listen on relayPort + 57, so the check there has to report
            // the relay as not up.
            var notRunning = Relay.Check("127.0.0.1:" + (relayPort + 57), null);
            check(!notRunning.Up, "the relay check says a relay that is not running is not up (" + notRunning.Said + ")");

            // Thirty checks in a row are all answered, and the PC can still log in afterwards.
            int answered = 0;
            // Bare checks carry no name. All 30 must report Up, and the connect that follows
            // proves they did not get this address blocked.
            for (int i = 0; i < 30; i++) if (Relay.Check("127.0.0.1:" + relayPort, null).Up) answered++;
            using (var still = Client.Connect(target, relayPort, "relay-test-password", new Player("-", s => { }), s => { }))
                check(answered == 30 && !still.ListenOnly, $"30 relay checks in a row are all answered and never get this PC blocked ({answered})");

            // The same question asked many times is not counted as many guesses.
            string absentChannel = Relay.Channel("a-pc-that-restarts");
            int repeats = 0;
            for (int i = 0; i < 45; i++)
                if (Relay.Check("127.0.0.1:" + relayPort, absentChannel).HostHere == false) repeats++;
            check(repeats == 45, $"45 checks for the same absent PC were all answered, never counted as guesses ({repeats})");

            // ---------------- a PC registered by its passwords alone, with no name
            {
                using var third = new Host(hostPort + 3, "second-pc-password", "second-pc-listen", _ => { }, null, null, false);
                third.UseRelay(Relay.Parse(Relay.Channel("second-pc-password") + "@127.0.0.1:" + relayPort, relayPort, out _),
                               Relay.Parse(Relay.Channel("second-pc-listen") + "@127.0.0.1:" + relayPort, relayPort, out _));
                for (int i = 0; i < 100 && !third.RelayRegistered; i++) Thread.Sleep(100);
                check(third.RelayRegistered, "a host registered on the relay by its password, with no name");

                using (var c = Client.Connect("@127.0.0.1:" + relayPort, 47120, "second-pc-password", new Player("-", s => { }), s => { }))
                    check(!c.ListenOnly, "a controlling PC reached it with only the relay's address and the password");

                // A password no PC hosts with has to be reported as such, not as a wrong password.
                try
                {
                    Client.Connect("@127.0.0.1:" + relayPort, 47120, "a-password-nobody-uses", new Player("-", s => { }), s => { }).Dispose();
                    check(false, "a password no PC hosts with reached nothing");
                }
                catch (InvalidOperationException e)
                {
                    check(e.Message.StartsWith("No PC is hosting on this relay with that password"),
                        $"a password no PC hosts with reached nothing ({e.Message})");
                }

                // A PC saved as a direct connection to the relay's port still gets there, and
                // the code it moved to is a relay one.
                using (var c = Client.Connect("127.0.0.1", relayPort, "second-pc-password", new Player("-", s => { }), s => { }))
                    check(!c.ListenOnly && c.MovedTo is string mt && Relay.IsByPassword(mt),
                        $"a PC saved as a direct connection to the relay's port was reached through the relay ({c.MovedTo})");

                // This pause before the listen-only login gives the host time after the previous
                // connection was disposed.
                Thread.Sleep(1500);
                using (var c = Client.Connect("@127.0.0.1:" + relayPort, 47120, "second-pc-listen", new Player("-", s => { }), s => { }))
                    check(c.ListenOnly, "the listen-only password reaches the same PC through the relay, listening only");
                {
                    var asked = Relay.Check("127.0.0.1:" + relayPort, Relay.Channel("second-pc-password"));
                    check(asked.HostHere == true && !asked.Said.Contains(Relay.Channel("second-pc-password")),
                        $"the relay check finds the PC by password and never says the code ({asked.Said})");
                }
            }

            // ---------------- a PC with no LAN side at all, reached only through the relay
            // A relay-only host takes a free port of its own and cannot be reached directly.
            {
                string relayOnly = "relayonly-" + Guid.NewGuid().ToString("N")[..6];
                using var fourth = new Host(hostPort + 2, "relay-test-password", null, _ => { }, null, null, true);
                fourth.UseRelay(Relay.Parse(relayOnly + "@127.0.0.1:" + relayPort, relayPort, out _));
                for (int i = 0; i < 100 && !fourth.RelayRegistered; i++) Thread.Sleep(100);
                check(fourth.RelayRegistered, "a relay-only host registered on the relay");

                using (var c = Client.Connect(relayOnly + "@127.0.0.1:" + relayPort, relayPort, "relay-test-password", new Player("-", s => { }), s => { }))
                    check(!c.ListenOnly, "a controlling PC logged in to the relay-only host through the relay");

                int relayOnlyPort = fourth.ListeningPort;
                // A relay-only host must not take the port it was given. Its own port must answer
                // on IPv6 loopback, yet stay closed on IPv4 loopback and on up to three of this
                // PC's other addresses.
                check(relayOnlyPort != hostPort + 2 && PortOpen(IPAddress.IPv6Loopback, relayOnlyPort), $"the relay-only host took a free port of its own ({relayOnlyPort}), open on this PC itself");
                var addresses = new List<IPAddress> { IPAddress.Loopback };
                try
                {
                    // Name lookup can fail on some machines. In that case only IPv4 loopback is
                    // probed.
                    addresses.AddRange(Dns.GetHostAddresses(Dns.GetHostName()).Where(x => !IPAddress.IsLoopback(x)).Take(3));
                }
                catch { }
                foreach (var at in addresses)
                    check(!PortOpen(at, relayOnlyPort), $"the relay-only host cannot be reached directly at {at}, port {relayOnlyPort}");
            }

            // ---------------- junk at the relay's own port does not end it
            // 300 TCP connections from different loopback addresses, some silent and some sending
            // garbage, and 200 junk UDP datagrams. The relay has to close or ignore all of them,
            // answer none, and still let a real controlling PC in afterwards.
            {
                int opened = 0, refused = 0;
                var junk = new List<TcpClient>();
                for (int i = 0; i < 300; i++)
                {
                    TcpClient? tc = null;
                    try
                    {
                        tc = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0." + (10 + i % 40)), 0));
                        tc.Connect(IPAddress.Loopback, relayPort);
                        opened++;
                        var ns = tc.GetStream();
                        // The cases rotate by i % 3: a short binary fragment, an HTTP request
                        // line, or nothing at all. That gives 100 of each kind, silent ones
                        // included.
                        if (i % 3 == 0) ns.Write(new byte[] { (byte)'X', 0xff, 0xff });
                        else if (i % 3 == 1) ns.Write(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n\r\n"));
                        junk.Add(tc);
                    }
                    catch { tc?.Dispose(); refused++; }
                }

                using (var u = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.99"), 0)))
                {
                    for (int i = 0; i < 200; i++)
                        u.Send(new byte[] { Wire.Udp0, Wire.Udp1, 1, 2, 3, 4, 5, 6, 7, (byte)i, 9 }, 11, new IPEndPoint(IPAddress.Loopback, relayPort));
                    u.Client.ReceiveTimeout = 1500;
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    bool got = true;
                    // Any datagram received within the 1.5 s timeout counts as an answer and fails
                    // the check. Only the SocketException raised by the timeout means the relay
                    // stayed silent.
                    try { u.Receive(ref from); } catch (SocketException) { got = false; }
                    check(!got, "200 junk UDP packets got no answer at all");
                }

                // The junk connections are read only after this wait, so it must exceed the
                // relay's deadline for idle or garbage connections. If it is shorter, connections
                // the relay would still close get counted as left open.
                Thread.Sleep(11000);        // long enough for the relay to close what it was sent
                int still = 0;
                foreach (var tc in junk)
                {
                    try
                    {
                        var ns = tc.GetStream();
                        ns.ReadTimeout = 200;
                        var b = new byte[256];
                        while (ns.Read(b) > 0) { }
                    }
                    catch (IOException io) when (io.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut) { still++; }
                    catch { }
                    tc.Dispose();
                }
                check(still == 0, $"300 junk connections ({opened} opened, {refused} refused at once) were all closed by the relay within its deadline ({still} still open)");

                using (var c = Client.Connect(target, relayPort, "relay-test-password", new Player("-", s => { }), s => { }))
                    check(!c.ListenOnly, "after the flood, a real controlling PC still gets in through the relay");

                int refusals = 0;
                for (int i = 0; i < 40; i++)
                {
                    var r = Relay.Check("127.0.0.1:" + relayPort, Relay.Channel("guess-" + i));
                    if (r.Up && r.HostHere == null) refusals++;
                }
                // This runs after 45 repeated checks for one name and 30 bare checks. The relay
                // declining at least 10 of 40 distinct names shows that new names count toward its
                // limit even though repeats did not.
                check(refusals >= 10, $"40 different absent PCs asked for: the relay stopped answering after its hourly limit ({refusals} declined)");
            }
        }
        catch (Exception e) { check(false, "threw " + e); }
        finally
        {
            // Static hooks and overrides are reset on every exit path, so a failed run does not
            // leave the key sink, microphone hook or file folders redirected for later code.
            Native.KeySink = null;
            MicIn.TestHeard = null;
            client?.Dispose();
            second?.Dispose();
            host?.Dispose();
            FileChannel.DownloadsOverride = null;
            FileChannel.StagingOverride = null;
        }
        return Finish(lines, ok, root);
    }

    /// <summary>Whether something is open on a port of this PC itself, which is all a relay-only host claims for itself.</summary>
    private static bool PortOpen(IPAddress at, int port)
    {
        try
        {
            using var tc = new TcpClient(at.AddressFamily);
            // Wait(2000) bounds each probe at 2 s. A refused or timed-out connect counts as
            // closed.
            return tc.ConnectAsync(at, port).Wait(2000) && tc.Connected;
        }
        catch { return false; }
    }

    private static int Finish(List<string> lines, bool ok, string dir)
    {
        lines.Add(ok ? "ALL PASSED" : "SOME FAILED");
        // The result file keeps a fixed name in the temp folder, so each run replaces the previous
        // report.
        File.WriteAllLines(Path.Combine(Path.GetTempPath(), "melvofen-relaytest.txt"), lines);
        // Deleting the folder is best effort. A file still held open must not turn a pass into an
        // exception.
        try { Directory.Delete(dir, true); } catch { }
        return ok ? 0 : 1;
    }
}
