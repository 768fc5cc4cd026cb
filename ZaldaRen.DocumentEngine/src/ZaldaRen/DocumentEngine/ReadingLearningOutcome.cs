
/*
 * Result of a reading-learning attempt: whether it applied, a summary, and optional comparison
 * details.
 */
namespace ZaldaRen.DocumentEngine
{
    internal sealed record ReadingLearningOutcome(bool Applied, string Summary, bool OperationalFailure = false)
    {
        public LearningAttemptComparison? Comparison { get; init; }
        public bool Measured { get; init; } = true;
        public int MissingOriginals { get; init; }
    }
}
