namespace ValdaLia;

// The Melvofen Helper in one NVDA settings folder (Home): the version there, if any, and the one
// this Melvofen carries. NvdaFound: an NVDA uses this folder (it exists, or NVDA is running);
// NvdaRunning: a genuine NVDA runs in this session, so a change needs it restarted.
internal sealed record NvdaHelperState(string Home, string? Installed, string Carried, bool NvdaFound, bool NvdaRunning)
{
	public bool UpdateAvailable => Installed != null && NvdaHelper.CompareVersions(Installed, Carried) < 0;

	// Nothing is offered where there is no NVDA to take it.
	public NvdaHelperAction Offer =>
		!NvdaFound ? NvdaHelperAction.None
		: Installed == null ? NvdaHelperAction.Install
		: UpdateAvailable ? NvdaHelperAction.Update
		: NvdaHelperAction.Remove;
}
