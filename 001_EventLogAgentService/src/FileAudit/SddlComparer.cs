/*
 * Finds which access-control entries were added or removed between two SDDL security descriptors.
 * Compare parses both descriptors, and ExtractAces turns each discretionary ACL into a set of text
 * lines built with ResolveSid and FormatPermissions. Set differences between those lines give the
 * result, so two entries match only when their formatted text is identical.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace EventLogAgent.Service.FileAudit;

public static class SddlComparer
{
    // Mapping of FileSystemRights flags to human-readable names
    private static readonly Dictionary<FileSystemRights, string> RightsMappings = new()
    {
        { FileSystemRights.ListDirectory, "ReadData" }, // ListDirectory/ReadData alias
        { FileSystemRights.CreateFiles, "WriteData" },  // CreateFiles/WriteData alias
        { FileSystemRights.AppendData, "AppendData" },
        { FileSystemRights.ReadExtendedAttributes, "ReadExtendedAttributes" },
        { FileSystemRights.WriteExtendedAttributes, "WriteExtendedAttributes" },
        { FileSystemRights.ExecuteFile, "ExecuteFile" },
        { FileSystemRights.DeleteSubdirectoriesAndFiles, "DeleteSubdirectoriesAndFiles" },
        { FileSystemRights.ReadAttributes, "ReadAttributes" },
        { FileSystemRights.WriteAttributes, "WriteAttributes" },
        { FileSystemRights.Delete, "Delete" },
        { FileSystemRights.ReadPermissions, "ReadPermissions" },
        { FileSystemRights.ChangePermissions, "ChangePermissions" },
        { FileSystemRights.TakeOwnership, "TakeOwnership" },
        { FileSystemRights.Synchronize, "Synchronize" }
    };

    public static AclDiffResult Compare(string oldSddl, string newSddl)
    {
        // Any exception from parsing or extraction returns an AclDiffResult with no lists set
        // here, instead of propagating.
        try
        {
            var oldDescriptor = new RawSecurityDescriptor(oldSddl);
            var newDescriptor = new RawSecurityDescriptor(newSddl);

            var oldAces = ExtractAces(oldDescriptor.DiscretionaryAcl);
            var newAces = ExtractAces(newDescriptor.DiscretionaryAcl);

            // A changed entry, such as new rights for the same account, shows as one removed line
            // plus one added line.
            var added = newAces.Except(oldAces).ToList();
            var removed = oldAces.Except(newAces).ToList();

            return new AclDiffResult { Added = added, Removed = removed };
        }
        catch (Exception)
        {
            // If SDDL is malformed, return empty diff (fallback behavior)
            return new AclDiffResult();
        }
    }

    private static HashSet<string> ExtractAces(RawAcl? acl)
    {
        var set = new HashSet<string>();
        // A descriptor without a DACL gives an empty set, so every entry on the other side counts
        // as added or removed.
        if (acl == null) return set;

        var enumerator = acl.GetEnumerator();
        while (enumerator.MoveNext())
        {
            GenericAce ace = enumerator.Current;
            // Only CommonAce entries are kept; other ACE kinds are skipped, and identical lines
            // collapse into one set entry.
            if (ace is CommonAce commonAce)
            {
                SecurityIdentifier sid = commonAce.SecurityIdentifier;
                string username = ResolveSid(sid);
                string perms = FormatPermissions(commonAce.AccessMask);
                string entry = $"{username}: {commonAce.AceType}: {perms}";
                set.Add(entry);
            }
        }
        return set;
    }

    private static string FormatPermissions(int accessMask)
    {
        var rights = (FileSystemRights)accessMask;
        var matched = new List<string>();
        
        foreach (var kvp in RightsMappings)
        {
            // Example: mask 0x5 matches ReadData (0x1) and AppendData (0x4).
            if ((rights & kvp.Key) == kvp.Key)
            {
                matched.Add(kvp.Value);
            }
        }
        
        // A mask with no mapped bits prints as hex, e.g. 0 becomes "0x0".
        if (!matched.Any()) return $"0x{accessMask:X}";
        return string.Join(", ", matched);
    }

    private static string ResolveSid(SecurityIdentifier sid)
    {
        try
        {
            return sid.Translate(typeof(NTAccount)).ToString();
        }
        catch
        {
            // Return SID string if it cannot be resolved
            return sid.Value;
        }
    }
}
