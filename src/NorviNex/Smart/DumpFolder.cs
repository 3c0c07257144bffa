using System.Security.AccessControl;
using System.Security.Principal;

namespace NorviNex.Smart;

// Filesystem rules for the recorder's dump folder. The service runs as LocalSystem. NTFS ACLs and reparse
// points decide who may replace the folder's contents. Principals are well-known SIDs, because translated
// localized group names cannot match.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DumpFolder
{
    /// <summary>
    /// Walks from the full path up to the root and throws on the first component that exists and is
    /// a reparse point. Components that do not exist yet are skipped, so a path still to be created
    /// passes.
    /// </summary>
    public static void CheckNoReparse(string dir)
    {
        for (var d = new DirectoryInfo(Path.GetFullPath(dir)); d != null; d = d.Parent)
        {
            // Refresh forces a fresh attribute read at every level instead of relying on state
            // cached when the object was built.
            d.Refresh();
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("recorder dump refused: " + d.FullName + " is a reparse point");
        }
    }

    public static DirectorySecurity Dacl()
    {
        var sec = new DirectorySecurity();
        sec.SetAccessRuleProtection(true, false); // disable inheritance, drop inherited rules
        const InheritanceFlags inh = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        void Allow(WellKnownSidType sid, FileSystemRights rights) => sec.AddAccessRule(
            new FileSystemAccessRule(new SecurityIdentifier(sid, null), rights, inh, PropagationFlags.None, AccessControlType.Allow));
        // Explicit protected DACL. A re-ACL replaces the whole security descriptor, so an inherited ACE the folder
        // carried from its parent would otherwise survive and keep part of the write ability. Users get read-only.
        Allow(WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl);
        Allow(WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl);
        Allow(WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute);
        return sec;
    }

    /// <summary>
    /// A null owner, one that could not be read as a SID, is never trusted.
    /// </summary>
    public static bool TrustedOwner(SecurityIdentifier? owner) => owner != null
        && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));

    // The recorder runs as LocalSystem, which owns anything it creates, so the folder must be owner-checked on the
    // way back in: otherwise a low-privilege user who pre-created it would own it. An owner that is neither SYSTEM
    // nor Administrators is not trusted: refuse, never re-adopt. A trusted-owner folder is explicitly re-ACLed,
    // so every attempt that adopts an existing folder ends in the same known-good state.
    public static void PrepareSecure(string dir)
    {
        var full = Path.GetFullPath(dir);
        var parent = Path.GetDirectoryName(full);
        // The parent is checked both before and after CreateDirectory, so a reparse point present
        // on either side of the creation is refused.
        if (!string.IsNullOrEmpty(parent)) { CheckNoReparse(parent); Directory.CreateDirectory(parent); CheckNoReparse(parent); }
        var info = new DirectoryInfo(full);
        var dacl = Dacl();
        // A new folder gets the protected DACL at creation, so it never exists with inherited
        // rules.
        if (!info.Exists) info.Create(dacl);
        else
        {
            CheckNoReparse(full);
            // The owner is read as a SID rather than an account name, so it compares against
            // well-known SIDs.
            var owner = info.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (!TrustedOwner(owner))
                throw new IOException($"recorder dump refused: {full} is owned by {owner?.Value ?? "nobody"}, not SYSTEM / Administrators");
            info.SetAccessControl(dacl);
        }
        // Final check on the folder itself, after it was created or re-ACLed.
        CheckNoReparse(full);
    }
}
