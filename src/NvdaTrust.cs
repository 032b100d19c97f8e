using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ValdaLia;

// Whether an NVDA this Melvofen can hand the helper add-on to is a genuine one.
internal static class NvdaTrust
{
	// WinTrust's WINTRUST_DATA.
	[StructLayout(LayoutKind.Sequential)]
	private struct WINTRUST_DATA { public int cbStruct; public nint pPolicyCallbackData, pSIPClientData;
		public int dwUIChoice, fdwRevocationChecks, dwUnionChoice; public nint pFile;
		public int dwStateAction; public nint hWVTStateData, pwszURLReference; public int dwProvFlags, dwUIContext; public nint pSignatureSettings; }

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct WINTRUST_FILE_INFO { public int cbStruct; public string pcwszFilePath; public nint hFile, pgKnownSubject; }

	[DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
	private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

	// An nvda.exe in NVDA's Program Files folder, or one signed by NV Access.
	internal static bool IsTrustedNvda(string exe) => TrustedNvdaPath(exe, SignedByNvAccess);

	// The signature check is passed in, so the path rules can be tested without WinTrust.
	internal static bool TrustedNvdaPath(string exe, Func<string, bool> signedByNvAccess)
	{
		// The folder is compared as text, not resolved, so a relative path or one holding ".." is
		// refused outright. That includes a name that merely contains two dots.
		if (!Path.IsPathFullyQualified(exe) || exe.Contains("..", StringComparison.Ordinal))
			return false;
		if (!Path.GetFileName(exe).Equals("nvda.exe", StringComparison.OrdinalIgnoreCase))
			return false;

		// An installation in Program Files can only be replaced by an administrator, so its
		// folder is enough. Both Program Files folders are checked.
		var folder = Path.GetDirectoryName(exe) ?? "";
		foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
		{
			var root = Environment.GetFolderPath(special);
			// A folder the system does not report comes back empty and is skipped. Only nvda.exe
			// sitting directly in NVDA's folder matches, not one in a subfolder.
			if (root.Length is > 0 && folder.Equals(Path.Combine(root, "NVDA"), StringComparison.OrdinalIgnoreCase))
				return true;
		}

		// Anywhere else, only the signature decides.
		return signedByNvAccess(exe);
	}

	// WinVerifyTrust checks the file's signature, then the signer must be NV Access Limited.
	internal static bool SignedByNvAccess(string path)
	{
		try
		{
			var file = new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
			var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
			try
			{
				// This copies the struct to unmanaged memory, path string included, for
				// WINTRUST_DATA to point at. DestroyStructure below frees that copied string.
				Marshal.StructureToPtr(file, filePtr, false);
				var data = new WINTRUST_DATA
				{
					cbStruct = Marshal.SizeOf<WINTRUST_DATA>(),
					dwUIChoice = 2, // WTD_UI_NONE
					fdwRevocationChecks = 0, // WTD_REVOKE_NONE
					dwUnionChoice = 1, // WTD_CHOICE_FILE
					pFile = filePtr,
					dwStateAction = 1, // WTD_STATEACTION_VERIFY
					dwProvFlags = 0x1010, // WTD_NO_POLICY_USAGE_FLAG | WTD_SAFER_FLAG
				};
		var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
				// -1 means no parent window. Status 0 means the signature checked out.
				var status = WinVerifyTrust(-1, ref action, ref data);

				data.dwStateAction = 2; // WTD_STATEACTION_CLOSE, whatever the outcome
				// This releases the state the verify call kept.
				WinVerifyTrust(-1, ref action, ref data);
				Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);

				if (status != 0)
					return false;
			}
			finally { Marshal.FreeHGlobal(filePtr); }

			// WinVerifyTrust accepts any valid signature, so the signer's name must still match
			// exactly.
			using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
			return cert.GetNameInfo(X509NameType.SimpleName, false) == "NV Access Limited";
		}
		catch
		{
			// An unreadable or unsigned file throws here, and counts as untrusted.
			return false;
		}
	}
}
