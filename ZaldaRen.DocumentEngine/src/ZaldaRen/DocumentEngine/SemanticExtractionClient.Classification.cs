/*
 * Asks a language model, through CompleteExtractionResponseAsync, what kind of business document
 * some OCR text is, and can also stop this reader's model runtime once its work in hand has
 * drained. Each classifier keeps only the first ClassificationHeadCharacters characters of each
 * text and builds a prompt. It pairs the prompt with an anonymous JSON schema object as the
 * response format, then trims the documentType it gets back. Questions take several forms: an open
 * one, a choice among candidates, known-or-new, a common type for a group, one type per listed
 * document, and a deduplicated type vocabulary; another call reads a page's sender and recipient.
 * Some methods turn failures into null and others let them propagate. Cancellation is never caught
 * by any of them. The release path takes _startupGate, reserves every inference lane and waits for
 * ungated uses before it stops the runtime, and it hands the gate and lanes back on every path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Sheds this reader's model from memory once its asks in hand have finished, unless it is
    /// owned by a finite OCR run, lent to the reasoner, held for the room, or not loaded at all.
    /// Waits past a start already under way rather than releasing a model it has only half loaded.
    /// </summary>
    private async Task<CardRelease> ReleaseThisReaderAsync(TimeSpan limit, CancellationToken cancellationToken)
    {
        // Each of these states returns NotLoaded at once, before any gate is awaited, so a refused
        // release never waits and never blocks anything.
        if (_disposing || FiniteOcrExclusive || LentToReasoner || HeldForRoom || !RuntimeResidentOrStarting)
            return CardRelease.NotLoaded;

        // Started before the gate wait so the time spent there can be subtracted from the drain
        // budget below, keeping both waits together within limit.
        var waited = Stopwatch.StartNew();
        // The wait returns false only when another holder keeps the gate past limit; the method
        // then reports Busy and stops nothing. Cancellation of the token throws instead of
        // returning.
        if (!await _startupGate.WaitAsync(limit, cancellationToken))
        {
            EngineLog.Write($"The document reader {EngineLogTerm.Word(ReaderName)} was not released: its start was still under way after {(long)limit.TotalSeconds} s.");
            return CardRelease.Busy;
        }

        // Set only while this method holds _startupGate and cleared in the finally before the gate
        // is released, so the flag is never left at 1 after this call.
        Volatile.Write(ref _idleMaintenanceOwnsRuntime, 1);
        try
        {
            // Checked only after the gate is held, because the process may have gone away while
            // this call was waiting for the gate.
            if (_process is null)
                return CardRelease.NotLoaded;

            // Worked example: limit 30 s and the gate took 12 s leaves 18 s for draining; if the
            // gate wait used the whole limit, the budget is clamped to zero rather than passed on
            // negative.
            var remaining = limit - waited.Elapsed;
            var released = await DrainThenStopAsync(
                _inferenceGate,
                _inferenceConcurrency,
                () => Volatile.Read(ref _ungatedRuntimeUses),
                () =>
                {
                    // Written before StopRuntime runs, so the flag is already set by the time the
                    // runtime is stopped.
                    Volatile.Write(ref _gpuRecoveryRequiresDemand, 1);
                    StopRuntime(false, true);
                },
                remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero,
                cancellationToken);

            if (released)
                EngineLog.Write($"The document reader {EngineLogTerm.Word(ReaderName)} was released on request after its asks in hand finished; the next ask starts it again.");
            else
                EngineLog.Write($"The document reader {EngineLogTerm.Word(ReaderName)} was not released: it was still reading after {(long)limit.TotalSeconds} s, so it keeps reading.");

            // Stopped means every lane was reserved and no ungated use was running when stop ran;
            // any shortfall within the budget gives Busy.
            return released ? CardRelease.Stopped : CardRelease.Busy;
        }
        finally
        {
            // Runs on every path, including the NotLoaded return, Busy and exceptions, and clears
            // the flag before the gate is released.
            Volatile.Write(ref _idleMaintenanceOwnsRuntime, 0);
            _startupGate.Release();
        }
    }

    /// <summary>This reader's printable name: the primary, or its replica's card.</summary>
    private string ReaderName => _replicaCard ?? "primary";

    /// <summary>
    /// Reserves every lane of <paramref name="gate"/> as it frees, waits for ungated uses to finish,
    /// and stops the runtime only when all lanes were reserved and nothing ungated is still running.
    /// Reserved lanes are always given back.
    /// </summary>
    internal static async Task<bool> DrainThenStopAsync(
        SemaphoreSlim gate,
        int lanes,
        Func<int> ungatedUses,
        Action stop,
        TimeSpan limit,
        CancellationToken cancellationToken)
    {
        // A single stopwatch covers lane reservation and the ungated wait together, so the polling
        // loop only gets what reservation left of limit.
        var drain = Stopwatch.StartNew();
        // The returned count is how many lanes were actually taken; it can be smaller than lanes
        // when the budget runs out first, and the finally gives back exactly this many.
        var reserved = await ReserveLanesAsTheyFreeAsync(gate, lanes, limit, cancellationToken);
        try
        {
            // Polls every 50 ms while holding the reserved lanes. A cancelled token makes
            // Task.Delay throw, and the finally still returns the lanes.
            while (ungatedUses() != 0 && drain.Elapsed < limit)
                await Task.Delay(50, cancellationToken);

            // Both conditions are checked again after the loop. With lanes 2 and only 1 reserved,
            // the result is false even when no ungated use remains.
            if (reserved < lanes || ungatedUses() != 0)
                return false;

            // stop runs while every lane is still held, so gated callers of this semaphore cannot
            // begin on the runtime being stopped; the lanes are released only afterwards.
            stop();
            return true;
        }
        finally
        {
            // Releases one permit per reserved lane on success, refusal or exception, so the
            // semaphore's count ends where it started.
            while (reserved > 0)
            {
                gate.Release();
                reserved--;
            }
        }
    }

    /// <summary>
    /// Open classification that never throws except on cancellation: any other failure is logged
    /// and yields null.
    /// </summary>
    public async Task<string?> ClassifyAsync(
        string ocrText,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null,
        IReadOnlyList<string>? imagePaths = null)
    {
        // Both flags are false, so every non-cancellation exception is caught inside and only the
        // Type of the completion is returned.
        return (await ClassifyWithCompletionAsync(ocrText, cancellationToken, workContext, imagePaths, false, false)).Type;
    }

    /// <summary>
    /// The second value of ClassificationCompletion is true when the model answered, even with a
    /// placeholder, and false when a failure was swallowed, so callers can tell the two nulls
    /// apart.
    /// </summary>
    private async Task<ClassificationCompletion> ClassifyWithCompletionAsync(
        string ocrText,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext,
        IReadOnlyList<string>? imagePaths = null,
        bool throwIfUnreachable = false,
        bool throwOnFailure = false)
    {
        // Text longer than ClassificationHeadCharacters is cut to that many leading characters;
        // shorter text is sent whole.
        var head = ocrText.Length > ClassificationHeadCharacters ? ocrText.Substring(0, ClassificationHeadCharacters) : ocrText;
        var prompt = "What kind of business document is this? Answer with the kind only, singular and in title case. Any industry's established kind is valid. When the document prints its own kind as a title, use exactly that. Never name a company, product, or form number.\n\n--- DOCUMENT ---\n" + head + "\n--- END ---";
        // The response format asks for a JSON object whose single required string, documentType,
        // is at most 60 characters long, with no other properties allowed.
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new { documentType = new { type = "string", maxLength = 60 } },
                required = new[] { "documentType" },
                additionalProperties = false,
            },
        };

        try
        {
            // Images are prepared only for an image reader; null paths become an empty list, and a
            // text-only reader sends no images even when paths are given.
            IReadOnlyList<HeavySemanticImageInput> images = IsImageReader
                ? await PrepareGraniteImagesAsync(imagePaths ?? Array.Empty<string>(), cancellationToken)
                : Array.Empty<HeavySemanticImageInput>();
            // The image count given to SharedSemanticReader.Classification is floored at 1, so it
            // is 1 even when no images are sent.
            var response = await CompleteExtractionResponseAsync<RawClassification>(
                HeavySemanticOperation.ClassifyOpen,
                images,
                prompt,
                format,
                cancellationToken,
                workContext,
                SharedSemanticReader.Classification(head, null, 1, Math.Max(1, images.Count)),
                null,
                null);
            var documentType = response.DocumentType?.Trim();
            // An answer that IsSchemaPlaceholder flags becomes a null type, but the completion is
            // still marked as answered.
            return new ClassificationCompletion(IsSchemaPlaceholder(documentType) ? null : documentType, true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            && (!(throwIfUnreachable || throwOnFailure) || ModelReachability.WhyUnreachable(ex) is null))
        {
            // The catch filter never takes cancellation. With either throw flag set, an exception
            // for which WhyUnreachable gives a reason escapes unchanged; other failures end up
            // here and are wrapped in ClassificationFailedException when throwOnFailure is set.
            if (throwOnFailure)
                throw new ClassificationFailedException(ex);

            // Only the message goes to standard error; the result is a null type marked
            // unanswered.
            Console.Error.WriteLine("Document classification failed: " + ex.Message);
            return new ClassificationCompletion(null, false);
        }
    }

    public Task<string?> ClassifyAmongAsync(
        string ocrText,
        IReadOnlyList<string> candidates,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null,
        IReadOnlyList<string>? imagePaths = null)
    {
        // Needs at least two candidates and swallows every failure except cancellation, returning
        // null.
        return ClassifyAmongCoreAsync(ocrText, candidates, cancellationToken, workContext, imagePaths, false, 2);
    }

    internal Task<string?> ClassifyAmongOrThrowUnreachableAsync(
        string ocrText,
        IReadOnlyList<string> candidates,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null,
        IReadOnlyList<string>? imagePaths = null)
    {
        // Same choice as ClassifyAmongAsync, but an exception for which WhyUnreachable gives a
        // reason propagates to the caller instead of becoming null.
        return ClassifyAmongCoreAsync(ocrText, candidates, cancellationToken, workContext, imagePaths, true, 2);
    }

    internal Task<string?> ClassifyThisOrNoneAsync(
        string ocrText,
        IReadOnlyList<string> candidates,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null,
        IReadOnlyList<string>? imagePaths = null)
    {
        // With a minimum of one, a single candidate is enough, so the model either confirms it or
        // answers NoCandidateMatches.
        return ClassifyAmongCoreAsync(ocrText, candidates, cancellationToken, workContext, imagePaths, false, 1);
    }

    private async Task<string?> ClassifyAmongCoreAsync(
        string ocrText,
        IReadOnlyList<string> candidates,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext,
        IReadOnlyList<string>? imagePaths,
        bool throwIfUnreachable,
        int minimumCandidates = 2)
    {
        // Math.Max keeps the floor at one, so an empty candidate list always returns null without
        // a request. With the default of 2 and one candidate, this also returns null.
        if (candidates.Count < Math.Max(1, minimumCandidates))
            return null;

        var head = ocrText.Length > ClassificationHeadCharacters ? ocrText.Substring(0, ClassificationHeadCharacters) : ocrText;
        // Each candidate goes on its own line behind "- ", in the caller's order.
        var candidateList = string.Join(Environment.NewLine, candidates.Select(candidate => "- " + candidate));
        var prompt = $"Which of these kinds is this document? Answer with one of them exactly as written, or with \"{NoCandidateMatches}\" if it is genuinely none of them.\n\n{candidateList}\n\n--- DOCUMENT ---\n{head}\n--- END ---";
        // The enum limits the answer to the candidates plus NoCandidateMatches; Append builds a
        // new sequence and leaves the caller's list as it was.
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new { documentType = new { type = "string", @enum = candidates.Append(NoCandidateMatches).ToArray() } },
                required = new[] { "documentType" },
                additionalProperties = false,
            },
        };

        try
        {
            IReadOnlyList<HeavySemanticImageInput> images = IsImageReader
                ? await PrepareGraniteImagesAsync(imagePaths ?? Array.Empty<string>(), cancellationToken)
                : Array.Empty<HeavySemanticImageInput>();
            var response = await CompleteExtractionResponseAsync<RawClassification>(
                HeavySemanticOperation.ClassifyAmong,
                images,
                prompt,
                format,
                cancellationToken,
                workContext,
                SharedSemanticReader.Classification(head, candidates, 1, Math.Max(1, images.Count)),
                null,
                null);
            var value = response.DocumentType?.Trim();
            // A placeholder answer or NoCandidateMatches in any letter case both mean no match and
            // give null.
            if (IsSchemaPlaceholder(value) || value!.Equals(NoCandidateMatches, StringComparison.OrdinalIgnoreCase))
                return null;

            // Returns the candidate's own spelling, not the model's. For example, the answer
            // "invoice" against candidate "Invoice" returns "Invoice", and an answer matching no
            // candidate gives null; with case-only duplicates the first candidate wins.
            return candidates.FirstOrDefault(candidate => candidate.Equals(value, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            && (!throwIfUnreachable || ModelReachability.WhyUnreachable(ex) is null))
        {
            // A swallowed failure returns the same null as a no-match answer, so the caller cannot
            // tell them apart.
            Console.Error.WriteLine("Batch-consistent classification failed: " + ex.Message);
            return null;
        }
    }

    internal Task<string?> ClassifyKnownOrNewAsync(
        string ocrText,
        IReadOnlyList<string> knownTypes,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null,
        IReadOnlyList<string>? imagePaths = null)
    {
        // Known-or-new classification that turns every non-cancellation failure into null.
        return ClassifyKnownOrNewCoreAsync(ocrText, knownTypes, cancellationToken, workContext, imagePaths, false);
    }

    internal Task<string?> ClassifyKnownOrNewOrThrowAsync(
        string ocrText,
        IReadOnlyList<string> knownTypes,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null,
        IReadOnlyList<string>? imagePaths = null)
    {
        // Same classification, but failures are wrapped in ClassificationFailedException, and
        // unreachable-model exceptions propagate unwrapped.
        return ClassifyKnownOrNewCoreAsync(ocrText, knownTypes, cancellationToken, workContext, imagePaths, true);
    }

    private async Task<string?> ClassifyKnownOrNewCoreAsync(
        string ocrText,
        IReadOnlyList<string> knownTypes,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext,
        IReadOnlyList<string>? imagePaths,
        bool throwOnFailure)
    {
        // With no known types, this falls back to the open classifier with the same
        // throwOnFailure, which gives the same wrap-or-propagate behaviour as the catch below.
        if (knownTypes.Count == 0)
            return (await ClassifyWithCompletionAsync(ocrText, cancellationToken, workContext, imagePaths, false, throwOnFailure)).Type;

        var head = ocrText.Length > ClassificationHeadCharacters ? ocrText.Substring(0, ClassificationHeadCharacters) : ocrText;
        var knownList = string.Join(Environment.NewLine, knownTypes.Select(candidate => "- " + candidate));
        var prompt = $"Decide the kind of this business document. If it is one of the known kinds below, answer with that kind exactly as written. If none matches, answer with the document's established kind, singular and in title case. When the document prints its own kind as a title, use exactly that. Never name a company, product, or form number.\n\nKNOWN KINDS\n{knownList}\n\n--- DOCUMENT ---\n{head}\n--- END ---";
        // The schema has no enum here, since the answer may be a new kind outside knownTypes; only
        // the 60-character limit applies.
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new { documentType = new { type = "string", maxLength = 60 } },
                required = new[] { "documentType" },
                additionalProperties = false,
            },
        };

        try
        {
            IReadOnlyList<HeavySemanticImageInput> images = IsImageReader
                ? await PrepareGraniteImagesAsync(imagePaths ?? Array.Empty<string>(), cancellationToken)
                : Array.Empty<HeavySemanticImageInput>();
            var response = await CompleteExtractionResponseAsync<RawClassification>(
                HeavySemanticOperation.ClassifyOpen,
                images,
                prompt,
                format,
                cancellationToken,
                workContext,
                SharedSemanticReader.ClassificationKnownOrNew(head, knownTypes, Math.Max(1, images.Count)),
                null,
                null);
            var value = response.DocumentType?.Trim();
            if (IsSchemaPlaceholder(value))
                return null;

            // A known type matched ignoring case is returned in its stored spelling, and anything
            // else passes through as a new type. For example, with "Invoice" known, "INVOICE"
            // returns "Invoice" and "Packing Slip" returns "Packing Slip".
            return knownTypes.FirstOrDefault(candidate => candidate.Equals(value, StringComparison.OrdinalIgnoreCase)) ?? value;
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            && (!throwOnFailure || ModelReachability.WhyUnreachable(ex) is null))
        {
            // The catch filter has already let unreachable-model exceptions escape, so anything
            // wrapped here is some other failure.
            if (throwOnFailure)
                throw new ClassificationFailedException(ex);

            Console.Error.WriteLine("Progressive document classification failed: " + ex.Message);
            return null;
        }
    }

    internal async Task<string?> ClassifyDocumentGroupAsync(
        IReadOnlyList<string> ocrTexts,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null)
    {
        // An empty group returns null without a request.
        if (ocrTexts.Count == 0)
            return null;

        // Each text is cut to its own head and numbered from 1. For two texts the prompt holds a
        // DOCUMENT 1 block and a DOCUMENT 2 block, separated by a blank line.
        var documents = string.Join("\n\n", ocrTexts.Select((text, index) =>
        {
            var head = text.Length > ClassificationHeadCharacters ? text.Substring(0, ClassificationHeadCharacters) : text;
            return $"--- DOCUMENT {index + 1} ---\n{head}\n--- END DOCUMENT {index + 1} ---";
        }));
        var prompt = "These documents were grouped because their layouts and wording appear to represent one kind of business document. What is their common document type? Answer with the kind only, singular and in title case. When the documents print a specific form name or form identifier, use that instead of the generic word Form. Do not use a company, product, or layout as the document type.\n\n" + documents;
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new { documentType = new { type = "string", maxLength = 60 } },
                required = new[] { "documentType" },
                additionalProperties = false,
            },
        };

        try
        {
            // Text only: no images and no SharedSemanticReader value are passed, unlike the
            // single-document classifiers.
            var response = await CompleteExtractionResponseAsync<RawClassification>(
                HeavySemanticOperation.ClassifyOpen,
                Array.Empty<HeavySemanticImageInput>(),
                prompt,
                format,
                cancellationToken,
                workContext,
                null,
                null,
                null);
            var documentType = response.DocumentType?.Trim();
            return IsSchemaPlaceholder(documentType) ? null : documentType;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure other than cancellation becomes null after a line on standard error.
            Console.Error.WriteLine("Document-group classification failed: " + ex.Message);
            return null;
        }
    }

    internal async Task<DocumentParties?> IdentifyDocumentPartiesAsync(string firstPageText, CancellationToken cancellationToken)
    {
        // Null, empty or whitespace-only text returns null without asking the model.
        if (string.IsNullOrWhiteSpace(firstPageText))
            return null;

        // The page is cut to PartiesPageCharacters characters, a separate limit from the
        // classification head.
        var page = firstPageText.Length > PartiesPageCharacters ? firstPageText.Substring(0, PartiesPageCharacters) : firstPageText;
        var prompt = "This is the text of the first page of a business document. Who SENT it (the organization that filled it out and sent it) and who RECEIVED it? Give each organization's name exactly as printed. A government form is sent by whoever filled it in, not by the agency that publishes the form.\n\n--- PAGE ---\n" + page + "\n--- END PAGE ---";
        // Both sender and recipient are required strings of at most 80 characters each.
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    sender = new { type = "string", maxLength = 80 },
                    recipient = new { type = "string", maxLength = 80 },
                },
                required = new[] { "sender", "recipient" },
                additionalProperties = false,
            },
        };

        try
        {
            var response = await CompleteExtractionResponseAsync<RawDocumentParties>(
                HeavySemanticOperation.ClassifyOpen,
                Array.Empty<HeavySemanticImageInput>(),
                prompt,
                format,
                cancellationToken,
                null,
                null,
                null,
                null);
            // Each name is trimmed, and a null field stays null; no placeholder check is applied
            // here.
            return new DocumentParties(response.Sender?.Trim(), response.Recipient?.Trim());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.Error.WriteLine("Document party reading failed: " + ex.Message);
            return null;
        }
    }

    internal async Task<(string? Type, string? Subtype)> ClassifyDocumentGroupDetailedAsync(
        IReadOnlyList<string> ocrTexts,
        CancellationToken cancellationToken)
    {
        // An empty list gives a pair of nulls without a request.
        if (ocrTexts.Count == 0)
            return (null, null);

        var documents = string.Join("\n\n", ocrTexts.Select((text, index) =>
        {
            var head = text.Length > ClassificationHeadCharacters ? text.Substring(0, ClassificationHeadCharacters) : text;
            return $"--- DOCUMENT {index + 1} ---\n{head}\n--- END DOCUMENT {index + 1} ---";
        }));
        var prompt = "Identify these documents. Give their general document type and their most specific subtype or printed form name. Do not answer only Form when a specific form identifier is visible.\n\n" + documents;
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    documentType = new { type = "string", maxLength = 60 },
                    documentSubtype = new { type = "string", maxLength = 60 },
                },
                required = new[] { "documentType", "documentSubtype" },
                additionalProperties = false,
            },
        };

        // No try/catch surrounds this call, so any failure, not only cancellation, reaches the
        // caller, unlike ClassifyDocumentGroupAsync.
        var response = await CompleteExtractionResponseAsync<RawDetailedClassification>(
            HeavySemanticOperation.ClassifyOpen,
            Array.Empty<HeavySemanticImageInput>(),
            prompt,
            format,
            cancellationToken,
            null,
            null,
            null,
            null);
        // Both parts are only trimmed; placeholder answers are not filtered here.
        return (response.DocumentType?.Trim(), response.DocumentSubtype?.Trim());
    }

    internal async Task<IReadOnlyList<string?>> ClassifyDocumentListAsync(
        IReadOnlyList<string> ocrTexts,
        CancellationToken cancellationToken)
    {
        // An empty input returns an empty array without a request.
        if (ocrTexts.Count == 0)
            return Array.Empty<string?>();

        var documents = string.Join("\n\n", ocrTexts.Select((text, index) =>
        {
            var head = text.Length > ClassificationHeadCharacters ? text.Substring(0, ClassificationHeadCharacters) : text;
            return $"--- DOCUMENT {index + 1} ---\n{head}\n--- END DOCUMENT {index + 1} ---";
        }));
        var prompt = "Look at each of these documents and give me a list of document types. Return one document type for every numbered document, in the same order. Identify each document separately; do not find one common type for the group.\n\n" + documents;
        // minItems and maxItems both equal the input count, asking for exactly one typed entry per
        // numbered document.
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    documents = new
                    {
                        type = "array",
                        minItems = ocrTexts.Count,
                        maxItems = ocrTexts.Count,
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                documentNumber = new { type = "integer" },
                                documentType = new { type = "string", maxLength = 60 },
                            },
                            required = new[] { "documentNumber", "documentType" },
                            additionalProperties = false,
                        },
                    },
                },
                required = new[] { "documents" },
                additionalProperties = false,
            },
        };

        // As in the detailed group call, failures propagate to the caller.
        var response = await CompleteExtractionResponseAsync<RawDocumentTypeList>(
            HeavySemanticOperation.ClassifyOpen,
            Array.Empty<HeavySemanticImageInput>(),
            prompt,
            format,
            cancellationToken,
            null,
            null,
            null,
            null);
        // Entries numbered outside 1..Count are dropped, a missing array counts as empty, and for
        // a repeated number the first entry wins.
        var byNumber = (response.Documents ?? Array.Empty<RawNumberedClassification>())
            .Where(item => item.DocumentNumber >= 1 && item.DocumentNumber <= ocrTexts.Count)
            .GroupBy(item => item.DocumentNumber)
            .ToDictionary(group => group.Key, group => group.First().DocumentType?.Trim());
        // The result always has one slot per input, in input order. For example, with 3 texts and
        // answers numbered 1, 1, 3 and 5, it holds the first answer for 1, null, and the answer
        // for 3.
        return Enumerable.Range(1, ocrTexts.Count)
            .Select(number => byNumber.GetValueOrDefault(number))
            .ToArray();
    }

    internal async Task<IReadOnlyList<string>> DiscoverDocumentTypesFromListAsync(
        IReadOnlyList<string> ocrTexts,
        CancellationToken cancellationToken)
    {
        // An empty input returns an empty list without a request.
        if (ocrTexts.Count == 0)
            return Array.Empty<string>();

        var documents = string.Join("\n\n", ocrTexts.Select((text, index) =>
        {
            var head = text.Length > ClassificationHeadCharacters ? text.Substring(0, ClassificationHeadCharacters) : text;
            return $"--- DOCUMENT {index + 1} ---\n{head}\n--- END DOCUMENT {index + 1} ---";
        }));
        var prompt = "Look at all of these documents and give me one deduplicated list of the document types that exist. Do not assign a type to each document. Use useful business document type names. Do not be so generic that you answer Document or Form when a more specific kind is visible.\n\n" + documents;
        // maxItems is the text count capped at 20, so 35 texts allow at most 20 types and 3 texts
        // at most 3; uniqueItems asks for no repeats.
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    documentTypes = new
                    {
                        type = "array",
                        minItems = 1,
                        maxItems = Math.Min(ocrTexts.Count, 20),
                        uniqueItems = true,
                        items = new { type = "string", maxLength = 60 },
                    },
                },
                required = new[] { "documentTypes" },
                additionalProperties = false,
            },
        };

        var response = await CompleteExtractionResponseAsync<RawDocumentTypeVocabulary>(
            HeavySemanticOperation.ClassifyOpen,
            Array.Empty<HeavySemanticImageInput>(),
            prompt,
            format,
            cancellationToken,
            null,
            null,
            null,
            null);
        // Answers are trimmed, empty ones dropped, and case-insensitive duplicates removed,
        // keeping the first spelling. For example, "Invoice", "invoice " and "" give ["Invoice"].
        return (response.DocumentTypes ?? Array.Empty<string>())
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
