namespace ValdaLia;

// A key the controlling end pressed, sent as its own frame. The body of one is a command and a
// number, the number being the saved PC a connect command is for.
internal readonly record struct NvdaKey(NvdaKeyCommand Command, int Number = 0)
{
	/// <summary>
	/// One command byte, then one number byte.
	/// </summary>
	public const int BodyBytes = 2;

	// What the controlling end sent if the body is exactly one of these, and null if it is not:
	// an unrecognised command, or a saved PC number out of range.
	public static NvdaKey? Parse(ReadOnlySpan<byte> body)
	{
		// An empty body, or any other length, is refused.
		if (body.Length != BodyBytes)
			return null;

		// Casting a byte to the enum never fails. A value with no named command falls through to
		// null below.
		var command = (NvdaKeyCommand)body[0];
		var number = body[1];

		return command switch
		{
			NvdaKeyCommand.ConnectSaved when number >= 1 && number <= 9 => new(command, number),

			NvdaKeyCommand.Control or NvdaKeyCommand.SendClipboard or
			NvdaKeyCommand.GetClipboard or NvdaKeyCommand.Disconnect or
			NvdaKeyCommand.Status or NvdaKeyCommand.ListSaved or
			NvdaKeyCommand.Show when number == 0 => new(command),

			// An out of range saved PC number, or a command this build does not know.
			_ => null,
		};
	}

	/// <summary>
	/// The body is the last two bytes. For ConnectSaved with 3, the frame ends in the command byte,
	/// then 3.
	/// </summary>
	public byte[] Frame() => [BodyBytes, 0, 0, 0, (byte)Command, (byte)Number];
}
