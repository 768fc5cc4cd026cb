namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The filing advisor could not make a field selection (the processor route's model was not
/// available for a decision); the message says why.
/// </summary>
internal sealed class FilingAdvisorSelectionException : InvalidOperationException
{
    public FilingAdvisorSelectionException(string message)
        : base(message)
    {
    }
}
