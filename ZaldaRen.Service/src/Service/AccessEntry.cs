using System.Security.AccessControl;

namespace ZaldaRen.Service
{
    // One DACL entry on a secured directory: principal, rights, and whether the ACE
    // propagates to child folders and files.
    internal sealed record AccessEntry(string Identity, FileSystemRights Rights,
                                       AppliesTo Applies = AppliesTo.ThisFolderSubfoldersAndFiles);
}
