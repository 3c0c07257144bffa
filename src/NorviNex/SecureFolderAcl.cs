using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace NorviNex;

/// <summary>
/// An ACL probe that grants nothing — for platforms without ACLs (so the class compiles
/// everywhere, and the non-Windows path fails fast).
/// </summary>
public sealed class DenyAclProbe : IAclProbe
{
    public void SecureRoot(string root, long epochMs) => throw new IOException("no ACL support");
    public void SecureSub(string dir) => throw new IOException("no ACL support");
    public AclVerdict CheckFolder(string dir) => AclVerdict.Fail("no ACL support");
    public Stream OpenRead(string path, out AclVerdict verdict)
    {
        verdict = AclVerdict.Fail("no ACL support");
        // Returns no stream, so callers must check the verdict before they touch the stream.
        return null!;
    }
}

/// <summary>
/// Windows dump-folder ACLs.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAclProbe : IAclProbe
{
    // The well-known SIDs, as SID objects — never as localised account names.
    private static readonly SecurityIdentifier System_ =
        new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Admins =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier Users =
        new(WellKnownSidType.BuiltinUsersSid, null);

    private const uint GenericRead = 0x80000000;
    private const uint ReadControl = 0x00020000;
    private const uint FileShareRead = 0x00000001;
    private const uint OpenExisting = 3;
    private const uint FileFlagOpenReparsePoint = 0x00200000;
    private const uint FileFlagSequentialScan = 0x08000000;
    private const uint FileAttributeReparsePoint = 0x00000400;

    /// <summary>
    /// Only System and Administrators are trusted. Users never are.
    /// </summary>
    private static bool Trusted(SecurityIdentifier? s) =>
        s != null && (s.Equals(System_) || s.Equals(Admins));

    /// <summary>Refuse to touch an existing root with a reparse point.</summary>
    /// <exception cref="InvalidOperationException">when the root already is a reparse point.</exception>
    private static void NoReparse(string dir) => NorviNex.Smart.DumpFolder.CheckNoReparse(dir);

    private static DirectorySecurity RootDacl()
    {
        var sec = new DirectorySecurity();
        // Protected with preserveInheritance false, so ACEs from the parent are dropped and only
        // the rules added below apply.
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        sec.AddAccessRule(new FileSystemAccessRule(System_, FileSystemRights.FullControl,
            inherit, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(Admins, FileSystemRights.FullControl,
            inherit, PropagationFlags.None, AccessControlType.Allow));
        // Users read + traverse only.
        sec.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute,
            inherit, PropagationFlags.None, AccessControlType.Allow));
        return sec;
    }

    /// <summary>
    /// No Users rule here, and protection blocks inheriting the root's rule, so ordinary users get
    /// no access to subfolders.
    /// </summary>
    private static DirectorySecurity SubDacl()
    {
        var sec = new DirectorySecurity();
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        sec.AddAccessRule(new FileSystemAccessRule(System_, FileSystemRights.FullControl,
            inherit, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(Admins, FileSystemRights.FullControl,
            inherit, PropagationFlags.None, AccessControlType.Allow));
        return sec;
    }

    public void SecureRoot(string root, long epochMs)
    {
        root = Path.GetFullPath(root);
        // A reparse point on the parent or the root would make the SetAccessControl below
        // push a trusted DACL onto whatever it points at.
        var parent = Path.GetDirectoryName(root);
        // The parent is empty for a drive root, which has nothing above it to check.
        if (!string.IsNullOrEmpty(parent)) NoReparse(parent);
        var info = new DirectoryInfo(root);
        if (info.Exists)
        {
            NoReparse(root);
            // An existing root may have been planted. The test is OWNERSHIP, not the DACL.
            var owner = info.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (!Trusted(owner))
            {
                // Rename, never delete: moving the whole tree also takes the files already
                // inside it. The timestamp comes from the caller.
                var aside = $"{root}.untrusted-{epochMs}";
                // Directory.Move throws if a folder named aside already exists. In that case the
                // untrusted root is left where it is.
                Directory.Move(root, aside);
                Log.Warn($"Boot: {root} was owned by {owner?.Value ?? "nobody"} — renamed to {aside} and recreated");
                info = new DirectoryInfo(root);
            }
        }
        if (!info.Exists) info.Create(RootDacl());
        else info.SetAccessControl(RootDacl());
        // Checked again after the create or ACL change, because the root could have been replaced
        // by a reparse point in between.
        NoReparse(root);
    }

    public void SecureSub(string dir)
    {
        dir = Path.GetFullPath(dir);
        NoReparse(Path.GetDirectoryName(dir)!);
        var info = new DirectoryInfo(dir);
        if (info.Exists)
        {
            NoReparse(dir);
            var owner = info.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            // Unlike the root, a subfolder with a foreign owner is refused rather than moved
            // aside.
            if (!Trusted(owner)) throw new IOException(dir + " is owned by " + (owner?.Value ?? "nobody"));
            info.SetAccessControl(SubDacl());
        }
        else info.Create(SubDacl());
        NoReparse(dir);
    }

    // A write ACE for anyone but System/Administrators, owner not one of them, or a reparse
    // point — swappable. ReadAndExecute is reads, so it passes.
    public AclVerdict CheckFolder(string dir)
    {
        try
        {
            // The folder is enumerated, so an attached reparse point must fail closed here too.
            NoReparse(dir);
            var info = new DirectoryInfo(Path.GetFullPath(dir));
            if (!info.Exists) return AclVerdict.Fail("missing");
            var sec = info.GetAccessControl();
            return Judge(
                sec.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier,
                sec.GetAccessRules(includeExplicit: true, includeInherited: true,
                    targetType: typeof(SecurityIdentifier)));
        }
        catch (Exception e) { return AclVerdict.Fail(e.Message); }
    }

    // Owner System/Administrators, and no write ACE for anyone else.
    // DeleteSubdirectoriesAndFiles and the rest are included too: holding them on a file
    // is enough to replace it.
    private static AclVerdict Judge(SecurityIdentifier? owner, AuthorizationRuleCollection rules)
    {
        if (!Trusted(owner)) return AclVerdict.Fail("owner " + (owner?.Value ?? "none"));
        foreach (FileSystemAccessRule rule in rules)
        {
            // Deny ACEs are skipped: only Allow rules can grant a write right.
            if (rule.AccessControlType != AccessControlType.Allow) continue;
            var who = rule.IdentityReference as SecurityIdentifier;
            // An identity that is not a SecurityIdentifier is never treated as trusted, so its
            // rights are still checked.
            if (who != null && Trusted(who)) continue;
            // Composite rights such as Modify or FullControl contain these bits, so they fail.
            // ReadAndExecute shares none of them, so a Users read ACE passes.
            if ((rule.FileSystemRights
                    & (FileSystemRights.CreateFiles | FileSystemRights.AppendData
                       | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles
                       | FileSystemRights.WriteAttributes | FileSystemRights.Delete
                       | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0)
                return AclVerdict.Fail("write ACE for " + rule.IdentityReference.Value);
        }
        return AclVerdict.Pass;
    }

    public Stream OpenRead(string path, out AclVerdict verdict)
    {
        verdict = AclVerdict.Pass;
        // A missing candidate is an expected outcome, not a probe failure.
        if (!File.Exists(path)) return null!;

        // FILE_FLAG_OPEN_REPARSE_POINT: if the path is a symlink, open the link itself rather
        // than its target.
        // Read-only sharing rejects every attempt to WRITE the file while it is open.
        var handle = CreateFileW(path, GenericRead | ReadControl,
            FileShareRead, nint.Zero, OpenExisting,
            FileFlagOpenReparsePoint | FileFlagSequentialScan, nint.Zero);
        if (handle.IsInvalid)
            throw new IOException($"open {path} failed ({Marshal.GetLastWin32Error()})");

        // From here on, disposing the stream closes the handle. Failure verdicts below still
        // return the open stream, which the caller must dispose.
        var stream = new FileStream(handle, System.IO.FileAccess.Read);   // owns and closes it
        try
        {
            if (!GetFileInformationByHandle(handle, out var fi))
            {
                verdict = AclVerdict.Fail("file info");
                return stream;
            }
            // The file was opened with the flag that does not follow reparse points, so the handle
            // refers to the link itself, and this attribute shows it.
            if ((fi.FileAttributes & FileAttributeReparsePoint) != 0)
            {
                verdict = AclVerdict.Fail("reparse point");
                return stream;
            }
            // A hard link gives the file a second name that cleanup could strand.
            if (fi.NumberOfLinks > 1u)
            {
                verdict = AclVerdict.Fail("hard links");
                return stream;
            }
            // Ownership and ACL through the handle the dump is read from, so there is no
            // check-then-open window left in which the bytes could be swapped.
            var sec = stream.GetAccessControl();
            verdict = Judge(
                sec.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier,
                sec.GetAccessRules(includeExplicit: true, includeInherited: true,
                    targetType: typeof(SecurityIdentifier)));
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    // --- native calls: open without following reparse points, and read attributes and links ---
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh, FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh, FileIndexLow;
    }
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint sa,
        uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle h, out ByHandleFileInformation info);
}
