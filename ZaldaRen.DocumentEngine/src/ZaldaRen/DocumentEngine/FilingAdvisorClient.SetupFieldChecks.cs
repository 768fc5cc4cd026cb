/*
 * Runs three setup steps of a schema session that each send a request through AskAsync and fall
 * back to a conservative result when the answer cannot be used. CheckCriticalFieldsAsync and
 * ReadFieldKindsAsync both take the _reads gate under a step deadline linked to the caller's
 * token, while ShortlistFamiliesAsync uses neither. The critical check acts only after
 * LastReferenceReview has recorded a matched family. Caller cancellation propagates; parse, HTTP
 * and deadline failures return the fallback instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class FilingAdvisorClient : IDisposable
{
    internal sealed partial class SetupSchemaSession : IAsyncDisposable
    {
        /// <summary>
        /// Fills critical roles of the matched family that discovered leaves unnamed, then asks
        /// once more for roles whose cited field was already taken by another role.
        /// </summary>
        public async Task<LabUsefulFieldDiscoveryResult> CheckCriticalFieldsAsync(LabUsefulFieldDiscoveryResult discovered,
            IReadOnlyList<string> examples, CancellationToken token)
        {
            SetupSchemaLibrary.Review? review = LastReferenceReview;
            // Any outcome other than "matched" leaves no family to check against, so discovered is
            // returned unchanged.
            if (review is null || review.Outcome != "matched")
                return discovered;

            SetupSchemaLibrary.Family? family = SetupSchemaLibrary.Families.SingleOrDefault(item => item.Id == review.FamilyId);
            if (family is null)
                return discovered;

            SetupSchemaLibrary.Role[] unnamed = SetupSchemaLibrary.UnnamedCriticalRoles(family, discovered);
            if (unnamed.Length == 0)
                return discovered;

            using CancellationTokenSource step = CancellationTokenSource.CreateLinkedTokenSource(token);
            // StepTimeout bounds the wait for _reads and both asks together; when it fires, the
            // caller's token is still uncancelled, so the deadline catch below handles it.
            step.CancelAfter(StepTimeout);
            // Set only after WaitAsync succeeds, so a deadline hit while waiting does not release
            // a slot that was never taken.
            bool entered = false;
            // Holds the last usable result: discovered until the first answer is applied, then
            // that answer's result, so a failed re-ask keeps the first additions and
            // ReferenceEquals tells the logs which stage failed.
            LabUsefulFieldDiscoveryResult kept = discovered;
            try
            {
                await _reads.WaitAsync(step.Token);
                entered = true;
                string answer = await AskAsync(new SetupStepRequest("critical", null, examples, null, discovered, family.Id,
                    null, unnamed.Select(role => role.Id).ToArray()), step.Token);
                (LabUsefulFieldDiscoveryResult result, string[] added, SetupSchemaLibrary.Role[] claimed) =
                    SetupSchemaLibrary.ApplyCritical(answer, unnamed, discovered, examples, 80, family);
                kept = result;
                if (claimed.Length > 0)
                {
                    // The re-ask sends result rather than discovered, so the second request sees
                    // the first answer's additions; its own claimed roles are discarded and no
                    // third ask happens.
                    string again = await AskAsync(new SetupStepRequest("critical", null, examples, null, result, family.Id,
                        null, claimed.Select(role => role.Id).ToArray()), step.Token);
                    (LabUsefulFieldDiscoveryResult reasked, string[] readded, _) =
                        SetupSchemaLibrary.ApplyCritical(again, claimed, result, examples, 80, family);
                    result = reasked;
                    // With 2 roles added first and 1 on the re-ask, the summary log reports 3.
                    added = [.. added, .. readded];
                    EngineLog.Write($"Setup critical-field check: {claimed.Length} role(s) claimed by another role's field were asked again; {readded.Length} added.");
                }

                EngineLog.Write($"Setup critical-field check: {unnamed.Length} unnamed critical role(s), {added.Length} added from cited evidence.");
                // Logs decisions from the first answer only; the re-ask answer is not logged here.
                LogCriticalDecisions(answer);
                return result;
            }
            catch (Exception error) when (error is JsonException or InvalidDataException or InvalidOperationException
                or HttpRequestException or KeyNotFoundException or FormatException)
            {
                // If the caller cancelled while the error was raised, cancellation wins over the
                // logged fallback.
                token.ThrowIfCancellationRequested();
                if (ReferenceEquals(kept, discovered))
                    EngineLog.Write($"Setup critical-field check skipped after {EngineLogTerm.Kind(error)}; the checked schema stands.");
                else
                    EngineLog.Write($"Setup critical-field re-ask skipped after {EngineLogTerm.Kind(error)}; the first answer's additions stand.");
                return kept;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Reached only when the step deadline fired; caller cancellation is not caught.
                if (ReferenceEquals(kept, discovered))
                    EngineLog.Write($"Setup critical-field check reached its deadline; the checked schema stands.");
                else
                    EngineLog.Write($"Setup critical-field re-ask reached its deadline; the first answer's additions stand.");
                return kept;
            }
            finally
            {
                if (entered)
                    _reads.Release();
            }
        }

        /// <summary>
        /// Returns a kind for each field name; an empty list returns an empty map without taking
        /// the gate or asking.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, string>> ReadFieldKindsAsync(string type, IReadOnlyList<string> examples,
            IReadOnlyList<string> fields, CancellationToken token)
        {
            if (fields.Count == 0)
                return new Dictionary<string, string>();

            // Cleared first so that, after a failure or deadline, the property never shows a
            // response from an earlier call.
            LastFieldKindResponse = null;
            using CancellationTokenSource step = CancellationTokenSource.CreateLinkedTokenSource(token);
            step.CancelAfter(StepTimeout);
            bool entered = false;
            try
            {
                await _reads.WaitAsync(step.Token);
                entered = true;
                // ReadValidatedAsync drives the ask delegate; a retry sends Attempt 1 so the
                // request can be told apart, and each raw response is stored before validation.
                return await SetupFieldKinds.ReadValidatedAsync(async (retry, readToken) =>
                {
                    string response = await AskAsync(new SetupStepRequest("field-kinds", type, examples, fields,
                        Attempt: retry ? 1 : 0), readToken);
                    LastFieldKindResponse = response;
                    return response;
                }, fields, examples, step.Token);
            }
            catch (Exception error) when (error is JsonException or InvalidDataException or HttpRequestException
                or InvalidOperationException or KeyNotFoundException or FormatException)
            {
                token.ThrowIfCancellationRequested();
                EngineLog.Write($"Setup field kinds retained as text: {EngineLogTerm.Kind(error)}");
                // The fallback keys every requested field with ordinal comparison and the kind
                // "text".
                return fields.ToDictionary(field => field, _ => "text", StringComparer.Ordinal);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                EngineLog.Write($"Setup field kinds retained as text: step deadline reached");
                return fields.ToDictionary(field => field, _ => "text", StringComparer.Ordinal);
            }
            finally
            {
                if (entered)
                    _reads.Release();
            }
        }

        public async Task<IReadOnlyList<SetupSchemaLibrary.Family>> ShortlistFamiliesAsync(string type, IReadOnlyList<string> texts,
            IReadOnlyList<string> asked, CancellationToken token)
        {
            // Locally found candidates skip the remote ask entirely.
            IReadOnlyList<SetupSchemaLibrary.Family> candidates = SetupFamilyCandidates.For(type, texts);
            if (candidates.Count > 0)
                return candidates;

            try
            {
                ReferenceRetrieval = await AskAsync(new SetupStepRequest("shortlist", type, asked, null,
                    new LabUsefulFieldDiscoveryResult(false, Array.Empty<string>(), Array.Empty<string>())), token);
                // The raw answer stays in ReferenceRetrieval; parsed families are filtered for
                // plausibility against the texts and capped at three.
                return [.. SetupFamilyCandidates.Plausible(SetupSchemaLibrary.ParseShortlist(ReferenceRetrieval), texts).Take(3)];
            }
            catch (Exception error) when (error is JsonException or InvalidDataException or KeyNotFoundException
                or HttpRequestException or InvalidOperationException or FormatException)
            {
                token.ThrowIfCancellationRequested();
                // No gate or step deadline applies here, so only the listed errors fall back to an
                // empty shortlist.
                return Array.Empty<SetupSchemaLibrary.Family>();
            }
        }
    }
}
