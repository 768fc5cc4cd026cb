namespace ZaldaRen.DocumentEngine;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// The corpus Learn works on: every loaded document together with its pages'
/// outcomes and the digest that names the corpus as a whole.
/// </summary>
internal sealed record CorpusForLearn(List<(string DocumentId, string Cr, PageResult Page, bool Accepted, string Head)> Rows, string CorpusKey)
{
    /// <summary>
    /// The same corpus without the page outcomes.
    /// </summary>
    internal SlimCorpusForLearn Slim() =>
        new(Rows.Select(row => (row.DocumentId, row.Cr, row.Accepted, row.Head)).ToList(), CorpusKey);
}

/// <summary>
/// One document's pages as learn needs them: identity and verdict, without
/// the recognised words. Pages hold words and letters the size of the scan
/// itself, so carrying them along would make the corpus weigh megabytes.
/// </summary>
internal sealed record SlimCorpusForLearn(List<(string DocumentId, string Cr, bool Accepted, string Head)> Rows, string CorpusKey);

/// <summary>
/// A whole-job learn's answer: the learned layouts and the two weight maps the
/// next verdict merges.
/// </summary>
internal sealed record SharedLayoutLearnResult(
    IReadOnlyList<LayoutFingerprint.LearnedLayout> Layouts,
    Dictionary<string, double> LinkWeights,
    Dictionary<string, double> TestWeights);

/// <summary>
/// The whole-job learn unit: the learned result (Layouts, LinkWeights,
/// TestWeights) plus the slimmed corpus it was computed from.
/// </summary>
internal sealed record WholeJobLearn(SharedLayoutLearnResult Result, SlimCorpusForLearn Corpus);

/// <summary>
/// Digest helpers for the learned-layout cache key, so an identical document
/// set can re-serve the learned answer and a changed one recomputes.
/// </summary>
internal static class SharedLayoutLearnKey
{
    /// <summary>
    /// SHA-256 per document's first page, in parallel across up to four cores.
    /// The first page stands for the file. JSON documents are hashed on the
    /// first element of their top-level pages array alone, so a change
    /// elsewhere in the document does not change its digest.
    /// </summary>
    internal static byte[][] FirstPageDigests(IReadOnlyList<byte[]> documents)
    {
        var digests = new byte[documents.Count][];
        // One core is left free, with at least one worker and at most four. For example, 8 cores
        // give 4 workers and 2 cores give 1.
        var parallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, 4);
        System.Threading.Tasks.Parallel.For(0, documents.Count, new System.Threading.Tasks.ParallelOptions
        {
            MaxDegreeOfParallelism = parallelism,
        }, at =>
        {
            // Each iteration gets its own hash instance, because IncrementalHash is not shared
            // across threads.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            AppendFirstPage(hash, documents[at]);
            // Each slot is written by exactly one iteration, so the digests keep the input order.
            digests[at] = hash.GetHashAndReset();
        });
        return digests;
    }

    private static void AppendFirstPage(IncrementalHash hash, byte[] documentJson)
    {
        var json = new ReadOnlySpan<byte>(documentJson);

        // Slice out the raw bytes of the first element of the top-level
        // "pages" array. Seek exactly one "pages" at depth 0 — any other
        // count falls back to the whole-file identity.
        long firstStart = -1, firstEnd = -1;
        var count = 0;
        try
        {
            var top = new Utf8JsonReader(json, new JsonReaderOptions());
            if (top.Read() && top.TokenType == JsonTokenType.StartObject)
            {
                while (top.Read() && top.TokenType == JsonTokenType.PropertyName)
                {
                    // Pages are matched case-insensitively. GetString is only called when the raw
                    // name is five bytes long, so names written with escapes are not unescaped
                    // here.
                    var isPages = top.ValueTextEquals("pages") ||
                                  (top.ValueSpan.Length == 5 && top.GetString().Equals("pages", StringComparison.OrdinalIgnoreCase));
                    // This moves from the property name onto its value, which the checks below
                    // inspect.
                    top.Read();
                    if (isPages && top.TokenType == JsonTokenType.StartArray)
                    {
                        count++;
                        // Copying the reader struct lets the peek into the array move
                        // independently, so `top` still sits on StartArray and its TrySkip below
                        // jumps over the whole array.
                        var scratch = top;
                        if (scratch.Read() && scratch.TokenType != JsonTokenType.EndArray)
                        {
                            firstStart = scratch.TokenStartIndex;
                            scratch.TrySkip();
                            // The reader spans the whole buffer from offset 0, so BytesConsumed
                            // after skipping is the exclusive end offset of the first element.
                            firstEnd = scratch.BytesConsumed;
                        }
                    }
                    // This skips the value, whether it is pages or another property, so the loop
                    // lands on the next property name. The loop ends at the closing EndObject.
                    top.TrySkip();
                }
            }
        }
        catch (JsonException)
        {
            // When the JSON is malformed, the digest falls back to the whole-file identity even if
            // a pages array was already found.
            count = 0;
        }

        // Exactly one top-level "pages" array with a non-empty first element is needed. An empty
        // array, a repeated "pages" key, a missing key or a non-object root all fall through to
        // hashing the whole file.
        if (count == 1 && firstStart >= 0 && firstEnd > firstStart)
        {
            // The length prefix keeps a first-page digest apart from the "whole-document" tagged
            // form.
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(length, (int)(firstEnd - firstStart));
            hash.AppendData(length);
            hash.AppendData(documentJson.AsSpan((int)firstStart, (int)(firstEnd - firstStart)));
            return;
        }

        // The tag marks this as the whole-file identity rather than a first-page digest.
        Append(hash, "whole-document");
        Append(hash, documentJson);
    }

    internal static void Append(IncrementalHash hash, byte[] field)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, field.Length);
        hash.AppendData(length);
        hash.AppendData(field);
    }

    internal static void Append(IncrementalHash hash, params string[] fields)
    {
        Span<byte> length = stackalloc byte[4];
        foreach (var field in fields)
        {
            // Prefix every field with its byte length so ("ab","c") and
            // ("a","bc") cannot hash the same.
            var bytes = Encoding.UTF8.GetBytes(field);
            BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
            hash.AppendData(length);
            hash.AppendData(bytes);
        }
    }
}

/// <summary>
/// What export-support wrote: the path the bytes landed in and how many
/// documents, pages and lines it carried.
/// </summary>
internal sealed record SupportExportReceipt(string Path, int Documents, int Pages, int Lines);
