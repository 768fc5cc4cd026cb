namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// The reasoning device could not be borrowed for this turn. It says whether this engine's own
    /// card lanes were stopped on the way, so a caller can tell a busy machine from lanes it freed.
    /// </summary>
    internal sealed class ReasonerDeviceBusyException(bool ownCardLanesStopped)
        : InvalidOperationException(ownCardLanesStopped
            ? "The reasoning device is busy; this engine's card lanes were stopped while asking for it."
            : "The reasoning device is busy.")
    {
        internal bool OwnCardLanesStopped { get; } = ownCardLanesStopped;
    }
}
