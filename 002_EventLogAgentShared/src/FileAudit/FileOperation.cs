namespace EventLogAgent.Shared.FileAudit;

/// <summary>
/// Types of file system operations monitored by the agent; use directory variants for folder-level operations.
/// </summary>
public enum FileOperation
{
    /// <summary>File creation.</summary>
    Create = 0,
    /// <summary>Content write to existing file.</summary>
    Modify = 1,
    /// <summary>File deletion.</summary>
    Delete = 2,
    /// <summary>File rename or move within monitored paths.</summary>
    Rename = 3,
    /// <summary>File read access.</summary>
    Read = 4,
    /// <summary>File permission / ACL change.</summary>
    FilePermissionChange = 5,
    /// <summary>Take ownership of a file.</summary>
    TakeOwnership = 6,
    /// <summary>Directory creation.</summary>
    CreateDirectory = 7,
    /// <summary>Directory deletion.</summary>
    DeleteDirectory = 8,
    /// <summary>Directory rename or move.</summary>
    RenameDirectory = 9,
    /// <summary>Directory metadata write (e.g. attributes).</summary>
    ModifyDirectory = 10,
    /// <summary>Folder permission or ACL change.</summary>
    FolderPermissionChange = 11,
    /// <summary>Read attempt that failed due to access denied.</summary>
    ReadDenied = 12,
    /// <summary>Write attempt that failed due to access denied.</summary>
    WriteDenied = 13,
    /// <summary>Delete attempt that failed due to access denied.</summary>
    DeleteDenied = 14,
}
