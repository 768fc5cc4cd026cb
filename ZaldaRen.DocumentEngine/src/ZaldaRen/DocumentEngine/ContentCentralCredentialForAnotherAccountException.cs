/*
 * Exception with one fixed message, also kept as a constant, for a key entered under another
 * Windows user.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed class ContentCentralCredentialForAnotherAccountException : Exception
{
    internal const string Sentence = "The Content Central key for this job was entered for another Windows user; enter it again from this computer's ZaldaRen window.";

    public ContentCentralCredentialForAnotherAccountException() : base(Sentence)
    {
    }
}
