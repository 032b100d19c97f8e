using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ValdaLia;

// The Windows service's side as the program sees it: whether it is installed, its exe, and its
// settings. The service lets in whoever knows its password, so it takes its settings only from a
// file that ordinary users cannot change.
internal static class ServiceHost
{
    // Relay is a relay target as Relay.Parse reads it ("name@relay:port"), or "" for none.
    internal sealed record Config(int Port = 47120, string Password = "", string? ListenPassword = null, string? Relay = "");

    const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\Melvofen";

    public static Config? LoadConfig()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melvofen", "service.json");
        try
        {
            if (!File.Exists(path) || !ProtectedFromUsers(path)) return null;
            var config = JsonSerializer.Deserialize<Config>(File.ReadAllBytes(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return config is { Password: not null } ? config : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static bool IsInstalled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var key = Registry.LocalMachine.OpenSubKey(ServiceKey);
        return key != null;
    }

    // ImagePath is a command line: the exe is the quoted part, or, unquoted (spaces and all), up to
    // ".exe" and the arguments after it.
    public static string? ServiceExe()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.OpenSubKey(ServiceKey);
        if (key?.GetValue("ImagePath") is not string image || image.Trim().Length == 0) return null;
        image = image.Trim();
        if (image.StartsWith('"')) return image[1..].Split('"')[0];
        var exe = Regex.Match(image, @"^.*?\.exe(?=\s|$)", RegexOptions.IgnoreCase);
        return exe.Success ? exe.Value : image.Split(' ')[0];
    }

    // Whether ordinary users cannot change this file. Anything that cannot be told counts as no.
    public static bool ProtectedFromUsers(string path)
    {
        try { return OperatingSystem.IsWindows() ? WindowsProtected(Path.GetFullPath(path)) : UnixProtected(path); }
        catch { return false; }
    }

    // S-1-5-80-... is the TrustedInstaller service, the owner of Windows' own files.
    static bool Trusted(IdentityReference? who) => who is SecurityIdentifier sid &&
        (sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
         || sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    const FileSystemRights Changes = FileSystemRights.Write | FileSystemRights.Delete | FileSystemRights.ChangePermissions
        | FileSystemRights.TakeOwnership | (FileSystemRights)0x50000000; // GENERIC_ALL, GENERIC_WRITE

    static bool WindowsProtected(string path)
    {
        string[] folders = [Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)];
        if (!folders.Any(f => f.Length > 0 && path.StartsWith(Path.TrimEndingDirectorySeparator(f) + "\\", StringComparison.OrdinalIgnoreCase)))
            return false;
        var acl = new FileInfo(path).GetAccessControl();
        // The owner may always rewrite the rules: a user who wrote the file and then took their own
        // rule off it could still change it.
        if (!Trusted(acl.GetOwner(typeof(SecurityIdentifier)))) return false;
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & Changes) != 0 && !Trusted(rule.IdentityReference))
                return false;
        return true;
    }

    // The file and every folder above it, links resolved, owned by root and writable by no one else:
    // a folder anyone may write to (as /tmp) lets its files be swapped.
    static bool UnixProtected(string path)
    {
        IntPtr resolved = realpath(path, IntPtr.Zero);
        if (resolved == IntPtr.Zero) return false;
        string? p = Marshal.PtrToStringUTF8(resolved);
        free(resolved);
        var stat = new byte[256];
        for (; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
        {
            // struct statx: stx_uid at byte 20, stx_mode at 28; the same on every Linux.
            if (statx(-100 /* AT_FDCWD */, p, 0, 0x2 | 0x8 /* STATX_MODE | STATX_UID */, stat) != 0) return false;
            if (BitConverter.ToUInt32(stat, 20) != 0 || (BitConverter.ToUInt16(stat, 28) & 0b010_010 /* 022 */) != 0) return false;
        }
        return true;
    }

    [DllImport("libc")] static extern IntPtr realpath(string path, IntPtr resolved);
    [DllImport("libc")] static extern void free(IntPtr p);
    [DllImport("libc")] static extern int statx(int dirfd, string path, int flags, uint mask, byte[] buf);
}
