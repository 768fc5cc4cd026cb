namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One drafted type's leave-one-out accuracy — how many times the learner, asked
/// about each class in a book of examples whose answers it was not shown, turned
/// out to be right.
///
/// <para>Answered is every graded case the learner was asked about; Right the ones
/// it matched. A wrong case and a declined one are both not-Right — declining a
/// confident wrong answer was the failure mode this layer exists to remove, so both
/// count against the read.</para>
///
/// <para>Precision and recall come from the same cases read the other way round — so
/// the class's own examples name what it also claimed wrongly (the forms others are
/// filed under). <c>null</c> where the denominator is nought.</para>
/// </summary>
public sealed record TypeLearnerAccuracy(
    string Type,
    int Answered,
    int Right,
    int Declined,
    int Claimed,
    double? Precision,
    double? Recall);
