namespace ValdaLia;

// The first byte of an NVDA event's body, as the Melvofen Helper add-on writes it.
internal enum NvdaEventKind : byte
{
	Speak = 1,
	Cancel = 2,
	Beep = 3,
	Wave = 4,
	Braille = 5,
}
