using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ValdaLia
{
    /// Security checks: a controller only talks to a host whose hello is signed and whose
    /// identity has not changed (`Client.Connect`), the host's identity and device ticket
    /// are remembered after a login (`HostIdentity`), the service only trusts files users
    /// cannot change (`ServiceHost.ProtectedFromUsers`), and an update list is accepted
    /// only when signed with the expected key (`Updater.SignedHash`).
    internal static class SecTestLead
    {
        const int Port = 47361;

        internal static string Run()
        {
            // The wrong-password delay is set to zero so the six failed logins in Tickets finish
            // quickly. The finally block puts back the old value, the lock override and the pipe
            // name even when a check throws.
            var was = Host.WrongPasswordDelayMs;
            Host.WrongPasswordDelayMs = 0;
            var pipes = Names.TestPipes;
            // The suffix gives these checks their own pipe names, so they don't share pipes with
            // anything else that uses the base names.
            Names.TestPipes = pipes + "SecLead";
            try
            {
                // Each check returns null on success or a message on failure, so ?? runs them in
                // order and stops at the first failure. Tickets runs last because it blocks its
                // own address with wrong passwords, and checks after it would start blocked.
                return UnsignedHello() ?? ChangedIdentity() ?? TicketsAndIdentity() ?? ListenerNvda() ?? NoHelperTold() ?? LockedAndPaths() ?? NvdaChunks() ?? ServiceLocation() ?? SignedUpdates() ?? RelayAddresses() ?? Tickets();
            }
            finally
            {
                Host.WrongPasswordDelayMs = was;
                Host.TestLocked = null;
                Names.TestPipes = pipes;
            }
        }

        static Player Silent() => new("-", _ => { });

        // A PC answering as some other host, counting what the client sends it.
        static (TcpListener Listener, Func<int> Got) FakeHost(int port, Func<byte[]> hello)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            var got = 0;
            new Thread(() =>
            {
                try
                {
                    using var c = l.AcceptTcpClient();
                    var s = c.GetStream();
                    s.Write(hello());
                    s.ReadTimeout = 3000;
                    var junk = new byte[4096];
                    int n;
                    while ((n = s.Read(junk)) > 0) Interlocked.Add(ref got, n);
                }
                catch { }
            })
            { IsBackground = true }.Start();
            return (l, () => Volatile.Read(ref got));
        }

        static string UnsignedHello()
        {
            var (listener, got) = FakeHost(Port, () =>
            {
                using var exchange = Protocol.NewExchange();
                using var id = HostIdentity.Create();
                var h = Protocol.MakeHello(RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(16), exchange, id);
                // A single bit is flipped after signing, and the check is added afterwards. The
                // frame still passes its integrity check, so the only reason left to reject it is
                // the signature.
                h[0xAB] ^= 1; // the signature no longer matches the message
                Protocol.AddCheck(h);
                return h;
            });
            try
            {
                try
                {
                    Client.Connect("127.0.0.1", Port, "secret-password", Silent(), _ => { }).Dispose();
                    return "a hello with a bad signature was accepted";
                }
                catch (InvalidOperationException e) when (e.Message.Contains("not signed properly")) { }
                // The fake host counts bytes on its own thread. The pause lets any bytes the
                // client sent arrive before the count is read, so a zero really means nothing was
                // sent.
                Thread.Sleep(300);
                // A rejection is not enough on its own: the client must also send nothing. Any
                // byte reaching the fake host counts as a failure.
                return got() == 0 ? null : $"the client sent {got()} bytes to a host whose hello was not signed";
            }
            finally
            {
                listener.Stop();
            }
        }

        static string ChangedIdentity()
        {
            using var ours = HostIdentity.Create();
            var trust = new MemoryTrust();
            // The remembered key for this address is a different identity from the one the fake
            // host signs with. The hello is properly signed, so only the identity mismatch can
            // reject it.
            trust.Remember(Client.TrustKey("127.0.0.1", 47362), ours.Public, null);
            var (listener, got) = FakeHost(47362, () =>
            {
                using var exchange = Protocol.NewExchange();
                using var id = HostIdentity.Create();
                return Protocol.MakeHello(RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(16), exchange, id);
            });
            try
            {
                try
                {
                    Client.Connect("127.0.0.1", 47362, "secret-password", Silent(), _ => { }, trust: trust).Dispose();
                    return "a host with a changed identity was logged in to";
                }
                catch (HostChangedException) { }
                Thread.Sleep(300);
                // Bytes reaching the host mean the client answered before it checked the identity.
                // That would give a host it should not trust a response made from the password.
                return got() == 0 ? null : $"the client proved its password to a host with a changed identity ({got()} bytes)";
            }
            finally
            {
                listener.Stop();
            }
        }

        // A host logged in to remembers who it is, and after a password login it comes
        // back as a ticket.
        static string TicketsAndIdentity()
        {
            using var identity = HostIdentity.Create();
            using var host = new Host(47363, "secret-password", null, _ => { }, null, identity, false);
            var trust = new MemoryTrust();
            var key = Client.TrustKey("127.0.0.1", 47363);
            using (Client.Connect("127.0.0.1", 47363, "secret-password", Silent(), _ => { }, trust: trust))
                for (var i = 0; i < 50 && trust.Known(key).Ticket == null; i++) Thread.Sleep(20);
            var (remembered, ticket) = trust.Known(key);
            if (remembered == null || !remembered.AsSpan().SequenceEqual(identity.Public)) return "the host's identity was not remembered after logging in";
            if (ticket == null || !identity.TicketOk(ticket)) return "no valid device ticket was kept after logging in";

            // A saved identity reads back as the same host.
            using (var again = HostIdentity.FromPkcs8(identity.ExportPkcs8()))
                if (again == null || !again.Public.AsSpan().SequenceEqual(identity.Public)) return "a saved host identity did not read back as the same key";
            return null;
        }

        // A ticket is a second sign-in: rubbish does not get in, and a PC holding a ticket
        // still gets in while its address is blocked for failed passwords.
        static string Tickets()
        {
            using var identity = HostIdentity.Create();
            using var host = new Host(47364, "secret-password", null, _ => { }, null, identity, false);
            var trust = new MemoryTrust();
            using (Client.Connect("127.0.0.1", 47364, "secret-password", Silent(), _ => { }, trust: trust))
                for (var i = 0; i < 50 && trust.Known(Client.TrustKey("127.0.0.1", 47364)).Ticket == null; i++) Thread.Sleep(20);

            // Six wrong passwords from loopback are meant to block this address. The errors are
            // swallowed because the failures are expected.
            for (var i = 0; i < 6; i++)
                try { Client.Connect("127.0.0.1", 47364, "wrong-password", Silent(), _ => { }).Dispose(); } catch { }

            try
            {
                // No trust store is passed here, so there is no ticket. A blocked address must
                // refuse even the right password.
                Client.Connect("127.0.0.1", 47364, "secret-password", Silent(), _ => { }).Dispose();
                return "a blocked address without a ticket still got in";
            }
            catch { }
            try
            {
                // The same address, now blocked, passes the store that holds the ticket from the
                // first login. The ticket alone has to get it in.
                using var again = Client.Connect("127.0.0.1", 47364, "secret-password", Silent(), _ => { }, trust: trust);
            }
            catch (Exception e)
            {
                return "a PC holding a device ticket was turned away while its address was blocked: " + e.Message;
            }

            // And a ticket from another host is not valid here at all.
            using var other = HostIdentity.Create();
            // Two tickets are tried: one issued by an unrelated identity, and 32 zero bytes. Both
            // must be refused.
            return identity.TicketOk(other.NewTicket()) || identity.TicketOk(new byte[32]) ? "a ticket from another host (or none) was taken as valid" : null;
        }

        // A controller gets the host's NVDA text; a login with the listen password does not.
        static string ListenerNvda()
        {
            using var host = new Host(47365, "secret-password", "listen-password", _ => { }, null, null, false);
            using var c = Client.Connect("127.0.0.1", 47365, "secret-password", Silent(), _ => { });
            using var l = Client.Connect("127.0.0.1", 47365, "listen-password", Silent(), _ => { });
            // The checks wait until both logins report CanNvda. Otherwise a missing line could
            // mean the session was not ready yet rather than that it was withheld.
            for (var i = 0; i < 50 && (!c.CanNvda || !l.CanNvda); i++) Thread.Sleep(20);
            var heardC = 0;
            var heardL = 0;
            c.NvdaSpoke += _ => Interlocked.Increment(ref heardC);
            l.NvdaSpoke += _ => Interlocked.Increment(ref heardL);
            c.NvdaText = true;
            l.NvdaText = true;
            // The text subscriptions need time to reach the host before it speaks. If the line
            // were sent too early, heardL would stay 0 for the wrong reason.
            Thread.Sleep(300);

            host.NvdaLines(new[] { "a line only controllers may have" });
            for (var i = 0; i < 50 && heardC == 0; i++) Thread.Sleep(20);
            // After the controller hears the line, there is a short extra wait so a late delivery
            // to the listener is still counted.
            Thread.Sleep(200);
            if (heardC == 0) return "a controller did not get the host's NVDA text";
            return heardL == 0 ? null : "a listen-only login got the host's NVDA text";
        }

        // The controller asks whether the PC has the helper, and a PC without it says so.
        static string NoHelperTold()
        {
            using var host = new Host(47366, "secret-password", null, _ => { }, null, null, false);
            host.TestHelperConnected = false;
            using var c = Client.Connect("127.0.0.1", 47366, "secret-password", Silent(), _ => { });
            for (var i = 0; i < 50 && !c.CanNvda; i++) Thread.Sleep(20);
            bool? there = null;
            c.NvdaHelperThere += x => there = x;
            // With sound off the answer still comes.
            c.SoundOff = true;
            c.NvdaText = true;
            for (var i = 0; i < 50 && there == null; i++) Thread.Sleep(20);
            // The reply must be an explicit false. Null means no answer came within about a
            // second.
            return there == false ? null : "the controller was not told the remote PC has no Melvofen Helper";
        }

        // A locked screen blocks folder listing, and file shares and device paths are refused.
        static string LockedAndPaths()
        {
            using var host = new Host(47367, "secret-password", null, _ => { }, null, null, false);
            using var c = Client.Connect("127.0.0.1", 47367, "secret-password", Silent(), _ => { });
            // Host.TestLocked is static, so it affects every host in this process. Run resets it
            // to null in its finally block.
            Host.TestLocked = true;
            var locked = c.ListFolderAsync(@"C:\").GetAwaiter().GetResult();
            // The folder must not be listed, and the reply must mention "locked", so a refusal for
            // some other reason doesn't pass.
            if (!locked.Contains("locked")) return "Get files listed a folder while the screen was locked: " + locked;
            Host.TestLocked = false;
            // Neither a file share nor a device path gets a file listing.
            foreach (var bad in new[] { @"\\203.0.113.9\share", @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1\Windows", @"\\.\PhysicalDrive0" })
            {
                var r = c.ListFolderAsync(bad).GetAwaiter().GetResult();
                // A reply starting with "E\t" is the refusal form. Anything else counts as a
                // listing.
                if (!r.StartsWith("E\t")) return $"Get files listed {bad}";
            }
            // And an ordinary folder still works, so the checks above are checking something.
            var ok = c.ListFolderAsync(Path.GetTempPath()).GetAwaiter().GetResult();
            return ok.StartsWith("E\t") ? "Get files refused an ordinary folder: " + ok : null;
        }

        // Biggest event the host can send: 64 full-size parts, which must still fit the
        // controller's 64 KiB frame.
        static string NvdaChunks()
        {
            // 64 parts, each 62 CJK characters. In UTF-8 each character takes 3 bytes, so the text
            // is 186 bytes per part, about 11.9 KB of text before per-part fields.
            var parts = Enumerable.Range(0, 64).Select(i => new NvdaSpeechPart(new string('中', 62), (sbyte)(i % 50), false, false)).ToArray();
            var big = NvdaEvent.Speak(parts).Encode();
            // The extra 1 is for the byte in front of the event in the controller's frame. The
            // total must stay at or under 65536.
            if (1 + big.Length > SecureLink.MainMax) return $"the biggest NVDA event ({big.Length} bytes) would be refused by the controller";

            // And a future kind (or rubbish) is dropped rather than misread:
            return NvdaEvent.Decode(new byte[] { 99, 0, 0 }) != null ? "a malformed NVDA event was taken" : null;
        }

        // The service tells a file users cannot change from one they can.
        static string ServiceLocation()
        {
            var notepad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "notepad.exe");
            // This is skipped when notepad.exe is missing, so a system without it doesn't fail the
            // check.
            if (File.Exists(notepad) && !ServiceHost.ProtectedFromUsers(notepad)) return "System32's notepad.exe was not taken as protected";

            // And a folder the user can write to is not protected.
            var temp = Path.Combine(Path.GetTempPath(), "melvofen-sectest-" + Guid.NewGuid().ToString("N") + ".exe");
            // The file needs real contents so the check reads an existing file. The finally block
            // deletes it even when the check fails.
            File.WriteAllBytes(temp, new byte[] { 1 });
            try
            {
                if (ServiceHost.ProtectedFromUsers(temp)) return "a file in the user's temp folder was taken as protected from users";
            }
            finally
            {
                File.Delete(temp);
            }
            return null;
        }

        // An update list gives a file's hash only when it is signed with the given key,
        // unchanged, for the version asked for, and names that file.
        static string SignedUpdates()
        {
            using var ours = ECDsa.Create(ECCurve.NamedCurves.nistP256); // a stand-in key for the signing
            var key = Convert.ToBase64String(ours.ExportSubjectPublicKeyInfo());
            var hash = new string('a', 64);
            var list = Encoding.UTF8.GetBytes("{\"version\":\"9.9.9\",\"files\":{\"Melvofen-x64.exe\":\"" + hash + "\"}}");
            // The signature uses the fixed-width r||s form (IeeeP1363), not DER, so this is the
            // signature layout that SignedHash is given.
            var sig = ours.SignData(list, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            var version = new Version(9, 9, 9);
            if (Updater.SignedHash(list, sig, version, "Melvofen-x64.exe", key) != hash) return "a properly signed list was not accepted";
            // A null key means the key SignedHash expects by default. The list is signed by ours,
            // so that must be refused.
            if (Updater.SignedHash(list, sig, version, "Melvofen-x64.exe", null) is not null) return "a list signed with a key that is not Melvofen's was accepted";
            var damaged = (byte[])list.Clone();
            // A bit near the end of the JSON is flipped. That is inside the version object's
            // closing text, so the list changes while the old signature is kept.
            damaged[^5] ^= 1;
            if (Updater.SignedHash(damaged, sig, version, "Melvofen-x64.exe", key) is not null) return "a changed list was accepted";
            // The signature and file are both fine, but the version asked for differs from the one
            // in the list.
            if (Updater.SignedHash(list, sig, new Version(9, 9, 8), "Melvofen-x64.exe", key) is not null) return "a list for another version was accepted";
            return Updater.SignedHash(list, sig, version, "Melvofen-arm64.exe", key) is null ? null : "a file not in the list got a fingerprint";
        }

        // A PC reaching through the relay is given a stand-in address, with the
        // connection carried at the bottom of it.
        static string RelayAddresses()
        {
            Relay.Target target; string problem;
            target = Relay.Parse("office-pc@relay.example.com:47300", 47200, out problem);
            if (target is null || target.Name != "office-pc" || target.RelayHost != "relay.example.com" || target.RelayPort != 47300) return "name@relay:port was not read right";
            target = Relay.Parse("office-pc@relay.example.com", 47200, out problem);
            // If no port is given, the default passed in (47200) is used.
            if (target is null || target.RelayPort != 47200) return "name@relay did not take the default port";
            // The parse must fail and also give a reason through problem.
            if (Relay.Parse("bad name@relay", 47200, out problem) is not null || problem is null) return "a name with a space was taken";
            if (Relay.Parse("plain.address", 47200, out _) is not null) return "an address without @ was read as a relay address";
            var first = Relay.Stand("203.0.113.5", new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });
            var second = Relay.Stand("203.0.113.5", new byte[] { 2, 0, 0, 0, 0, 0, 0, 0 });
            var another = Relay.Stand("203.0.113.6", new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });
            // The first eight bytes of a stand-in are where a PC through the relay is counted.
            if (PcPart(first) != PcPart(second)) return "two connections from one PC through the relay were not counted together";
            if (PcPart(first) == PcPart(another)) return "two PCs through the relay were counted as one";
            if (!Relay.IsStand(first) || Relay.IsStand(IPAddress.Parse("fd6b::1"))) return "relayed stand-in addresses are not told apart";
            return null;
        }
        /// <summary>
        /// Returns the first 8 bytes of the address as hex, which is the part compared when
        /// counting per PC.
        /// </summary>
        internal static string PcPart(IPAddress ip) => Convert.ToHexString(ip.GetAddressBytes(), 0, 8);

        // A trust store kept in memory.
        sealed class MemoryTrust : IHostTrust
        {
            public readonly ConcurrentDictionary<string, (byte[] Identity, byte[] Ticket)> All = new();

            public (byte[] Identity, byte[] Ticket) Known(string pc) => All.TryGetValue(pc, out var k) ? k : (null, null);
            public void Remember(string pc, byte[] identity, byte[] ticket)
            {
                All.TryGetValue(pc, out var old);
                // The old ticket is kept only when the identity is unchanged and no new ticket is
                // given. A new identity drops the ticket. A missing entry gives a null Identity,
                // so same is false.
                var same = old.Identity != null && old.Identity.AsSpan().SequenceEqual(identity);
                All[pc] = (identity, ticket ?? (same ? old.Ticket : null));
            }
        }
    }
}
