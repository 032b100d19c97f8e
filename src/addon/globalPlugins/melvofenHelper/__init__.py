# Melvofen Helper: hands what NVDA says, brailles, beeps and plays to Melvofen on this PC, so a PC
# controlling this one through Melvofen gets it at once as text, and sends the Melvofen commands
# pressed in NVDA to Melvofen. It talks only to Melvofen's two pipes for this Windows session.
#
# Each pipe carries frames: a 4-byte little-endian length, then a body. On the speech pipe the
# first body is a hello (0, its length, the version in ASCII), then events: 1 speech, 2 cut-off,
# 3 beep, 4 sound, 5 braille; a lone 0 says the add-on is still there. On the keys pipe each
# connection carries one body of a command byte and a number, and ends.

import collections
import os
import queue
import re
import struct
import threading
import time

import braille
import globalPluginHandler
import globalVars
import nvwave
import queueHandler
import tones
import ui
from logHandler import log
from scriptHandler import script
from speech import extensions
from speech.commands import CharacterModeCommand, PitchCommand

PIPE_BASE = r"\\.\pipe\MelvofenNvda-"
COMMAND_PIPE_BASE = r"\\.\pipe\MelvofenCommand-"
# How often a missing Melvofen is looked for again.
RETRY_SECONDS = 2.0
# Idle this long, the add-on writes a lone 0, so a Melvofen that went is noticed before speech is lost.
STILL_THERE_SECONDS = 5.0
# What one event may carry, as Melvofen counts it (UTF-16 units).
MAX_TEXT = 4000
MAX_PARTS = 64
# Past this many waiting, Melvofen is not reading, and more is left out.
MAX_WAITING = 10000

CATEGORY = "Melvofen"
NOT_RUNNING = "Melvofen is not running."
NOT_HERE = "Melvofen commands do not work on this secure screen."

_SPEAK, _READY = 1, 0
_CANCEL = (_READY, b"\x02")
_WAVE_NAME = re.compile(r"[A-Za-z0-9_-]{1,40}")


def _version():
	with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "..", "manifest.ini"), encoding="utf-8") as f:
		for line in f:
			key, _, value = line.partition("=")
			if key.strip() == "version":
				return value.split("#")[0].strip()
	raise ValueError("manifest.ini has no version")


def _session():
	if os.name != "nt":
		return os.getsid(0)
	import ctypes
	from ctypes import wintypes
	kernel32 = ctypes.windll.kernel32
	session = wintypes.DWORD()
	if not kernel32.ProcessIdToSessionId(kernel32.GetCurrentProcessId(), ctypes.byref(session)):
		raise ctypes.WinError()
	return session.value


VERSION = _version()
SESSION = _session()


class _UnixPipe:
	# .NET's named pipes off Windows are Unix sockets in the temp folder; the add-on's tests run there.
	def __init__(self, path):
		import socket
		self._socket = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
		try:
			self._socket.connect(os.path.join(os.environ.get("TMPDIR") or "/tmp", "CoreFxPipe_" + path.rsplit("\\", 1)[-1]))
		except OSError:
			self._socket.close()
			raise

	def write(self, data):
		return self._socket.send(data)

	def close(self):
		self._socket.close()


# Opened for writing only, as it already is: Melvofen's pipes take no reading and are never made here.
def _open(path):
	if os.name != "nt":
		return _UnixPipe(path)
	return open(os.open(path, os.O_WRONLY | os.O_BINARY), "wb", buffering=0)


def _writeAll(pipe, data):
	view = memoryview(data)
	while view:
		view = view[pipe.write(view):]


def _frame(body):
	return struct.pack("<I", len(body)) + body


def _units(text):
	return len(text) if text.isascii() else len(text) + sum(1 for c in text if ord(c) > 0xFFFF)


# The start of text that fits in room units, never half a character, and the rest.
def _cut(text, room):
	if text.isascii() or len(text) * 2 <= room:
		return text[:room], text[room:]
	used = 0
	for i, c in enumerate(text):
		used += 2 if ord(c) > 0xFFFF else 1
		if used > room:
			return text[:i], text[i:]
	return text, ""


def _speakBody(parts):
	body = bytearray((1, len(parts)))
	for flags, pitch, text in parts:
		data = text.encode("utf-8", "replace")
		body += struct.pack("<BbH", flags, pitch, len(data)) + data
	return bytes(body)


# Speech events for one of NVDA's speech sequences: its words, in parts with their pitch, and
# whether each is a capital (NVDA raises the pitch for those) or spelled out. Punctuation stays
# exactly as NVDA had it; long text goes as several events.
def _speechBodies(sequence):
	bodies, parts, room = [], [], MAX_TEXT
	pitch, spelled = 0, False
	for item in sequence:
		if isinstance(item, PitchCommand):
			# NVDA marks capitals with an offset; a multiplier is left to the voice over there.
			pitch = max(-100, min(100, int(getattr(item, "offset", 0))))
		elif isinstance(item, CharacterModeCommand):
			spelled = bool(item.state)
		elif isinstance(item, str) and item.strip():
			flags = (1 if pitch > 0 and item.isupper() else 0) | (2 if spelled else 0)
			text = item
			while text:
				take, text = _cut(text, room)
				if take:
					parts.append((flags, pitch, take))
					room -= _units(take)
				if text or room == 0 or len(parts) == MAX_PARTS:
					if parts:
						bodies.append(_speakBody(parts))
					parts, room = [], MAX_TEXT
	if parts:
		bodies.append(_speakBody(parts))
	return bodies


class _Link:
	"""The speech pipe. The hooks only queue what they are given; a thread of the link's own
	writes it in batches, so NVDA never waits on Melvofen."""

	def __init__(self):
		self.connected = False
		self._cond = threading.Condition()
		self._waiting = collections.deque()
		# Speech went to Melvofen since the last cut-off, so a cut-off has something to cut.
		self._said = False
		self._stopping = False
		self._pipe = None
		self._thread = threading.Thread(target=self._run, name="melvofenHelper speech", daemon=True)
		self._thread.start()

	def put(self, item):
		with self._cond:
			if self.connected and len(self._waiting) < MAX_WAITING:
				self._waiting.append(item)
				self._cond.notify()

	# Speech still waiting is never said, and a cut-off goes once, only after something was said.
	def cutOff(self):
		with self._cond:
			if not self.connected:
				return
			if any(kind == _SPEAK for kind, _ in self._waiting):
				self._waiting = collections.deque(item for item in self._waiting if item[0] != _SPEAK)
			if self._said:
				self._said = False
				self._waiting.append(_CANCEL)
				self._cond.notify()

	def _run(self):
		while not self._stopping:
			if self._pipe is None and not self._connect():
				with self._cond:
					self._cond.wait_for(lambda: self._stopping, RETRY_SECONDS)
				continue
			with self._cond:
				if not self._waiting and not self._stopping:
					self._cond.wait(STILL_THERE_SECONDS)
				if self._stopping:
					break
				items = list(self._waiting)
				self._waiting.clear()
				if any(kind == _SPEAK for kind, _ in items):
					self._said = True
			try:
				if items:
					self._sendBatch(items)
				else:
					self._writeRaw(_frame(b"\x00"))
			except OSError as e:
				log.info("Melvofen Helper: Melvofen went (%s)" % e)
				self._close()
		self._close()

	def _connect(self):
		try:
			pipe = _open(PIPE_BASE + str(SESSION))
		except OSError:
			return False
		version = VERSION.encode("ascii")
		try:
			_writeAll(pipe, _frame(bytes((0, len(version))) + version))
		except OSError:
			pipe.close()
			return False
		with self._cond:
			self._pipe = pipe
			self._said = False
			self._waiting.clear()
			self.connected = True
		log.info("Melvofen Helper: connected to Melvofen")
		return True

	def _close(self):
		with self._cond:
			pipe, self._pipe = self._pipe, None
			self.connected = False
			self._waiting.clear()
		if pipe is not None:
			try:
				pipe.close()
			except OSError:
				pass

	# Everything that was waiting, in one write.
	def _sendBatch(self, items):
		data = bytearray()
		for kind, what in items:
			if kind == _SPEAK:
				for body in _speechBodies(what):
					data += _frame(body)
			else:
				data += _frame(what)
		if data:
			self._writeRaw(bytes(data))

	def _writeRaw(self, data):
		_writeAll(self._pipe, data)

	def stop(self):
		with self._cond:
			self._stopping = True
			self._cond.notify_all()
		self._thread.join(2)


# NVDA takes a script by its name, so each made here is named as if written out.
def _connectScript(number):
	def connect(self, gesture):
		self._press(1, number)
	connect.__name__ = connect.__qualname__ = "script_melvofenConnect%d" % number
	return script(description="Connects Melvofen to saved PC %d" % number, category=CATEGORY)(connect)


class GlobalPlugin(globalPluginHandler.GlobalPlugin):
	scriptCategory = CATEGORY

	def __init__(self, *args, **kwargs):
		super().__init__(*args, **kwargs)
		self._waves = os.path.normcase(os.path.join(os.path.abspath(globalVars.appDir), "waves"))
		self._braille = None
		# NVDA's cancellable commands in the last speech: once one is cancelled, NVDA drops that
		# speech, and Melvofen is told to cut it off too.
		self._cancellable = []
		self._link = _Link()
		# The sign-in and other secure screens' NVDA sends no commands, so it has no keys thread.
		self._keys = None
		if not getattr(globalVars.appArgs, "secure", False):
			self._keyQueue = queue.Queue()
			self._keys = threading.Thread(target=self._sendKeys, name="melvofenHelper keys", daemon=True)
			self._keys.start()
		extensions.pre_speech.register(self._onSpeech)
		extensions.speechCanceled.register(self._onCancel)
		tones.decide_beep.register(self._onBeep)
		nvwave.decide_playWaveFile.register(self._onWave)
		braille.pre_writeCells.register(self._onBraille)

	def terminate(self):
		extensions.pre_speech.unregister(self._onSpeech)
		extensions.speechCanceled.unregister(self._onCancel)
		tones.decide_beep.unregister(self._onBeep)
		nvwave.decide_playWaveFile.unregister(self._onWave)
		braille.pre_writeCells.unregister(self._onBraille)
		if self._keys is not None:
			self._keyQueue.put(None)
			self._keys.join(5)
			self._keys = None
		self._link.stop()
		super().terminate()

	# NVDA changes the sequence in place once the hook returns, so a copy is queued.
	def _onSpeech(self, speechSequence, **kwargs):
		link = self._link
		if not link.connected:
			self._cancellable = []
			return
		sequence = list(speechSequence)
		if any(command.isCancelled for command in self._cancellable):
			link.cutOff()
		self._cancellable = [item for item in sequence if not isinstance(item, str) and hasattr(item, "isCancelled")]
		link.put((_SPEAK, sequence))

	def _onCancel(self, **kwargs):
		self._link.cutOff()

	# The deciders only look: every beep and sound plays here as NVDA meant.
	def _onBeep(self, hz=0, length=0, left=50, right=50, **kwargs):
		try:
			hz = int(round(hz))
			if self._link.connected and 20 <= hz <= 20000 and length >= 1:
				ms = min(5000, int(length))
				self._link.put((_READY, struct.pack("<BHHBB", 3, hz, ms, max(0, min(100, int(left))), max(0, min(100, int(right))))))
		except (TypeError, ValueError) as e:
			log.debugWarning("Melvofen Helper: a beep it could not read: %s" % e)
		return True

	# Only NVDA's own sounds, by name: Melvofen plays its copy of the same sound.
	def _onWave(self, fileName=None, **kwargs):
		try:
			if fileName and self._link.connected:
				folder, name = os.path.split(os.path.abspath(fileName))
				stem, ext = os.path.splitext(name)
				if os.path.normcase(folder) == self._waves and ext.lower() == ".wav" and _WAVE_NAME.fullmatch(stem):
					self._link.put((_READY, struct.pack("<BB", 4, len(stem)) + stem.encode("ascii")))
		except (TypeError, ValueError) as e:
			log.debugWarning("Melvofen Helper: a sound it could not read: %s" % e)
		return True

	def _onBraille(self, cells=None, rawText=None, **kwargs):
		if not self._link.connected:
			self._braille = None
			return
		if rawText is None:
			return
		text = _cut(rawText.rstrip(), MAX_TEXT)[0]
		if text == self._braille:
			return
		self._braille = text
		data = text.encode("utf-8", "replace")
		self._link.put((_READY, struct.pack("<BH", 5, len(data)) + data))

	# A key only queues its command; the keys thread sends it, and is silent when it works.
	def _press(self, command, number=0):
		if self._keys is None:
			ui.message(NOT_HERE)
			return
		self._keyQueue.put(struct.pack("<IBB", 2, command, number))

	def _sendKeys(self):
		told = None
		while True:
			frame = self._keyQueue.get()
			if frame is None:
				return
			pipe = self._openKeys()
			if pipe is None:
				# Keys pressed meanwhile were meant for the same missing Melvofen: said once for all.
				try:
					while True:
						if self._keyQueue.get_nowait() is None:
							return
				except queue.Empty:
					pass
				if told is None or time.monotonic() - told > 2:
					told = time.monotonic()
					queueHandler.queueFunction(queueHandler.eventQueue, ui.message, NOT_RUNNING)
				continue
			try:
				_writeAll(pipe, frame)
			except OSError as e:
				log.debugWarning("Melvofen Helper: Melvofen did not take a command: %s" % e)
			finally:
				pipe.close()

	# The keys pipe, or None when Melvofen is not there; a pipe busy for a moment is waited for.
	def _openKeys(self):
		end = time.monotonic() + 1
		while True:
			try:
				return _open(COMMAND_PIPE_BASE + str(SESSION))
			except (FileNotFoundError, ConnectionRefusedError):
				return None
			except OSError:
				if time.monotonic() > end:
					return None
				time.sleep(0.02)

	script_melvofenConnect1 = _connectScript(1)
	script_melvofenConnect2 = _connectScript(2)
	script_melvofenConnect3 = _connectScript(3)
	script_melvofenConnect4 = _connectScript(4)
	script_melvofenConnect5 = _connectScript(5)
	script_melvofenConnect6 = _connectScript(6)
	script_melvofenConnect7 = _connectScript(7)
	script_melvofenConnect8 = _connectScript(8)
	script_melvofenConnect9 = _connectScript(9)

	@script(description="Takes or gives back control of the PC Melvofen is connected to", category=CATEGORY)
	def script_melvofenControl(self, gesture):
		self._press(2)

	@script(description="Sends this PC's clipboard to the PC Melvofen is connected to", category=CATEGORY)
	def script_melvofenSendClipboard(self, gesture):
		self._press(3)

	@script(description="Gets the clipboard of the PC Melvofen is connected to", category=CATEGORY)
	def script_melvofenGetClipboard(self, gesture):
		self._press(4)

	@script(description="Ends Melvofen's connection", category=CATEGORY)
	def script_melvofenDisconnect(self, gesture):
		self._press(5)

	@script(description="Says what Melvofen is connected to", category=CATEGORY)
	def script_melvofenStatus(self, gesture):
		self._press(6)

	@script(description="Lists Melvofen's saved PCs", category=CATEGORY)
	def script_melvofenListPcs(self, gesture):
		self._press(7)

	@script(description="Shows Melvofen's window", category=CATEGORY)
	def script_melvofenShow(self, gesture):
		self._press(8)
