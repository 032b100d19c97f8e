using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;


namespace ValdaLia;

/// <summary>
/// The list of the remote ports this PC has open to the others. It is a window because it can
/// hold more than one at a time, and it can be read out rather than announced once. The table
/// behind it is <see cref="TunnelBook"/>, and closing a port goes through the callback given.
/// </summary>
sealed class TunnelsForm : Form {
	readonly TunnelBook _book;
	readonly Func<TunnelBook.Tunnel, bool> _kept;
	readonly Func<TunnelBook.Tunnel, string> _close;
	readonly Action<string> _copy, _say;
	readonly ListView _list;
	readonly Button _closeOne, _copyOne, _done;
	readonly System.Windows.Forms.Timer _timer;

	public TunnelsForm(TunnelBook book, Func<TunnelBook.Tunnel, bool> kept,
	                   Func<TunnelBook.Tunnel, string> close, Action<string> copy,
	                   Action<string> say) {
		(_book, _kept, _close, _copy, _say) = (book, kept, close, copy, say);
		Text = "Remote ports open on this PC";
		var font = new Font("Segoe UI", 10);
		Font = font;
		// The form owns this font, so it is freed only once the form has closed.
		FormClosed += delegate { font.Dispose(); };
		StartPosition = FormStartPosition.CenterParent;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		MinimizeBox = MaximizeBox = false;
		ShowInTaskbar = false;

		_list = new ListView {
			View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
			HeaderStyle = ColumnHeaderStyle.None, Width = 640, Height = 260,
			// A screen reader has to be told outright what the list is and what a key does
			// rather than rely on someone having been told beforehand.
			AccessibleName = "Remote ports open on this PC", AccessibleRole = AccessibleRole.List,
		};
		_list.Columns.Add("Port", 620);
		_list.AccessibleDescription = "Delete closes the one selected.";
		_closeOne = new Button { Text = "Close the &selected port (Delete)", AutoSize = true };
		_copyOne = new Button { Text = "&Copy its address", AutoSize = true };
		_done = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
		var layout = new FlowLayoutPanel {
			FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10),
			WrapContents = false,
		};
		layout.Controls.Add(new Label {
			Text = "&Ports on remote PCs you can reach here (Delete closes the one selected)",
			AutoSize = true,
		});
		layout.Controls.Add(_list);
		var buttons = new FlowLayoutPanel { AutoSize = true };
		buttons.Controls.Add(_closeOne);
		buttons.Controls.Add(_copyOne);
		buttons.Controls.Add(_done);
		layout.Controls.Add(buttons);
		Controls.Add(layout);
		CancelButton = _done;

		_closeOne.Click += delegate { CloseSelected(); };
		_copyOne.Click += delegate {
			var one = Selected;
			if (one == null) { _say("No ports are open here."); return; }
			_copy(one.Address);
			_say("Copied " + one.Address + ".");
		};
		_list.KeyDown += delegate(object _, KeyEventArgs e) {
			if (e.KeyCode != Keys.Delete) return;
			// SuppressKeyPress keeps the Delete key from going on to the list as a keystroke once
			// it has closed a port.
			e.Handled = e.SuppressKeyPress = true;
			CloseSelected();
		};
		// Polled, so a port opened or closed some other way shows up while this window is up.
		_timer = new System.Windows.Forms.Timer { Interval = 1000 };
		_timer.Tick += delegate { Fill(); };
		FormClosed += delegate { _timer.Stop(); _timer.Dispose(); };

		Fill();
		// The first row is selected and focused up front so a screen reader lands on a port, or on
		// the placeholder, when the window opens.
		if (_list.Items.Count > 0) _list.Items[0].Selected = _list.Items[0].Focused = true;
		_timer.Start();
		Menus.FocusWhenShown(this, () => _list);
	}

	/// <summary>
	/// The focused row stands in when nothing is selected, so Delete and Copy still act on the row
	/// under the cursor. The placeholder row has no Tag, so it gives null and never reaches the
	/// callbacks.
	/// </summary>
	TunnelBook.Tunnel? Selected =>
		(_list.SelectedItems.Cast<ListViewItem>().FirstOrDefault() ?? _list.FocusedItem)?.Tag as TunnelBook.Tunnel;

	string Line(TunnelBook.Tunnel t) {
		var line = "localhost " + t.LocalPort + ", port " + t.RemotePort + " on " + t.Name;
		if (!_book.Ready(t)) line += ", waiting for " + t.Name + " to reconnect";
		if (_kept(t)) line += ", opens each time you connect";
		return line + ".";
	}

	/// <summary>Rebuilds the rows when the set of ports changed, then selects the row at
	/// <paramref name="landAt"/> if given, else the one selected before, else the first;
	/// otherwise it only updates the rows' text.</summary>
	void Fill(int? landAt = null) {
		// Ordered by name regardless of case, then by local port, so the order stays stable
		// between polls and the row comparison below isn't upset by enumeration order.
		var all = _book.All.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.LocalPort).ToList();
		if (all.Count == 0) {
			// Never more than one of these, however often this is asked to fill, so a poll makes
			// no announcements while there is nothing to say.
			if (_list.Items.Count != 1 || _list.Items[0].Tag != null) {
				_list.Items.Clear();
				_list.Items.Add(new ListViewItem("No ports are open here. File, Reach a port on the remote PC opens one."));
				_list.Items[0].Selected = _list.Items[0].Focused = true;
			}
			return;
		}
		var same = _list.Items.Count == all.Count;
		// Rows are compared by reference to the tunnels in their new order, so a port opened,
		// closed or moved in the sorted order counts as a change and rebuilds the list.
		for (var i = 0; same && i < all.Count; i++) same = _list.Items[i].Tag == all[i];
		if (!same) {
			// Rebuilt rather than patched. What was selected stays selected when it's still
			// there, so the port under the cursor doesn't move out from under it.
			var keep = Selected;
			_list.BeginUpdate(); try {
				_list.Items.Clear();
				foreach (var t in all) _list.Items.Add(new ListViewItem(Line(t)) { Tag = t });
			} finally { _list.EndUpdate(); }
			// landAt wins over the old selection, since after a close the old selection is gone
			// and the next row should take its place.
			var row = landAt != null
				? _list.Items[Math.Min(landAt.Value, _list.Items.Count - 1)]
				: _list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag == keep) ?? _list.Items[0];
			row.Selected = row.Focused = true; row.EnsureVisible();
			return;
		}
		// Only the words change here, and only where they differ, so a screen reader isn't
		// told about rows that stayed the same.
		for (var i = 0; i < all.Count; i++) {
			var line = Line(all[i]);
			if (_list.Items[i].Text != line) _list.Items[i].Text = line;
		}
	}

	void CloseSelected() {
		var one = Selected;
		if (one == null) { _say("No ports are open here."); return; }
		// The index is taken before the close, because the row goes away with the rebuild. Say
		// rows 0 to 3 are shown and row 3 is closed: Fill lands on Math.Min(3, 2), the new last
		// row.
		var at = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : (_list.FocusedItem?.Index ?? 0);
		var said = _close(one);
		// The rows first, with the next one or the nothing-is-open one in its place, then the message.
		Fill(landAt: at);
		_say(said);
	}
}
