/*
 * Decides whether each stored dedicated table route for a job still holds, and how ready each
 * layout cohort is for table column testing. RevalidateDedicatedTableRoutes reads the job's routes
 * and re-tests each one against the learned layouts, the confirmed table truth and the rendered
 * pages. It then stamps the route row with the current learning generation when the route passes,
 * or with -1 when it fails. ReadDedicatedTableReadiness builds one eligibility per cohort from the
 * readiness basis and the spent documents that ReadSpentTableDocuments groups by type. When
 * teaching lists are passed, it also queues teaching opportunities sized by FinalWindowDeficit.
 * All queries run on the shared connection inside the caller's transaction.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// A null onlyLayouts rechecks every route; otherwise only routes whose layout is in the set
    /// are rechecked.
    /// </summary>
    void RevalidateDedicatedTableRoutes(string jobId, IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts, Dictionary<string, PageResult> pages, ConfirmedTableTruthReplay truth, IReadOnlySet<string> onlyLayouts, SqliteTransaction transaction)
    {
        var routes = new List<(string Layout, string Type, string Fields, string RuleJson)>();
        using (var read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT layout_id,document_type,schema_key,rule_json FROM learning_table_routes WHERE job_id=$job;";
            read.Parameters.AddWithValue("$job", jobId);
            using var reader = read.ExecuteReader();
            while (reader.Read()) routes.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        }
        // With no routes there is nothing to stamp, so the job and the generation are never read.
        if (routes.Count == 0) return;
        var job = ReadJob(transaction, jobId);
        long generation;
        using (var state = _connection.CreateCommand())
        {
            state.Transaction = transaction;
            state.CommandText = "SELECT generation FROM layout_learning_state WHERE job_id=$job;";
            state.Parameters.AddWithValue("$job", jobId);
            // A job with no learning state row yields generation 0.
            generation = Convert.ToInt64(state.ExecuteScalar() ?? 0L);
        }
        foreach (var route in routes.Where(route => onlyLayouts == null || onlyLayouts.Contains(route.Layout)))
        {
            var learned = layouts.FirstOrDefault(layout => layout.Id == route.Layout);
            // If the job or the learned layout is missing, this is empty and the route cannot pass
            // the single-type check.
            var types = (job?.DocumentTypes.Where(type => string.Equals(type.Name, learned?.DocumentType, StringComparison.OrdinalIgnoreCase)) ?? []).ToArray();
            var members = learned?.Members.Where(member => truth.RowsByDocument.ContainsKey(member.DocumentId)).ToArray() ?? [];
            DedicatedTableExperiment.Rule? rule = null;
            // Malformed rule JSON leaves rule null, which marks the route invalid instead of
            // throwing.
            try { rule = JsonSerializer.Deserialize<DedicatedTableExperiment.Rule>(route.RuleJson, _json); } catch (JsonException) { }
            // The order of the checks matters: rule! is only reached after the null test, and the
            // Any check that every confirmed member has a rendered page runs before All indexes
            // pages. At least 11 confirmed members are required.
            var valid = rule != null
                && types.Length == 1
                && DedicatedSchemaKey(types[0]) == route.Fields
                && learned?.DocumentType.Equals(route.Type, StringComparison.OrdinalIgnoreCase) == true
                && members.Length >= 11
                && !learned!.Members.Any(member => truth.RowsByDocument.ContainsKey(member.DocumentId) && !pages.ContainsKey(member.DocumentId))
                && members.All(member => DedicatedTableExperiment.Extract(rule!, DocumentPipeline.BuildSpatialText(pages[member.DocumentId])) is not null);
            using var write = _connection.CreateCommand();
            write.Transaction = transaction;
            write.CommandText = "UPDATE learning_table_routes SET generation=$generation,renderer_version=$renderer,built_from=$from,updated_at=$at WHERE job_id=$job AND layout_id=$layout;";
            // A failing route keeps its row but gets generation -1.
            write.Parameters.AddWithValue("$generation", valid ? generation : -1L);
            write.Parameters.AddWithValue("$renderer", 3);
            // built_from records the confirmed member count even when the route is invalid.
            write.Parameters.AddWithValue("$from", members.Length);
            write.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            write.Parameters.AddWithValue("$job", jobId);
            write.Parameters.AddWithValue("$layout", route.Layout);
            write.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns how many more documents are needed: enough to reach 11, and enough to push every
    /// spent document out of a 4-slot final window. Example: documents 12 with 4 finals, the second
    /// spent, gives max(-1, 4-4+2) = 2.
    /// </summary>
    internal static int FinalWindowDeficit(int documents, IReadOnlyList<string> final, Func<string, bool> spent)
    {
        var deficit = 11 - documents;
        // A spent document at index i needs i+1 newer documents to leave the window. With only 2
        // finals, a spent first entry gives 4-2+0+1 = 3.
        for (var i = 0; i < final.Count; i++) if (spent(final[i])) deficit = Math.Max(deficit, 4 - final.Count + i + 1);
        return Math.Max(0, deficit);
    }

    Dictionary<string, HashSet<string>> ReadSpentTableDocuments(string jobId, SqliteTransaction transaction)
    {
        // Type keys ignore case; document ids inside each set use the default ordinal comparison.
        var spent = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_type,document_id FROM learning_table_validation_documents WHERE job_id=$job;";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var type = reader.GetString(0);
            if (!spent.TryGetValue(type, out var documents)) spent[type] = documents = [];
            documents.Add(reader.GetString(1));
        }
        return spent;
    }

    IReadOnlyList<LearningAreaEligibility> ReadDedicatedTableReadiness(string jobId, IReadOnlyList<JobDocumentTypeDefinition> types, ConfirmedTableTruthReplay truth, List<TeachingOpportunity>? teaching = null, IReadOnlyDictionary<string, string>? candidates = null, SqliteTransaction? transaction = null, IReadOnlyList<TeachingCandidate>? currentSources = null, TeachingProof? proof = null)
    {
        var state = ReadLayoutLearningStateUnlocked(jobId, transaction);
        var layouts = TeachingLayouts(jobId, transaction);
        var spent = ReadSpentTableDocuments(jobId, transaction);
        var basis = TableReadinessBasis(jobId, types, layouts, spent, transaction);
        var sources = basis.Sources;
        var duplicates = basis.Duplicates;
        var cohorts = basis.Cohorts;
        var current = new Dictionary<string, TeachingCandidate>(StringComparer.Ordinal);
        foreach (var source in currentSources ?? []) current[source.DocumentId] = source;
        // A current source whose pages moved from the ones the basis read is claimed afresh.
        var currentIds = current.Where(pair => basis.Pages.TryGetValue(pair.Key, out var part) && !SamePages(pair.Value, part.Candidate)).Select(pair => pair.Key).ToHashSet(StringComparer.Ordinal);
        // Prefers the current source's pages over the ones the basis read; an id known to neither
        // gives no pages.
        IEnumerable<string> ObservedPages(string id) =>
            (current.TryGetValue(id, out var candidate) ? candidate : basis.Pages.GetValueOrDefault(id)?.Candidate)?.SourcePages ?? [];
        var tableFinals = ReadTableFinalDocuments(jobId, transaction);
        var tableFinalPages = tableFinals.SelectMany(ObservedPages).ToHashSet(StringComparer.Ordinal);
        var eligibilities = new List<LearningAreaEligibility>();
        // A stored error takes precedence over catching up, and either message replaces every
        // cohort's own hold reason.
        var blocked = state.LastError != null ? "Layout updates need attention before these columns can be tested." : !state.IsCaughtUp ? "Updating what this job has learned. Check progress again when that finishes." : null;
        foreach (var cohort in cohorts)
        {
            // The validation window is the last 4 documents after the first 7. With 9 documents it
            // holds indices 7 and 8; with 15 it holds 11 to 14; with 7 or fewer it is empty.
            var validation = cohort.Documents.Skip(7).TakeLast(4).ToArray();
            var confirmed = validation.Count(tableFinals.Contains);
            eligibilities.Add(LearningEligibilityPolicy.TableColumns($"{cohort.Type.Name} · {cohort.Layout.Id}", cohort.Documents.Length, confirmed, blocked ?? cohort.HoldReason));
            // The eligibility is recorded first, so a cohort still reports even when no teaching
            // opportunity can be queued.
            if (teaching == null || candidates == null) continue;
            if (blocked != null || cohort.HoldReason != null) continue;
            // The proof is read once, at the first cohort that gets this far, and reused for the
            // later ones.
            proof ??= ReadTeachingProof(jobId, types, transaction, truth);
            var fieldMisses = cohort.Documents.Any(proof.MissedTableDocuments.Contains);
            // Any missed table document requires the full window; otherwise a cohort only needs 3
            // documents.
            var deficit = fieldMisses
                ? FinalWindowDeficit(cohort.Documents.Length, validation, document => spent.GetValueOrDefault(cohort.Type.Name)?.Contains(document) == true)
                : Math.Max(0, 3 - cohort.Documents.Length);
            // Claims span every cohort of the same type name plus that type's spent documents.
            var claimed = cohorts.Where(known => string.Equals(known.Type.Name, cohort.Type.Name, StringComparison.Ordinal)).SelectMany(known => known.Documents).Concat(spent.GetValueOrDefault(cohort.Type.Name) ?? []);
            // If a claimed document's pages moved, the used pages are rebuilt from the observed
            // pages, because the basis's set would be stale.
            var usedPages = currentIds.Count > 0 && claimed.Any(currentIds.Contains) ? claimed.SelectMany(ObservedPages).ToHashSet(StringComparer.Ordinal) : basis.UsedPages(cohort.Type.Name);
            // Eligible members are those the candidates map assigns this type, compared trimmed
            // and ignoring case, that are not already cohort documents or on used pages.
            var eligiblePages = (cohort.Layout.Members ?? [])
                .Where(candidate => candidates.TryGetValue(candidate, out var candidateType) && string.Equals(candidateType?.Trim(), cohort.Type.Name.Trim(), StringComparison.OrdinalIgnoreCase))
                .Except(cohort.Documents, StringComparer.Ordinal)
                .Where(page => !usedPages.Contains(page))
                .ToHashSet(StringComparer.Ordinal);
            // The target count is the current document count plus the deficit; the boolean after
            // false marks a cohort with no documents yet.
            if (deficit > 0 && eligiblePages.Count > 0) teaching.Add(new($"table-columns:{cohort.Layout.Id}", cohort.Documents.Length, cohort.Documents.Length + deficit, cohort.Layout.Members?.Count ?? 0, false, cohort.Documents.Length == 0, eligiblePages));
        }
        // Types without any cohort report zero progress. The name match is ordinal, so a case
        // difference counts as uncovered.
        foreach (var type in types.Where(type => !cohorts.Any(cohort => string.Equals(cohort.Type.Name, type.Name, StringComparison.Ordinal))))
            eligibilities.Add(LearningEligibilityPolicy.TableColumns($"{type.Name} · Matching layout needed", 0, 0, blocked ?? "Confirm types and table rows on more documents like these."));
        return eligibilities;
    }
}
