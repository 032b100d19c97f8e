namespace ValdaLia;

// What every menu and window of Melvofen does alike for someone using a screen reader.
internal static class Menus
{
    // The control to be in when the window opens, once it is really there to take the focus.
    public static void FocusWhenShown(Form form, Func<Control> target) =>
        form.Shown += (_, _) => form.BeginInvoke(() => target().Focus());

    // A menu bar whose status lines (MenuStatus) are copied when chosen, each drop-down handled in
    // one place rather than by a handler on every line.
    public static void Attach(MenuStrip main)
    {
        foreach (var top in main.Items.OfType<ToolStripMenuItem>())
            top.DropDownItemClicked += (_, e) =>
            {
                if (e.ClickedItem?.Tag is not MenuStatus line) return;
                Clipboard.SetText(line.Text);
                Speech.Speak("Copied: " + line.Text, true);
            };
    }

    // Items taken off a menu still hold the window system's objects until they are disposed.
    public static void ClearAndDispose(ToolStripItemCollection items)
    {
        var all = items.Cast<ToolStripItem>().ToList();
        items.Clear();
        foreach (var item in all) item.Dispose();
    }
}

// One line of what Melvofen said, kept in a menu to be read again or copied.
internal sealed class MenuStatus(string text)
{
    public string Text { get; } = text;
    public ToolStripMenuItem Item => new(Text) { Tag = this };
}
