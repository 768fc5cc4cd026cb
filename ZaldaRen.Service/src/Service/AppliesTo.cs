using System.Security.Principal;

namespace ZaldaRen.Service;

/// <summary>
/// Which part of a folder tree an access entry applies to.
/// </summary>
internal enum AppliesTo
{
    /// <summary>
    /// The default entry covers the whole tree.
    /// </summary>
    ThisFolderSubfoldersAndFiles,
    ThisFolderOnly,
    FilesInThisFolderOnly,
    SubfoldersAndFilesOnly,
}
