using System.Text.Json;
using ZaldaRen.Semantic;
using ZaldaRen.Semantic.Runtime;
using ZaldaRen.Semantic.Profiles;
using ScoringCalibrationSnapshot = ZaldaRen.Semantic.Runtime.ScoringCalibrationSnapshot;
using ZaldaRen.SetupReasoning;
using ZaldaRen.ReadingFacts;
using EntityCommitGroup = ZaldaRen.SetupReasoning.EntityCommitGroup;
using RepeatedBlockCountConstraint = ZaldaRen.SetupReasoning.RepeatedBlockCountConstraint;
using SetupReasoningPlanner = ZaldaRen.SetupReasoning.Planner;
using SetupReasoningObservation = ZaldaRen.SetupReasoning.Observation;
using SetupReasoningResult = ZaldaRen.SetupReasoning.PlannerResult;
using SetupReasoningOutcome = ZaldaRen.SetupReasoning.PlannerOutcome;
using SetupReasoningEquation = ZaldaRen.SetupReasoning.EnrollmentEquation;
using SetupReasoningFactKind = ZaldaRen.SetupReasoning.ReadingFactKind;
using ZaldaRen.DocumentEngine.Comparison;
using ZaldaRen.DocumentEngine;
using FileReadingSupport = ZaldaRen.DocumentEngine.Comparison.FileReadingSupport;
using RuntimeContracts = ZaldaRen.Semantic.Runtime.RuntimeContracts;
using RuntimeSourceFile = ZaldaRen.Semantic.Runtime.RuntimeSourceFile;
using ZaldaRen.Contracts;
using ZaldaRen.Semantic.JsonSignalStore;
using ZaldaRen.Semantic.FileSource;
using ZaldaRen.SemanticReader;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.DocumentEngine.Core;
namespace ZaldaRen.DocumentEngine;
sealed partial class DocumentPipeline : IDisposable
{
    internal sealed partial record FocusedTwoPageOneGapRowIdentityProof(
        int PhysicalRowNumber,
        int PageNumber,
        int PageRowNumber,
        int? OriginalIndex,
        string SemanticDescription,
        string PageWideDescription,
        string SemanticKey,
        string PageWideKey,
        bool Proved);
}
