using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;

namespace ValdaLia.Tests;

// The Melvofen Helper add-on as the exe carries and installs it, and the two pipes it talks on.
public class NvdaHelperTests
{
	static string Pipe() => "MelvofenNvdaTest-" + Guid.NewGuid().ToString("N");

	static bool Until(Func<bool> ok, int ms = 3000)
	{
		var sw = Stopwatch.StartNew();
		while (sw.ElapsedMilliseconds < ms) { if (ok()) return true; Thread.Sleep(20); }
		return ok();
	}

	static NamedPipeClientStream Open(string name)
	{
		var c = new NamedPipeClientStream(".", name, PipeDirection.Out);
		c.Connect(3000);
		return c;
	}

	static void Send(string name, byte[] bytes, int holdMs = 0)
	{
		using var c = Open(name);
		try { c.Write(bytes); c.Flush(); Thread.Sleep(holdMs); }
		catch (IOException) { } // the server may end a junk connection before it is all written
	}

	static void Frame(Stream s, byte[] body)
	{
		s.Write(BitConverter.GetBytes(body.Length));
		s.Write(body);
		s.Flush();
	}

	static byte[] Hello(string v) => [0, (byte)v.Length, .. System.Text.Encoding.ASCII.GetBytes(v)];

	[Fact]
	public void ThePackageIsTheAddOnWithAManifestNvda2026Takes()
	{
		var zip = NvdaHelper.Package()!;
		using (var pkg = new ZipArchive(new MemoryStream(zip)))
		{
			var names = pkg.Entries.Select(e => e.FullName).ToList();
			Assert.Contains("manifest.ini", names);
			Assert.Contains("globalPlugins/melvofenHelper/__init__.py", names);
			Assert.DoesNotContain(names, n => n.Contains("__pycache__") || n.EndsWith(".pyc"));
		}
		var manifest = NvdaHelper.ReadManifest(zip)!;
		Assert.Equal(("melvofenHelper", "Melvofen Helper"), (manifest["name"], manifest["summary"]));
		Assert.Matches(@"^\d+\.\d+\.\d+$", manifest["version"]);
		Assert.Equal(NvdaHelper.CarriedVersion, manifest["version"]);
		Assert.True(NvdaHelper.CompareVersions(manifest["lastTestedNVDAVersion"], "2026.1") >= 0);
		Assert.True(NvdaHelper.CompareVersions(manifest["minimumNVDAVersion"], manifest["lastTestedNVDAVersion"]) <= 0);

		var parsed = NvdaHelper.ParseManifest("name = x\r\nsummary = \"A b\"\r\ndescription = \"\"\"one\r\ntwo\"\"\"\r\nversion = 1.2 # note\r\n");
		Assert.Equal(("A b", "one\ntwo", "1.2"), (parsed["summary"], parsed["description"], parsed["version"]));
		Assert.True(NvdaHelper.CompareVersions("1.0.10", "1.0.9") > 0);
		Assert.Equal(0, NvdaHelper.CompareVersions("1.0", "1.0.0"));
		Assert.Null(NvdaHelper.ReadManifest("not a zip"u8.ToArray()));
	}

	[Fact]
	public void InstallUpdateAndRemoveTouchOnlyTheAddOn()
	{
		var home = Path.Combine(Path.GetTempPath(), "melvofen-nvdahelper-" + Guid.NewGuid().ToString("N"));
		try
		{
			var addons = Path.Combine(home, "addons");
			var installed = Path.Combine(addons, "melvofenHelper");
			Directory.CreateDirectory(Path.Combine(addons, "melvofenHelper.melvofen-1234.delete", "x"));
			Directory.CreateDirectory(Path.Combine(addons, "someoneElse"));
			Assert.Null(NvdaHelper.InstalledVersion(home));
			var state = NvdaHelper.GetState(home)!;
			Assert.Equal(NvdaHelperAction.Install, state.Offer);
			Assert.Equal("Install the Melvofen Helper NVDA add-on...", NvdaHelper.MenuText(state));

			Assert.Null(NvdaHelper.InstallInto(home, NvdaHelper.Package()));
			Assert.Equal(NvdaHelper.CarriedVersion, NvdaHelper.InstalledVersion(home));
			Assert.True(File.Exists(Path.Combine(installed, "globalPlugins", "melvofenHelper", "__init__.py")));
			Assert.Equal(["melvofenHelper", "someoneElse"], Directory.GetDirectories(addons).Select(Path.GetFileName).Order());

			File.WriteAllText(Path.Combine(installed, "manifest.ini"), "name = melvofenHelper\nversion = 0.9.0\n");
			File.WriteAllText(Path.Combine(installed, "stale.py"), "x");
			state = NvdaHelper.GetState(home)!;
			Assert.Equal((true, NvdaHelperAction.Update), (state.UpdateAvailable, state.Offer));
			Assert.Null(NvdaHelper.InstallInto(home, NvdaHelper.Package()));
			Assert.False(File.Exists(Path.Combine(installed, "stale.py")));
			Assert.Equal(NvdaHelperAction.Remove, NvdaHelper.GetState(home)!.Offer);

			Assert.Null(NvdaHelper.RemoveFrom(home));
			Assert.Null(NvdaHelper.RemoveFrom(home));
			Assert.Equal(["someoneElse"], Directory.GetDirectories(addons).Select(Path.GetFileName));
			Assert.Equal(NvdaHelperAction.None, (state with { NvdaFound = false, NvdaRunning = false }).Offer);
		}
		finally { Directory.Delete(home, true); }
	}

	[Theory]
	[InlineData("../evil.txt")]
	[InlineData("a/../../evil.txt")]
	[InlineData("/evil.txt")]
	[InlineData("C:/evil.txt")]
	[InlineData("a/con:x")]
	[InlineData("a/nul.txt")]
	public void ExtractWritesNothingWhenAnEntryWouldClimbOut(string bad)
	{
		var dir = Path.Combine(Path.GetTempPath(), "melvofen-unpack-" + Guid.NewGuid().ToString("N"));
		var bytes = new MemoryStream();
		using (var pkg = new ZipArchive(bytes, ZipArchiveMode.Create, true))
		{
			using (var w = new StreamWriter(pkg.CreateEntry("fine.txt").Open())) w.Write("x");
			using (var w = new StreamWriter(pkg.CreateEntry(bad).Open())) w.Write("x");
		}
		Assert.NotNull(NvdaHelper.Extract(bytes.ToArray(), dir));
		Assert.False(Directory.Exists(dir));
		Assert.NotNull(NvdaHelper.Extract("not a zip"u8.ToArray(), dir));
	}

	[Fact]
	public void TheSpeechPipeHearsNvdaInOrderAndRefusesAnyoneElse()
	{
		var stray = Pipe();
		using (var strict = new NvdaHelper.Server(null, stray))
		{
			Assert.True(Until(() => strict.Listening));
			using (var c = Open(stray))
				try { Frame(c, Hello("1.0.0")); } catch (IOException) { }
			Assert.True(Until(() => strict.Refused == 1));
			Assert.False(strict.Connected);
		}

		var name = Pipe();
		var got = new ConcurrentQueue<string>();
		var changes = new ConcurrentQueue<bool>();
		using var server = new NvdaHelper.Server(null, name, pid => pid == Environment.ProcessId);
		server.Event += e => got.Enqueue(e.ToString());
		server.ConnectedChanged += changes.Enqueue;
		Assert.True(Until(() => server.Listening));
		Assert.Equal(name, server.ListeningName);
		var events = new[] { NvdaEvent.Speak(new NvdaSpeechPart("one")), NvdaEvent.Cancel(), NvdaEvent.Beep(880, 40, 50, 50), NvdaEvent.Wave("error"), NvdaEvent.Braille("two") };
		using (var c = Open(name))
		{
			Frame(c, Hello("1.2.3"));
			Frame(c, [0]);
			foreach (var e in events) Frame(c, e.Encode());
			Assert.True(Until(() => got.Count == events.Length));
			Assert.Equal(events.Select(e => e.ToString()), got);
			Assert.Equal("1.2.3", server.AddonVersion);
		}
		Assert.True(Until(() => !server.Connected));
		Assert.Equal([true, false], changes);

		// An event before the hello ends that connection, and the next is served as before.
		using (var c = Open(name)) Frame(c, NvdaEvent.Cancel().Encode());
		Assert.True(Until(() => server.Dropped == 1));
		Assert.Null(NvdaHelper.Server.Hello([0, 2, 49, 120]));
	}

	[Fact]
	public void TheKeysPipeRunsOneCommandAConnectionAtMostFiveASecond()
	{
		var name = Pipe();
		var got = new ConcurrentQueue<NvdaKey>();
		using var server = new NvdaHelper.CommandServer(null, name, pid => pid == Environment.ProcessId);
		server.Command += got.Enqueue;
		Assert.True(Until(() => server.Listening));

		Send(name, new NvdaKey(NvdaKeyCommand.ConnectSaved, 3).Frame());
		Assert.True(Until(() => got.Count == 1));
		Assert.Equal(new NvdaKey(NvdaKeyCommand.ConnectSaved, 3), got.Single());

		// Two commands in one, a wrong length, and one held open: each ends its connection, none runs.
		var two = new NvdaKey(NvdaKeyCommand.Status).Frame().Concat(new NvdaKey(NvdaKeyCommand.Show).Frame()).ToArray();
		foreach (var (junk, hold) in new[] { (two, 0), (new byte[] { 3, 0, 0, 0, 6, 0, 0 }, 0), (new NvdaKey(NvdaKeyCommand.Status).Frame(), 1500) })
		{
			var dropped = server.Dropped;
			Send(name, junk, hold);
			Assert.True(Until(() => server.Dropped > dropped));
		}
		Assert.Equal(1, server.Taken);

		Thread.Sleep(1100);
		for (var i = 0; i < 12; i++) Send(name, new NvdaKey(NvdaKeyCommand.Status).Frame());
		Assert.True(Until(() => server.Taken + server.TooFast == 13));
		Assert.InRange(server.Taken, 6, 11);
		Assert.True(server.TooFast > 0);

		using var refusing = new NvdaHelper.CommandServer(null, Pipe());
		Assert.True(Until(() => refusing.Listening));
		Send(refusing.ListeningName, new NvdaKey(NvdaKeyCommand.Show).Frame());
		Assert.True(Until(() => refusing.Refused == 1));
		Assert.Equal(0, refusing.Taken);
	}

	[Fact]
	public void ANameAnotherProgramHoldsIsNotTaken()
	{
		var name = Pipe();
		using var squatter = new NamedPipeServerStream(name, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
		using var keys = new NvdaHelper.CommandServer(null, name, _ => true);
		using var speech = new NvdaHelper.Server(null, name, _ => true);
		Thread.Sleep(1000);
		Assert.False(keys.Listening || speech.Listening);
		Assert.StartsWith("MelvofenCommand-7", NvdaHelper.CommandPipeName(7));
		Assert.NotEqual(NvdaHelper.PipeName(7), NvdaHelper.CommandPipeName(7));
	}

	[Fact]
	public void SecureScreenReadingsCountOnceTheyHold()
	{
		var settle = new NativeService.SecureScreenSettle();
		var settled = new List<bool>();
		foreach (var reading in new bool?[] { false, false, false, true, null, false, true, true, null, true, true, true, false, null, false, false })
			if (settle.Next(reading) is bool value) settled.Add(value);
		Assert.Equal([false, true, false], settled);
		if (!OperatingSystem.IsWindows()) Assert.Null(NativeService.InputDesktopIsSecure());
	}
}
