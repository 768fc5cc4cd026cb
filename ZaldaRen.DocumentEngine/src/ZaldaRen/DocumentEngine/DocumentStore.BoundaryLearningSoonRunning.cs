namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Whether a Learning-Soon boundary pass holds its turn now. A pass that trains holds the run
    /// gate, so a gate that cannot be taken at once counts as running.
    /// </summary>
    internal bool BoundaryLearningSoonRunning
    {
        get
        {
            if (!Monitor.TryEnter(_boundaryLearningRunGate)) return true;
            try { return _boundaryLearningRun is not null; }
            finally { Monitor.Exit(_boundaryLearningRunGate); }
        }
    }
}
