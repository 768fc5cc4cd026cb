namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One file's reading ability. Current files carry their learning; an older
/// version is named so learning can carry forward by position, and anything
/// else is recognised and skipped.
/// </summary>
/// <param name="Version">The file's format version.</param>
/// <param name="Stamp">The file's stamp.</param>
/// <param name="Answers">Recorded rounds.</param>
/// <param name="Earned">Its earned learning, absent on an older version.</param>
/// <param name="Readable">Whether learning may read it now.</param>
internal sealed record CaseFileHeader(
    int Version,
    string Stamp,
    int Answers,
    CaseRouteEarned? Earned,
    bool Readable)
{
    /// <summary>True when the file is of the current format version.</summary>
    public bool Current => Version == 7;
}
