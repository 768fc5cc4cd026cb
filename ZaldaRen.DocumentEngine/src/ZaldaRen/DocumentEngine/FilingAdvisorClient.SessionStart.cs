/*
 * Opens the reasoning session used to design a setup schema, and starts local runtimes in order.
 * StartSetupSchemaSessionAsync uses a host-supplied reasoner when one is given. Otherwise it tries
 * a Bonsai configuration read from environment variables, with the standard advisor as fallback.
 * Every successful path wraps the session and the owning FilingAdvisorClient in a
 * SetupSchemaSession, whose identity is suffixed with the evidence mode. StartOnRuntimesAsync
 * walks a runtime list and swallows a failure only when it is a GPU start with a CPU runtime still
 * to come.
 */
global using System.Net;
global using System.Text.Json;
global using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

sealed partial class FilingAdvisorClient : IDisposable
{
    public static async Task<SetupSchemaSession> StartSetupSchemaSessionAsync(
        CancellationToken token,
        Action<Exception?>? releaseFailure,
        bool visualEvidence,
        IReasonerConnection? reasoner,
        ReasonerUse reasonerUse = ReasonerUse.SetupDesign)
    {
        // The owner is created before the try so that every failure path below can dispose it; on
        // success it is handed to the SetupSchemaSession instead.
        var owner = new FilingAdvisorClient();

        // Local wrapper so the standard start can be passed both as the fallback delegate and as
        // the direct path when no Bonsai configuration resolves.
        Task<(AdvisorSession Session, string Identity)> OpenStandardAsync(CancellationToken cancellation)
            => owner.StartAdvisorAsync(cancellation);

        try
        {
            if (reasoner is not null)
            {
                // Host-attached path: source images when the host's reasoner
                // reads page images, text evidence otherwise.
                var session = await AdvisorSession.OpenAsync(
                    reasoner,
                    reasonerUse,
                    visualEvidence && reasoner.ReadsPageImages,
                    false,
                    token);
                EngineLog.Write(
                    $"Setup schema reasoner: {EngineLogTerm.Word("host-reasoner")}");
                // The suffix follows session.SupportsImages, so it reflects what the opened
                // session reports rather than the visualEvidence argument alone.
                return new SetupSchemaSession(
                    owner,
                    session,
                    reasoner.ReasonerIdentity + (session.SupportsImages
                        ? " · source images"
                        : " · text evidence"),
                    releaseFailure);
            }

            // A null result means no Bonsai configuration resolved from these variables, and the
            // standard advisor opens directly.
            var bonsai = ResolveBonsaiConfiguration(
                Environment.GetEnvironmentVariable("ZALDAREN_BONSAI_ADVISOR_MODEL"),
                Environment.GetEnvironmentVariable("ZALDAREN_BONSAI_ADVISOR_RUNTIME"),
                Environment.GetEnvironmentVariable("ZALDAREN_BONSAI_ADVISOR_PACK_MODEL"));
            (AdvisorSession Session, string Identity) opened;
            if (bonsai is not null)
                opened = await StartWithStandardAdvisorFallbackAsync(
                    cancellation => owner.OpenBonsaiSchemaAsync(
                        bonsai,
                        reasonerUse,
                        visualEvidence,
                        cancellation),
                    OpenStandardAsync,
                    token);
            else opened = await OpenStandardAsync(token);
            // The logged model label is chosen only from the identity prefix: any identity
            // starting with "Bonsai" (ordinal, case-sensitive) logs the Bonsai name, and every
            // other identity logs the Qwen name.
            var model = opened.Identity.StartsWith("Bonsai", StringComparison.Ordinal)
                ? "Bonsai-2-27B-PQ2_0"
                : "Qwen3.5-4B-Q4_K_M";
            EngineLog.Write($"Setup schema reasoner: {EngineLogTerm.Word(model)}");
            return new SetupSchemaSession(
                owner,
                opened.Session,
                opened.Identity + (opened.Session.SupportsImages
                    ? " · source images"
                    : " · text evidence"),
                releaseFailure);
        }
        catch (AdvisorShutdownException ex)
        {
            // Only a shutdown failure is reported to releaseFailure before disposal; other
            // exceptions fall to the general catch below.
            releaseFailure?.Invoke(ex);
            owner.Dispose();
            throw;
        }
        catch
        {
            // Any other failure, including cancellation, still releases the owner before
            // rethrowing.
            owner.Dispose();
            throw;
        }
    }

    // Tries each runtime in order; a GPU start that fails while a CPU runtime
    // remains further down the list is logged and retried on the next one.
    static async Task<T> StartOnRuntimesAsync<T>(
        IReadOnlyList<RuntimeChoice> runtimes,
        Func<RuntimeChoice, CancellationToken, Task<T>> start,
        CancellationToken cancellationToken)
    {
        // With runtimes [GPU, CPU], a GPU failure such as an IOException is logged and the CPU
        // runtime is tried; if that fails, its exception propagates. With [CPU, GPU], a CPU
        // failure propagates at once.
        if (runtimes.Count == 0)
            throw new InvalidOperationException("The local document-understanding runtime is not installed.");
        for (var index = 0; index < runtimes.Count; index++)
        {
            var runtime = runtimes[index];
            try
            {
                return await start(runtime, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException &&
                                       ex is not AdvisorShutdownException &&
                                       runtime.UsesGpu &&
                                       runtimes.Skip(index + 1).Any(candidate => !candidate.UsesGpu))
            {
                EngineLog.Write(
                    $"Filing advisor GPU startup held after {EngineLogTerm.Word(ex.GetType().Name)}; retrying with CPU.");
            }
        }

        throw new InvalidOperationException("The local document-understanding runtime could not start.");
    }
}
