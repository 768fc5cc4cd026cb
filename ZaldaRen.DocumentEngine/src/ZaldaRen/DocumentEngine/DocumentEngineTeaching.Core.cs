using System.Collections.Generic;


namespace ZaldaRen.DocumentEngine
{
    /// <summary>
    /// The member-event count of each shape the replay is holding, and whether
    /// every shape it has seen is named by its members.
    /// </summary>
    public sealed record TeachingReplayShapes(
        IReadOnlyDictionary<string, int> MembersOfShapeHolding,
        bool EveryShapeNamedItsMembers);

    /// <summary>
    /// A capture's identifier together with its input files.
    /// </summary>
    public sealed record FiniteOcrCapture(string CaptureId, string[] Files);
}
