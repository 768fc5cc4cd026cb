using ZaldaRen.CloudSemanticProtocol;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine
{
    /// <summary>
    /// Used only by the live extraction command. It delegates the selected
    /// unstructured reader to an intentionally distinct local runtime service and receives only
    /// SemanticTextLines.
    /// </summary>
    internal sealed partial class SemanticExtractionClient : IDisposable
    {
        /// <summary>
        /// Derives from TimeoutException, so any handler that catches timeouts also catches an
        /// unreachable service.
        /// </summary>
        internal sealed class RuntimeUnreachableException : TimeoutException
        {
            public RuntimeUnreachableException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Implementing IProcessExitFailure lets callers read the exit details through that
        /// interface without naming this type.
        /// </summary>
        internal sealed class RuntimeExitedDuringLoadException : InvalidOperationException, IProcessExitFailure
        {
            public RuntimeExitedDuringLoadException(string message, int exitCode, TimeSpan? lived, bool loaderExit, bool saidOutOfMemory) : base(message)
            {
                ExitCode = exitCode; Lived = lived; LoaderExit = loaderExit; SaidOutOfMemory = saidOutOfMemory;
            }
            public int ExitCode { get; }
            /// <summary>
            /// Null when the service's lifetime was not measured, so callers must not treat it as
            /// zero.
            /// </summary>
            internal TimeSpan? Lived { get; }
            internal bool LoaderExit { get; }
            internal bool SaidOutOfMemory { get; }
        }

        /// <summary>The service said it was ready but never produced the test answer. For the small
        /// residency test an empty answer is not legal, so an empty stream means its console output
        /// had not been read yet; the caller waits once for that output and otherwise treats the slot
        /// as unproved. Load never has this problem, because it single-flights on the load RESPONSE.</summary>
        internal sealed class RuntimeResidencyUnprovedException : InvalidOperationException
        {
            /// <summary>
            /// OutputComplete and WaitedForOutput tell the caller whether the single wait for
            /// console output already happened.
            /// </summary>
            public RuntimeResidencyUnprovedException(string message, bool outputComplete, TimeSpan waitedForOutput) : base(message)
            {
                OutputComplete = outputComplete; WaitedForOutput = waitedForOutput;
            }
            /// <summary>False only when the readiness line had to be closed off because the process exited.</summary>
            internal bool OutputComplete { get; }
            internal TimeSpan WaitedForOutput { get; }
        }
        /// <summary>
        /// Carries only a fixed message with no generation number, unlike the private
        /// retired-generation failure below.
        /// </summary>
        internal sealed class RuntimeGenerationChangedException() : InvalidOperationException("The semantic runtime generation changed before readiness could be published.");

        /// <summary>
        /// Private, so it cannot escape this class under its own type; the optional inner exception
        /// keeps the original cause.
        /// </summary>
        private sealed class RuntimeGenerationInvalidatedException : InvalidOperationException
        {
            internal RuntimeGenerationInvalidatedException(long generation, Exception? inner = null)
                : base($"Local semantic runtime generation {generation} was retired before this answer could be used.", inner) { }
        }

        /// <summary>
        /// The free amount is only formatted into the message and not kept as a property, so
        /// callers cannot read it back.
        /// </summary>
        internal sealed class GpuCapacityUnavailableException(int freeVramMegabytes) : InvalidOperationException($"The card holds {freeVramMegabytes} MiB free, not enough for one reader slot.");
        internal sealed record MissedTablePage(int Page, string Reason);

        /// <summary>What a table answer returns. Rows is filled in genuine reading order across
        /// every response; its length equals the number of SemanticTable < / SemanticTable> pairs
        /// counted over the WHOLE stream, always. FilledBound is true when the bound cut the
        /// stream, meaning at least one more pair existed beyond what Rows carries. The caller
        /// needs that to know whether to ask for the next page rather than infer it from a count.</summary>
        internal sealed record LineItemAnswer(
            IReadOnlyList<RawLineItem> Rows,
            bool FilledBound)
        {
            /// <summary>
            /// Defaults to an empty array, so a plain construction never leaves MissedPages null.
            /// </summary>
            internal IReadOnlyList<MissedTablePage> MissedPages { get; init; } = Array.Empty<MissedTablePage>();
        }

        /// <summary>
        /// A record struct compares all three decimals by value, so two triples match only when
        /// quantity, unit price and amount are all equal.
        /// </summary>
        private readonly record struct ExactTableNumericTriple(decimal Quantity, decimal UnitPrice, decimal Amount);
    }
}
