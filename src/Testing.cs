using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace ValdaLia
{
        /// <summary>
        /// Every check is a static method returning a string, where null means success. This lets
        /// them be chained with ?? and lets Run hand the first message back to its caller.
        /// </summary>
        internal static class SecTestNvdaHelper
        {
            // NVDA here is NVDA as the helper can know it: its own module names, its script decorator, its extensions
            // point, speech.commands, nvwave, tones, and braille.
            private const string Driver = """

import sys, types, time, importlib.util, os
plugin_path, pipe_base, app_dir, keys_base = sys.argv[1], sys.argv[2], sys.argv[3], sys.argv[4]

class Point:
    def __init__(self): self.handlers = []
    def register(self, h): self.handlers.append(h)
    def unregister(self, h): self.handlers.remove(h)
    def notify(self, **kw):
        for h in list(self.handlers): h(**kw)
    def decide(self, **kw):
        return all(h(**kw) for h in list(self.handlers))

def mod(name, **attrs):
    m = types.ModuleType(name)
    m.__dict__.update(attrs)
    sys.modules[name] = m
    return m

class GP:
    def __init__(self, *a, **k): pass
    def terminate(self): pass
class Log:
    def info(self, *a, **k): pass
    def warning(self, *a, **k): print('warning', a)
    def debugWarning(self, *a, **k): print('debugWarning', a, k)
mod('globalPluginHandler', GlobalPlugin=GP)
mod('logHandler', log=Log())
mod('globalVars', appDir=app_dir, appArgs=types.SimpleNamespace(secure=False))
said_ui = []
import threading
def ui_message(text):
    said_ui.append((text, threading.current_thread() is threading.main_thread()))
mod('ui', message=ui_message)
mod('queueHandler', eventQueue=object(), queueFunction=lambda queue, f, *a, **kw: f(*a, **kw))
def script(description=None, category=None, gesture=None, gestures=None, **kw):
    def deco(f):
        f.__doc__ = description
        f.category, f.gesture, f.gestures = category, gesture, gestures
        return f
    return deco
mod('scriptHandler', script=script)
class PitchCommand:
    def __init__(self, offset=0, multiplier=1): self.offset, self.multiplier = offset, multiplier
class CharacterModeCommand:
    def __init__(self, state): self.state = state
class BeepCommand:
    def __init__(self, *a): pass
speech = mod('speech')
speech.extensions = mod('speech.extensions', pre_speech=Point(), speechCanceled=Point())
speech.commands = mod('speech.commands', PitchCommand=PitchCommand, CharacterModeCommand=CharacterModeCommand)
speech.speech = mod('speech.speech')
tones = mod('tones', decide_beep=Point())
nvwave = mod('nvwave', decide_playWaveFile=Point())
braille = mod('braille', pre_writeCells=Point())

spec = importlib.util.spec_from_file_location('melvofenHelper', plugin_path)
k = importlib.util.module_from_spec(spec)
spec.loader.exec_module(k)
k.PIPE_BASE = pipe_base
k.COMMAND_PIPE_BASE = keys_base
k.RETRY_SECONDS = 0.2
p = k.GlobalPlugin()
end = time.time() + 10
while not p._link.connected and time.time() < end: time.sleep(0.05)
if not p._link.connected:
    print('never connected'); sys.exit(2)
speech.extensions.speechCanceled.notify()  # nothing said yet: no cut-off is sent
seq = ['Hello world', PitchCommand(offset=30), 'A', PitchCommand(), CharacterModeCommand(True), 'b', CharacterModeCommand(False), BeepCommand(2000, 50)]
speech.extensions.pre_speech.notify(speechSequence=seq, symbolLevel=None, priority=None)
seq[0] = 'changed by NVDA afterwards'  # NVDA processes the list in place after the hook: the add-on must have kept a copy
time.sleep(0.3)  # sent before the cut-off below (speech still waiting when a cut-off comes is dropped: tested further down)
speech.extensions.speechCanceled.notify()
speech.extensions.speechCanceled.notify()  # twice in a row: sent once
if tones.decide_beep.decide(hz=440.0, length=50, left=50, right=60, isSpeechBeepCommand=False) is not True: print('a beep was blocked'); sys.exit(3)
if nvwave.decide_playWaveFile.decide(fileName=os.path.join(app_dir, 'waves', 'error.wav'), asynchronous=True, isSpeechWaveFileCommand=False) is not True: print('a sound was blocked'); sys.exit(3)
nvwave.decide_playWaveFile.decide(fileName=os.path.join(app_dir, 'other', 'secret.wav'), asynchronous=True)
braille.pre_writeCells.notify(cells=[1, 2], rawText='braille here  ', currentCellCount=40)
braille.pre_writeCells.notify(cells=[1, 3], rawText='braille here', currentCellCount=40)
speech.extensions.pre_speech.notify(speechSequence=['z' * 5000])
time.sleep(0.5)
# Punctuation and symbols go exactly as NVDA had them.
speech.extensions.pre_speech.notify(speechSequence=['I don\'t know "why" & <how> caf\u00e9 \u2019 \U0001F600'])
time.sleep(0.3)
# Speech still waiting when a cut-off comes is never sent: the writer is held up while more arrives.
link = p._link
real = link._sendBatch
held = []
def slow(items):
    if not held:
        held.append(1)
        time.sleep(0.5)
    return real(items)
link._sendBatch = slow
speech.extensions.pre_speech.notify(speechSequence=['slow'])
time.sleep(0.1)
speech.extensions.pre_speech.notify(speechSequence=['stale one'])
speech.extensions.pre_speech.notify(speechSequence=['stale two'])
speech.extensions.speechCanceled.notify()
speech.extensions.pre_speech.notify(speechSequence=['fresh'])
time.sleep(0.8)
link._sendBatch = real
# Focus speech NVDA drops by itself (its cancellable speech) is cut off over there too, before the new words.
class _CancellableSpeechCommand:
    def __init__(self): self.isCancelled = False
class FocusLossCancellableSpeechCommand(_CancellableSpeechCommand):  # what NVDA really puts in
    pass
c1 = FocusLossCancellableSpeechCommand()
speech.extensions.pre_speech.notify(speechSequence=[c1, 'focus one'])
time.sleep(0.3)
c1.isCancelled = True
speech.extensions.pre_speech.notify(speechSequence=[FocusLossCancellableSpeechCommand(), 'focus two'])
time.sleep(0.3)
# A console pouring out lines: what it costs NVDA's own thread, and how many writes carry them.
writes = [0]
realWrite = link._writeRaw
def counted(data):
    writes[0] += 1
    return realWrite(data)
link._writeRaw = counted
n = 3000
spent = 0.0
start = time.perf_counter()
for i in range(n):
    t0 = time.perf_counter()
    speech.extensions.pre_speech.notify(speechSequence=['burst %d: C:\\Users\\Admin> dir /s don\'t' % i])
    spent += time.perf_counter() - t0
    if i % 100 == 99:
        time.sleep(0.001)  # NVDA's own work between lines (far less than it really takes)
hook = spent / n * 1e6
rate = n / (time.perf_counter() - start)
time.sleep(1.5)
print('measure: add-on hook %.1f microseconds a line on NVDA\'s thread; %d lines at %d a second went in %d writes to the pipe (before: one write a line)' % (hook, n, rate, writes[0]))
# NVDA keys: every command is a script under Melvofen, with a description, and none has a key of its own.
names = sorted(n for n in dir(k.GlobalPlugin) if n.startswith('script_'))
want = sorted(['script_melvofenConnect%d' % i for i in range(1, 10)] + ['script_melvofen' + x for x in ('Control', 'SendClipboard', 'GetClipboard', 'Disconnect', 'Status', 'ListPcs', 'Show')])
if names != want: print('the scripts are', names); sys.exit(5)
for n in names:
    f = getattr(k.GlobalPlugin, n)
    if not f.__doc__ or f.category != 'Melvofen' or f.gesture or f.gestures: print('the script', n, 'has no description, is not under Melvofen, or has a key'); sys.exit(5)
if k.GlobalPlugin.scriptCategory != 'Melvofen' or any('gesture' in a.lower() for a in vars(k.GlobalPlugin)): print('the plugin has keys of its own'); sys.exit(5)
# Each pressed once, in order; Melvofen takes 5 a second, so they are spaced out like a person pressing them.
order = ['script_melvofenConnect%d' % i for i in range(1, 10)] + ['script_melvofen' + x for x in ('Control', 'SendClipboard', 'GetClipboard', 'Disconnect', 'Status', 'ListPcs', 'Show')]
worst = 0.0
for n in order:
    t0 = time.perf_counter()
    getattr(p, n)(None)
    worst = max(worst, time.perf_counter() - t0)
    time.sleep(0.25)
time.sleep(0.5)
if said_ui: print('a key Melvofen took said something:', said_ui); sys.exit(6)
print('measure: an NVDA key took at most %.0f microseconds on NVDA\'s thread' % (worst * 1e6))
# No Melvofen window: said, once, on NVDA's main thread (queueHandler), however many keys were pressed.
k.COMMAND_PIPE_BASE = '\\\\.\\pipe\\MelvofenKeysNobodyHere-'
for i in range(3):
    p.script_melvofenStatus(None)
end = time.time() + 5
while not said_ui and time.time() < end: time.sleep(0.05)
time.sleep(0.5)
if [t for t, _ in said_ui] != [k.NOT_RUNNING]: print('with no Melvofen the add-on said', said_ui); sys.exit(6)
said_ui.clear()
# The sign-in screen's NVDA (no keys thread): said at once.
keys_thread, p._keys = p._keys, None
p.script_melvofenShow(None)
p._keys = keys_thread
if [t for t, _ in said_ui] != [k.NOT_HERE]: print('on a secure screen the add-on said', said_ui); sys.exit(6)
p.terminate()
if p._keys is not None or keys_thread.is_alive(): print('the keys thread was left running'); sys.exit(4)
if speech.extensions.pre_speech.handlers or tones.decide_beep.handlers or braille.pre_writeCells.handlers: print('hooks left behind'); sys.exit(4)
print('done')

""";

            // With "live" on the command line, against the NVDA on this PC; otherwise every test in turn.
            internal static string Run()
            {
                // Index 0 of GetCommandLineArgs is the program itself, so "live" is looked for
                // anywhere in the list. Whatever follows it goes to Live. For example, "... live
                // listen 60" gives Live(["listen", "60"]).
                var args = Environment.GetCommandLineArgs();
                var live = Array.IndexOf(args, "live");
                if (live >= 0) return Live(args.Skip(live + 1).ToArray());
                return Tests();
            }

            /// <summary>
            /// The ?? chain short-circuits: as soon as one check returns a message, the checks
            /// after it do not run, and that message is the result. Batching and MergeTest are not
            /// listed here because Perform calls them itself.
            /// </summary>
            private static string Tests() =>
                Codec() ?? Perform() ?? Package() ?? Installer() ?? Pipe() ?? Squat() ?? KeysPipe()
                ?? SecureScreen() ?? HostBurst() ?? AddonEndToEnd();

            // Bytes on the add-on's NVDA keys pipe, the way the add-on writes them.
            private static bool SendKeyBytes(string name, byte[] bytes, int holdMs = 0)
            {
                // Open gives up after three seconds with no server, and that is the only case that
                // makes this method return false.
                using var client = Open(name);
                if (client == null) return false;
                // The server may close the pipe as soon as it refuses or drops a connection. A
                // write error is expected then, and it still counts as having connected.
                // Off Windows there is no draining to wait for: a pipe there is a socket.
                try { client.Write(bytes); client.Flush(); if (holdMs > 0) Thread.Sleep(holdMs); if (OperatingSystem.IsWindows()) client.WaitForPipeDrain(); }
                catch (System.IO.IOException) { }
                // Reached even when the write or drain threw, because getting connected is all
                // that true promises.
                return true;
            }

            /// <summary>
            /// Checks the keys pipe in stages: the frame format both ways, refusal of a foreign
            /// process, in-order delivery, rejection of malformed frames, the rate limit, and
            /// refusal of a pipe name someone else already holds. Each server lives in its own
            /// using scope or is disposed when the method returns.
            /// </summary>
            private static string KeysPipe()
            {
                // Every command the add-on can send goes on the wire and comes back the same.
                var all = Enumerable.Range(1, 9).Select(n => new NvdaKey(NvdaKeyCommand.ConnectSaved, n))
                    .Concat(new[] { NvdaKeyCommand.Control, NvdaKeyCommand.SendClipboard, NvdaKeyCommand.GetClipboard, NvdaKeyCommand.Disconnect,
                                    NvdaKeyCommand.Status, NvdaKeyCommand.ListSaved, NvdaKeyCommand.Show }.Select(c => new NvdaKey(c)))
                    .ToArray();
                // All 16 keys are covered: ConnectSaved for slots 1 to 9, plus the seven other
                // commands.
                foreach (var key in all)
                {
                    // Frame is the full wire form: a 4-byte length, then the body.
                    var frame = key.Frame();
                    // A correct frame is 6 bytes long. Its first four bytes read back as the
                    // length 2, and the 2-byte body from offset 4 must parse back to a key equal
                    // to the original.
                    if (!(frame.Length == 6 && BitConverter.ToInt32(frame, 0) == 2 && NvdaKey.Parse(frame.AsSpan(4)) == key))
                        return "the NVDA key " + key + " did not come back the same";
                }
                // And nothing wrong does: a wrong slot number, an extra byte, a second command, half a body.
                foreach (var bad in new[] { new byte[] { 0, 0 }, new byte[] { 1, 0 }, new byte[] { 1, 10 }, new byte[] { 1, 255 },
                    new byte[] { 2, 1 }, new byte[] { 8, 9 }, new byte[] { 9, 0 }, new byte[] { 255, 0 }, new byte[] { 6 }, new byte[] { 6, 0, 0 }, Array.Empty<byte>() })
                {
                    // Parse signals refusal with null. Any non-null result for these bodies,
                    // including the empty one, fails the check.
                    if (NvdaKey.Parse(bad) != null) return "an NVDA key body of " + string.Join(",", bad) + " was taken";
                }

                // From a program that isn't NVDA: refused, and the one a command arrived on is closed rather than held.
                var stray = TestPipe();
                // Built without a process check of its own, this server is expected to refuse the
                // connection from this test process. The using block disposes it before the next
                // stage opens its own pipe.
                using (var real = new NvdaHelper.CommandServer(Log, stray))
                {
                    var heard = 0;
                    // Counted with Interlocked because the event may be raised on the server's own
                    // thread.
                    real.Command += _ => Interlocked.Increment(ref heard);
                    // On failure, the server's log lines gathered in _log are included to show why
                    // the pipe never came up.
                    if (!Until(() => real.Listening)) return "the NVDA keys pipe did not come up: " + string.Join(" / ", _log);
                    if (!SendKeyBytes(stray, new NvdaKey(NvdaKeyCommand.Disconnect).Frame()))
                        return "could not connect to the NVDA keys pipe";
                    // Refused must rise to at least 1 within the Until window. Connecting alone
                    // proves nothing, since a refused client can still connect and write.
                    if (!Until(() => real.Refused >= 1)) return "a program that is not NVDA was not refused on the NVDA keys pipe";
                    // A 200 ms grace period lets a command that slipped through show up in heard
                    // or Taken before they are read.
                    Thread.Sleep(200);
                    // Both the event counter and the server's own Taken counter must stay at zero.
                    if (heard != 0 || real.Taken != 0) return "a program that is not NVDA got a command through";
                }

                // Every command comes through in order, each one where NVDA could have pressed it.
                var pipe = TestPipe();
                // A ConcurrentQueue, because commands are enqueued by the server's event while
                // this thread reads Count.
                var got = new System.Collections.Concurrent.ConcurrentQueue<NvdaKey>();
                // The predicate accepts exactly this process's id, so connections made from this
                // test are heard.
                using var server = new NvdaHelper.CommandServer(null, pipe, pid => pid == Environment.ProcessId);
                server.Command += got.Enqueue;
                if (!Until(() => server.Listening)) return "the test NVDA keys pipe did not come up";
                // One key per connection, in the same order as all, so the received queue can be
                // compared with that list at the end.
                foreach (var key in all)
                {
                    // The count is taken before sending, so the wait below proves that this
                    // particular key arrived, not an earlier one.
                    var before = got.Count;
                    if (!SendKeyBytes(pipe, key.Frame())) return "could not connect to the test NVDA keys pipe";
                    if (!Until(() => got.Count > before)) return "the NVDA key " + key + " did not come through";
                    Thread.Sleep(220); // under its limit of 5 a second, so the flood limit doesn't count them
                }
                // Checks order and exact content together: a missing, repeated or reordered key
                // all fail here.
                if (!got.SequenceEqual(all)) return "NVDA keys came through wrong: " + string.Join(" | ", got);

                // People, and files, and leftover bits, can't do any of these to the add-on.
                (string, byte[], int)[] junk =
                {
                    ("a zero length", Framed(0), 0),
                    ("a length of 1", Framed(1, 6), 0),
                    ("a length of 3", Framed(3, 6, 0, 0), 0),
                    ("a negative length", Framed(-2, 6, 0), 0),
                    ("a huge length", Framed(1073741824, 6, 0), 0),
                    ("an unknown command", Framed(2, 9, 0), 0),
                    ("command 0", Framed(2, 0, 0), 0),
                    ("saved PC 0", Framed(2, 1, 0), 0),
                    ("saved PC 10", Framed(2, 1, 10), 0),
                    ("a number on Status", Framed(2, 6, 1), 0),
                    ("two commands in one", new NvdaKey(NvdaKeyCommand.Status).Frame().Concat(new NvdaKey(NvdaKeyCommand.Show).Frame()).ToArray(), 0),
                    ("a byte after the command", Framed(2, 6, 0).Concat(new byte[] { 0 }).ToArray(), 0),
                    ("half a command, then nothing", Framed(2, 6), 2500),
                    ("a command held open", Framed(2, 6, 0), 2500),
                    ("64 KB", Framed(65536).Concat(new byte[65536]).ToArray(), 0),
                };
                // Each junk case goes over its own connection. The server must end that connection
                // (Dropped grows) without running anything (Taken unchanged).
                foreach ((var name, var bytes, var hold) in junk)
                {
                    var dropped = server.Dropped;
                    var before = server.Taken;
                    // A failed connect here means an earlier junk case left the server unable to
                    // accept new clients.
                    if (!SendKeyBytes(pipe, bytes, hold))
                        return "the NVDA keys pipe stopped taking connections before " + name;
                    // The two held cases keep the client open for 2500 ms inside SendKeyBytes
                    // before this wait starts. A server that waits for bytes that never come must
                    // drop the connection within that time or the following 4 s.
                    if (!Until(() => server.Dropped > dropped, 4000))
                        return "the NVDA keys pipe did not end a connection that sent " + name;
                    // 50 ms for a command from this connection, if one were wrongly run, to be
                    // counted before Taken is compared.
                    Thread.Sleep(50);
                    if (server.Taken != before) return "the NVDA keys pipe ran a command from a connection that sent " + name;
                }

                // Melvofen takes 5 a second, however fast they arrive, and it still works afterwards.
                Thread.Sleep(1100);
                // The 1100 ms pause before this lets earlier keys fall outside any one-second
                // span, so the flood starts with the full allowance of 5.
                var takenBefore = server.Taken;
                var flood = Stopwatch.StartNew();
                // Fifteen Status keys, each on its own connection and sent back to back, with the
                // send results not checked.
                for (var i = 0; i < 15; i++) SendKeyBytes(pipe, new NvdaKey(NvdaKeyCommand.Status).Frame());
                // Every one of the 15 must be accounted for, either run (Taken) or turned away as
                // too fast (TooFast), before the counts mean anything.
                if (!Until(() => server.Taken + server.TooFast >= takenBefore + 15)) return "a flood of NVDA keys was not all read";
                var ran = server.Taken - takenBefore;
                // Allows 5 per started second of the flood. At 700 ms that is 5 * (0 + 1) = 5; at
                // 1400 ms it is 5 * (1 + 1) = 10.
                var allowed = 5 * ((int)(flood.ElapsedMilliseconds / 1000) + 1);
                // At least one key must have been turned away, and no more may have run than the
                // allowance.
                if (server.TooFast == 0 || ran > allowed)
                    return "a flood of 15 NVDA keys in " + flood.ElapsedMilliseconds + " ms ran " + ran;
                // Another pause clears the limit, and then one ordinary key must still come
                // through, showing the junk and the flood left the server working.
                Thread.Sleep(1100);
                var last = got.Count;
                SendKeyBytes(pipe, new NvdaKey(NvdaKeyCommand.Show).Frame());
                if (!Until(() => got.Count > last)) return "the NVDA keys pipe stopped working after junk and a flood";
                Measure("NVDA keys: a flood of 15 in " + flood.ElapsedMilliseconds + " ms ran " + ran + ", left out " + server.TooFast);

                // A name another program already holds is not taken.
                var other = TestPipe();
                // The foreign server is created first, with up to 4 instances, so it owns the name
                // before CommandServer tries to listen on it.
                using var squatter = new System.IO.Pipes.NamedPipeServerStream(other,
                    System.IO.Pipes.PipeDirection.InOut, 4, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
                // The predicate accepts every process, so only the name already being taken can
                // keep this server from listening.
                using var server2 = new NvdaHelper.CommandServer(null, other, pid => true);
                // One second for the server to make, and fail, its attempt.
                Thread.Sleep(1000);
                if (server2.Listening) return "Melvofen made its NVDA keys pipe under a name another program already had";
                // The keys pipe name starts with "MelvofenCommand-" and its number, and it must differ
                // from the speech pipe of the same number.
                if (!NvdaHelper.CommandPipeName(7).StartsWith("MelvofenCommand-7") || NvdaHelper.CommandPipeName(7) == NvdaHelper.PipeName(7))
                    return "the NVDA keys pipe's name is wrong";
                // Every stage held.
                return null;
            }

            // A burst of speech from the host reaches the controller whole and in order, however fast it was sent.
            private static string HostBurst()
            {
                // Ports 47701 here and 47700 in SecureScreen keep the two checks' hosts apart. The
                // password only has to match the client's.
                using var host = new Host(47701, "secret-password", null, _ => { }, null, null) { TestHelperConnected = true };
                // The client plays sound through a Player with "-" and discards its callbacks,
                // since this check looks only at NVDA events.
                using var client = Client.Connect("127.0.0.1", 47701, "secret-password", new Player("-", _ => { }), _ => { }, timeout: 8000);
                // Waits up to 100 × 20 ms = 2 s for CanNvda but goes on either way. A client that
                // never got there shows up later as text that did not arrive.
                for (var i = 0; i < 100 && !client.CanNvda; i++) Thread.Sleep(20);
                var got = new System.Collections.Concurrent.ConcurrentQueue<NvdaEvent>();
                client.NvdaEventArrived += got.Enqueue;
                // Turns on the NVDA text the client takes, then gives the switch 300 ms to reach
                // the host before the burst starts.
                client.NvdaText = true;
                Thread.Sleep(300);

                // 2000 lines and a cut-off, as fast as the host can take them, as one busy console would send them.
                var lines = Enumerable.Range(0, 2000).Select(i => "C:\\> line " + i + " isn't lost").ToArray();
                // Timing starts just before the first line is handed to the host, so ms covers
                // sending and delivery together.
                var sw = Stopwatch.StartNew();
                // 1000 lines, a cut-off, then 1000 more, with no pause in between.
                for (var i = 0; i < 1000; i++) host.NvdaEventNow(Words(lines[i]));
                host.NvdaEventNow(NvdaEvent.Cancel());
                for (var i = 1000; i < 2000; i++) host.NvdaEventNow(Words(lines[i]));

                var want = string.Join(" ", lines.Take(1000)) + " <cancel> " + string.Join(" ", lines.Skip(1000));
                // Waits on the text's length rather than the message count, because the number of
                // messages depends on how the host merges them.
                if (!Until(() => Said(got).Length >= want.Length, 10000))
                    return "a burst from the host did not all arrive: " + got.Count + " messages";
                var ms = sw.Elapsed.TotalMilliseconds;
                // Exact equality: a lost or moved cut-off, or a dropped or reordered line, fails
                // here.
                if (Said(got) != want)
                    return "a burst from the host arrived changed or out of order";
                // got.Count is the number of messages after merging, reported against 2001 for one
                // message per event.
                Measure("host to controller: 2000 lines and a cut-off arrived in " + ms.ToString("0") + " ms as " + got.Count + " messages (before: 2001)");
                return null;
            }

            // On a secure screen a controller in text-only mode hears the remote PC's sound instead, and is told so once.
            private static string SecureScreen()
            {
                // A fresh host and client pair on port 47700, set up like HostBurst's.
                using var host = new Host(47700, "secret-password", null, _ => { }, null, null) { TestHelperConnected = true };
                using var client = Client.Connect("127.0.0.1", 47700, "secret-password", new Player("-", _ => { }), _ => { }, timeout: 8000);
                for (var i = 0; i < 100 && !client.CanNvda; i++) Thread.Sleep(20);
                var notes = new System.Collections.Concurrent.ConcurrentQueue<string>();
                var there = new System.Collections.Concurrent.ConcurrentQueue<bool>();
                client.NvdaNote += n => notes.Enqueue(n);
                client.NvdaHelperThere += x => there.Enqueue(x);
                // SoundOff together with NvdaText is the text-only mode. With the add-on reported
                // there, the client is expected to pause the remote sound.
                client.SoundOff = true;
                client.NvdaText = true;
                if (!Until(() => client.SoundPausedForTest)) return "text-only mode did not pause the sound with the add-on there";

                // TestSecureScreen is set before SetSecureScreen, so the host's secure-screen
                // state and the call agree.
                host.TestSecureScreen = true;
                host.SetSecureScreen(true);
                // On a secure screen, sound must resume even though text-only mode is still on.
                if (!Until(() => !client.SoundPausedForTest)) return "on a secure screen the sound did not come back in text-only mode";
                // Exactly one note, and the next line also requires its exact wording.
                if (!Until(() => notes.Count == 1)) return "the controller was not told about the secure screen";
                if (notes.Single() != "The remote PC is showing a secure screen, so you hear its sound.")
                    return "the secure screen was said as: " + notes.Single();

                host.TestSecureScreen = false;
                host.SetSecureScreen(false);
                // Back on the ordinary screen, the pause must return.
                if (!Until(() => client.SoundPausedForTest)) return "back on the ordinary screen the sound was not paused again";
                // The 300 ms wait lets a late note or a false "helper there" report arrive.
                // Leaving the secure screen must add neither.
                Thread.Sleep(300);
                if (notes.Count != 1 || there.Any(x => !x))
                    return "leaving the secure screen said something: " + string.Join(" | ", notes) + " / " + string.Join(",", there);

                // Without the add-on the controller is told it is missing, and a secure screen adds nothing to say.
                host.TestHelperConnected = false;
                // The add-on is now reported missing and the secure state unknown. The toggle that
                // follows gives the host a reason to report its state again.
                host.TestSecureScreen = null;
                host.SetSecureScreen(true);
                host.SetSecureScreen(false);
                // The controller must be told the add-on is missing.
                if (!Until(() => there.Contains(false))) return "a missing add-on was not told";
                // Without the add-on, text-only mode cannot pause the sound, so this secure screen
                // must not add a second note.
                host.TestSecureScreen = true;
                host.SetSecureScreen(true);
                Thread.Sleep(300);
                if (notes.Count != 1) return "a controller already hearing the sound was told about the secure screen";

                // Only measured, never checked, since the real desktop depends on whether this PC
                // is locked right now. A null result prints as "cannot tell".
                var now = NativeService.InputDesktopIsSecure();
                Measure("this PC's input desktop right now: " + (now == null ? "cannot tell" : now.Value ? "secure (locked)" : "Default"));

                // Readings settle before they count: a change has to hold, and an unknown reading changes nothing.
                var settle = new NativeService.SecureScreenSettle();
                // Holds what Next reports, in order, each time it settles on a value.
                var settled = new List<bool>();
                // The check expects three settled values: false from the opening run of falses;
                // true from the run of trues even with a null inside it; then false from the
                // falses around the last null. The lone true that is followed by null and then
                // false settles on nothing.
                foreach (var reading in new bool?[] { false, false, false, true, null, false, true, true, null, true, true, true, false, null, false, false })
                {
                    // Next returns a bool?, and only a returned value is recorded.
                    if (settle.Next(reading) is bool value) settled.Add(value);
                }
                if (!settled.SequenceEqual(new[] { false, true, false }))
                    return "secure screen readings settled as " + string.Join(",", settled);
                return null;
            }

            // Against the NVDA on this PC: its state, installing, updating or removing the add-on, or listening to it
            // for a while. What happened goes to a file in the temp folder.
            private static string Live(string[] args)
            {
                // A fixed file name, rewritten as a whole at the end of every live run.
                var output = Path.Combine(Path.GetTempPath(), "melvofen-nvdahelper-live.txt");
                var lines = new List<string>();
                // Locked because the server's events may call Say while this thread is also
                // writing. Each line starts with a clock time to the millisecond.
                void Say(string text) { lock (lines) lines.Add(DateTime.Now.ToString("HH:mm:ss.fff ") + text); }
                // With nothing after "live", the mode is "state".
                var mode = args.Length != 0 ? args[0] : "state";
                try
                {
                    switch (mode)
                    {
                        case "state":
                            Say(NvdaHelper.GetState(null).ToString());
                            break;
                        case "install":
                        case "update":
                        case "remove":
                            // The three modes share one path, differing only in the action passed
                            // to Apply.
                            var action = mode == "install" ? NvdaHelperAction.Install : mode == "update" ? NvdaHelperAction.Update : NvdaHelperAction.Remove;
                            Say("before: " + NvdaHelper.GetState(null)?.ToString());
                            // Say doubles as Apply's progress callback, so its steps land in the
                            // same file between the before and after states.
                            Say("said: " + NvdaHelper.Apply(action, false, Say));
                            // Six seconds for the change to settle before the state is read again.
                            Thread.Sleep(6000);
                            Say("after: " + NvdaHelper.GetState(null)?.ToString());
                            break;
                        case "listen":
                        {
                            // The second argument is the number of seconds to listen. A missing or
                            // non-numeric value gives 30.
                            var seconds = args.Length > 1 && int.TryParse(args[1], out var given) ? given : 30;
                            var delays = new List<double>();
                            // Groups 1 to 4 capture hours, minutes, seconds and milliseconds of a
                            // time spoken as "melvofen latency HH:MM:SS.fff".
                            var rx = new Regex("melvofen latency (\\d\\d):(\\d\\d):(\\d\\d)\\.(\\d\\d\\d)");
                            using var server = new NvdaHelper.Server(Say, null, null);
                            server.ConnectedChanged += on => Say("connected: " + on + " (" + server.AddonVersion + ")");
                            server.Event += e =>
                            {
                                // The arrival time is taken first, before any logging, so Say's
                                // own work is not counted in the delay.
                                var arrived = DateTime.Now;
                                Say(e.ToString());
                                // Only speech can carry the latency marker. Other events are just
                                // logged.
                                if (e.Kind != NvdaEventKind.Speak) return;
                                var match = rx.Match(e.SpokenText);
                                if (!match.Success) return;
                                // The time sent, taken from the "melvofen latency" text, is placed on
                                // the day the line arrived.
                                var sent = arrived.Date + new TimeSpan(0, int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value),
                                    int.Parse(match.Groups[3].Value), int.Parse(match.Groups[4].Value));
                                // Locked because the list is sorted and read on this thread once
                                // listening ends.
                                lock (delays) delays.Add((arrived - sent).TotalMilliseconds);
                            };
                            // Listens by sleeping in 100 ms steps until the time is up. Events
                            // keep arriving on the server's side meanwhile.
                            var sw = Stopwatch.StartNew();
                            while (sw.Elapsed.TotalSeconds < seconds) Thread.Sleep(100);
                            // A summary of the pipe: whether it listened, its name, and how many
                            // connections were refused or dropped.
                            Say("listening: " + server.Listening + " on " + server.ListeningName + ", refused " + server.Refused + ", dropped " + server.Dropped);
                            lock (delays)
                            {
                                // After sorting, the median is element Count / 2. With 5 delays
                                // that is index 2; with 4, index 2, the upper of the two middle
                                // values.
                                delays.Sort();
                                if (delays.Count > 0)
                                    Say("latency: " + delays.Count + " lines, median " + delays[delays.Count / 2].ToString("0.#") + " ms, best "
                                        + delays[0].ToString("0.#") + " ms, worst " + delays[delays.Count - 1].ToString("0.#") + " ms; all: "
                                        + string.Join(" ", delays.Select(d => d.ToString("0"))));
                            }
                            break;
                        }
                        default:
                            return "unknown live mode " + mode;
                    }
                    // Null means the live run did what was asked, whatever it found.
                    return null;
                }
                finally
                {
                    // Runs on every exit, including an unknown mode or an exception, so the file
                    // always holds what was said up to that point.
                    lock (lines) File.WriteAllLines(output, lines);
                }
            }

            // What the controller was given to say, with each cut-off marked.
            internal static string Said(IEnumerable<NvdaEvent> evs) => string.Join(" ", evs.Select(e => e.Kind == NvdaEventKind.Speak ? e.SpokenText : "<cancel>"));

            /// <summary>
            /// This is a 4-byte little-endian length followed by the body bytes. For example,
            /// Framed(2, 6, 0) gives 02 00 00 00 06 00. The length need not match the body, which is
            /// how the junk cases lie about it.
            /// </summary>
            internal static byte[] Framed(int length, params byte[] body) => BitConverter.GetBytes(length).Concat(body).ToArray();

            // A speech event with one part, as the add-on encodes it.
            internal static byte[] Sequence(int flags, int pitch, byte[] text) =>
                new byte[] { 1, 1, (byte)flags, (byte)(sbyte)pitch, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray();

            /// <summary>
            /// Only messages whose first byte is 0x90 and that have a body are decoded, from offset
            /// 1. Any other message shows as "other" plus its first byte in decimal, and an
            /// undecodable body shows as "bad".
            /// </summary>
            internal static string Describe(byte[] m) => m[0] != 0x90 || m.Length < 2 ? "other " + m[0] : NvdaEvent.Decode(m.AsSpan(1))?.ToString() ?? "bad";

            // The controller's side: lines from the remote PC are gathered into few calls into NVDA, and a cut-off
            // drops what has not been said yet.
            private static string Batching()
            {
                // Records what the controller hands to NVDA. Line batches become one joined string
                // per call; SSML becomes "SSML " plus its plain text; cancels are counted.
                var calls = new System.Collections.Generic.List<string>();
                NvdaEvent.RemoteLinesForTest = l => { lock (calls) calls.Add(string.Join(" ", l)); };
                NvdaEvent.RemoteSsml = (s, p) => { lock (calls) calls.Add("SSML " + p); };
                var cancels = 0;
                NvdaEvent.RemoteCancel = () => cancels++;
                // Takes a snapshot under the lock, because the hooks add entries from the writer's
                // thread.
                string[] Calls() { lock (calls) return calls.ToArray(); }
                try
                {
                    // Clears anything left gathering from earlier checks before the quiet-spell
                    // case.
                    NvdaEvent.FlushForTest();
                    // After a quiet spell, the first words are said at once.
                    NvdaEvent.Perform(Words("first line"));
                    // The first call must hold exactly "first line", said on its own.
                    if (!Calls().AsSpan().SequenceEqual(new[] { "first line" }))
                        return "after a quiet spell the first words were not said at once: " + string.Join(" | ", Calls());

                    // A console's lines, fast: all of them are said, in order, in as few calls into NVDA as it can take.
                    var lines = Enumerable.Range(0, 2000).Select(i => "line " + i + " don't stop").ToArray();
                    // ms measures only how long Perform takes to accept the 2000 lines, not how
                    // long they take to be said.
                    var sw = Stopwatch.StartNew();
                    foreach (var line in lines) NvdaEvent.Perform(Words(line));
                    var ms = sw.Elapsed.TotalMilliseconds;
                    // Until's result is ignored here. If the text never arrives, the comparison
                    // below reports it.
                    Until(() => Calls().Length > 1 && string.Join(" ", Calls().Skip(1)).Length >= string.Join(" ", lines).Length, 2000);
                    // After the last words, the writer needs this short wait before calls is read.
                    Thread.Sleep(75); // the writer's own clearing of what it has just said, nothing more
                    var saidLines = Calls().Skip(1).ToArray();
                    if (string.Join(" ", saidLines) != string.Join(" ", lines))
                        return "a burst of lines did not all come through in order (" + saidLines.Length + " calls)";
                    // The 2000 lines must fit in at most 40 calls into NVDA.
                    if (saidLines.Length > 40)
                        return "a burst of 2000 lines took " + saidLines.Length + " calls into NVDA";
                    Measure("controller: 2000 remote lines handled in " + ms.ToString("0.0") + " ms, said in " + saidLines.Length + " calls into NVDA (before: 2000 calls, and past 120 a second the rest was skipped)");

                    // Words still gathering when a cut-off comes are dropped, and everything after it is said as usual.
                    Thread.Sleep(75);
                    // The 75 ms pause before clearing puts the writer back after a quiet spell, so
                    // the next words are said at once.
                    lock (calls) calls.Clear();
                    // Said at once as the first words after quiet, while "stale" is still
                    // gathering behind them.
                    NvdaEvent.Perform(Words("said"));
                    NvdaEvent.Perform(Words("stale"));
                    // The cut-off must discard "stale" and reach RemoteCancel exactly once.
                    NvdaEvent.Perform(NvdaEvent.Cancel());
                    NvdaEvent.Perform(Words("fresh"));
                    Thread.Sleep(75);
                    // The expected calls are "said" then "fresh", with "stale" never said.
                    if (!Calls().AsSpan().SequenceEqual(new[] { "said", "fresh" }) || cancels != 1)
                        return "a cut-off did not drop the gathering words: " + string.Join(" | ", Calls()) + ", cancels " + cancels;

                    // A spelled word and the words beside it, in order.
                    Thread.Sleep(75);
                    lock (calls) calls.Clear();
                    NvdaEvent.Perform(Words("x1"));
                    NvdaEvent.Perform(Words("x2"));
                    // A spelled part goes through RemoteSsml rather than the line batch. It is
                    // recorded as "SSML y", from the plain text in the hook's second argument.
                    NvdaEvent.Perform(Words("y", 0, true));
                    NvdaEvent.Perform(Words("x3"));
                    Thread.Sleep(75);
                    // The spelled word must sit between x2 and x3, so lines gathered before it are
                    // handed over first.
                    if (!Calls().AsSpan().SequenceEqual(new[] { "x1", "x2", "SSML y", "x3" }))
                        return "spelled words were not said in order: " + string.Join(" | ", Calls());
                }
                finally
                {
                    // Clears every hook and flushes, even after a failure, so later checks and
                    // normal use reach NVDA itself.
                    NvdaEvent.RemoteLinesForTest = null; NvdaEvent.RemoteSsml = null; NvdaEvent.RemoteCancel = null; NvdaEvent.FlushForTest();
                }
                return null;
            }

            // Each measurement is added to a file in the temp folder.
            private static void Measure(string what)
            {
                // Any failure to write is swallowed, so a measurement can never fail a check.
                try { System.IO.File.AppendAllText(Path.Combine(Path.GetTempPath(), "melvofen-nvdahelper-measure.txt"), DateTime.Now.ToString("HH:mm:ss ") + what + Environment.NewLine); }
                catch { }
            }

            // Words to be said, as one part of a speech event, with a pitch or spelled if asked.
            private static NvdaEvent Words(string text, sbyte pitch = 0, bool spelled = false) => NvdaEvent.Speak(new NvdaSpeechPart(text, pitch, false, spelled));

            /// <summary>
            /// Works on whole messages, each starting with its message byte, as they would be
            /// queued for the controller. Describe turns each merged message into comparable text.
            /// </summary>
            private static string MergeTest()
            {
                // A burst from the add-on is merged: speech next to speech becomes one message, and anything else
                // keeps its place.
                var msgs = new List<byte[]>
                {
                    NvdaEvent.Message(Words("one")),
                    NvdaEvent.Message(Words("two", 30)),
                    NvdaEvent.Message(NvdaEvent.Braille("b1")),
                    NvdaEvent.Message(Words("three")),
                    NvdaEvent.Message(NvdaEvent.Cancel()),
                    NvdaEvent.Message(Words("four")),
                    new byte[] { Protocol.HelperState, 1 },
                    NvdaEvent.Message(Words("five")),
                    NvdaEvent.Message(NvdaEvent.Braille("b2")),
                    NvdaEvent.Message(NvdaEvent.Beep(440, 10, 50, 50)),
                    NvdaEvent.Message(Words("six")),
                    NvdaEvent.Message(Words("seven")),
                };
                // msgs is only read by Merge, so the list can be merged again further on.
                var merged = NvdaEvent.Merge(msgs);
                var got = merged.Select(Describe).ToArray();
                // The expected result has no "b1": the speech on either side of it joins into "one
                // two three". A cancel or the helper-state message breaks a run of speech, while
                // b2 and the beep keep their places, and "six seven" join at the end.
                var whole = new[] { "speak: one two three", "cancel", "speak: four", "other 145", "speak: five", "braille: b2", "beep 440 Hz 10 ms 50/50", "speak: six seven" };
                if (!got.AsSpan().SequenceEqual(whole))
                    return "a burst was merged wrongly: " + string.Join(" | ", got);

                // A part: its pitch and what it means stay on it, in order.
                merged = NvdaEvent.Merge(msgs);
                // merged is rebuilt so its first message can be decoded from offset 1: three
                // parts, with the pitch 30 of "two" on the second. Its third message, "four", is
                // then compared with msgs[5] using !=, an array reference check that holds only if
                // Merge handed back that very array.
                var one = NvdaEvent.Decode(merged[0].AsSpan(1));
                if (one == null || one.Parts.Count != 3 || one.Parts[1].Pitch != 30)
                    return "merging lost a part's pitch";

                // One message doesn't change shape at all.
                if (merged[2] != msgs[5]) return "a message with nothing to merge was not sent as it came";

                // A long burst is merged into as few messages as the limit allows, and no word is lost.
                var long_ = Enumerable.Range(0, 100).Select(i => NvdaEvent.Message(Words(i.ToString("000") + new string('w', 97)))).ToList();
                // 100 messages, each one word of 100 characters ("000" plus 97 w's), must come
                // back as exactly 3 merged messages.
                var back = NvdaEvent.Merge(long_);
                var parts = back.Select(m => NvdaEvent.Decode(m.AsSpan(1))).ToArray();
                // Every merged message must decode and be counted exactly.
                if (parts.Any(p => p == null) || back.Count != 3) return "a long burst was merged into " + back.Count + " messages";
                if (string.Join(" ", parts.Select(p => p.SpokenText)) != string.Join(" ", long_.Select(m => NvdaEvent.Decode(m.AsSpan(1)).SpokenText)))
                    return "a long burst lost words when merged";
                // One byte more than the message itself must still fit within SecureLink.MainMax.
                if (back.Any(m => 1 + m.Length > SecureLink.MainMax)) return "a merged message is too big for the controller";

                // A slow PC drops whole individual events; a cut-off or the add-on's state never.
                if (!Host.IsDroppableNvda(NvdaEvent.Message(Words("x"))) || !Host.IsDroppableNvda(NvdaEvent.Message(NvdaEvent.Beep(440, 10, 50, 50)))
                    || !Host.IsDroppableNvda(NvdaEvent.Message(NvdaEvent.Wave("error"))) || !Host.IsDroppableNvda(NvdaEvent.Message(NvdaEvent.Braille("b"))))
                    return "an NVDA event a slow PC may lose was kept";
                // A cut-off and the helper state must never be droppable, while the four kinds
                // above all must be.
                if (Host.IsDroppableNvda(NvdaEvent.Message(NvdaEvent.Cancel())) || Host.IsDroppableNvda(new byte[] { Protocol.HelperState, 2 }))
                    return "a cut-off or the add-on's state could be dropped from a slow PC's queue";
                return null;
            }

            /// <summary>
            /// Round-trips every event kind through Encode and Decode. It then requires Decode to
            /// refuse every shortened or lengthened copy and a list of bodies just outside each
            /// limit.
            /// </summary>
            private static string Codec()
            {
                // Includes the accepted edges that the junk list sits just beyond: pitch -100,
                // 4000 characters, 20 and 20000 Hz, 1 and 5000 ms, and volumes 0 and 100.
                var sequences = new[]
                {
                    NvdaEvent.Speak(new NvdaSpeechPart("Hello world"), new NvdaSpeechPart("A", 30, true), new NvdaSpeechPart("é ✓ 😀", -100, Spelled: true)),
                    NvdaEvent.Cancel(),
                    NvdaEvent.Beep(440, 50, 0, 100), NvdaEvent.Beep(20, 1, 100, 0), NvdaEvent.Beep(20000, 5000, 50, 50),
                    NvdaEvent.Wave("error"), NvdaEvent.Wave("browse_Mode-2"), NvdaEvent.Braille(""), NvdaEvent.Braille("⠓⠑ hello"),
                    NvdaEvent.Speak(new NvdaSpeechPart(new string('x', 4000))),
                };
                foreach (var ev in sequences)
                {
                    // The decoded event must print the same and have the same kind. Speech parts
                    // and beep fields are then compared one by one.
                    var back = NvdaEvent.Decode(ev.Encode());
                    if (back == null || back.ToString() != ev.ToString() || back.Kind != ev.Kind)
                        return "a " + ev.Kind + " did not come back the same: " + ev;
                    if (ev.Kind == NvdaEventKind.Speak && !back.Parts.SequenceEqual(ev.Parts))
                        return "speech parts did not come back the same";
                    if (ev.Kind == NvdaEventKind.Beep && (back.Hz != ev.Hz || back.Ms != ev.Ms || back.Left != ev.Left || back.Right != ev.Right))
                        return "a beep did not come back the same";
                    // Every length up to the full message short, and one byte too many.
                    var encoded = ev.Encode();
                    // Each prefix, from empty to one byte short, must decode to null.
                    for (var cut = 0; cut < encoded.Length; cut++)
                        if (NvdaEvent.Decode(encoded.AsSpan(0, cut)) != null && !(ev.Kind == NvdaEventKind.Cancel && cut == 1))
                            return "a cut-short " + ev.Kind + " (" + cut + " of " + encoded.Length + " bytes) was accepted";
                    // A single extra zero byte must also be refused, so the body's length has to
                    // match exactly.
                    if (NvdaEvent.Decode(encoded.Concat(new byte[] { 0 }).ToArray()) != null) return "a " + ev.Kind + " with a byte too many was accepted";
                }
                (string, byte[])[] junk =
                {
                    ("empty", Array.Empty<byte>()), ("kind 0", new byte[] { 0 }), ("kind 9", new byte[] { 9 }),
                    ("no parts", new byte[] { 1, 0 }), ("65 parts", new byte[] { 1, 65 }),
                    ("unknown flag", Sequence(4, 0, System.Text.Encoding.UTF8.GetBytes("a"))),
                    ("pitch 101", Sequence(0, 101, System.Text.Encoding.UTF8.GetBytes("a"))), ("pitch -101", Sequence(0, -101, System.Text.Encoding.UTF8.GetBytes("a"))),
                    ("empty part", Sequence(0, 0, Array.Empty<byte>())), ("broken UTF-8", Sequence(0, 0, new byte[] { 0xC3, 0x28 })),
                    ("half a two-part character", Sequence(0, 0, new byte[] { 0xED, 0xA0, 0x80 })), ("4001 characters", Sequence(0, 0, System.Text.Encoding.UTF8.GetBytes(new string('y', 4001)))),
                    ("hz 19", new byte[] { 3, 19, 0, 50, 0, 50, 50 }), ("hz 20001", new byte[] { 3, 33, 78, 50, 0, 50, 50 }),
                    ("ms 0", new byte[] { 3, 184, 1, 0, 0, 50, 50 }), ("ms 5001", new byte[] { 3, 184, 1, 137, 19, 50, 50 }), ("volume 101", new byte[] { 3, 184, 1, 50, 0, 101, 50 }),
                    ("wave length 0", new byte[] { 4, 0 }), ("wave with a path", new byte[] { 4, 5, (byte)'.', (byte)'.', (byte)'\\', (byte)'x', (byte)'y' }),
                    ("wave with a dot", new byte[] { 4, 9 }.Concat("error.wav"u8.ToArray()).ToArray()), ("wave with a space", new byte[] { 4, 3, (byte)'a', (byte)' ', (byte)'b' }),
                    ("wave of 41", new byte[] { 4, 41 }.Concat(System.Text.Encoding.ASCII.GetBytes(new string('w', 41))).ToArray()), ("wave not ASCII", new byte[] { 4, 2, 0xC3, 0xA9 }),
                    ("braille of 4001", new byte[] { 5, (byte)(4001 & 0xFF), (byte)(4001 >> 8) }.Concat(System.Text.Encoding.UTF8.GetBytes(new string('b', 4001))).ToArray()),
                    ("cancel with a byte", new byte[] { 2, 0 }), ("huge", new byte[12259]),
                };
                // Each junk body sits just beyond an accepted edge: 4001 characters against 4000,
                // 19 and 20001 Hz against 20 and 20000, 5001 ms against 5000, volume and pitch 101
                // against 100.
                foreach ((var name, var body) in junk)
                    if (NvdaEvent.Decode(body) != null) return "a body with " + name + " was accepted";
                // A sound is only ever a plain name: never a path, an extension, a space or a long name.
                foreach (var name in new[] { "", "../x", "a/b", "a b", "error.wav", new string('w', 41), "é" })
                {
                    // IsWaveName and the Wave factory must agree: a name the former refuses must
                    // make the latter throw ArgumentException.
                    if (NvdaEvent.IsWaveName(name)) return "'" + name + "' counted as a sound name";
                    // Reaching the return means Wave accepted the name, and that is the failure.
                    // The expected throw is caught and the loop goes on.
                    try { NvdaEvent.Wave(name); return "a Wave event could be made named '" + name + "'"; } catch (ArgumentException) { }
                }
                // HelloBody("1.0.0") gives the bytes 0 and 5, then the five ASCII characters.
                // Hello must return the version text.
                if (NvdaHelper.Server.Hello(HelloBody("1.0.0")) != "1.0.0") return "a good hello was refused";
                // Refused: an empty version, a different first byte, and a length of 3 followed by
                // a single byte. The remaining case must be refused as well.
                foreach (var bad in new[] { new byte[] { 0, 0 }, new byte[] { 1, 1, 49 }, new byte[] { 0, 2, 49, 120 }, new byte[] { 0, 3, 49 } })
                    if (NvdaHelper.Server.Hello(bad) != null) return "a bad hello was accepted";
                return null;
            }

            /// <summary>
            /// Checks the SSML text and the Perform routing, then calls Batching and MergeTest,
            /// then beep synthesis and WAV parsing. It returns the first failure among them.
            /// </summary>
            private static string Perform()
            {
                // Each part's text sits in its own CDATA section. The pitched capital is wrapped
                // in a prosody element, and the spelled part in say-as with interpret-as
                // "characters".
                var ssml = NvdaEvent.Ssml(new NvdaSpeechPart("cap <a&b>"), new NvdaSpeechPart("A", 30, true), new NvdaSpeechPart("x", 0, false, true));
                if (ssml != "<speak><![CDATA[cap <a&b>]]><prosody pitch=\"160%\"><![CDATA[A]]></prosody><say-as interpret-as=\"characters\"><![CDATA[x]]></say-as></speak>")
                    return "the SSML was " + ssml;
                // A control or a reversal in speech's text would silence every word of it, and none of what Melvofen speaks is.
                if (NvdaEvent.Ssml(new NvdaSpeechPart("\u202Eevil\u0007")) != "<speak><![CDATA[evil]]></speak>")
                    return "text in SSML was not cleaned";

                // Quotes, ampersands, angle brackets, non-ASCII text and "]]>", which cannot
                // appear inside a single CDATA section.
                foreach (var text in new[] { "don't", "I'm \"quoted\" & <tagged> it's", "a]]>b ]] > ]]]>",
                         "café ✓ 😀 ‘curly’ “quotes” — dash", "It’s 5 o'clock; 100% & more!" })
                {
                    var markup = NvdaEvent.Ssml(new NvdaSpeechPart(text), new NvdaSpeechPart("Q", 30, true));
                    // None of XML's five predefined entities may appear. The text must travel
                    // inside CDATA instead.
                    if (markup.Contains("&apos;") || markup.Contains("&quot;") || markup.Contains("&amp;") || markup.Contains("&lt;") || markup.Contains("&gt;"))
                        return "SSML still used entities: " + markup;
                    string back;
                    try
                    {
                        // Parsing with XmlReader proves the markup is well-formed. Concatenating
                        // every Text and CDATA value rebuilds the spoken text, including a "]]>"
                        // split across two sections.
                        using var reader = System.Xml.XmlReader.Create(new StringReader(markup));
                        var sb = new System.Text.StringBuilder();
                        while (reader.Read())
                            if (reader.NodeType is System.Xml.XmlNodeType.Text or System.Xml.XmlNodeType.CDATA)
                                sb.Append(reader.Value);
                        back = sb.ToString();
                    }
                    catch (Exception ex) { return "the SSML for '" + text + "' is not good XML: " + ex.Message; }
                    // The read-back must equal the original text followed by "Q", the capital
                    // part's text.
                    if (back != text + "Q") return "the SSML for '" + text + "' read back as '" + back + "'";
                }

                // Speech is split into whole lines on the way, so one event never leaves more than the limit it may use.
                var chunks = NvdaEvent.Chunks(string.Join(" ", Enumerable.Repeat("word", 600)), 1000);
                // 600 copies of "word" joined by spaces make 600 × 4 + 599 = 2999 characters. With
                // a limit of 1000 that must give exactly 3 chunks, none longer than 1000, which
                // rejoin with single spaces into the original.
                if (chunks.Length != 3 || chunks.Any(c => c.Length > 1000) || string.Join(" ", chunks) != string.Join(" ", Enumerable.Repeat("word", 600)))
                    return "long speech was not split into whole lines";

                // The hooks record every performed event, the last SSML with its plain text, and
                // the number of cancels, and are cleared in the finally below.
                var performed = new System.Collections.Generic.List<string>();
                string ssmlGot = null;
                var cancels = 0;
                NvdaEvent.PerformedForTest = performed.Add;
                NvdaEvent.RemoteSsml = (s, p) => ssmlGot = s + "|" + p;
                NvdaEvent.RemoteCancel = () => cancels++;
                try
                {
                    // A capital with a pitch goes to NVDA as Speech Synthesis Markup.
                    NvdaEvent.Perform(NvdaEvent.Speak(new NvdaSpeechPart("cap"), new NvdaSpeechPart("A", 30, true)), true);
                    NvdaEvent.Perform(NvdaEvent.Cancel(), true);
                    NvdaEvent.Perform(NvdaEvent.Beep(440, 5, 10, 10), false);
                }
                finally { NvdaEvent.PerformedForTest = null; NvdaEvent.RemoteSsml = null; NvdaEvent.RemoteCancel = null; }
                // The hook's second argument is the plain text, "cap A", after the "|".
                if (ssmlGot != "<speak><![CDATA[cap]]><prosody pitch=\"160%\"><![CDATA[A]]></prosody></speak>|cap A") return "a capital with pitch did not go to SSML: " + ssmlGot;
                // Three events went in, so exactly three must be recorded, with one cancel among
                // them.
                if (cancels != 1 || performed.Count != 3) return "Perform did not act on each event once";

                // Run from here rather than from Tests, so they are reached only once the SSML and
                // Perform checks above have passed.
                var batched = Batching();
                if (batched != null) return batched;

                var m = MergeTest();
                if (m != null) return m;

                // A beep is two channels of 16-bit sound at 44100 a second.
                var (samples, rate) = NvdaSounds.MakeBeep(1000, 100, 100, 0);
                // 44100 × 0.1 s = 4410 frames, times 2 channels = 8820 samples. The right volume
                // is 0, so every odd-indexed sample must be 0, and the left must peak at 5000 or
                // more.
                if (rate != 44100 || samples.Length != 8820 || samples.Where((_, i) => i % 2 == 1).Any(s => s != 0) || samples.Max() < 5000)
                    return "a beep was not made as asked";

                // NVDA's own sound file is read, and a junk one is not.
                var wav = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVDA", "waves", "error.wav");
                // Only on a PC with NVDA in Program Files. Without it, the real-file case is
                // skipped and just the junk case runs.
                if (File.Exists(wav))
                {
                    var read = NvdaSounds.ParseWav(File.ReadAllBytes(wav));
                    if (read?.Samples == null || read.Samples.Length <= 1000) return "NVDA's own error.wav could not be read";
                }
                // A RIFF header with WAVE, but nothing usable after it, must give null.
                if (NvdaSounds.ParseWav(System.Text.Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEjunk")) != null) return "a junk wave file was accepted";
                return null;
            }

            private static string Package()
            {
                // Package returns null when the exe carries no add-on, and that fails straight
                // away.
                var zip = NvdaHelper.Package();
                if (zip == null) return "the Melvofen Helper add-on is not inside the exe";

                // The package holds the plugin, with no compiled Python in it.
                using (var pkg = new System.IO.Compression.ZipArchive(new MemoryStream(zip)))
                {
                    // Entry names are normalized to forward slashes, so the checks below match
                    // either separator.
                    var names = pkg.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
                    if (!names.Contains("globalPlugins/melvofenHelper/__init__.py"))
                        return "the add-on has no globalPlugins/melvofenHelper/__init__.py: " + string.Join(", ", names);
                    // Neither a __pycache__ folder nor any .pyc file may be in the package.
                    if (names.Any(n => n.Contains("__pycache__") || n.EndsWith(".pyc"))) return "the add-on carries compiled Python";
                }

                // ReadManifest returns null when the manifest cannot be read, and that fails the
                // check.
                var manifest = NvdaHelper.ReadManifest(zip);
                if (manifest == null) return "the add-on's manifest could not be read";
                if (manifest.GetValueOrDefault("name") != "melvofenHelper") return "the add-on is named " + manifest.GetValueOrDefault("name");
                if (manifest.GetValueOrDefault("summary") != "Melvofen Helper") return "the add-on's summary is " + manifest.GetValueOrDefault("summary");
                if (string.IsNullOrEmpty(manifest.GetValueOrDefault("description")) || string.IsNullOrEmpty(manifest.GetValueOrDefault("author")))
                    return "the add-on has no description or author";
                // The add-on's own version has three parts.
                if (!Regex.IsMatch(manifest.GetValueOrDefault("version") ?? "", "^\\d+\\.\\d+\\.\\d+$"))
                    return "the add-on's version is " + manifest.GetValueOrDefault("version");
                // Either "0" or a four-digit year, a dot and one digit, with an optional second
                // dot and digit: "2026.1" and "2025.3.2" match, "2026.10" does not.
                var nvForm = new System.Text.RegularExpressions.Regex(@"^(0|\d{4})\.(\d)(?:\.(\d))?$");
                // Also required: the last tested version must be 2026.1 or later, and the minimum
                // must not be above it.
                var from = manifest.GetValueOrDefault("minimumnvdaversion") ?? "";
                var tested = manifest.GetValueOrDefault("lasttestednvdaversion") ?? "";
                if (!nvForm.IsMatch(from) || !nvForm.IsMatch(tested))
                    return "the add-on's NVDA versions are not in NVDA's form: " + from + ", " + tested;
                // Tested on NVDA 2026.1 or later, or NVDA 2026 blocks the add-on.
                if (NvdaHelper.CompareVersions(tested, "2026.1") < 0 || NvdaHelper.CompareVersions(from, tested) > 0)
                    return "the add-on would be blocked by NVDA 2026: last tested " + tested;

                // What the add-on reports about itself matches the add-on.
                if (NvdaHelper.CarriedVersion != manifest["version"]) return "CarriedVersion is " + NvdaHelper.CarriedVersion;

                // The input includes a quoted value, a triple-quoted value spanning a CRLF, and a
                // trailing "# note".
                var parsed = NvdaHelper.ParseManifest("name = x\r\nsummary = \"A b\"\r\ndescription = \"\"\"one\r\ntwo\"\"\"\r\nversion = 1.2 # note\r\n");
                // Quotes must be stripped, the CRLF inside the triple-quoted value must become
                // "\n", and the trailing comment must be dropped.
                if (parsed["summary"] != "A b" || parsed["description"] != "one\ntwo" || parsed["version"] != "1.2")
                    return "a manifest was parsed wrongly";
                // Parts compare as numbers, so 1.0.10 is above 1.0.9, and "1.0" must compare equal
                // to "1.0.0".
                if (NvdaHelper.CompareVersions("1.0.10", "1.0.9") <= 0 || NvdaHelper.CompareVersions("1.0", "1.0.0") != 0)
                    return "versions compared wrongly";
                return null;
            }

            /// <summary>
            /// Builds a throwaway NVDA settings folder in temp and takes the add-on through
            /// install, update and removal there. It also checks that only its own folder is
            /// touched and that a hostile or junk package is refused.
            /// </summary>
            private static string Installer()
            {
                // A folder of NVDA user settings without the add-on.
                var home = Path.Combine(Path.GetTempPath(), "melvofen-nvdahelper-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                // The finally deletes the whole folder, on success or failure, and ignores any
                // error doing so.
                try
                {
                    var zip = NvdaHelper.Package();
                    var carried = NvdaHelper.CarriedVersion;
                    var addons = Path.Combine(home, "addons");
                    var installed = Path.Combine(addons, "melvofenHelper");

                    // An empty folder must report no installed version.
                    if (NvdaHelper.InstalledVersion(home) != null) return "an empty folder had an add-on";

                    // A half-deleted copy left behind is cleared away; another add-on is left alone.
                    Directory.CreateDirectory(Path.Combine(addons, "melvofenHelper.melvofen-1234.delete", "x"));
                    // A leftover "melvofenHelper.<...>.delete" folder with content, beside an
                    // unrelated add-on folder.
                    Directory.CreateDirectory(Path.Combine(addons, "someoneElse"));

                    // InstallInto returns null on success or an error text.
                    var err = NvdaHelper.InstallInto(home, zip);
                    if (err != null) return "installing failed: " + err;
                    if (NvdaHelper.InstalledVersion(home) != carried) return "after installing, the version was " + NvdaHelper.InstalledVersion(home);
                    if (!File.Exists(Path.Combine(installed, "globalPlugins", "melvofenHelper", "__init__.py")))
                        return "the plugin was not unpacked";
                    // Exactly two folders must remain: the fresh add-on and someoneElse. The
                    // .delete leftover has to be gone.
                    var after = Directory.GetDirectories(addons).Select(Path.GetFileName).OrderBy(x => x).ToArray();
                    if (!after.AsSpan().SequenceEqual(new[] { "melvofenHelper", "someoneElse" }))
                        return "after installing the add-ons folder held " + string.Join(", ", after);

                    // An older copy is offered an update, and replaced.
                    File.WriteAllText(Path.Combine(installed, "manifest.ini"), "name = melvofenHelper\nversion = 0.9.0\n");
                    // An older manifest (0.9.0) plus a file the package does not contain, to show
                    // whether an update merges or replaces.
                    File.WriteAllText(Path.Combine(installed, "stale.py"), "x");
                    // A record built by position. The with expressions below copy it, changing
                    // only Installed.
                    var before = new NvdaHelperState(home, NvdaHelper.InstalledVersion(home), carried, true, false);
                    // An older installed copy must report UpdateAvailable, offer Update, and show
                    // that menu text.
                    if (!before.UpdateAvailable || before.Offer != NvdaHelperAction.Update || NvdaHelper.MenuText(before) != "Update the Melvofen Helper NVDA add-on...")
                        return "an older add-on was not offered an update";
                    var err2 = NvdaHelper.InstallInto(home, zip);
                    if (err2 != null) return "updating failed: " + err2;
                    // stale.py must be gone, so the update replaced the folder rather than
                    // unpacking over it.
                    if (NvdaHelper.InstalledVersion(home) != carried || File.Exists(Path.Combine(installed, "stale.py"))) return "updating did not replace the old copy";

                    // Once up to date, no update is available and removal is offered.
                    var after2 = before with { Installed = NvdaHelper.InstalledVersion(home) };
                    if (after2.UpdateAvailable || after2.Offer != NvdaHelperAction.Remove) return "an up-to-date add-on was not offered removal";
                    // Removal must clear the add-on's folder and leave someoneElse as the only
                    // folder.
                    var err3 = NvdaHelper.RemoveFrom(home);
                    if (err3 != null) return "removing failed: " + err3;
                    if (Directory.Exists(installed) || NvdaHelper.InstalledVersion(home) != null) return "removing left the add-on";
                    if (Directory.GetDirectories(addons).Select(Path.GetFileName).Single() != "someoneElse")
                        return "removing touched another add-on or left something";
                    // A second removal, with nothing left to remove, must still return null.
                    if (NvdaHelper.RemoveFrom(home) != null) return "removing twice failed";
                    // With Installed null, the offer is Install.
                    if ((before with { Installed = null }).Offer != NvdaHelperAction.Install) return "a missing add-on was not offered install";

                    // A package with a name that climbs out of the add-on never writes below its own folder, and a file
                    // that isn't a package is refused.
                    foreach (var bad in new[] { "../evil.txt", "a/../../evil.txt", "C:/evil.txt", "a/con:x", "/evil.txt" })
                    {
                        // A zip with a single entry under the hostile name. leaveOpen is true, so
                        // the stream stays readable after the archive is disposed, and disposing
                        // it is what writes the complete zip before ToArray.
                        var evil = new MemoryStream();
                        using (var pkg = new System.IO.Compression.ZipArchive(evil, System.IO.Compression.ZipArchiveMode.Create, true))
                        using (var w = new StreamWriter(pkg.CreateEntry(bad).Open())) w.Write("x");
                        var unpackDir = Path.Combine(home, "unpack-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                        // Extract returns null when it unpacks. For these names it must return an
                        // error.
                        if (NvdaHelper.Extract(evil.ToArray(), unpackDir) == null) return "a package entry named " + bad + " was unpacked";
                        // Nothing may appear in the home folder or directly in temp, where the
                        // "../" names would land.
                        if (File.Exists(Path.Combine(home, "evil.txt")) || File.Exists(Path.Combine(Path.GetTempPath(), "evil.txt"))) return "a package entry climbed out: " + bad;
                    }
                    // Bytes that are not a zip must also be refused.
                    if (NvdaHelper.Extract(System.Text.Encoding.ASCII.GetBytes("not a zip"), Path.Combine(home, "junk")) == null)
                        return "a junk package was unpacked";
                    return null;
                }
                finally { try { Directory.Delete(home, true); } catch { } }
            }

            // What the servers logged, shown when a pipe doesn't come up.
            private static readonly System.Collections.Concurrent.ConcurrentQueue<string> _log = new();
            /// <summary>
            /// Passed to the servers as their logger. The queue tolerates writes from their threads
            /// while a check reads it.
            /// </summary>
            private static void Log(string s) => _log.Enqueue(s);

            // A fresh pipe name, so the test doesn't meet an earlier run.
            private static string TestPipe() => @"MelvofenNvdaTest-" + Guid.NewGuid().ToString("N").Substring(0, 8);

            // A client on the pipe, or null if none connects within three seconds.
            private static System.IO.Pipes.NamedPipeClientStream? Open(string name)
            {
                // Write-only, on the local machine ("."), matching how the add-on only writes to
                // Melvofen.
                var c = new System.IO.Pipes.NamedPipeClientStream(".", name, System.IO.Pipes.PipeDirection.Out);
                // Connect throws when no server answers within 3000 ms. The stream is then
                // disposed and null returned.
                try { c.Connect(3000); return c; } catch { c.Dispose(); return null; }
            }

            /// <summary>
            /// Writes one frame: BitConverter's 4-byte length, then the body, flushed so the server
            /// sees the whole frame at once.
            /// </summary>
            private static void Frame(System.IO.Stream s, byte[] body)
            {
                s.Write(BitConverter.GetBytes(body.Length));
                s.Write(body);
                s.Flush();
            }

            /// <summary>
            /// A 0 byte, one length byte, then the ASCII text. "1.0.0" gives 0, 5 and five
            /// characters.
            /// </summary>
            private static byte[] HelloBody(string v) => new byte[] { 0, (byte)v.Length }.Concat(System.Text.Encoding.ASCII.GetBytes(v)).ToArray();

            // Waits up to ms for ok to hold, checking every 20 ms.
            private static bool Until(Func<bool> ok, int ms = 3000)
            {
                // Polls ok every 20 ms while time remains.
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < ms) { if (ok()) return true; Thread.Sleep(20); }
                // One last check after the deadline, so a condition that becomes true during the
                // final sleep still counts.
                return ok();
            }

            // The add-on's pipe: only NVDA is heard, events come through in order, and junk ends only its own connection.
            private static string Pipe()
            {
                // A program that is not the add-on says nothing, and is refused.
                var stray = TestPipe();
                // Built without a process check of its own, this server is expected to refuse this
                // test process.
                using (var server = new NvdaHelper.Server(Log, stray))
                {
                    if (!Until(() => server.Listening)) return "the pipe did not come up: " + string.Join(" / ", _log);
                    using (var client = Open(stray))
                    {
                        if (client == null) return "could not connect to the pipe";
                        // The write may fail if the server closes the pipe on refusal, and that is
                        // expected.
                        try { Frame(client, HelloBody("1.0.0")); } catch (System.IO.IOException) { }
                        if (!Until(() => server.Refused >= 1)) return "a program that is not NVDA was not refused";
                        // 200 ms for a wrongly accepted hello to show up as Connected before it is
                        // read.
                        Thread.Sleep(200);
                        if (server.Connected) return "a program that is not NVDA counted as the add-on";
                    }
                }

                // The add-on itself: its hello, and each kind of event.
                var pipe = TestPipe();
                var got = new System.Collections.Concurrent.ConcurrentQueue<string>();
                var changes = new System.Collections.Concurrent.ConcurrentQueue<bool>();
                // Accepts exactly this process, so these connections count as the add-on.
                using var server2 = new NvdaHelper.Server(null, pipe, pid => pid == Environment.ProcessId);
                server2.Event += e => got.Enqueue(e.ToString());
                server2.ConnectedChanged += on => changes.Enqueue(on);
                if (!Until(() => server2.Listening)) return "the test pipe did not come up";
                var evs = new[] { NvdaEvent.Speak(new NvdaSpeechPart("one")), NvdaEvent.Cancel(), NvdaEvent.Beep(880, 40, 50, 50),
                                  NvdaEvent.Wave("error"), NvdaEvent.Braille("two") };
                using (var client = Open(pipe))
                {
                    if (client == null) return "could not connect to the test pipe";
                    // The hello first, which gives the connection its version, then a one-byte
                    // body, then each event.
                    Frame(client, HelloBody("1.0.0"));
                    Frame(client, new byte[] { 0 });
                    foreach (var ev in evs) Frame(client, ev.Encode());
                    // All five events must arrive, then in order and each printing the same.
                    if (!Until(() => got.Count == evs.Length)) return "only " + got.Count + " of " + evs.Length + " events came through";
                    if (!got.SequenceEqual(evs.Select(e => e.ToString()))) return "events came through wrong: " + string.Join(" | ", got);
                    // While the client is still open it must count as connected, with the version
                    // from its hello.
                    if (!server2.Connected || server2.AddonVersion != "1.0.0") return "the add-on did not count as connected";
                }
                // Disposing the client ends the connection, and the server must notice.
                if (!Until(() => !server2.Connected)) return "the add-on still counted as connected after it went";
                // Exactly one true and then one false: no repeats, no flicker.
                if (!changes.SequenceEqual(new[] { true, false })) return "ConnectedChanged said " + string.Join(",", changes);

                // Junk: an empty message, an impossible length, a negative one, an event before the hello, a body nobody can read.
                var dropped = server2.Dropped;
                // Each junk case uses its own connection, and Dropped must rise for every one of
                // them.
                foreach (var junk in new Func<System.IO.Stream, bool>[]
                         {
                             s => { s.Write(BitConverter.GetBytes(0)); return true; },
                             s => { s.Write(BitConverter.GetBytes(1024 * 1024 * 1024)); return true; },
                             s => { s.Write(BitConverter.GetBytes(-5)); return true; },
                             s => { Frame(s, NvdaEvent.Cancel().Encode()); return true; },     // before the hello
                             s => { Frame(s, HelloBody("1.0")); Frame(s, new byte[] { 9, 9, 9 }); return true; },
                         })
                {
                    using var c = Open(pipe);
                    if (c == null) return "the pipe stopped taking connections after junk";
                    // The server may close the pipe mid-write, so an IOException here is expected.
                    try { junk(c); c.Flush(); } catch (System.IO.IOException) { }
                    // The new Dropped count is taken as the baseline for the next junk case.
                    if (!Until(() => server2.Dropped > dropped)) return "junk on the pipe did not end its connection";
                    dropped = server2.Dropped;
                }
                // A bad connection doesn't disturb one from a program that is the add-on.
                got.Clear();
                // After all the junk, an ordinary connection with a hello must still deliver its
                // speech.
                using (var c = Open(pipe))
                {
                    if (c == null) return "the pipe stopped taking connections";
                    Frame(c, HelloBody("1.0.0"));
                    Frame(c, NvdaEvent.Speak(new NvdaSpeechPart("still here")).Encode());
                    if (!Until(() => got.Count == 1)) return "the pipe stopped working after junk";
                }
                // And one that stops part-way through doesn't hold up the next.
                using (var hung = Open(pipe))
                {
                    using var client = Open(pipe);
                    if (hung == null || client == null) return "could not open two connections";
                    // A length of 100 with no body, leaving this connection waiting part-way
                    // through a frame.
                    hung.Write(BitConverter.GetBytes(100));
                    hung.Flush();
                    got.Clear();
                    Frame(client, HelloBody("1.0.0"));
                    Frame(client, NvdaEvent.Wave("start").Encode());
                    // The second connection's hello and wave must come through while the first is
                    // still stuck.
                    if (!Until(() => got.Count == 1)) return "a stuck connection held up another";
                }
                return null;
            }

            /// <summary>
            /// Checks that the speech pipe server, like the keys pipe above, will not listen on a
            /// name another program holds.
            /// </summary>
            private static string Squat()
            {
                // A fresh name, so only the squatter created in this check can hold it.
                var name = TestPipe();
                using var squatter = new System.IO.Pipes.NamedPipeServerStream(name,
                    System.IO.Pipes.PipeDirection.InOut, 4, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
                // Accepts any process, so only the taken name can keep it from listening.
                using var server = new NvdaHelper.Server(null, name, _ => true);
                // One second for the server to try, and fail, to listen.
                Thread.Sleep(1000);
                // The squatter created its server first, so Melvofen must not end up listening on that
                // name.
                if (server.Listening) return "Melvofen made its pipe under a name another program already had";
                return null;
            }

            // The add-on itself, loaded by a real Python with stand-ins for NVDA's modules, talking to Melvofen's pipes.
            private static string AddonEndToEnd()
            {
                // No python.exe on PATH outside WindowsApps.
                var python = FindPython();
                // Returns null, so the check counts as passed when Python is absent.
                if (python == null) return null; // no Python on this PC: nothing to run
                // Everything goes under a fresh temp folder, removed in the finally whatever the
                // outcome.
                var dir = Path.Combine(Path.GetTempPath(), "melvofen-nvdahelper-py-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                try
                {
                    var addon = Path.Combine(dir, "addon");
                    var driverDir = Path.Combine(dir, "driver");
                    var appDir = Path.Combine(dir, "nvda");
                    // The real embedded package, unpacked the same way the installer does.
                    var extracted = NvdaHelper.Extract(NvdaHelper.Package(), addon);
                    if (extracted != null) return "unpacking for the Python test failed: " + extracted;
                    Directory.CreateDirectory(driverDir);
                    // The driver builds its accepted sound's path from appDir's waves folder, so
                    // that folder must exist.
                    Directory.CreateDirectory(Path.Combine(appDir, "waves"));
                    var driver = Path.Combine(driverDir, "drive.py");
                    // The driver's Python text, written as a file for Python to run.
                    File.WriteAllText(driver, Driver);

                    // The servers listen on the base name plus this session, while Python gets
                    // only the base. The two meet only if the add-on itself adds the session.
                    var session = NvdaHelper.MySession();
                    var pipe = "MelvofenNvdaPyTest" + Guid.NewGuid().ToString("N").Substring(0, 6);
                    // What the add-on hands over, in order.
                    var got = new System.Collections.Concurrent.ConcurrentQueue<string>();
                    // Accepts any process, because the add-on runs inside a separate Python
                    // process.
                    using var server = new NvdaHelper.Server(null, pipe + session, _ => true);

                    // The NVDA keys pipe: what the add-on writes down it, in order.
                    var keyPipe = "MelvofenKeysPyTest" + Guid.NewGuid().ToString("N").Substring(0, 6);
                    var keys = new System.Collections.Concurrent.ConcurrentQueue<NvdaKey>();
                    // The keys server is set up the same way, on a base name plus the session.
                    using var keysServer = new NvdaHelper.CommandServer(null, keyPipe + session, _ => true);
                    keysServer.Command += keys.Enqueue;

                    // Each event, and when the first and last burst lines arrived.
                    var firstBurst = 0L;
                    var lastBurst = 0L;
                    // Speech is recorded as text/pitch with /cap and /spelled markers, so the
                    // comparison below covers every part's attributes.
                    server.Event += e =>
                    {
                        got.Enqueue(e.Kind == NvdaEventKind.Speak ? "speak: " + string.Join(" | ", e.Parts.Select(p => p.Text + "/" + p.Pitch + (p.Capital ? "/cap" : "") + (p.Spelled ? "/spelled" : ""))) : e.ToString());
                        if (e.Kind != NvdaEventKind.Speak || !e.SpokenText.StartsWith("burst ")) return;
                        // A zero firstBurst means no burst line has been seen yet. Timestamps are
                        // Stopwatch ticks.
                        if (firstBurst == 0) firstBurst = Stopwatch.GetTimestamp();
                        lastBurst = Stopwatch.GetTimestamp();
                    };
                    // Both pipes must be listening before Python starts, or its add-on would have
                    // nowhere to connect.
                    if (!Until(() => server.Listening && keysServer.Listening)) return "the pipes for the Python test did not come up";

                    // Python runs isolated and writes no compiled files.
                    var psi = new System.Diagnostics.ProcessStartInfo(python!)
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true,
                    };
                    // -I runs Python isolated and -B writes no .pyc files. The four arguments
                    // after the driver match its sys.argv[1] to [4]: the plugin path, the speech
                    // pipe, appDir and the keys pipe.
                    foreach (var a in new[] { "-I", "-B", driver, Path.Combine(addon, "globalPlugins", "melvofenHelper", "__init__.py"),
                        @"\\.\pipe\" + pipe, appDir, @"\\.\pipe\" + keyPipe }) psi.ArgumentList.Add(a);
                    using var p = Process.Start(psi)!;
                    // Both streams are read asynchronously before waiting, so a full output buffer
                    // cannot block Python while this thread waits for it to exit.
                    var stdout = p.StandardOutput.ReadToEndAsync();
                    var stderr = p.StandardError.ReadToEndAsync();
                    // After 30 s the process is killed and the check fails. A failed kill is
                    // ignored.
                    if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } return "the add-on's Python test did not finish"; }
                    var log = stdout.Result + stderr.Result;
                    // A non-zero exit means one of the driver's own checks failed, and its printed
                    // output shows which.
                    if (p.ExitCode != 0) return "the add-on's Python test failed: " + log.Trim();

                    // What the driver's speech, sounds and braille must come through as, in order.
                    string[] want =
                    {
                        "speak: Hello world/0 | A/30/cap | b/0/spelled", "cancel",
                        "beep 440 Hz 50 ms 50/60", "sound error", "braille: braille here",
                        "speak: " + new string('z', 4000) + "/0", "speak: " + new string('z', 1000) + "/0",
                        "speak: I don't know \"why\" & <how> café ’ 😀/0", "speak: slow/0", "cancel", "speak: fresh/0",
                        "speak: focus one/0", "cancel", "speak: focus two/0",
                    };
                    // The 14 expected items plus the 3000 burst lines must arrive within 10 s.
                    if (!Until(() => got.Count >= want.Length + 3000, 10000))
                        return "the add-on handed over " + got.Count + " of " + (want.Length + 3000) + " things: " + Short(string.Join(" || ", got)) + " " + log;
                    var all = got.ToArray();
                    // The first items must match want exactly. The 5000 z's arrive split as 4000
                    // and 1000, and the stale speech before the second cut-off is absent.
                    if (!all.Take(want.Length).SequenceEqual(want)) return "the add-on handed over: " + Short(string.Join(" || ", all));
                    // Then the console's lines, one event a line, in order.
                    var bursts = all.Skip(want.Length).ToArray();
                    // Burst line i must be the i-th item after want, one speak event per line.
                    for (var i = 0; i < 3000; i++)
                        if (i >= bursts.Length || bursts[i] != "speak: burst " + i + ": C:\\Users\\Admin> dir /s don't/0")
                            return "a burst of lines came through wrong at " + i + ": " + (i < bursts.Length ? bursts[i] : "missing");
                    // Any extra item fails the check, such as a sound from outside the waves
                    // folder or a cut-off sent with nothing said.
                    if (all.Length != want.Length + 3000) return "the add-on handed over more than it should have (a sound from outside NVDA's waves folder, or a cut-off with nothing said?): " + Short(string.Join(" || ", all.Skip(want.Length + 3000)));
                    // Every NVDA script reaches Melvofen, in order.
                    var keysWant = Enumerable.Range(1, 9).Select(n => new NvdaKey(NvdaKeyCommand.ConnectSaved, n))
                        .Concat(new[] { NvdaKeyCommand.Control, NvdaKeyCommand.SendClipboard, NvdaKeyCommand.GetClipboard, NvdaKeyCommand.Disconnect,
                                        NvdaKeyCommand.Status, NvdaKeyCommand.ListSaved, NvdaKeyCommand.Show }.Select(c => new NvdaKey(c))).ToArray();
                    // The 16 keys pressed in order. The three Status presses sent after the keys
                    // pipe name is changed point at a pipe with no server, so they never arrive
                    // here.
                    if (!keys.SequenceEqual(keysWant))
                        return "the add-on's NVDA keys reached Melvofen as: " + string.Join(" | ", keys) + " " + Short(log);
                    // Melvofen never refused anything of the add-on's, and dropped nothing of it.
                    if (keysServer.Dropped != 0 || keysServer.Refused != 0)
                        return "the add-on's NVDA keys were dropped or refused by Melvofen (" + keysServer.Dropped + " dropped, " + keysServer.Refused + " refused)";
                    // The driver's "measure: " lines are copied into the same measurement file,
                    // without the prefix.
                    foreach (var line in log.Split('\n'))
                        if (line.StartsWith("measure: ")) Measure(line.Substring("measure: ".Length).Trim());
                    // Ticks are converted to milliseconds: (last - first) × 1000 / Frequency.
                    Measure("host: the 3000 burst lines reached Melvofen over " + ((lastBurst - firstBurst) * 1000.0 / Stopwatch.Frequency).ToString("0.0") + " ms, first to last");
                    return null;
                }
                finally { try { Directory.Delete(dir, true); } catch { } }
            }

            /// <summary>
            /// Keeps failure messages to 600 characters plus "...".
            /// </summary>
            private static string Short(string s) => s.Length <= 600 ? s : s[..600] + "...";

            /// <summary>
            /// Looks for python.exe in each PATH folder, in order, skipping empty entries and any
            /// WindowsApps folder.
            /// </summary>
            private static string? FindPython()
            {
                // PATH is split on ';', the Windows separator, and an unset PATH gives no folders.
                foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                {
                    // Entries are trimmed before use. An entry that makes Path.Combine or
                    // File.Exists throw is skipped.
                    try { if (d.Length > 0 && !d.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(d.Trim(), "python.exe"))) return Path.Combine(d.Trim(), "python.exe"); }
                    catch { }
                }
                // No usable Python was found, which makes AddonEndToEnd pass without running.
                return null;
            }
        }
}
