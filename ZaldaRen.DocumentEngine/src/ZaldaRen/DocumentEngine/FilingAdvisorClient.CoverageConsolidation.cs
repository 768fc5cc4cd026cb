/*
 * Merges schema coverage names with an optional model-backed reviewer and starts advisor or AI
 * reviewer sessions on a resolved runtime. ConsolidateCoverageAsync asks the model for a coverage
 * proposal under a shared read gate and a per-step timeout, verifies any aliases with a second
 * request, and compacts the name list. If the step times out or hits one of the listed errors, it
 * keeps the plain union, then reports a receipt. The two start methods resolve a model and runtime
 * and return a started session.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class FilingAdvisorClient : IDisposable
{
    internal sealed partial class SetupSchemaSession : IAsyncDisposable
    {
        /// <summary>
        /// Returns the compacted names only when both model steps finish; otherwise it returns the
        /// case-insensitive union. The LastCoverage properties show what the model returned or why
        /// it failed.
        /// </summary>
        internal async Task<IReadOnlyList<string>> ConsolidateCoverageAsync(
            string type,
            IReadOnlyList<string> existing,
            IReadOnlyList<string> additional,
            IReadOnlyList<string> examples,
            SetupSchemaLibrary.Family? matchedReference,
            Action<SetupSchemaDecisionReceipt>? record,
            CancellationToken token)
        {
            // Distinct keeps the first spelling seen, so existing ["Total","Date"] and additional
            // ["date","Vendor"] give ["Total","Date","Vendor"].
            var names = existing.Concat(additional).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            LastCoverageFailure = null;
            LastCoverageProposal = null;
            LastCoverageVerification = null;
            // With fewer than two names there is nothing to merge, so no model call and no
            // receipt. The diagnostic fields are still cleared first.
            if (names.Length < 2)
                return names;
            // The linked source lets StepTimeout cancel the step on its own. The first catch tells
            // this apart from cancellation by the caller.
            using var local = CancellationTokenSource.CreateLinkedTokenSource(token);
            local.CancelAfter(StepTimeout);
            var mode = "coverage-refused";
            SetupSchemaCoverage.Alias[] decisions = [];
            IReadOnlyList<string> result = names;
            var read = false;
            try
            {
                // The read flag is set only after the wait succeeds, so the finally releases the
                // gate only when it was actually acquired.
                await _reads.WaitAsync(local.Token).ConfigureAwait(false);
                read = true;
                var proposal = await AskAsync(new SetupStepRequest("coverage", type, examples, names,
                    FamilyId: matchedReference?.Id), local.Token).ConfigureAwait(false);
                LastCoverageProposal = proposal;
                var proposed = SetupSchemaCoverage.Parse(proposal, names, names, examples, requireEarlierTarget: true,
                    blockedEvidence: true);
                // An empty parse skips verification, so decisions stays empty and Compact runs
                // with no aliases.
                if (proposed.Length is not 0)
                {
                    var verify = await AskAsync(new SetupStepRequest("coverage-verify", type,
                        FamilyId: matchedReference?.Id, Aliases: proposed), local.Token).ConfigureAwait(false);
                    LastCoverageVerification = verify;
                    decisions = SetupSchemaCoverage.Verify(verify, proposed);
                }
                // result is only reassigned here, so any caught failure leaves it as the union.
                result = SetupSchemaCoverage.Compact(names, decisions, matchedReference);
                mode = "coverage-completed";
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // The optional reviewer has its own step budget; the verified union is ready.
                mode = "coverage-timed-out";
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or
                                                  InvalidDataException or KeyNotFoundException or
                                                  InvalidOperationException or HttpRequestException or
                                                  FormatException)
            {
                // A caller cancellation that surfaces as one of these exceptions still propagates
                // rather than being logged as a refusal.
                token.ThrowIfCancellationRequested();
                LastCoverageFailure = exception.Message;
                EngineLog.Write($"Optional setup coverage merge refused: {EngineLogTerm.Kind(exception)}; the plain union stands.");
            }
            finally
            {
                if (read)
                    _reads.Release();
            }
            // The receipt is recorded on completion, timeout or refusal. Examples appear only as
            // uppercase hex SHA-256 digests of their UTF-8 bytes. Decisions are serialized with
            // web defaults, which use camelCase names.
            record?.Invoke(new SetupSchemaDecisionReceipt(
                type,
                ModelIdentity,
                "capture-schema-reference-v11",
                mode,
                examples.Select(text => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(text)))).ToArray(),
                names,
                result,
                Array.Empty<string>(),
                null,
                JsonSerializer.SerializeToElement(decisions, new JsonSerializerOptions(JsonSerializerDefaults.Web))));
            return result;
        }
    }

    /// <summary>
    /// Throws when no model resolves. Otherwise it returns the started session with a display
    /// identity.
    /// </summary>
    internal async Task<(AdvisorSession Session, string ModelIdentity)> StartAdvisorAsync(CancellationToken token)
    {
        var model = ResolveModel()
                    ?? throw new InvalidOperationException("The optional intelligent filing advisor is not installed. The deterministic suggestion remains available.");
        // A start failure on one runtime falls back to the processor through
        // StartOnRuntimesAsync; only the resulting session and the model's file name are
        // returned.
        var session = await StartOnRuntimesAsync(
            ResolveRuntimes(),
            (runtime, startToken) => AdvisorSession.StartAsync(runtime, model, _processLifetime, startToken),
            token).ConfigureAwait(false);
        // The identity joins a fixed model label with only the file name of the resolved model
        // path.
        return (session, $"Qwen3.5 4B Q4_K_M · {Path.GetFileName(model)}");
    }

    // AI review is text-only. Locate it on the processor before native
    // registration, preserving the recognizer backend that the host selected
    // and keeping at least 24 Ki context for the larger OCR text.
    internal static async Task<AiReviewSession> StartAiReviewerAsync(
        CancellationToken token, Action<Exception>? releaseFailure = null)
    {
        var model = ResolveModel()
                    ?? throw new InvalidOperationException("The AI reviewer is not installed.");
        // Only the first runtime that does not use the GPU is considered. When there is none, it
        // is reported the same way as a missing model.
        var runtime = ResolveRuntimes().FirstOrDefault(choice => !choice.UsesGpu)
                      ?? throw new InvalidOperationException("The AI reviewer is not installed.");
        // The fresh client's process lifetime is handed to the session. On success the
        // AiReviewSession takes the client; on any failure it is disposed before rethrowing.
        var client = new FilingAdvisorClient();
        try
        {
            var session = await AdvisorSession.StartAsync(runtime, model, client._processLifetime,
                    token, reasoning: false, contextLimit: 24_576)
                .ConfigureAwait(false);
            EngineLog.Write($"AI reviewer started: Qwen3.5-4B on the processor, reading OCR text");
            return new AiReviewSession(client, session, releaseFailure, readsText: true);
        }
        catch (AdvisorShutdownException exception)
        {
            // Coordinator cleanup owns a shutdown failure and reports the
            // continuing original-process identity instead of treating
            // this reviewer as safe to retry.
            releaseFailure?.Invoke(exception);
            // The callback runs before disposal, so it sees the exception while the client is
            // still alive.
            client.Dispose();
            throw;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
