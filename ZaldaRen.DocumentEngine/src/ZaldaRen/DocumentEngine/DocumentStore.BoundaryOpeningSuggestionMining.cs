/*
 * Mines corrected page-boundary observations for recurring first-page wordings and turns each into
 * a suggestion draft, and also provides helpers for bit-packing, slimming documents for mining and
 * SQLite-style string ordering. The miner interns every observation's terms into one shared
 * TermSetIndex, groups start wordings by similarity, keeps the terms most of a group share, and
 * accepts the result only if no continuation page conflicts with it. Observations are split into a
 * fitting part and a held-out part, and a draft survives only if the held-out part confirms it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private IReadOnlyList<SuggestionCandidateDraft> MineBoundaryOpeningSuggestions(
        JobDefinition job,
        IReadOnlyList<BoundaryObservationRow> rows)
    {
        // The separation mode is compared case-insensitively, so "Automatic" also qualifies; any
        // other mode yields no drafts.
        if (!job.SeparationMode.Equals("automatic", StringComparison.OrdinalIgnoreCase))
            return [];
        var observations = ReadVerifiedOpenings(rows);
        // A null split means there was nothing to divide into fitting and held-out parts, so no
        // draft can be checked against held-out data.
        var split = HeldOut.Split(observations, 1);
        if (split is null)
            return [];
        IReadOnlyList<VerifiedBoundaryOpeningObservation> priorOnly = split.Value.Adapt, held = split.Value.HeldOut;
        var index = new TermSetIndex();
        var corrected = priorOnly
            .Where(item => item.IsStart)
            .Select(item => (Observation: item, Wording: index.Intern(item.Terms)))
            .ToList();
        // The position of each distinct start wording in this list is the index into the near
        // array, and startWordingOf maps a wording group back to that position.
        var wordings = TermSetIndex.Distinct(corrected.Select(item => item.Wording));
        var startWordingOf = wordings
            .Select((wording, position) => (wording.Item1.Group, Position: position))
            .ToDictionary(pair => pair.Group, pair => pair.Position);
        var continuations = TermSetIndex.Distinct(priorOnly
            .Where(item => !item.IsStart)
            .Select(item => index.Intern(item.Terms)));
        var heldStarts = TermSetIndex.Distinct(held
            .Where(item => item.IsStart)
            .Select(item => index.Intern(item.Terms)));
        var heldContinuations = TermSetIndex.Distinct(held
            .Where(item => !item.IsStart)
            .Select(item => index.Intern(item.Terms)));
        var fittedArms = new HashSet<int>();
        // The comparer matches bitsets by content, so two seeds whose neighbourhoods hold the same
        // wordings count as one neighbourhood.
        var chosenNeighbourhoods = new HashSet<ulong[]>(PackedMembersComparer.Instance);
        var termCounts = new int[index.Vocabulary];
        var fields = new HashSet<string>(StringComparer.Ordinal);
        var drafts = new List<SuggestionCandidateDraft>();
        foreach (var seed in corrected)
        {
            // Each wording group seeds at most once, even when many corrected starts share it.
            if (!fittedArms.Add(seed.Wording.Group))
                continue;
            var near = wordings.Select(wording =>
                TermSetIndex.Similarity(seed.Wording, wording.Item1) >= 0.5).ToArray();
            // A neighbourhood already mined from an earlier seed is skipped, so it cannot produce
            // duplicate drafts.
            if (!chosenNeighbourhoods.Add(PackedMembers(near)))
                continue;

            var group = corrected
                .Where(item => near[startWordingOf[item.Wording.Group]])
                .ToList();
            // Support counts distinct (batch, right page) pairs, so repeated observations of one
            // boundary add nothing; at least three distinct boundaries are required.
            var support = group.Select(item => (item.Observation.BatchId, item.Observation.RightPageNumber)).Distinct().Count();
            if (support < 3)
                continue;
            // For example, a group of 5 gives ceil(3.0) = 3, so a term must appear in three
            // members' wordings.
            var minimumTermSupport = (int)Math.Ceiling(group.Count * 0.6);
            Array.Clear(termCounts);
            foreach (var (_, wording) in group)
                foreach (var term in wording.Ids)
                    termCounts[term]++;
            // The extra count check keeps unseen vocabulary out when the threshold is 0. Ordinal
            // sorting makes the term list, and therefore the signature, independent of vocabulary
            // order.
            var terms = Enumerable.Range(0, termCounts.Length)
                .Where(term => termCounts[term] >= minimumTermSupport && termCounts[term] > 0)
                .Select(index.Term)
                .OrderBy(term => term, StringComparer.Ordinal)
                .ToList();
            if (terms.Count < ProfileTermsNeeded)
                continue;
            var stable = index.Intern(terms);
            // Any corrected continuation page close enough to the consensus wording rules it out,
            // because the wording would also fire on pages that are not document starts.
            if (continuations.Where(item => TermSetIndex.Similarity(stable, item.Item1) >= OpeningConflictSimilarity).Sum(item => item.Item2) > 0)
                continue;
            // The held-out starts use the same 0.5 threshold as the neighbourhood, while conflicts
            // use the separate OpeningConflictSimilarity threshold.
            var confirmed = heldStarts.Where(item =>
                TermSetIndex.Similarity(stable, item.Item1) >= 0.5).Sum(item => item.Item2);
            var opposed = heldContinuations.Where(item =>
                TermSetIndex.Similarity(stable, item.Item1) >= OpeningConflictSimilarity).Sum(item => item.Item2);
            if (opposed > 0 || confirmed is 0)
                continue;

            // The check above leaves opposed at zero, so precision here comes out as confirmed /
            // confirmed = 1.
            var precision = (double)confirmed / (confirmed + opposed);
            // The signature is the first 16 hex characters of a SHA-256 over the newline-joined
            // sorted terms, lowercased. Identical term lists from different neighbourhoods
            // collapse to one draft.
            var signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', terms))))[..16].ToLowerInvariant();
            if (!fields.Add(signature))
                continue;
            var openingField = "opening-" + signature;
            var key = "boundary-opening:" + signature;
            drafts.Add(new SuggestionCandidateDraft(
                key,
                "boundary-opening",
                "Recognize this recurring first-page layout",
                $"{support} corrected document starts shared this opening structure, with no corrected continuation-page conflicts.",
                support,
                precision,
                null,
                null,
                JsonSerializer.Serialize(new BoundaryOpeningSuggestionPayload(
                    openingField, terms, support, false, null, null), _json),
                JsonSerializer.Serialize(group.Take(12).Select(item =>
                    new { batch = item.Observation.BatchId, rightPage = item.Observation.RightPageNumber }), _json)));
        }
        return drafts;
    }

    /// <summary>An order-preserving set member's identity. Distinct members' packed words cannot coincide,
    /// so words that collide about one key are copies of it.</summary>
    private static ulong[] PackedMembers(bool[] near)
    {
        // The words round up, so 70 flags need 2 words. Flag 65 sets bit 65 & 63 = 1 in word 65 >>
        // 6 = 1.
        var members = new ulong[(near.Length + 63) / 64];
        for (var index = 0; index < near.Length; index++)
            if (near[index])
                members[index >> 6] |= 1UL << (index & 63);
        return members;
    }

    // A slim copy for mining: the first page's leading text lines, the first page's line texts when the type
    // is trusted, the barcodes and the non-blank field values; everything else is dropped.
    private static DocumentResult SlimForMining(DocumentResult document)
    {
        var source = document.DocumentTypeSource ?? "";
        // The type counts as trusted for line copying if it is explicitly verified or its source
        // is layout-based or confirmed examples.
        var verified = document.DocumentTypeVerified
                       || source.StartsWith("layout", StringComparison.Ordinal)
                       || source == "confirmed-examples";
        var pages = new List<PageResult>(document.Pages.Count);
        for (var index = 0; index < document.Pages.Count; index++)
        {
            var page = document.Pages[index];
            // Leading text is kept only while the type is not explicitly verified, and it is
            // capped at the first 12 newline-separated lines of page 0.
            var calibrationText = index == 0 && !document.DocumentTypeVerified
                ? string.Join('\n', page.Text.Split('\n').Take(12))
                : "";
            // Copied lines keep only their text; the other OcrLine values are zeroed or emptied.
            IReadOnlyList<OcrLine> lines = index == 0 && verified
                ? [.. page.Lines.Select(line => new OcrLine(line.Text, 0, []))]
                : [];
            pages.Add(new PageResult(page.Number, "", calibrationText, 0,
                MiningStubEngine, 0, 0,
                lines, [],
                [.. page.Barcodes.Select(barcode => new BarcodeResult(barcode.Value, barcode.Symbology, "", 0, 0, 0, 0))]));
        }
        // Field names are blanked and only the values survive. The type identity properties are
        // copied so later mining can still tell how the type was decided.
        return new DocumentResult(document.Id, "", "", document.DocumentType, 0, pages,
            [.. document.Fields
                .Where(field => !string.IsNullOrWhiteSpace(field.Value))
                .Select(field => new FieldResult("", field.Value, 0, "", false, 1))],
            [], [], NeedsReview: false)
        {
            DocumentTypeId = document.DocumentTypeId,
            DocumentTypeSource = document.DocumentTypeSource,
            DocumentTypeVerified = document.DocumentTypeVerified,
            ReaderTypeName = document.ReaderTypeName
        };
    }

    private static int CompareLikeSqlite(string? left, string? right)
    {
        static int Weight(char value) => value < '\uE000' ? value >= '\uD800' ? value + 0x2000 : value : value - 0x800;

        // Null sorts before every non-null string, and two nulls are equal.
        if (left is null || right is null)
            return left is null ? (right is null ? 0 : -1) : 1;
        var shared = Math.Min(left.Length, right.Length);
        for (var index = 0; index < shared; index++)
            if (left[index] != right[index])
                return Weight(left[index]).CompareTo(Weight(right[index]));
        // When one string is a prefix of the other, the shorter string sorts first.
        return left.Length.CompareTo(right.Length);
    }
}
