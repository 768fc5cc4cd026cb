/*
 * Gives each document a source identity built from its page keys, then greedily picks which
 * documents to recommend for teaching. A page key comes from the file path and page, or from a
 * SHA-256 content hash and page. Candidate and BoundaryPairKeys cache their results in static
 * concurrent dictionaries that are emptied wholesale once they pass 200,000 entries. Select ranks
 * the remaining candidates on a fixed chain of score criteria. It uses ResolvedPages to merge path
 * keys and content keys that name the same page, so no page is recommended twice.
 * TeachingSourceHashes supplies the content hashes by reading each file once.
 */
using System.Collections.Concurrent;

namespace ZaldaRen.DocumentEngine;

internal static class TeachingSelection
{
    /// <summary>
    /// Default value of Select's limit parameter.
    /// </summary>
    internal const int MaximumRecommendations = 12;
    internal const int Uncapped = int.MaxValue;
    /// <summary>
    /// Caches BoundaryPairKeys results by a signature of both pages, shared by all callers and
    /// threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string[]> BuiltPairs = new(StringComparer.Ordinal);
    /// <summary>
    /// Caches built candidates by document id plus the page list. Position is not part of the key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TeachingCandidate> Built = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns every pairing of a left page key with a right page key, each as a two-element JSON
    /// array. For example, two keys on the left and one on the right give two pair keys. If either
    /// side has no usable key, the result is empty.
    /// </summary>
    internal static IReadOnlyList<string> BoundaryPairKeys(
        (string DocumentId, int Page, string? SourceHash) left,
        (string DocumentId, int Page, string? SourceHash) right)
    {
        // The fields are joined with control characters so that ordinary ids, paths and hashes
        // cannot run together into the same signature.
        var signature = $"{left.DocumentId}\u001f{left.Page}\u001f{left.SourceHash}\u001e{right.DocumentId}\u001f{right.Page}\u001f{right.SourceHash}";
        if (BuiltPairs.TryGetValue(signature, out var cached))
        {
            return cached;
        }
        // Goes through Candidate so the same path and hash rules apply. The fixed ids "left" and
        // "right" also become entries in the Built cache.
        var leftKeys = Candidate("left", 0, [left]).SourcePages ?? [];
        var rightKeys = Candidate("right", 0, [right]).SourcePages ?? [];
        var keys = leftKeys.SelectMany(a => rightKeys.Select(b => System.Text.Json.JsonSerializer.Serialize(new[] { a, b }))).ToArray();
        // Clearing the whole cache, not evicting single entries, keeps memory bounded. A later
        // call just rebuilds its entry.
        if (BuiltPairs.Count > 200_000)
        {
            BuiltPairs.Clear();
        }
        BuiltPairs[signature] = keys;
        return keys;
    }

    internal static void ClearForTests()
    {
        BuiltPairs.Clear();
        Built.Clear();
    }

    /// <summary>
    /// Removes duplicate members first, so a member listed twice cannot count as two confirmations.
    /// </summary>
    internal static TeachingOpportunity? LayoutFieldCoverage(
        string layoutId,
        string type,
        string field,
        IReadOnlyList<string> members,
        IReadOnlySet<string> confirmed,
        IReadOnlySet<string> candidates)
    {
        return LayoutFieldCoverageOfMembers(
            layoutId,
            type,
            field,
            members.ToHashSet(StringComparer.Ordinal),
            confirmed,
            candidates);
    }

    /// <summary>
    /// Returns null once two distinct members are confirmed. Otherwise it returns an opportunity
    /// listing the unconfirmed candidate members that could supply the missing evidence.
    /// </summary>
    internal static TeachingOpportunity? LayoutFieldCoverageOfMembers(
        string layoutId,
        string type,
        string field,
        HashSet<string> distinct,
        IReadOnlySet<string> confirmed,
        IReadOnlySet<string> candidates)
    {
        var usableConfirmed = 0;
        foreach (var member in distinct)
        {
            // Stops at the second confirmation. When the loop finishes, usableConfirmed is
            // therefore 0 or 1.
            if (confirmed.Contains(member) && ++usableConfirmed >= 2)
            {
                return null;
            }
        }
        var missing = distinct.Where(id => candidates.Contains(id) && !confirmed.Contains(id)).ToHashSet(StringComparer.Ordinal);
        // Example: members {A,B,C}, confirmed {A}, candidates {B,C,D} gives usableConfirmed 1 and
        // missing {B,C}. D is not a member, so it is left out. The 2 passed below matches the
        // two-confirmation threshold above.
        return missing.Count == 0
            ? null
            : new TeachingOpportunity(
                "field-layout-evidence:" + System.Text.Json.JsonSerializer.Serialize(new[] { layoutId, type, field }),
                usableConfirmed,
                2,
                distinct.Count,
                false,
                true,
                missing);
    }

    /// <summary>
    /// Gives the identity a document would have, so callers can compare documents by the pages they
    /// come from.
    /// </summary>
    internal static string? SourceIdentity(string documentId, IEnumerable<(string Path, int Page)> pages) =>
        Candidate(documentId, 0, pages).OriginalIdentity;

    /// <summary>
    /// Overload for pages with no content hash. Only path keys can come from these pages.
    /// </summary>
    internal static TeachingCandidate Candidate(
        string documentId,
        int position,
        IEnumerable<(string Path, int Page)> pages)
    {
        return Candidate(
            documentId,
            position,
            pages.Select(page => (page.Path, page.Page, (string?)null)));
    }

    internal static TeachingCandidate Candidate(
        string documentId,
        int position,
        IEnumerable<(string Path, int Page, string? SourceHash)> pages)
    {
        // Materializes the pages once, because they are read both to build the signature and to
        // build the candidate.
        var materialized = pages as IReadOnlyCollection<(string Path, int Page, string? SourceHash)> ?? pages.ToArray();
        var signature = new System.Text.StringBuilder(documentId);
        foreach (var (path, page, hash) in materialized)
        {
            signature.Append('\u001e').Append(path).Append('\u001f').Append(page).Append('\u001f').Append(hash);
        }
        var key = signature.ToString();
        if (Built.TryGetValue(key, out var cached))
        {
            // A cache hit from a call with a different position returns a copy with the new
            // position, so the stored entry keeps its first position.
            return cached.Position == position ? cached : cached with { Position = position };
        }
        var built = BuildCandidate(documentId, position, materialized);
        if (Built.Count > 200_000)
        {
            Built.Clear();
        }
        Built[key] = built;
        return built;
    }

    /// <summary>
    /// Collects a path key and a content key for each valid page. It records which pairs came from
    /// the same page so that ResolvedPages can merge them.
    /// </summary>
    private static TeachingCandidate BuildCandidate(
        string documentId,
        int position,
        IEnumerable<(string Path, int Page, string? SourceHash)> pages)
    {
        var keys = new List<string>();
        var aliases = new List<(string Path, string Key)>();
        foreach (var (path, page, sourceHash) in pages)
        {
            // Page numbers start at 1. Lower values add no key.
            if (page < 1)
            {
                continue;
            }
            string? pathKey = null;
            // Relative paths are skipped, so a path key never depends on the current directory.
            if (!string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path))
            {
                try
                {
                    // Upper-casing makes path keys compare without regard to case. If the path is
                    // rejected, the catch below skips the path key and the content key can still
                    // be added.
                    pathKey = System.Text.Json.JsonSerializer.Serialize<string[]>(
                    [
                        Path.GetFullPath(path).ToUpperInvariant(),
                        page.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    ]);
                    keys.Add(pathKey);
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                }
            }
            // Only a 64-character hex string is taken as a hash, which is the length of a SHA-256
            // digest in hex. An upper-cased hash matches keys built from lower-case input.
            if (sourceHash is { Length: 64 } && sourceHash.All(Uri.IsHexDigit))
            {
                var content = "content-frame:" + sourceHash.ToUpperInvariant() + ":" +
                              page.ToString(System.Globalization.CultureInfo.InvariantCulture);
                keys.Add(content);
                if (pathKey is not null)
                {
                    // Links the path key to the content key for the same page. Two documents that
                    // reach one file through different paths then collide once resolved.
                    aliases.Add((pathKey, content));
                }
            }
        }
        // Sorting makes the identity independent of page order. The same pages in any order give
        // the same "source-pages:" identity.
        var sourceKeys = keys.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // With no usable key, the identity falls back to the document id. Such a document
        // conflicts only with itself.
        return sourceKeys.Length == 0
            ? new TeachingCandidate(documentId, "document:" + documentId, position)
            : new TeachingCandidate(
                documentId,
                "source-pages:" + System.Text.Json.JsonSerializer.Serialize(sourceKeys),
                position,
                sourceKeys,
                PageAliases: aliases);
    }

    /// <summary>
    /// Greedy selection of up to limit documents. Each pick must add evidence to at least one
    /// opportunity that still needs it. A pick must not share an original identity or a resolved
    /// page with an earlier pick. A limit of 0 returns an empty list.
    /// </summary>
    internal static IReadOnlyList<TeachingRecommendation> Select(
        IReadOnlyList<TeachingCandidate> candidates,
        IReadOnlyList<TeachingOpportunity> opportunities,
        int limit = MaximumRecommendations)
    {
        if (limit < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }
        // Rejects blank or duplicate document ids and opportunity ids, blank identities, negative
        // positions and counts, and Required below 1. The bookkeeping dictionaries below rely on
        // these rules.
        if (candidates.Any(item =>
                string.IsNullOrWhiteSpace(item.DocumentId) ||
                string.IsNullOrWhiteSpace(item.OriginalIdentity) ||
                item.Position < 0) ||
            candidates.Select(item => item.DocumentId).Distinct(StringComparer.Ordinal).Count() != candidates.Count ||
            opportunities.Any(item =>
                string.IsNullOrWhiteSpace(item.Id) ||
                item.Confirmed < 0 ||
                item.Required < 1 ||
                item.AffectedDocuments < 0) ||
            opportunities.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != opportunities.Count)
        {
            throw new ArgumentException("Teaching requires distinct, valid evidence identities and requirements.");
        }

        // Evidence still needed per opportunity. An opportunity that is already satisfied starts
        // at 0 and is never indexed by document.
        var remaining = opportunities.ToDictionary(
            item => item.Id,
            item => Math.Max(0, item.Required - item.Confirmed),
            StringComparer.Ordinal);

        // Compares criteria in priority order: shared blockers removed, untouched basic coverage,
        // basic coverage, a layout not yet used, opportunities completed, opportunities helped,
        // then reach.
        bool Better(Score score, TeachingCandidate candidate, Score bestScore, TeachingCandidate best)
        {
            if (score.Blockers != bestScore.Blockers)
            {
                return score.Blockers > bestScore.Blockers;
            }
            if (score.Uncovered != bestScore.Uncovered)
            {
                return score.Uncovered > bestScore.Uncovered;
            }
            if (score.Coverage != bestScore.Coverage)
            {
                return score.Coverage > bestScore.Coverage;
            }
            if (score.RepeatedLayout != bestScore.RepeatedLayout)
            {
                return !score.RepeatedLayout;
            }
            if (score.Unlocks != bestScore.Unlocks)
            {
                return score.Unlocks > bestScore.Unlocks;
            }
            if (score.Useful != bestScore.Useful)
            {
                return score.Useful > bestScore.Useful;
            }
            var reach = score.Reach.CompareTo(bestScore.Reach);
            if (reach != 0)
            {
                return reach > 0;
            }
            // Final tie-break on lower position, then ordinal document id. Document ids are
            // distinct, so the choice is deterministic.
            return candidate.Position != best.Position
                ? candidate.Position < best.Position
                : string.CompareOrdinal(candidate.DocumentId, best.DocumentId) < 0;
        }

        // Maps each candidate document id to the opportunities it could help. A document with no
        // entry can never be picked.
        var byDocument = new Dictionary<string, List<TeachingOpportunity>>(StringComparer.Ordinal);
        foreach (var opportunity in opportunities.Where(item => remaining[item.Id] > 0))
        {
            foreach (var document in opportunity.CandidateDocumentIds)
            {
                if (!byDocument.TryGetValue(document, out var list))
                {
                    byDocument[document] = list = [];
                }
                list.Add(opportunity);
            }
        }
        var usedOriginals = new HashSet<string>(StringComparer.Ordinal);
        var resolvedPages = ResolvedPages(candidates);
        var usedPages = new HashSet<string>(StringComparer.Ordinal);
        var usedLayouts = new HashSet<string>(StringComparer.Ordinal);
        var chosen = new List<TeachingRecommendation>();
        var usable = candidates.Where(candidate => byDocument.ContainsKey(candidate.DocumentId)).ToList();

        while (chosen.Count < limit)
        {
            // Prunes before each round. Pruned candidates cannot come back, because used sets only
            // grow and remaining counts only fall.
            usable.RemoveAll(candidate =>
                usedOriginals.Contains(candidate.OriginalIdentity) ||
                resolvedPages[candidate.DocumentId].Any(usedPages.Contains) ||
                byDocument[candidate.DocumentId].All(item => remaining[item.Id] <= 0));
            TeachingCandidate? best = null;
            var bestScore = default(Score);
            foreach (var candidate in usable)
            {
                var score = Score(candidate);
                if (best is null || Better(score, candidate, bestScore, best))
                {
                    best = candidate;
                    bestScore = score;
                }
            }
            if (best is null)
            {
                break;
            }
            // The opportunities this pick actually advances. They become the reasons recorded in
            // the recommendation.
            var useful = byDocument[best.DocumentId].Where(item => remaining[item.Id] > 0).ToArray();
            usedOriginals.Add(best.OriginalIdentity);
            if (best.LayoutId is not null)
            {
                usedLayouts.Add(best.LayoutId);
            }
            // Marks resolved roots, not raw keys. A later candidate naming the same page by path
            // or by content hash is then pruned.
            usedPages.UnionWith(resolvedPages[best.DocumentId]);
            chosen.Add(new TeachingRecommendation(
                best.DocumentId,
                useful.Select(item => item.Id).Order(StringComparer.Ordinal).ToArray()));
            // One pick counts as one unit of evidence toward each opportunity it advances.
            foreach (var item in useful)
            {
                remaining[item.Id]--;
            }
        }
        return chosen;

        // Scores a candidate against the current remaining counts and used layouts, so a score
        // changes after every pick.
        Score Score(TeachingCandidate candidate)
        {
            var score = new Score
            {
                RepeatedLayout = candidate.LayoutId is not null && usedLayouts.Contains(candidate.LayoutId)
            };
            foreach (var opportunity in byDocument[candidate.DocumentId])
            {
                var before = remaining[opportunity.Id];
                if (before <= 0)
                {
                    continue;
                }
                score.Useful++;
                if (opportunity.RemovesSharedBlocker)
                {
                    score.Blockers++;
                }
                if (opportunity.BasicCoverage)
                {
                    score.Coverage++;
                }
                // Counts basic-coverage opportunities that have no evidence yet: nothing was
                // confirmed and no earlier pick advanced them.
                if (opportunity.BasicCoverage && before == opportunity.Required)
                {
                    score.Uncovered++;
                }
                // This pick would complete the opportunity.
                if (before == 1)
                {
                    score.Unlocks++;
                }
                // Favours opportunities that affect many documents and are close to done. For
                // example, 7 affected documents with 2 still needed add log2(8)/2 = 1.5. The value
                // of before is at least 1, so the division is safe.
                score.Reach += Math.Log2(1 + opportunity.AffectedDocuments) / before;
            }
            return score;
        }
    }

    private struct Score
    {
        public int Useful;
        public int Blockers;
        public int Uncovered;
        public int Coverage;
        public int Unlocks;
        public bool RepeatedLayout;
        public double Reach;
    }

    /// <summary>
    /// Maps each document id to the distinct root keys of its source pages. It merges path and
    /// content keys with a union-find over every candidate's page aliases.
    /// </summary>
    internal static Dictionary<string, string[]> ResolvedPages(IEnumerable<TeachingCandidate> candidates)
    {
        var materialized = candidates as IReadOnlyCollection<TeachingCandidate> ?? candidates.ToArray();
        var parents = new Dictionary<string, string>(StringComparer.Ordinal);
        // Adds an unseen key as its own root, follows parents to the root, then points every key
        // on that path straight at the root.
        string Find(string key)
        {
            if (!parents.ContainsKey(key))
            {
                parents[key] = key;
            }
            var root = key;
            while (parents[root] != root)
            {
                root = parents[root];
            }
            while (parents[key] != key)
            {
                var next = parents[key];
                parents[key] = root;
                key = next;
            }
            return root;
        }
        foreach (var candidate in materialized)
        {
            foreach (var (path, content) in candidate.PageAliases ?? [])
            {
                // Puts the path key's set under the content key's set. A path aliased to a hash
                // and a second path aliased to the same hash then share one root.
                parents[Find(path)] = Find(content);
            }
        }
        var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var candidate in materialized)
        {
            result[candidate.DocumentId] = (candidate.SourcePages ?? [])
                .Select(Find)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
        return result;
    }
}

/// <summary>
/// Reads and caches SHA-256 content hashes of source files, so pages can carry the hash that
/// BuildCandidate turns into content keys.
/// </summary>
internal sealed class TeachingSourceHashes
{
    /// <summary>
    /// Keyed by full path without regard to case. A cached null result is reused just like a hash.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task<string?>>> _files = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One hash task per full path, case-insensitive; Lazy ensures concurrent callers share a
    /// single read. The shared read takes no caller token, so each caller stops waiting on its own
    /// token; a finished task stays cached.
    /// </summary>
    internal Task<string?> ReadAsync(string path, CancellationToken token) =>
        _files.GetOrAdd(Path.GetFullPath(path), key => new Lazy<Task<string?>>(() => HashAsync(key, CancellationToken.None))).Value.WaitAsync(token);

    /// <summary>
    /// Returns the page unchanged when it already has a hash. Otherwise it returns a copy whose
    /// hash is read from sourcePath, which may be null if the file is empty or cannot be read.
    /// </summary>
    internal async Task<PageResult> RestoreMissingAsync(PageResult page, string sourcePath, CancellationToken token)
    {
        if (!string.IsNullOrWhiteSpace(page.TeachingSourceHash))
        {
            return page;
        }
        // Stops before a cancelled caller starts or joins a shared read.
        token.ThrowIfCancellationRequested();
        var restored = page with
        {
            TeachingSourceHash = await ReadAsync(sourcePath, token).ConfigureAwait(false)
        };
        return restored;
    }

    /// <summary>
    /// Hashes the whole file as uppercase hex. Convert.ToHexString on a 32-byte digest gives the 64
    /// characters that BuildCandidate accepts.
    /// </summary>
    private static async Task<string?> HashAsync(string path, CancellationToken token)
    {
        try
        {
            await using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // An empty file gets no hash, so its pages get no content key.
            if (stream.Length == 0)
            {
                return null;
            }
            var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
            return Convert.ToHexString(hash);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
