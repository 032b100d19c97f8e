/*
 * Asks in a two-page dialog which port on the remote PC to reach, checks that something answers
 * there, and proposes a free port on this PC, returning both ports and the keep choice. The first
 * page rejects bad numbers and ports already open here, awaits the probe, and fills in the second
 * page's box. The second page checks that its port is still free. The local `remote` carries the
 * first page's port to the result.
 */
namespace ValdaLia;

/// <summary>
/// The port a user reaches on the other PC, and the one it opens at on this PC: typed in
/// rather than picked from a list, because what is wanted there is whatever they are running.
/// </summary>
internal static class TunnelWizard
{
    internal sealed record Answer(int RemotePort, int LocalPort, bool Keep);

    public static Answer? Run(IWin32Window owner, string pcName, bool saved,
        Func<int, Task<string?>> probe, Func<int, int?> already)
    {
        var (remoteLabel, remoteBox) = WizardForm.Field("&Port on the remote PC", "",
            help: "the number the program there listens on, for example 8888 for Resilio Sync's web page.");
        var localNote = WizardForm.Note("");
        var (localLabel, localBox) = WizardForm.Field("Port on &this PC", "",
            help: "where it opens here, as localhost and this number. Only this PC can use it.");
        var keep = new CheckBox { Text = "Open it a&gain each time I connect", AutoSize = true, Visible = saved };
        // Declared before the pages so their checks can call ShowStatus; it is assigned before the
        // dialog is shown.
        WizardForm? form = null;
        var remote = 0;

        var ask = new WizardForm.Page
        {
            Question = $"Which port on {pcName} do you want to reach?",
            Controls = [remoteLabel, remoteBox],
            Check = async () =>
            {
                if (Number(remoteBox.Text) is not { } p) return ("Type the port as a number from 1 to 65535.", false);
                if (already(p) is { } taken) return ($"Port {p} on {pcName} is already at localhost {taken}. File, Remote ports open on this PC lists it.", false);
                form!.ShowStatus($"Checking that something answers at port {p} there.", true);
                var problem = await probe(p);
                // Set even when the probe reports a problem, which is returned with true, unlike
                // the number errors, which return false.
                remote = p;
                // Example: if 8888 is taken here and 8889 is free, the box gets 8889 and the note
                // says so.
                var here = TunnelBook.FreeNear(p);
                localBox.Text = here.ToString();
                localNote.Text = here == p
                    ? $"Port {p} is free on this PC too, so it can be the same."
                    : $"Port {p} is already used on this PC, so the next free one, {here}, is filled in.";
                return problem is null
                    ? null
                    : ($"{problem}{(problem.StartsWith("Nothing") ? " The program there may not be running yet." : "")}", true);
            }
        };
        var place = new WizardForm.Page
        {
            Question = "Where should it open on this PC?",
            Controls = [localNote, localLabel, localBox, keep],
            Focus = () => localBox,
            NextText = () => "&Open it",
            Check = () =>
            {
                if (Number(localBox.Text) is not { } p)
                    return Task.FromResult<(string, bool)?>(("Type the port as a number from 1 to 65535.", false));
                // Checked again because the port may have been taken since the first page, or
                // typed by hand; the next free one replaces it, so pressing Open it again uses
                // that.
                if (!TunnelBook.LocalFree(p))
                {
                    var next = TunnelBook.FreeNear(p);
                    localBox.Text = next.ToString();
                    localBox.SelectAll();
                    return Task.FromResult<(string, bool)?>(($"Port {p} is already used on this PC. The next free one, {next}, is filled in now: press Open it to use it.", false));
                }
                return Task.FromResult<(string, bool)?>(null);
            }
        };
        form = new WizardForm("Reach a port on the remote PC", [ask, place]);
        using (form)
        {
            // Null on cancel, an unusable local number, or no remote port chosen.
            if (form.ShowDialog(owner) != DialogResult.OK || Number(localBox.Text) is not { } p || remote == 0) return null;
            return new Answer(remote, p, saved && keep.Checked);
        }
    }

    /// <summary>
    /// Trims before parsing: " 80 " gives 80, while "0" and "70000" give null.
    /// </summary>
    internal static int? Number(string text) => int.TryParse(text.Trim(), out var n) && n is >= 1 and <= 65535 ? n : null;
}
