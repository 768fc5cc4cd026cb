namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>Where journalled captures keep their files, per job and acquisition: under the data root.</summary>
    internal string ArchiveJobStorageRoot => Path.Combine(
        ZaldaRenPaths.ConfiguredOrDesktopDataRoot(string.IsNullOrWhiteSpace(_dataRoot) ? null : _dataRoot), "archive");
}
