namespace ZaldaRen.Updater;

/// <summary>
/// Checks the signature on a file.
/// </summary>
internal interface ISignatureChecker
{
    /// <summary>
    /// Callers act on the verdict for the file at this path.
    /// </summary>
    SignatureVerdict Check(string path);
}
