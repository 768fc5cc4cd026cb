namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A saved import whose original files are no longer on this computer: the batch, how many
/// confirmed documents it held, and the reason shown for it.
/// </summary>
internal sealed class RetainedOriginalMissingException(string batchId, int confirmed, string message)
    : Exception(message)
{
    public string BatchId { get; } = batchId;
    public int Confirmed { get; } = confirmed;
}
