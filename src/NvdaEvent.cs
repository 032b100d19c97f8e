/*
 * Builds, checks, serializes and carries out speak, cancel, beep, sound and braille events. The
 * factory methods reject out-of-range values before an instance exists. Decode applies the same
 * checks to incoming bytes but returns null instead of throwing, so a decoded event keeps the same
 * rules as a built one. Message frames an encoded body behind a 144 byte, and Merge uses that
 * frame to drop stale braille and join neighbouring speech. Perform sends pitched or spelled
 * speech through RemoteSsml at once, while plain speech collects in a lock-guarded shared batch
 * that a one-shot timer flushes in chunks.
 */
using System.IO;
using System.Text;

namespace ValdaLia;

// A speech part. Pitch is an offset from the voice default (-100 to +100);
// Capital and Spelled are speak-time marks on the same part.
internal readonly record struct NvdaSpeechPart(string Text, sbyte Pitch = 0,
	bool Capital = false, bool Spelled = false);

internal sealed class NvdaEvent
{
	public const int MaxText = 4000;
	public const int MaxParts = 64;
	public const int MaxWaveName = 40;
	// Kind and count, four header bytes per part, up to three UTF-8 bytes per character.
	public const int MaxBody = 1 + 1 + (MaxParts * 4) + (MaxText * 3);
	/// <summary>
	/// Set from outside: RemoteCancel runs on every cancel, and RemoteSsml takes the SSML plus its
	/// plain fallback; while RemoteSsml is null, pitched speech is batched as plain text.
	/// </summary>
	internal static Action? RemoteCancel;
	internal static Action<string, string>? RemoteSsml;
	/// <summary>
	/// PerformedForTest sees each event before it is carried out. When RemoteLinesForTest is set,
	/// it receives flushed lines in place of Speech.Remote.
	/// </summary>
	internal static Action<string>? PerformedForTest;
	internal const int BatchMs = 25;
	internal static Action<string[]>? RemoteLinesForTest;

	/// <summary>
	/// Throws on invalid UTF-8 or lone surrogates instead of substituting; Decode turns that into
	/// null, while Encode lets it propagate.
	/// </summary>
	static readonly UTF8Encoding Strict = new(false, true);
	/// <summary>
	/// Guards _batch, _lastFlush and _flushArmed; every method ending in Locked expects the caller
	/// to hold it.
	/// </summary>
	static readonly object BatchGate = new();
	static readonly StringBuilder _batch = new();
	/// <summary>
	/// Starts far in the past so the first plain announcement flushes at once, and a quarter of
	/// MinValue leaves room for the subtraction without overflow.
	/// </summary>
	static long _lastFlush = long.MinValue / 4;

	public NvdaEventKind Kind { get; private init; }
	public IReadOnlyList<NvdaSpeechPart> Parts { get; private init; } = [];
	public int Hz { get; private init; }
	public int Ms { get; private init; }
	public int Left { get; private init; }
	public int Right { get; private init; }
	public string Name { get; private init; } = "";
	public string Text { get; private init; } = "";

	NvdaEvent() { }

	/// <summary>
	/// Takes a copy of the array, so later changes by the caller do not reach the event; lengths
	/// are UTF-16 units, so two 2500-character parts fail even though each alone is legal.
	/// </summary>
	public static NvdaEvent Speak(params NvdaSpeechPart[] parts)
	{
		if (parts.Length < 1 || parts.Length > MaxParts)
			throw new ArgumentException($"1 to {MaxParts} parts");
		var total = 0;
		foreach (var p in parts)
		{
			if (string.IsNullOrEmpty(p.Text)) throw new ArgumentException("empty part");
			if (p.Pitch is < -100 or > 100) throw new ArgumentException("pitch out of range");
			total += p.Text.Length;
		}
		// Total, not per part.
		if (total > MaxText) throw new ArgumentException($"more than {MaxText} characters");
		return new NvdaEvent { Kind = NvdaEventKind.Speak, Parts = parts.ToArray() };
	}

	public static NvdaEvent Cancel() => new() { Kind = NvdaEventKind.Cancel };

	/// <summary>
	/// Decode repeats exactly these bounds, so an encoded beep always decodes.
	/// </summary>
	public static NvdaEvent Beep(int hz, int ms, int left, int right)
	{
		if (hz is < 20 or > 20000 || ms is < 1 or > 5000 || left is < 0 or > 100 || right is < 0 or > 100)
			throw new ArgumentException("beep out of range");
		return new NvdaEvent { Kind = NvdaEventKind.Beep, Hz = hz, Ms = ms, Left = left, Right = right };
	}

	public static NvdaEvent Wave(string name)
	{
		if (!IsWaveName(name)) throw new ArgumentException("not a sound name");
		return new NvdaEvent { Kind = NvdaEventKind.Wave, Name = name };
	}

	public static NvdaEvent Braille(string text)
	{
		// Only the length is capped; an empty string is accepted, unlike a speech part.
		if (text.Length > MaxText) throw new ArgumentException($"more than {MaxText} characters");
		return new NvdaEvent { Kind = NvdaEventKind.Braille, Text = text };
	}

	// A sound name is letters, digits, _ and -.
	public static bool IsWaveName(string? name)
	{
		if (string.IsNullOrEmpty(name) || name.Length > MaxWaveName) return false;
		foreach (var c in name)
			if (!char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-') return false;
		return true;
	}

	/// <summary>
	/// Parts joined by single spaces; this feeds ToString, the plain fallback and the batch.
	/// </summary>
	public string SpokenText
	{
		get
		{
			var sb = new StringBuilder();
			foreach (var p in Parts)
			{
				if (sb.Length > 0) sb.Append(' ');
				sb.Append(p.Text);
			}
			return sb.ToString();
		}
	}

	// ---- wire ----

	public byte[] Encode()
	{
		var s = new MemoryStream(MaxParts);
		// After the kind byte, Speak writes a count, then per part a flags byte (1 capital, 2
		// spelled), the pitch byte, a low-byte-first 16-bit UTF-8 length and the bytes; Beep
		// writes hz, ms, left, right; Wave writes a length byte and ASCII; Braille writes a 16-bit
		// length and UTF-8; Cancel writes nothing more.
		s.WriteByte((byte)Kind);
		switch (Kind)
		{
			case NvdaEventKind.Speak:
				s.WriteByte((byte)Parts.Count);
				foreach (var p in Parts)
				{
					var b = Strict.GetBytes(p.Text);
					s.WriteByte((byte)((p.Capital ? 1 : 0) | (p.Spelled ? 2 : 0)));
					// Two's complement: a pitch of -5 is written as 251 and comes back as -5
					// through the sbyte cast in Decode.
					s.WriteByte((byte)p.Pitch);
					U16(s, b.Length);
					s.Write(b);
				}
				break;
			case NvdaEventKind.Beep:
				U16(s, Hz); U16(s, Ms); s.WriteByte((byte)Left); s.WriteByte((byte)Right);
				break;
			case NvdaEventKind.Wave:
				s.WriteByte((byte)Name.Length);
				s.Write(Encoding.ASCII.GetBytes(Name));
				break;
			case NvdaEventKind.Braille:
				var tb = Strict.GetBytes(Text);
				U16(s, tb.Length);
				s.Write(tb);
				break;
		}
		return s.ToArray();
	}

	/// <summary>
	/// Low byte first, so 440 is written as 0xB8, 0x01.
	/// </summary>
	static void U16(Stream s, int v) { s.WriteByte((byte)v); s.WriteByte((byte)(v >> 8)); }

	/// <summary>
	/// An out-of-range index or bad UTF-8 throws inside the try and comes back as null, so callers
	/// only test for null.
	/// </summary>
	public static NvdaEvent? Decode(ReadOnlySpan<byte> body)
	{
		try
		{
			if (body.Length < 1 || body.Length > MaxBody) return null;
			var b = body.ToArray();
			var at = 1;
			// One subtraction, no wrap.
			bool Take(int w) => w >= 0 && b.Length - at >= w;
			int U8() => b[at++];
			// Does no bounds check of its own; every caller runs Take first.
			int U16()
			{
				var v = b[at] | (b[at + 1] << 8);
				at += 2;
				return v;
			}
			NvdaEvent ev;
			switch ((NvdaEventKind)b[0])
			{
				case NvdaEventKind.Speak:
				{
					if (!Take(1)) return null;
					var n = U8();
					if (n < 1 || n > MaxParts) return null;
					var parts = new NvdaSpeechPart[n];
					var total = 0;
					for (var i = 0; i < n; i++)
					{
						if (!Take(4)) return null;
						var flags = U8(); var pitch = (sbyte)U8(); var l = U16();
						// Only flag bits 1 and 2 may be set, and a part needs at least one byte,
						// matching what Speak accepts.
						if ((flags & ~3) != 0 || pitch is < -100 or > 100 || l < 1 || !Take(l)) return null;
						var t = Strict.GetString(b, at, l); at += l;
						total += t.Length;
						// Total across the announcement, not per part.
						if (total > MaxText) return null;
						parts[i] = new NvdaSpeechPart(t, pitch, (flags & 1) != 0, (flags & 2) != 0);
					}
					ev = new NvdaEvent { Kind = NvdaEventKind.Speak, Parts = parts };
					break;
				}
				case NvdaEventKind.Cancel:
					ev = new NvdaEvent { Kind = NvdaEventKind.Cancel };
					break;
				case NvdaEventKind.Beep:
				{
					if (!Take(6)) return null;
					var hz = U16(); var ms = U16(); var l = U8(); var r = U8();
					if (hz is < 20 or > 20000 || ms is < 1 or > 5000 || l > 100 || r > 100) return null;
					ev = new NvdaEvent { Kind = NvdaEventKind.Beep, Hz = hz, Ms = ms, Left = l, Right = r };
					break;
				}
				case NvdaEventKind.Wave:
				{
					if (!Take(1)) return null;
					var l = U8();
					if (l is < 1 or > MaxWaveName || !Take(l)) return null;
					var chars = new char[l];
					// Each byte becomes one char, and IsWaveName then rejects anything outside
					// ASCII letters, digits, _ and -.
					for (var i = 0; i < l; i++) chars[i] = (char)b[at + i];
					at += l;
					var name = new string(chars);
					if (!IsWaveName(name)) return null;
					ev = new NvdaEvent { Kind = NvdaEventKind.Wave, Name = name };
					break;
				}
				case NvdaEventKind.Braille:
				{
					if (!Take(2)) return null;
					var l = U16();
					if (!Take(l)) return null;
					var t = Strict.GetString(b, at, l); at += l;
					// The cap counts decoded characters, so up to 12000 UTF-8 bytes can pass Take
					// and still be rejected here.
					if (t.Length > MaxText) return null;
					ev = new NvdaEvent { Kind = NvdaEventKind.Braille, Text = t };
					break;
				}
				default: return null;
			}
			// Trailing bytes make the body invalid.
			return at == b.Length ? ev : null;
		}
		catch { return null; }
	}

	public override string ToString() => Kind switch
	{
		NvdaEventKind.Speak => "speak: " + SpokenText,
		NvdaEventKind.Beep => $"beep {Hz} Hz {Ms} ms {Left}/{Right}",
		NvdaEventKind.Wave => "sound " + Name,
		NvdaEventKind.Braille => "braille: " + Text,
		_ => "cancel",
	};

	public static void Perform(NvdaEvent ev, bool sounds = true)
	{
		PerformedForTest?.Invoke(ev.ToString());
		switch (ev.Kind)
		{
			case NvdaEventKind.Speak:
			{
				// Pitch or spell-by-character needs its own utterance.
				var pitched = false;
				// Either mark needs SSML, so one such part sends the whole event that way.
				foreach (var p in ev.Parts) if (p.Pitch != 0 || p.Spelled) { pitched = true; break; }
				var plain = Speech.Clean(ev.SpokenText, MaxText);
				// Nothing is queued or sent when cleaning leaves only whitespace.
				if (plain.Length == 0 || string.IsNullOrWhiteSpace(plain)) return;
				var ssml = RemoteSsml;
				lock (BatchGate)
				{
					// Queue order is delivery order, so plain text batched earlier
					// is written before the pitched speech.
					if (pitched && ssml != null) { FlushLocked(); ssml(Ssml(ev.Parts), plain); break; }
					AddPlainLocked(plain);
				}
				break;
			}
			case NvdaEventKind.Cancel:
				// Unflushed plain text is dropped, and an armed timer later finds an empty batch
				// and writes nothing.
				lock (BatchGate) { _batch.Clear(); RemoteCancel?.Invoke(); }
				break;
			case NvdaEventKind.Braille:
				Speech.Braille(ev.Text);
				break;
			case NvdaEventKind.Beep:
				if (sounds) NvdaSounds.Beep(ev.Hz, ev.Ms, ev.Left, ev.Right);
				break;
			case NvdaEventKind.Wave:
				if (sounds) NvdaSounds.Wave(ev.Name);
				break;
		}
	}

	// One batch per window of BatchMs, so a producer announcing every
	// character does not write one announcement per character.
	static System.Threading.Timer? _flushTimer;
	static bool _flushArmed;

	// The join separates announcements with a space.
	static void AddPlainLocked(string plain)
	{
		var now = Environment.TickCount64;
		if (_batch.Length > 0) _batch.Append(' ');
		_batch.Append(plain);
		// A flush happens at once when the last flush was at least BatchMs ago and no timer is
		// armed, or when the batch reaches MaxText even with a timer armed.
		if ((!_flushArmed && now - _lastFlush >= BatchMs) || _batch.Length >= MaxText)
		{
			FlushLocked();
			return;
		}
		if (_flushArmed) return;
		_flushArmed = true;
		_flushTimer ??= new System.Threading.Timer(_ =>
		{
			lock (BatchGate) { _flushArmed = false; FlushLocked(); }
		});
		// The timer waits out the rest of the window: a flush 10 ms ago gives 25 - 10 = 15 ms,
		// clamped to 1 through 25.
		_flushTimer.Change(Math.Clamp(BatchMs - (now - _lastFlush), 1, BatchMs), System.Threading.Timeout.Infinite);
	}

	static void FlushLocked()
	{
		if (_batch.Length == 0) return;
		var joined = _batch.ToString();
		_batch.Clear();
		_lastFlush = Environment.TickCount64;
		// Splitting keeps each line within Speech.MaxLine.
		var lines = Chunks(joined, Speech.MaxLine);
		// The seam for tests. PerformedForTest is called before this point, so
		// tests still see one event per announcement.
		var capture = RemoteLinesForTest;
		if (capture != null) { capture(lines); return; }
		Speech.Remote(lines, false);
	}

	// Test seam only: write the window now and forget when it last ran.
	internal static void FlushForTest()
	{
		// Resetting _lastFlush makes the next plain announcement flush at once instead of arming
		// the timer.
		lock (BatchGate) { FlushLocked(); _lastFlush = long.MinValue / 4; }
	}


	internal static string Ssml(params IReadOnlyList<NvdaSpeechPart> parts)
	{
		var sb = new StringBuilder("<speak>");
		foreach (var p in parts)
		{
			var text = Speech.Clean(p.Text, MaxText);
			// A part with nothing to say is no part, not an empty span.
			if (text.Length == 0) continue;
			var body = Cdata(text);
			if (p.Spelled) body = "<say-as interpret-as=\"characters\">" + body + "</say-as>";
			if (p.Pitch != 0)
			{
				// Pitch maps to a percentage: 50 gives 200%, -30 gives 40%, and -50 or lower
				// clamps to 20%.
				var pct = Math.Clamp(100 + (p.Pitch * 2), 20, 300);
				body = $"<prosody pitch=\"{pct}%\">" + body + "</prosody>";
			}
			sb.Append(body);
		}
		return sb.Append("</speak>").ToString();
	}
	internal static string Cdata(string text) =>
		"<![CDATA[" + text.Replace("]]>", "]]]]><![CDATA[>", StringComparison.Ordinal) + "]]>";

	// Only the last braille message of a batch is kept, and adjacent speech
	// messages are merged into one announcement within the part and text caps.
	internal static List<byte[]> Merge(List<byte[]> messages)
	{
		int lastBraille = -1;
		var ev = new NvdaEvent?[messages.Count];
		for (var i = 0; i < messages.Count; i++)
		{
			var msg = messages[i];
			// Only frames with the 144 prefix and a body are decoded; other messages keep a null
			// event and pass through unchanged.
			var mine = msg.Length >= 2 && msg[0] == 144;
			if (mine) ev[i] = Decode(msg.AsSpan(1));
			if (ev[i]?.Kind == NvdaEventKind.Braille) lastBraille = i;
		}
		var output = new List<byte[]>(messages.Count);
		List<NvdaSpeechPart>? run = null;
		var runText = 0;
		byte[]? runOnly = null;
		void EndRun()
		{
			if (run == null) return;
			// One queued announcement, passed on as-is when alone.
			output.Add(runOnly ?? Message(Speak(run.ToArray())));
			run = null; runOnly = null; runText = 0;
		}
		for (var i = 0; i < messages.Count; i++)
		{
			var e = ev[i];
			if (e?.Kind == NvdaEventKind.Braille && i != lastBraille) continue;
			if (e?.Kind == NvdaEventKind.Speak)
			{
				var len = 0;
				foreach (var p in e.Parts) len += p.Text.Length;
				// Joining this message would pass a cap, so the current run is closed first and
				// this message starts a new one.
				if (run != null && (run.Count + e.Parts.Count > MaxParts || runText + len > MaxText))
					EndRun();
				if (run == null)
				{
					run = [.. e.Parts];
					runOnly = messages[i];
				}
				else
				{
					run.AddRange(e.Parts);
					runOnly = null;
				}
				runText += len;
			}
			else { EndRun(); output.Add(messages[i]); }
		}
		EndRun();
		return output;
	}

	/// <summary>
	/// The same 144 prefix that Merge checks for.
	/// </summary>
	internal static byte[] Message(NvdaEvent ev)
	{
		var body = ev.Encode();
		var frame = new byte[1 + body.Length];
		frame[0] = 144;
		body.CopyTo(frame, 1);
		return frame;
	}

	// Split on spaces and advance past every space, so no chunk opens with one.
	internal static string[] Chunks(string text, int max)
	{
		var parts = new List<string>();
		var at = 0;
		while (at < text.Length)
		{
			var take = Math.Min(max, text.Length - at);
			if (at + take < text.Length)
			{
				// Break after the last space in the window, else not inside a
				// surrogate pair.
				var space = text.LastIndexOf(' ', at + take - 1, take);
				if (space > at) take = space - at + 1;
				else if (char.IsHighSurrogate(text[at + take - 1])) take--;
			}
			// The space at the end of each chunk is trimmed away, so no line ends with the break
			// character.
			parts.Add(text.Substring(at, take).Trim());
			at += take;
		}
		// A run of spaces can leave empty chunks, and these are removed.
		parts.RemoveAll(s => s.Length == 0);
		return [.. parts];
	}
}
