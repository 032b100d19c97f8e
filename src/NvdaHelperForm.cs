namespace ValdaLia;

// Asks the user whether to install, update or remove the Melvofen Helper NVDA add-on.
internal sealed class NvdaHelperForm : Form
{
	// One suggestion, written plain: what the add-on does, and what it sends. The NVDA restart
	// is told because the user's machine goes silent for a few seconds.
	internal const string InstallText =
		"The Melvofen Helper is a small NVDA add-on. When this PC is controlled through Melvofen, it lets " +
		"the controlling PC get this PC's NVDA speech, braille, beeps and sounds straight away, as " +
		"text and in its own voice.\r\n\r\n" +
		"It also adds commands for Melvofen to NVDA, such as connecting to a saved PC or sending the " +
		"clipboard, so you can use Melvofen without going to its window. They have no keys until you " +
		"give them some in NVDA's menu, Preferences, Input gestures, under Melvofen.\r\n\r\n" +
		"It only talks to Melvofen on this PC, and it sends nothing over the internet by itself.\r\n\r\n" +
		"NVDA will restart to finish installing, so it goes quiet for a few seconds.\r\n\r\n" +
		"You can remove it any time, from NVDA's add-on store or with the same menu item in Melvofen.";

	// {0} is the installed version, {1} the one this Melvofen carries.
	internal const string UpdateText =
		"This Melvofen carries a newer Melvofen Helper NVDA add-on than the one NVDA has now " +
		"(version {0}, newer one {1}).\r\n\r\n" +
		"It still only talks to Melvofen on this PC, and it sends nothing over the internet by itself.\r\n\r\n" +
		"NVDA will restart to finish updating, so it goes quiet for a few seconds.";

	internal const string RemoveText =
		"This removes the Melvofen Helper NVDA add-on from this PC.\r\n\r\n" +
		"A PC controlling this one then hears this PC's NVDA only through its sound, and NVDA's " +
		"commands for Melvofen go away.\r\n\r\n" +
		"NVDA will restart to finish removing it, so it goes quiet for a few seconds.";

	// The same words viewed the other way, since on this form "this PC" is the PC the user is at
	// and the helper goes onto the one they linked to.
	internal const string RemoteText =
		"This installs the Melvofen Helper NVDA add-on on the remote PC. It lets this PC get the remote " +
		"PC's NVDA speech, braille, beeps and sounds straight away, as text and in your own voice.\r\n\r\n" +
		"It only talks to Melvofen on that PC, and it sends nothing over the internet by itself.\r\n\r\n" +
		"The remote PC's NVDA will restart to finish installing, so it goes quiet for a few seconds.\r\n\r\n" +
		"It can be removed any time, from NVDA's add-on store on that PC or from Melvofen's Settings menu there.";

	/// <summary>
	/// Builds a fixed-size dialog that fits its content: a read-only text box above the confirm
	/// button and a Cancel button. title also names the text box for screen readers.
	/// </summary>
	private NvdaHelperForm(string title, string text, string yes)
	{
		Text = title;

		Font = new Font("Segoe UI", 10);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		// A dialog with nothing to maximise or minimise; it also stays out of the taskbar.
		MaximizeBox = MinimizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		// With GrowAndShrink the form takes exactly the size of the panel, so the text box's 520
		// by 230 sets the dialog's size.
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;

		var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new(12) };

		// Read-only so a screen reader's cursor moves through it. Its selection is cleared once
		// the form is shown, below, so the cursor starts at the top.
		var box = new TextBox
		{
			Multiline = true,
			ReadOnly = true,
			Text = text,
			Width = 520,
			Height = 230,
			ScrollBars = ScrollBars.Vertical,
			AccessibleName = title,
			TabIndex = 0,
			BackColor = SystemColors.Window,
		};
		panel.Controls.Add(box);

		var buttons = new FlowLayoutPanel { AutoSize = true };
		// Either button closes the dialog and hands its DialogResult back to ShowDialog.
		var yesButton = new Button { Text = yes, AutoSize = true, DialogResult = DialogResult.OK, TabIndex = 1 };
		var no = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel, TabIndex = 2 };
		buttons.Controls.Add(yesButton);
		buttons.Controls.Add(no);
		panel.Controls.Add(buttons);

		Controls.Add(panel);
		// Escape presses Cancel, so it counts as a refusal.
		CancelButton = no;

		// The text box takes focus when the form is shown.
		Menus.FocusWhenShown(this, () => box);
		Shown += (_, _) => { box.SelectionStart = 0; box.SelectionLength = 0; };
	}

	// Which of install, update and remove the user agreed to, or none.
	public static NvdaHelperAction Ask(IWin32Window owner, NvdaHelperState state)
	{
		// None gets empty strings only to complete the switch; it returns just below, before any
		// form is built.
		var (title, text, yesText) = state.Offer switch
		{
			NvdaHelperAction.Install => ("Install the Melvofen Helper", InstallText, "&Install"),
			NvdaHelperAction.Update => ("Update the Melvofen Helper", string.Format(UpdateText, state.Installed, state.Carried), "&Update"),
			NvdaHelperAction.Remove => ("Remove the Melvofen Helper", RemoveText, "&Remove"),
			_ => ("", "", ""),
		};
		// Nothing to offer: no dialog is shown.
		if (state.Offer == NvdaHelperAction.None)
			return NvdaHelperAction.None;

		using var form = new NvdaHelperForm(title, text, yesText);
		// Anything but the confirm button, including closing the window, yields None.
		return form.ShowDialog(owner) == DialogResult.OK ? state.Offer : NvdaHelperAction.None;
	}

	// The same ask, for the PC at the other end of the link.
	public static bool AskRemote(IWin32Window owner)
	{
		// Only an install is offered for the remote PC, so this answers yes or no.
		using var form = new NvdaHelperForm("Install the Melvofen Helper on the remote PC", RemoteText, "&Install");
		return form.ShowDialog(owner) == DialogResult.OK;
	}
}
