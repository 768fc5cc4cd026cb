namespace ZaldaRen.DocumentEngine;

/// <summary>Work refused while finite folder OCR preparation owns the reader capacity.</summary>
internal sealed class EngineBusyRefusalException : InvalidOperationException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EngineBusyRefusalException"/> class.
    /// </summary>
    public EngineBusyRefusalException()
        : base(
            "Finite folder OCR preparation owns the reader capacity. " +
            "Retry this work after preparation finishes.")
    {
    }
}
