/*
 * Exception type that FieldReaderProblem.Of recognises as a missing field reader.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed class FieldReaderMissingException : InvalidOperationException
{
    public FieldReaderMissingException(string message) : base(message)
    {
    }
}
