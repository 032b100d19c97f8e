using System.Runtime.InteropServices;

namespace ValdaLia;

// What Windows tells about the screen the user is at, for the host's side.
internal static class NativeService
{
	// Whether the desktop taking input is a secure one (the sign-in or lock screen, or an
	// administrator prompt) rather than the user's "Default"; null when it cannot be told, as
	// off Windows.
	public static bool? InputDesktopIsSecure()
	{
		if (!OperatingSystem.IsWindows()) return null;
		var desktop = OpenInputDesktop(0, false, 0x0001 /* DESKTOP_READOBJECTS */);
		if (desktop == 0)
		{
			// A user's own program may always open the user's Default desktop, so being denied the
			// input desktop means it is one only the system may open.
			return Marshal.GetLastWin32Error() == 5 /* ERROR_ACCESS_DENIED */ ? true : null;
		}
		try
		{
			var name = new char[256];
			return GetUserObjectInformation(desktop, 2 /* UOI_NAME */, name, name.Length * sizeof(char), out _)
				? !new string(name).TrimEnd('\0').Equals("Default", StringComparison.OrdinalIgnoreCase)
				: null;
		}
		finally { CloseDesktop(desktop); }
	}

	[DllImport("user32.dll", SetLastError = true)]
	static extern nint OpenInputDesktop(int flags, bool inherit, int access);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool GetUserObjectInformation(nint handle, int index, char[] info, int length, out int needed);

	[DllImport("user32.dll")]
	static extern bool CloseDesktop(nint desktop);

	// Readings of InputDesktopIsSecure, taken in turn, settled: a change counts once the same
	// reading has come twice running (a switch of desktops can read either way for a moment),
	// and a reading that cannot tell changes nothing.
	internal sealed class SecureScreenSettle
	{
		bool? _settled, _seen;

		// The settled state when this reading changes it, otherwise null.
		public bool? Next(bool? reading)
		{
			if (reading is not bool now) return null;
			if (now == _settled) { _seen = null; return null; }
			if (_seen != now) { _seen = now; return null; }
			_seen = null;
			_settled = now;
			return now;
		}
	}
}
