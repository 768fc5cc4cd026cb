namespace ZaldaRen.Updater;

/// <summary>What a signature check said of a file; <c>Detail</c> is what an operator is shown.</summary>
/// <param name="Chain">Certificate thumbprints of the signing chain.</param>
/// <param name="Ekus">Enhanced-key-usage OIDs in the chain.</param>
internal sealed record SignatureVerdict(
    bool Valid,
    string? Publisher,
    string Detail,
    IReadOnlyList<string>? Chain = null,
    IReadOnlyList<string>? Ekus = null);
