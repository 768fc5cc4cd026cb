namespace ZaldaRen.Updater;

/// <summary>
/// The outcome of verifying one file's signature, valid or not, together with
/// who signed it when the signature stands.
/// </summary>
/// <param name="Chain">
/// The certificate chain's thumbprints, the signer's certificate first, when a
/// chain was built; null from checkers that do not build one.
/// </param>
/// <param name="Ekus">
/// The signer's enhanced key usage object identifiers, when read.
/// </param>
internal sealed record SignatureVerdict(bool Valid, string? Publisher,
    string Detail,
    IReadOnlyList<string>? Chain = null,
    IReadOnlyList<string>? Ekus = null);
