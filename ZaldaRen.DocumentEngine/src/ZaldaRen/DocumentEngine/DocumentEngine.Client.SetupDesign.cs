using System.Text.Json;

using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class FilingAdvisorClient : IDisposable
{
    internal sealed partial class SetupSchemaSession : IAsyncDisposable
    {
        /// <summary>Designs the setup schema in one guarded session. When the catalog names a single
        /// family, that family is planned directly; otherwise the families and the plan are designed
        /// by the reasoner and its proposals challenged. Returns null when the design cannot be
        /// served or validated within the step deadline.</summary>
        internal async Task<DesignedType?> DesignSetupSchemaAsync(string type,
            IReadOnlyList<string> texts,
            IReadOnlyList<string>? askTexts,
            IReadOnlyList<IReadOnlyList<PageResult>>? documents,
            CancellationToken token)
        {
            // The caller's ask texts, when given, replace the plain texts for every model request,
            // while catalog lookup and planning still use texts.
            var requestText = askTexts ?? texts;
            // The linked source combines the caller's token with the StepTimeout deadline. The
            // catch filters tell them apart: if the caller's token is not cancelled, the
            // cancellation came from the deadline.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            cancellation.CancelAfter(StepTimeout);
            var reserved = false;
            try
            {
            try
            {
                // Design is one long guided chain (families, plan, challenge) over the entire
                // setup corpus. It rides the shared gate so a concurrent scan waits its turn
                // rather than queueing a second request behind the same reasoner.
                await _reads.WaitAsync(cancellation.Token);
                // This is set only after the wait succeeds, so the finally releases the gate only
                // when this call holds it.
                reserved = true;
                _designing = true;
                ResetDesignState();
                SetupDesignPlan? oneShot = null;
                if (OneShotProcessorSetup)
                {
                    var catalogCandidates = SetupFamilyCandidates.For(type, texts);
                    // This matches only when the catalog returns exactly one family. With zero or
                    // several families, the reasoner designs them instead.
                    if (catalogCandidates is [var onlyFamily])
                    {
                        // The single catalog family is final and is planned without a question.
                        oneShot = ProcessorOneShotSetup.CatalogPlan(type, onlyFamily, texts, documents);
                    }
                }
                var families = oneShot is not null
                    ? [oneShot.Family]
                    : await DesignFamiliesAsync(type, texts, requestText, cancellation.Token);
                // The pick path runs only when DesignStep is "label-pick". A null from it, or any
                // other step, falls through to DesignPlanAsync.
                var plan = oneShot ?? (DesignStep == "label-pick"
                    ? await PickPlanAsync(type, families, texts, documents, cancellation.Token)
                    : null);
                if (plan is null) plan = await DesignPlanAsync(type, families, texts, requestText, documents, cancellation.Token);
                // A catalog one-shot plan is never challenged, and a plan with no proposals has
                // nothing to challenge.
                if (oneShot is null && plan.Proposals.Count > 0)
                {
                    var analyzed = plan;
                    var decisions = await ChallengeAsync(type, plan, requestText, cancellation.Token);
                    analyzed.Decide(decisions);
                }
                var (result, facts, fieldValues) = plan.Finish(documents);
                FieldFacts = facts;
                // This is recorded only when no reference family was settled, so the count
                // reflects fields designed without one.
                if (plan.Family is null) facts.DesignedWithoutFamily = result.DocumentFields.Count;
                LastReferenceReview = plan.Family is null
                    ? null : new SetupSchemaLibrary.Review(plan.Family.Id, "matched", [], []);
                ReferenceCandidates = families.Select(family => family.Id).ToArray();
                ReferenceCheckDisposition = plan.Family is null ? "designed-no-reference" : "designed";
                IndependentlyDiscoveredFields = result.DocumentFields;
                SetupQuestionObservation.Current?.Found(result);
                EngineLog.Write(
                    $"Setup designed {EngineLogTerm.Word(oneShot is not null ? "from-the-catalog-no-question" : "in-one-ask")}: {result.DocumentFields.Count} field(s), reference {EngineLogTerm.Word(plan.Family?.Id ?? "none")}, {facts.Roles.Count(item => item.Value.Length > 0)} role(s), {plan.Columns.Count} column(s).");
                return new(result, fieldValues);
            }
            catch (Exception error) when (error is JsonException or InvalidDataException
                or InvalidOperationException or HttpRequestException or KeyNotFoundException
                or FormatException)
            {
                // A designed parse that cannot be served or validated is not an editor result.
                // Cancellation must remain cancellation; every asker, reasoner, wire, provider,
                // and data fault enters the ordinary exhausted question ladder.
                token.ThrowIfCancellationRequested();
                EngineLog.Write(
                    $"Setup design ask refused: {EngineLogTerm.Kind(error)}; asking the chain instead.");
                return null;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // The guided design is intentionally capped by StepTimeout; its deadline is not
                // a failed scan or an admitted partial parse. The ordinary question ladder
                // remains the owner for resolution.
                EngineLog.Write($"Setup design ask reached its deadline; asking the chain instead.");
                return null;
            }
            finally
            {
                if (reserved)
                {
                    // The flag is cleared before the gate is released, so the next holder never
                    // sees a stale design in progress.
                    _designing = false;
                    _reads.Release();
                }
            }
            }
            finally
            {
                // This is disposed after the inner finally has released the gate, so the deadline
                // timer outlives every awaited step.
                cancellation.Dispose();
            }
        }

        /// <summary>Discovers the document fields independently unless they were already discovered,
        /// then optionally reviews them against the reference catalog. A refused, timed-out or
        /// failed optional reference review retains the independent discovery.</summary>
        internal async Task<LabUsefulFieldDiscoveryResult?> LearnUsefulSchemaAsync(string type,
            IReadOnlyList<string> examples,
            IReadOnlyList<IReadOnlyList<PageResult>>? sourceDocuments,
            LabUsefulFieldDiscoveryResult? independentlyDiscovered,
            CancellationToken token,
            bool reviewReference = true)
        {
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            cancellation.CancelAfter(StepTimeout);
            var reserved = false;
            try
            {
            try
            {
            await _reads.WaitAsync(cancellation.Token);
            reserved = true;
            LastReferenceReview = null;
            IndependentlyDiscoveredFields = [];
            ReferenceCheckDisposition = "not-started";
            ReferenceProposal = null;
            ReferenceMatch = null;
            ReferenceCandidates = null;
            ReferenceRetrieval = null;
            _referenceMatchAttempts.Clear();
            ReferenceVerification = null;
            SetupVisualPagesReviewed = 0;
            LastSetupVisualEvidence = null;
            // An empty string means no image evidence. It is sent to the model as null rather than
            // as empty text.
            var visualEvidence = string.Empty;
            // Images are described only for a fresh discovery. A supplied discovery is reused as
            // is.
            if (independentlyDiscovered is null && SupportsImages && sourceDocuments is not null)
            {
                try
                {
                    visualEvidence = await DescribeSetupImagesAsync(
                        type, examples, sourceDocuments, cancellation.Token);
                    LastSetupVisualEvidence = visualEvidence;
                    // This counts every page across all source documents. Example: documents of 3
                    // and 2 pages give 5.
                    SetupVisualPagesReviewed = sourceDocuments.Sum(pages => pages.Count);
                }
                catch (Exception error) when (error is InvalidDataException or JsonException
                    or IOException or HttpRequestException)
                {
                    // This checks the linked token, so a deadline that fired during image
                    // inspection still ends the step instead of continuing with text only.
                    cancellation.Token.ThrowIfCancellationRequested();
                    EngineLog.Write(
                        $"Setup image inspection unavailable: {EngineLogTerm.Kind(error)}; retaining original text evidence.");
                }
            }
            // A supplied discovery skips the validated ask entirely and is not reported to the
            // observation again.
            var independent = independentlyDiscovered ??
                await ReadValidatedSetupSchemaAsync((retry, stepToken) =>
                    AskAsync(new("discover-schema", type, examples, Attempt: retry ? 1 : 0,
                        PageEvidence: visualEvidence.Length == 0 ? null : visualEvidence),
                        stepToken), cancellation.Token);
            IndependentlyDiscoveredFields = independent.DocumentFields.ToArray();
            if (independentlyDiscovered is null)
                SetupQuestionObservation.Current?.Found(independent);
            if (!reviewReference)
            {
                ReferenceCheckDisposition = "independent-discovery";
                return independent;
            }
            try
            {
                var candidates = SetupSchemaLibrary.Families;
                // The catalog is narrowed by an extra shortlist ask only when it holds more than
                // 12 families. Otherwise, every family is offered directly.
                if (candidates.Length > 12)
                {
                    ReferenceCheckDisposition = "selecting-references";
                    // Paired examples and the validated independent inventory share this
                    // bounded shortlist request.
                    ReferenceRetrieval = await AskAsync(
                        new("shortlist", type, examples, Schema: independent),
                        cancellation.Token);
                    candidates = SetupSchemaLibrary.ParseShortlist(ReferenceRetrieval);
                }
                ReferenceCandidates = candidates.Select(family => family.Id).ToArray();
                ReferenceCheckDisposition = "matching";
                SetupSchemaLibrary.Review match;
                // The first unparseable match answer gets one retry with correction 1. A second
                // InvalidDataException is not caught here and ends in the "refused" path.
                for (var correction = 0;; correction++)
                {
                    ReferenceMatch = await AskAsync(new(
                        "match", type, examples, null, independent, null,
                        candidates.Select(family => family.Id).ToArray(),
                        null, null, null, correction), cancellation.Token);
                    // Every raw answer is kept, including the one that failed to parse.
                    _referenceMatchAttempts.Add(ReferenceMatch);
                    try
                    {
                        match = SetupSchemaLibrary.ParseMatch(
                            ReferenceMatch, examples, candidates, blockedEvidence: true);
                        break;
                    }
                    catch (InvalidDataException) when (correction == 0)
                    {
                        // A first unparseable match answer earns one corrected retry.
                        cancellation.Token.ThrowIfCancellationRequested();
                    }
                }
                // The structured review is the authoritative closed-universe decision. The
                // rest of ReferenceMatch remains the quoted evidence the person can inspect;
                // an unresolved match is a complete answer.
                LastReferenceReview = match;
                // An explicit unresolved alignment is a complete reasoning result. Its
                // unchanged independent schema is the designed fact for the current capture
                // headers.
                if (match.Outcome != "matched")
                {
                    // Any outcome other than "matched" becomes the disposition, and the
                    // independent schema is returned unchanged.
                    ReferenceCheckDisposition = match.Outcome;
                    return independent;
                }
                ReferenceCheckDisposition = "checking";
                // Single throws InvalidOperationException unless exactly one family has the
                // matched id. That exception lands in the "refused" path.
                var family = SetupSchemaLibrary.Families.Single(item => item.Id == match.FamilyId);
                ReferenceProposal = await AskAsync(new(
                    "check", null, examples, Schema: independent,
                    FamilyId: family.Id), cancellation.Token);
                var proposal = ReferenceProposal;
                using var proposalDocument = JsonDocument.Parse(proposal);
                // A model that replies with exactly an empty array has no suggestion to audit;
                // otherwise the proposal is sent for verification before any retained change
                // is applied.
                var verification = proposalDocument.RootElement.GetProperty("changes").GetArrayLength() == 0
                    ? "{\"acceptedProposalIds\":[]}"
                    : await AskAsync(new(
                        "verify", null, examples, Schema: independent,
                        FamilyId: family.Id, PriorAnswer: proposal),
                        cancellation.Token);
                ReferenceVerification = verification;
                var reviewed = SetupSchemaLibrary.ApplyVerified(
                    proposal, verification, match, independent, examples,
                    blockedEvidence: true, independentlyDiscovered is null ? 32 : 80);
                LastReferenceReview = reviewed.Review;
                ReferenceCheckDisposition = "completed";
                SetupQuestionObservation.Current?.Found(reviewed.Schema);
                return reviewed.Schema;
            }
            catch (Exception error) when (error is
                JsonException or InvalidDataException or KeyNotFoundException
                or InvalidOperationException or FormatException)
            {
                // A malformed or unverifiable reference answer retains the independent
                // discovery; a context overflow is reported as such.
                var disposition = ReferenceCheckDisposition;
                ReferenceCheckDisposition = "refused";
                // The exception message is searched with an ordinal comparison for the literal
                // "(context capacity)" marker.
                var reason = error.Message.Contains(
                    "(context capacity)",
                    StringComparison.Ordinal)
                    ? "context-capacity"
                    : "validation-or-runtime";
                // Deterministic absence is a designed outcome, but malformed
                // comprehension or a model/runtime fault is operational evidence.
                EngineLog.Write(
                    $"Optional setup reference refused during {EngineLogTerm.Word(disposition)}: {EngineLogTerm.Word(reason)}; {EngineLogTerm.Kind(error)}");
                return independent;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // A wedged optional reasoner is not process teardown and not evidence
                // about the user's document. Preserve the completed independent result
                // and the ordinary visible background state; cancellation still wins.
                ReferenceCheckDisposition = "timed-out";
                EngineLog.Write(
                    $"Optional setup reference reached its deadline; independent discovery retained.");
                return independent;
            }
            catch (HttpRequestException)
            {
                token.ThrowIfCancellationRequested();
                ReferenceCheckDisposition = "failed";
                EngineLog.Write(
                    $"Optional setup reference transport failed; independent discovery retained.");
                return independent;
            }
            }
            catch (OperationCanceledException) when (!reserved && independentlyDiscovered is not null &&
                                                                    !token.IsCancellationRequested)
            {
                // The step deadline can expire while the reasoner is still held by another
                // read, before this session even starts. Retain the complete independent
                // fields but report a designed timeout, so one slow optional stage can
                // neither erase nor stall useful source evidence.
                ReferenceCheckDisposition = "timed-out";
                EngineLog.Write(
                    $"Optional setup reference reached its deadline waiting for the reasoner; independent discovery retained.");
                return independentlyDiscovered;
            }
            finally
            {
                // The gate is released only if this call acquired it. A wait that timed out never
                // took a slot.
                if (reserved) _reads.Release();
            }
            }
            finally
            {
                // The linked source is disposed last, after the gate is released, on every exit
                // path.
                cancellation.Dispose();
            }
        }
    }
}
