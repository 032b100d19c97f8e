/*
 * Builds a modal wizard from a list of Page descriptions, with every page's group box hosted at
 * once in one panel and only the current page's box and extra buttons visible. Go moves forward or
 * back past pages whose Shown returns false. NextPressed runs the page's async Check and then
 * either moves on or, when IsLast holds, closes the form with OK. A warning the user may pass is
 * remembered as a fingerprint of the page index and its control values, so pressing Next again
 * with unchanged values skips the check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValdaLia;

// A plain wizard: one question per page, a status line that is also spoken, and Back/Next/Cancel.
// A page's check may warn; pressing Next again with the same answers carries on anyway.
internal sealed class WizardForm : Form
{
    private readonly List<Page> _pages;
    private readonly Panel _host = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(480, 0) };
    private readonly Button _back = new() { Text = "&Back", AutoSize = true };
    private readonly Button _next = new() { Text = "&Next", AutoSize = true };
    private readonly Button _cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
    /// <summary>
    /// Starts at -1 so that no page is current until the Shown event calls Go(1); every method that
    /// reads the current page returns early while it is -1.
    /// </summary>
    private int _at = -1;
    /// <summary>
    /// Set only while a page's Check is being awaited, so Back and a second Next do nothing until
    /// that check finishes.
    /// </summary>
    private bool _busy;

    // the answers a warning was last shown for, so that pressing Next again with them carries on
    private string? _warnedFor;

    public WizardForm(string title, List<Page> pages)
    {
        _pages = pages;
        Text = title;
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(12) };
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };

        foreach (Page page in pages)
        {
            // Every page's box is built up front and only hidden or shown by Go, so answers typed
            // on a page survive moving back and forth.
            var box = new GroupBox { Text = page.Question, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false, Padding = new Padding(8), MinimumSize = new Size(480, 0) };
            var inner = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
            inner.Controls.AddRange(page.Controls);
            box.Controls.Add(inner);
            page.Box = box;
            _host.Controls.Add(box);
        }

        buttons.Controls.Add(_next);
        // Extra page buttons sit between Next and Back in the button row and start hidden; Go
        // reveals only the current page's, filtered by ButtonShown.
        foreach (Page page in pages)
        {
            foreach (Button button in page.Buttons)
            {
                button.AutoSize = true;
                button.Visible = false;
                buttons.Controls.Add(button);
            }
        }
        buttons.Controls.Add(_back);
        buttons.Controls.Add(_cancel);

        layout.Controls.Add(_host);
        layout.Controls.Add(_status);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        AcceptButton = _next;
        CancelButton = _cancel;

        _back.Click += (_, _) =>
        {
            if (!_busy)
            {
                Go(-1);
            }
        };
        _next.Click += async (_, _) => await NextPressed();
        Shown += (_, _) => Go(1);
    }

    /// <summary>
    /// Page i is last when no later page is shown or its FinishesHere says so; for example, with
    /// pages 0 to 3 where only page 3 is hidden, page 2 is last because the range checks page 3
    /// alone and finds it hidden.
    /// </summary>
    private bool IsLast(int i) =>
        !Enumerable.Range(i + 1, Math.Max(0, _pages.Count - i - 1)).Any(j => _pages[j].Shown())
        || _pages[i].FinishesHere();

    /// <summary>
    /// Step is +1 or -1; hidden pages in that direction are skipped, and if the walk runs off
    /// either end the current page stays as it is.
    /// </summary>
    private void Go(int step)
    {
        int next = _at + step;
        while (next >= 0 && next < _pages.Count && !_pages[next].Shown())
        {
            next += step;
        }

        if (next < 0 || next >= _pages.Count)
        {
            return;
        }

        // Read before _at changes because the note belongs to the page being left, and it is taken
        // only when moving forward.
        string? note = _at >= 0 && step > 0 ? _pages[_at].Note : null;
        Page? previous = _at >= 0 ? _pages[_at] : null;
        _at = next;
        Page page = _pages[next];

        page.Box.Visible = true;
        foreach (Button button in page.Buttons)
        {
            button.Visible = page.ButtonShown(button);
        }

        // Back is enabled only when some earlier page is shown, so a first visible page reached by
        // skipping hidden ones gets no Back.
        _back.Enabled = Enumerable.Range(0, next).Any(j => _pages[j].Shown());
        ShowStatus("", false);
        // Clearing this stops a warning given earlier from letting a different page, or a later
        // visit to the same page, skip its check.
        _warnedFor = null;
        UpdateNext();
        FocusPage();

        if (previous != null && previous != page)
        {
            previous.Box.Visible = false;
            foreach (Button button in previous.Buttons)
            {
                button.Visible = false;
            }
        }

        if (note != null)
        {
            // BeginInvoke queues the speech to run after the current message is handled, once the
            // new page is showing.
            BeginInvoke(new Action(() =>
            {
                Speech.Speak(note, false);
            }));
        }
    }

    internal void FocusPage()
    {
        if (_at < 0)
        {
            return;
        }

        Page page = _pages[_at];
        // The page's own Focus callback wins, then its first selectable, enabled control that is
        // not a Label, then the Next button.
        Control target = page.Focus?.Invoke()
            ?? page.Controls.FirstOrDefault(c => c.CanSelect && c.Enabled && c is not Label)
            ?? _next;

        // in a group of choices, the chosen one takes the focus rather than the first
        if (target is RadioButton && target.Parent?.Controls.OfType<RadioButton>().FirstOrDefault(r => r.Checked) is { } chosen)
        {
            target = chosen;
        }

        target.Focus();
    }

    internal void UpdateNext()
    {
        if (_at < 0)
        {
            return;
        }

        Page page = _pages[_at];
        // Within this class it is called only from Go, so the Finish or Next caption reflects
        // Shown and FinishesHere as they stood when the page was entered.
        _next.Text = page.NextText?.Invoke() ?? (IsLast(_at) ? "&Finish" : "&Next");
    }

    private async Task NextPressed()
    {
        if (_busy || _at < 0)
        {
            return;
        }

        Page page = _pages[_at];
        // Cleared before the check so that a Check can set a fresh note and a note from an earlier
        // pass is not spoken.
        page.Note = null;

        if (page.Check != null)
        {
            // Fingerprint of the page index and each control's checked state or text, joined by a
            // control character; page 2 holding a text box with "pc1" and a ticked check box gives
            // "2:pc1", the separator, then "True".
            string values = _at + ":" + string.Join("\u0001", page.Controls.Select(c => c switch
            {
                CheckBox box => box.Checked.ToString(),
                RadioButton radio => radio.Checked.ToString(),
                _ => c.Text
            }));

            if (_warnedFor != values)
            {
                _busy = true;
                (string Message, bool CanCarryOn)? result;
                try
                {
                    result = await page.Check();
                }
                finally
                {
                    _busy = false;
                }

                // The form may have been closed while the check was awaited, so nothing more is
                // done to it.
                if (IsDisposed)
                {
                    return;
                }

                if (result is { } problem)
                {
                    // A warning that may not be passed stores null, so every further Next runs the
                    // check again.
                    _warnedFor = problem.CanCarryOn ? values : null;
                    // The hint names the button by its current caption with the mnemonic ampersand
                    // removed, such as "Finish".
                    ShowStatus(problem.Message + (problem.CanCarryOn ? " To continue anyway, press " + _next.Text.Replace("&", "") + " again." : ""), true);
                    return;
                }
            }
        }

        if (IsLast(_at))
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        Go(1);
    }

    internal void ShowStatus(string text, bool speak = false)
    {
        _status.Text = text;
        _status.AccessibleName = text;
        // An empty text is shown but never spoken, which is how Go clears the status line
        // silently.
        if (speak && text.Length > 0)
        {
            Speech.Speak(text, true);
        }
    }

    internal static RadioButton Choice(string text, bool chosen = false) =>
        new() { Text = text, AutoSize = true, Checked = chosen, MaximumSize = new Size(460, 0) };

    internal static (Label, TextBox) Field(string label, string text, bool secret = false, string? help = null)
    {
        string caption = help == null ? label : label + ": " + help;
        var title = new Label
        {
            Text = caption,
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Margin = new Padding(3, 8, 3, 0)
        };
        // The ampersand is removed from the accessible name so screen readers do not read the
        // mnemonic marker.
        var box = new TextBox { Text = text, Width = 440, UseSystemPasswordChar = secret, AccessibleName = caption.Replace("&", "") };
        return (title, box);
    }

    internal static Label Note(string text) =>
        new() { Text = text, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(3, 8, 3, 0) };

    internal static CheckBox ShowPassword(params TextBox[] boxes)
    {
        // A single check box unmasks every given box while it is ticked and masks them again when
        // it is cleared.
        var show = new CheckBox { Text = boxes.Length == 1 ? "&Show password" : "&Show passwords", AutoSize = true };
        show.CheckedChanged += (_, _) =>
        {
            foreach (TextBox box in boxes)
            {
                box.UseSystemPasswordChar = !show.Checked;
            }
        };
        return show;
    }

    internal static TextBox Reading(string text) =>
        new()
        {
            Text = text,
            ReadOnly = true,
            Multiline = true,
            Width = 460,
            Height = 160,
            ScrollBars = ScrollBars.Vertical,
            AccessibleName = "Summary",
            TabStop = true
        };

    internal sealed class Page
    {
        /// <summary>
        /// Assigned by the WizardForm constructor, so a Page must have been passed to a WizardForm
        /// before Go or FocusPage touch it.
        /// </summary>
        internal GroupBox Box = null!;

        public required string Question { get; init; }

        public required Control[] Controls { get; init; }

        // null when the answers are fine; otherwise what to say, and whether the user may carry on anyway
        public Func<Task<(string Message, bool CanCarryOn)?>>? Check { get; init; }

        // spoken once the next page is showing
        public string? Note { get; set; }

        public Func<string?>? NextText { get; init; }

        public Func<Control?>? Focus { get; init; }

        /// <summary>
        /// Called afresh each time Go, IsLast or the Back state is worked out, so whether a page
        /// appears can depend on earlier answers.
        /// </summary>
        public Func<bool> Shown { get; init; } = () => true;

        public Func<bool> FinishesHere { get; init; } = () => false;

        public Button[] Buttons { get; init; } = [];

        public Func<Button, bool> ButtonShown { get; init; } = _ => true;
    }
}
