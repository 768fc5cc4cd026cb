namespace ZaldaRen.Updater;

/// <summary>One file of a release, as the release's own inventory names it.</summary>
/// <param name="Path">Where the file belongs, relative to the application folder, with <c>/</c> separators.</param>
/// <param name="Size">The file's size in bytes.</param>
/// <param name="Sha256">The file's SHA-256, hex (verification aids, not a signature).</param>
internal sealed record ReleaseFile(string Path, long Size, string Sha256);
