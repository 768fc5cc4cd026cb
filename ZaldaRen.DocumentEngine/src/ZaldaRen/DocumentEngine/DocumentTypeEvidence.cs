using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine
{
    /// <summary>
    /// One stored example: the model's verdict on a document (predicted type and
    /// confidence), the type the document was verified to be, the source and time of
    /// that verification, and the document's serialized features (<see cref="FeaturesJson"/>).
    /// </summary>
    public sealed record DocumentTypeExample(
        string BatchId,
        string DocumentId,
        string PredictedType,
        double PredictedConfidence,
        string VerifiedType,
        string VerificationSource,
        DateTimeOffset? VerifiedAt,
        string FeaturesJson);

    /// <summary>
    /// A suggested document type with its confidence, the number of supporting
    /// examples, the cues that matched and the reason for the suggestion.
    /// </summary>
    public sealed record DocumentTypeSuggestion(
        string SuggestedType,
        double Confidence,
        int SupportingExamples,
        IReadOnlyList<string> MatchingCues,
        string Reason);

    /// <summary>
    /// One replayed teaching decision: the document and its kind, the number of examples
    /// of that kind before this answer, what the learner said, the learner's and the
    /// model's verdicts, the verification source and when the answer was given.
    /// </summary>
    public sealed record TeachingReplayStep(
        int Step,
        string DocumentId,
        string Kind,
        int KindExamplesBefore,
        string LearnerSaid,
        string LearnerVerdict,
        string ModelVerdict,
        string VerificationSource,
        DateTimeOffset AnsweredAt);

    /// <summary>
    /// The teaching-curve summary for one kind: answer counts, the quorum needed and
    /// whether it was reached, the first step the learner was right, and the learner's
    /// and model's tallies.
    /// </summary>
    public sealed record TeachingReplayKind(
        string Kind,
        int Answers,
        int TermedAnswers,
        int QuorumNeeded,
        bool ReachedQuorum,
        int? FirstLearnerRightStep,
        int LearnerRight,
        int LearnerWrong,
        int LearnerDeclined,
        int ModelRight);
}
