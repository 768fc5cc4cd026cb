/*
 * Declares a check of the item at a path, answering with a SignatureVerdict.
 */
namespace ZaldaRen.Updater;

internal interface ISignatureChecker
{
    SignatureVerdict Check(string path);
}
