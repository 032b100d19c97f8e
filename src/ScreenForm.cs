namespace ValdaLia;

/// <summary>The connected PC's screen, drawn from the stream's pictures as they come and scaled to the
/// window. The screens the PC tells of can be chosen, and the pictures paused or asked for again;
/// what the stream says goes on the status line. Closing the window ends the stream.</summary>
internal sealed class ScreenForm : Form
{
    private readonly Action<string> _say;
    private readonly ComboBox _screens;
    private readonly Label _status;

    public ScreenForm(VideoStream stream, string pc, Action<string> say)
    {
        _say = say;
        Text = "The screen of " + pc;
        var font = new Font("Segoe UI", 10);
        Font = font;
        FormClosed += (_, _) => font.Dispose();
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1000, 720);
        MinimizeBox = false;

        var picture = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.Black, AccessibleName = Text, AccessibleRole = AccessibleRole.Graphic };
        picture.Paint += (_, e) => stream.Canvas.Draw(e.Graphics, picture.ClientRectangle);
        picture.Resize += (_, _) => picture.Invalidate();
        _screens = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, AccessibleName = "Screen" };
        // Only the person's own choice is asked for, not the one shown when the PC tells.
        _screens.SelectionChangeCommitted += (_, _) => stream.ChooseScreen(_screens.SelectedIndex);
        var pause = new CheckBox { Text = "&Pause", AutoSize = true };
        pause.CheckedChanged += (_, _) => stream.Pause(pause.Checked);
        var refresh = new Button { Text = "&Refresh", AutoSize = true };
        refresh.Click += (_, _) => stream.Refresh();
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10, 6, 10, 0) };
        buttons.Controls.AddRange(new Control[] { new Label { Text = "&Screen", AutoSize = true, Anchor = AnchorStyles.Left }, _screens, pause, refresh, close });
        _status = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10, 6, 10, 10), Text = $"Asking {pc} for its screen." };
        // Docked from the last added, so the picture takes what the two below leave.
        Controls.AddRange(new Control[] { picture, buttons, _status });
        CancelButton = close;

        stream.Updated += () => OnUi(picture.Invalidate);
        stream.Note += Tell;
        stream.Stopped += () => Tell($"The screen of {pc} is not shown any more.");
        stream.ScreenTold += told => OnUi(() =>
        {
            List(stream);
            if (told.Refused || told.Gone) Tell($"Screen {told.Asked + 1} of {pc} is not there any more.");
        });
        // The stream may have been told before this window could show it.
        HandleCreated += (_, _) => List(stream);
        FormClosed += (_, _) => stream.Dispose();
        Menus.FocusWhenShown(this, () => _screens);
    }

    /// <summary>The screens the PC told of last, with the one shown chosen.</summary>
    private void List(VideoStream stream)
    {
        if (stream.Screens is not { } told) return;
        var names = told.Screens.Select((s, i) => $"Screen {i + 1}, {s.Width} by {s.Height}" + (s.Main ? ", the main one" : "")).ToArray();
        if (!_screens.Items.Cast<string>().SequenceEqual(names)) { _screens.Items.Clear(); _screens.Items.AddRange(names); }
        // An answer to an older choice does not move the list away from the newest.
        if ((stream.Chosen < 0 || told.Asked == stream.Chosen) && told.Shown < names.Length) _screens.SelectedIndex = told.Shown;
    }

    /// <summary>Said, and shown on this window's status line, from any thread.</summary>
    private void Tell(string text)
    {
        _say(text);
        OnUi(() => _status.Text = _status.AccessibleName = text);
    }

    private void OnUi(Action act)
    {
        if (!IsHandleCreated || IsDisposed) return;
        try { BeginInvoke(act); } catch (InvalidOperationException) { }
    }
}
