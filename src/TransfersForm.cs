/*
 * A window that lists file transfers and lets the user stop one or all of them, refreshing once a
 * second from the supplied callback. Every transfer seen since the window opened stays in the
 * list. Each transfer gets a row, and a transfer with more than one entry also gets a row for each
 * entry. A refresh rebuilds the list only when the set of rows changes; otherwise it rewrites row
 * text in place and holds back the focused row so a screen reader does not repeat it. Delete stops
 * the selected row through the stop callback and F5 speaks its current line, both through the say
 * callback.
 */
namespace ValdaLia;

/// <summary>All the transfers going or waiting, with a way to stop one of them or all.</summary>
internal sealed class TransfersForm : Form
{
    private readonly Func<IReadOnlyList<FileChannel.Transfer>> _going;
    /// <summary>
    /// Takes the transfer, an entry index (-1 for the whole transfer) and that entry's name (null
    /// for the whole transfer), and returns the sentence to speak.
    /// </summary>
    private readonly Func<FileChannel.Transfer, int, string, string> _stop;
    private readonly Action<string> _say;
    private readonly ListView _list;
    private readonly Button _stopOne;
    private readonly Button _stopAll;
    private readonly Button _close;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Transfers in the order they were first seen; nothing removes them, so ended transfers remain
    /// as "ended" rows.
    /// </summary>
    private readonly List<FileChannel.Transfer> _shown = [];
    /// <summary>
    /// The short state word for each list row, kept at the same index as the row, so Fill can tell
    /// a real change from a mere progress tick on the focused row.
    /// </summary>
    private readonly List<string> _states = [];

    public TransfersForm(Func<IReadOnlyList<FileChannel.Transfer>> going,
                         Func<FileChannel.Transfer, int, string, string> stop,
                         Action stopAll, Action<string> say)
    {
        _going = going;
        _stop = stop;
        _say = say;
        Text = "Transfers";
        var font = new Font("Segoe UI", 10);
        Font = font;
        // The form created this font, so it releases it when it closes.
        FormClosed += (_, _) => font.Dispose();
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimizeBox = MaximizeBox = false;

        _list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                               HeaderStyle = ColumnHeaderStyle.None, Width = 760, Height = 340, AccessibleName = "Transfers",
                               AccessibleRole = AccessibleRole.List };
        _list.Columns.Add("Transfer", 740);
        _list.AccessibleDescription = "Delete stops the one selected. F5 says how it is going now.";
        _stopOne = new Button { Text = "&Stop the selected one (Delete)", AutoSize = true };
        _stopAll = new Button { Text = "Stop &all", AutoSize = true };
        _close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10), WrapContents = false };
        panel.Controls.Add(new Label { Text = "&Transfers going and waiting, with the things chosen in each (Delete stops just the one selected)", AutoSize = true });
        panel.Controls.Add(_list);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { _stopOne, _stopAll, _close });
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        CancelButton = _close;
        _stopOne.Click += (_, _) => StopSelected();
        _stopAll.Click += (_, _) =>
        {
            // Say nothing is happening instead of stopping nothing.
            if (_shown.All(t => t.Finished)) { _say("Nothing is being sent or received."); return; }
            // Refreshes at once instead of waiting for the next tick.
            stopAll();
            Fill();
        };
        _list.KeyDown += (_, e) =>
        {
            // SuppressKeyPress stops the list from also acting on the key itself.
            if (e.KeyCode == Keys.Delete) { e.Handled = e.SuppressKeyPress = true; StopSelected(); }
            else if (e.KeyCode == Keys.F5) { e.Handled = e.SuppressKeyPress = true; SayNow(); }
        };
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) => Fill();
        // Stopping the timer keeps Tick from calling Fill on a closed form.
        FormClosed += (_, _) => { _timer.Stop(); _timer.Dispose(); };
        Fill();
        // Selecting the first row gives Delete and F5 a target straight away.
        if (_list.Items.Count > 0) { _list.Items[0].Selected = _list.Items[0].Focused = true; }
        _timer.Start();
        Menus.FocusWhenShown(this, () => _list);
    }

    /// <summary>
    /// Prefers the focused item over the selected one; the untagged "Nothing is being sent or
    /// received" row yields null.
    /// </summary>
    private Row? Selected => (_list.FocusedItem ?? _list.SelectedItems.Cast<ListViewItem>().FirstOrDefault()) is { Tag: Row row } ? row : null;

    /// <summary>Every transfer still going or waiting, and the entries inside each, with what each one says.</summary>
    private List<(Row Row, string Speech, string State)> Wanted()
    {
        // Adds any newly reported transfers after the ones already shown, so row order stays
        // stable.
        foreach (var t in _going()) if (!_shown.Contains(t)) _shown.Add(t);
        var result = new List<(Row, string, string)>();
        foreach (var t in _shown)
        {
            // Finished is checked before Queued, and Queued before Waiting, so only one word
            // applies.
            var state = t.Finished ? "ended" : t.Queued ? "queued" : t.Waiting ? "waiting" : "going";
            // Entry index -1 marks the row for the transfer as a whole.
            result.Add((new Row(t, -1), Line(t), state));
            var items = t.Items;
            // A transfer with a single entry gets no entry rows, because its own row already says
            // everything.
            if (items.Count > 1) for (var i = 0; i < items.Count; i++)
            {
                var (line, itemState) = ItemState(t, items[i]);
                result.Add((new Row(t, i), items[i].Name + ", in " + t.What + ": " + line + ".", itemState));
            }
        }
        return result;
    }

    private static string Line(FileChannel.Transfer t)
    {
        var verb = t.Outgoing ? "Sending " : "Receiving ";
        var head = verb + t.What + (t.Peer.Length > 0 ? (t.Outgoing ? " to " : " from ") + t.Peer : "");
        // An ended transfer with a Result shows that text, prefixed by the peer, instead of the
        // usual "Sending ..." head.
        if (t.Finished) return t.Result is null ? head + ": ended." : (t.Peer.Length > 0 ? t.Peer + ": " : "") + t.Result;
        if (t.Queued) return head + ": waiting its turn, " + FileChannel.Size(t.Total) + ".";
        // For example, Done 512 of Total 2048 gives 25. A non-positive Total gives 0, and the
        // clamp keeps the value between 0 and 100.
        var percent = t.Total <= 0 ? 0 : (int)Math.Clamp(t.Done * 100 / t.Total, 0, 100);
        var eta = t.Left is { } left ? ", about " + MainForm.Duration(left) + " left" : "";
        return head + ": " + percent + " percent, " + FileChannel.Size(t.Done) + " of " + FileChannel.Size(t.Total) +
               (t.Waiting ? ", waiting for the connection to come back." : ", " + FileChannel.Speed(t.BytesPerSecond) + eta + ".");
    }

    /// <summary>What one entry inside a transfer says, and how short it is.</summary>
    private static (string Text, string State) ItemState(FileChannel.Transfer t, FileChannel.Item item)
    {
        // A stopped entry stays "stopped" even after the transfer ends. Other entries of an ended
        // transfer show "done" or "ended" from the transfer's Failed flag, whatever their own byte
        // counts say.
        if (item.Stopped) return ("stopped", "stopped");
        if (t.Finished) return t.Failed ? ("ended", "ended") : ("done", "done");
        if (t.Queued) return ("waiting its turn", "queued");
        // An entry with no size, or with every byte moved, counts as done rather than as 0 or 100
        // percent.
        if (item.Total <= 0 || item.Done >= item.Total) return ("done", "done");
        if (item.Done == 0) return ("not started yet", "not started");
        return ((int)Math.Clamp(item.Done * 100 / item.Total, 0, 100) + " percent, " + FileChannel.Size(item.Done) +
                " of " + FileChannel.Size(item.Total), "going");
    }

    /// <summary>Reads the list and puts it on screen, without rebuilding it if the rows are the same.</summary>
    private void Fill()
    {
        var wanted = Wanted();
        if (wanted.Count == 0)
        {
            // Rebuilds only when the list is not already the single untagged placeholder, so that
            // row is not replaced every second.
            if (_list.Items.Count != 1 || _list.Items[0].Tag is not null)
            {
                _list.Items.Clear();
                _states.Clear();
                _list.Items.Add(new ListViewItem("Nothing is being sent or received."));
                _list.Items[0].Selected = _list.Items[0].Focused = true;
            }
            return;
        }
        // Row is a record, so rows built anew by Wanted match the tags in the list when both the
        // transfer and the entry index are equal.
        var same = _list.Items.Count == wanted.Count && _states.Count == wanted.Count &&
                  wanted.Select((x, k) => _list.Items[k].Tag is Row r && r == x.Row).All(y => y);
        // Read before any rebuild, so the same row can be selected again after Clear.
        var focused = Selected;
        if (!same)
        {
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                _states.Clear();
                foreach (var (row, speech, state) in wanted)
                {
                    _list.Items.Add(new ListViewItem(speech) { Tag = row });
                    _states.Add(state);
                }
            }
            finally { _list.EndUpdate(); }
            // Goes back to the row equal to the one focused before, or to the first row if it is
            // gone.
            var back = _list.Items.Cast<ListViewItem>().FirstOrDefault(i => focused is not null && i.Tag is Row r && r == focused) ?? _list.Items[0];
            back.Selected = back.Focused = true;
            back.EnsureVisible();
            return;
        }
        for (var i = 0; i < wanted.Count; i++)
        {
            var item = _list.Items[i];
            // For example, 40 to 41 percent on the focused row of a focused list waits, but going
            // to done is written at once.
            var (_, speech, state) = wanted[i];
            // Leave a row in peace while it has the focus on a screen reader, so it is not spoken every second.
            if (item.Text != speech && (!item.Focused || !_list.Focused || _states[i] != state)) { item.Text = speech; _states[i] = state; }
        }
    }

    /// <summary>Says what the one that is selected is at, whether it changed or not.</summary>
    private void SayNow()
    {
        var wanted = Wanted();
        var focused = Selected;
        if (focused is null) { _say("Nothing is being sent or received."); return; }
        // Record equality finds the fresh line; when nothing matches, the default tuple leaves
        // speech null and nothing is said.
        var (_, speech, _) = wanted.FirstOrDefault(x => x.Row == focused);
        if (speech is null) return;
        // Writes the current text even into the focused row that Fill holds back.
        if (_list.FocusedItem is { } item) item.Text = speech;
        _say(speech);
    }

    /// <summary>Stops the one that is selected: every entry left, or that one entry, and names what it said.</summary>
    private void StopSelected()
    {
        var row = Selected;
        if (row is null) { _say("Nothing is being sent or received."); return; }
        if (row.Transfer.Finished) { _say("That one has already ended."); return; }
        // The bounds check keeps the index inside Items; -1, the whole transfer, passes it and
        // goes on to be stopped.
        if (row.Item >= 0 && row.Item < row.Transfer.Items.Count && row.Transfer.Items[row.Item].Stopped) { _say(row.Transfer.Items[row.Item].Name + " is already stopped."); return; }
        var name = row.Item >= 0 && row.Item < row.Transfer.Items.Count ? row.Transfer.Items[row.Item].Name : null;
        _say(_stop(row.Transfer, row.Item, name));
        Fill();
    }

    /// <summary>
    /// Value equality lets rows built afresh on each refresh be compared with the rows already in
    /// the list.
    /// </summary>
    private sealed record Row(FileChannel.Transfer Transfer, int Item);
}
