/*
 * Groups the single-page documents of one job wave into layout clusters. For each cluster it picks
 * two teacher pages and one audit page, then turns three matching strong readings into a route
 * that reads the remaining members provisionally. Survey runs first and fixes the page and content
 * digests of every member. The caller then gets strong readings, wraps them with
 * RecordDirectStrongReading and passes them to TryTeachAndAudit, which refuses unless adding the
 * audit leaves the teachers' field and table maps unchanged. The accepted Route carries a SHA-256
 * digest over its proof basis and contents, which TryApply recomputes with the target's page
 * digest, type cue and table shape before extracting anything.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Deterministically learns provisional bootstrap routes from complete strong
/// schema readings, proves one route against an independent strong reading,
/// and applies only an exact route to a surveyed target page.
/// </summary>
internal static class SelectiveBootstrapPlanner
{
    /// <summary>
    /// Stamped into each Plan and into survey cluster ids, so the first cluster of a survey is
    /// named "survey-v1-01".
    /// </summary>
    internal const int Version = 1;
    /// <summary>
    /// Every eligible page goes to LayoutFingerprint.Learn under this one shared type, so no
    /// per-document type label reaches the layout learner.
    /// </summary>
    private const string NeutralSurveyType = "__bootstrap-survey__";
    /// <summary>
    /// A layout group needs at least this many distinct members: two teachers and one audit, plus
    /// at least one target, because TryTeachAndAudit refuses a route with no targets.
    /// </summary>
    private const int MinimumClusterMembers = 4;
    /// <summary>
    /// ReceiptMatches masks a receipt's CompletedOperations with this value (1|2|4 = 7), so all
    /// three bits must be set and any extra bits are ignored.
    /// </summary>
    private const StrongReadOperation CompleteStrongRead =
        StrongReadOperation.OpenClassification |
        StrongReadOperation.FieldDiscovery |
        StrongReadOperation.TableDecision;

    /// <summary>
    /// Bit flags reported in a receipt; operations combine by OR, so FieldDiscovery | TableDecision
    /// is 6.
    /// </summary>
    [Flags]
    internal enum StrongReadOperation
    {
        None = 0,
        OpenClassification = 1,
        FieldDiscovery = 2,
        TableDecision = 4
    }

    /// <summary>
    /// UncoveredIndexes lists the group indexes that no cluster claimed, in ascending order; when
    /// Survey gives up, Clusters is empty and every index is listed.
    /// </summary>
    internal sealed record Plan(
        int Version,
        string ScopeId,
        IReadOnlyList<Cluster> Clusters,
        IReadOnlyList<int> UncoveredIndexes);

    /// <summary>
    /// All indexes are positions in the groups list passed to Survey; the two digest maps are keyed
    /// by those indexes and are fixed when the survey runs.
    /// </summary>
    internal sealed record Cluster(
        string ScopeId,
        string Id,
        IReadOnlyList<int> MemberIndexes,
        IReadOnlyDictionary<int, string> MemberPageDigests,
        IReadOnlyDictionary<int, string> MemberContentDigests,
        IReadOnlyList<int> TeacherIndexes,
        int AuditIndex)
    {
        /// <summary>
        /// Teachers come first and the audit last. TryTeachAndAudit relies on this order to pair
        /// readings with indexes and to line documents up with scalar sets.
        /// </summary>
        internal IReadOnlyList<int> StrongIndexes =>
        [
            .. TeacherIndexes,
            AuditIndex
        ];

        /// <summary>
        /// Members that are neither teacher nor audit, ascending. For members {2,5,7,9,11},
        /// teachers {5,9} and audit 2, the targets are {7,11}.
        /// </summary>
        internal IReadOnlyList<int> TargetIndexes =>
        [
            .. MemberIndexes
                .Except(StrongIndexes)
                .OrderBy(index => index)
        ];
    }

    /// <summary>
    /// Records which group a strong reader saw, the exact page and content digests of what it read,
    /// and its reader contract. ReceiptMatches compares each of these against the survey and the
    /// current pages.
    /// </summary>
    internal sealed record StrongReadReceipt(
        string ScopeId,
        int GroupIndex,
        string PageDigest,
        string ContentDigest,
        string ReaderContractDigest,
        StrongReadOperation CompletedOperations,
        bool SchemaComplete,
        bool ShortcutUsed);

    internal sealed record StrongReading(
        DocumentResult Document,
        StrongReadReceipt Receipt);

    /// <summary>
    /// Pairs a learned field map with the kind and durable id of the strong field it came from, so
    /// TryApply can interpret the extracted value by kind.
    /// </summary>
    internal sealed record FieldRoute(
        LayoutFieldMap Map,
        string Kind,
        string? FieldId);

    /// <summary>
    /// Identity is the PrintedIdentity form of the type name. LineOrdinal is the index of the line
    /// that prints it. The bands are twelfths of page height and width (0 to 11). Record equality
    /// compares all four values.
    /// </summary>
    internal sealed record TypeCue(
        string Identity,
        int LineOrdinal,
        int RowBand,
        int ColumnBand);

    /// <summary>
    /// ProofDigest is empty when TryTeachAndAudit builds the route and is filled in afterwards with
    /// `with`. TargetPageDigests limits which group indexes the route may be applied to, and which
    /// page each must still be.
    /// </summary>
    internal sealed record Route(
        string ScopeId,
        string ClusterId,
        string ProofBasis,
        string ProofDigest,
        string DocumentType,
        string? DocumentTypeId,
        int DocumentTypeSchemaVersion,
        string? FieldContractSignature,
        TypeCue DocumentTypeCue,
        IReadOnlyList<FieldRoute> Fields,
        bool ExpectsTable,
        LayoutTableMapper.TableMap? TableMap,
        IReadOnlyDictionary<int, string> TargetPageDigests,
        int StrongDocumentCount)
    {
        /// <summary>
        /// Projects the learned maps in the same order as Fields.
        /// </summary>
        internal IReadOnlyList<LayoutFieldMap> FieldMaps =>
        [
            .. Fields.Select(route => route.Map)
        ];
    }

    internal sealed record RouteDecision(
        Route? Route,
        string? RefusalReason)
    {
        /// <summary>
        /// Accepted needs both a route and no reason; Refuse always builds the opposite shape.
        /// </summary>
        internal bool Accepted => Route is not null && RefusalReason is null;

        internal static RouteDecision Refuse(string reason) => new(null, reason);
    }

    /// <summary>
    /// Value is the raw extracted text and CanonicalValue is FieldValueInterpreter's form of it.
    /// PageNumber and LineIndexes point at the printed evidence on the target page.
    /// </summary>
    internal sealed record ProvisionalField(
        string Name,
        string Kind,
        string? FieldId,
        string Value,
        string CanonicalValue,
        int PageNumber,
        IReadOnlyList<int> LineIndexes);

    /// <summary>
    /// RouteProofDigest ties each provisional reading back to the exact proved route that produced
    /// it.
    /// </summary>
    internal sealed record ProvisionalReading(
        string DocumentType,
        IReadOnlyList<ProvisionalField> Fields,
        IReadOnlyList<LineItemRow> LineItems,
        string RouteProofDigest);

    internal sealed record ApplyDecision(
        ProvisionalReading? Reading,
        string? RefusalReason)
    {
        internal bool Accepted => Reading is not null && RefusalReason is null;

        internal static ApplyDecision Refuse(string reason) => new(null, reason);
    }

    /// <summary>
    /// Only eligible groups can join a cluster; ineligible ones always end up uncovered. When two
    /// learned layouts claim the same group index, the survey drops every cluster instead of
    /// assigning that index to one of them.
    /// </summary>
    internal static Plan Survey(string scopeId, IReadOnlyList<PageGroup> groups)
    {
        // A blank scope throws, because receipts and routes are later matched against this scope
        // by ordinal string comparison.
        if (string.IsNullOrWhiteSpace(scopeId))
            throw new ArgumentException("A selective bootstrap survey must be bound to one job wave.", nameof(scopeId));
        // The position in groups is kept alongside each group, so survey ids can be mapped back to
        // the caller's indexes.
        var eligible = groups
            .Select((group, index) => (Group: group, Index: index))
            .Where(item => Eligible(item.Group))
            .ToList();
        // With fewer than four eligible groups no cluster can form, so every index is reported
        // uncovered, eligible ones included.
        if (eligible.Count < MinimumClusterMembers)
            return new Plan(Version, scopeId, [], [.. Enumerable.Range(0, groups.Count)]);
        // SurveyId pads the index to eight digits (7 becomes "survey-00000007"), and this map
        // turns learned member ids back into group indexes.
        var idToIndex = eligible.ToDictionary(item => SurveyId(item.Index), item => item.Index, StringComparer.Ordinal);
        // Only the first page is fingerprinted; Eligible has already required exactly one page.
        var members = LayoutFingerprint.Learn(eligible.Select(item => (
            SurveyId(item.Index), NeutralSurveyType, item.Group.Pages[0])).ToList());
        var clusters = new List<Cluster>();
        var claimed = new HashSet<int>();
        // Ordering layouts by Id with ordinal comparison makes cluster numbering repeatable for
        // the same input.
        foreach (var layout in members.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            // Distinct keeps a group that appears twice within one layout from being counted twice
            // toward the minimum.
            var batchIndexes = layout.Members
                .Select(member => idToIndex[member.DocumentId])
                .Distinct()
                .OrderBy(index => index)
                .ToList();
            // Layouts that are too small are skipped; their members stay unclaimed and are
            // reported in UncoveredIndexes.
            if (batchIndexes.Count < MinimumClusterMembers) continue;
            // A false result from claimed.Add means an earlier layout already took this index. Any
            // overlap discards all clusters and reports every index uncovered.
            if (batchIndexes.Any(index => !claimed.Add(index)))
                return new Plan(Version, scopeId, [], [.. Enumerable.Range(0, groups.Count)]);
            // The id uses the running cluster count with two digits, so the third accepted cluster
            // becomes "survey-v1-03".
            clusters.Add(SelectRoles(scopeId, $"survey-v{Version}-{clusters.Count + 1:00}", batchIndexes, groups));
        }
        // Uncovered indexes are every group index not claimed by a cluster, ascending, including
        // groups that were never eligible.
        return new Plan(Version, scopeId, clusters, [.. Enumerable.Range(0, groups.Count).Where(index => !claimed.Contains(index))]);
    }

    /// <summary>
    /// Both digests are taken from the group's only page. Single throws when the group has zero or
    /// several pages. A receipt with shortcutUsed true, or without all three operations, is later
    /// rejected by ReceiptMatches.
    /// </summary>
    internal static StrongReading RecordDirectStrongReading(
        string scopeId,
        int groupIndex,
        PageGroup group,
        DocumentResult document,
        string readerContractDigest,
        StrongReadOperation completedOperations,
        bool schemaComplete,
        bool shortcutUsed = false) =>
        new(
            document,
            new StrongReadReceipt(
                scopeId,
                groupIndex,
                PageDigest(group.Pages.Single()),
                ContentDigest(group.Pages.Single()),
                readerContractDigest,
                completedOperations,
                schemaComplete,
                shortcutUsed));

    /// <summary>
    /// The gates run from structural checks to content checks, and the first one that fails returns
    /// its reason. Field maps are learned twice, once from the two teachers and once from all three
    /// strong pages. A route is accepted only when both learnings agree exactly for every scalar
    /// field and for the table.
    /// </summary>
    internal static RouteDecision TryTeachAndAudit(
        Cluster cluster,
        IReadOnlyList<PageGroup> groups,
        IReadOnlyDictionary<int, StrongReading> strongReadings)
    {
        // Exactly two teachers, three distinct strong indexes (so the audit differs from both
        // teachers and the teachers differ from each other), and all of them members of the
        // cluster.
        if (string.IsNullOrWhiteSpace(cluster.ScopeId) || cluster.TeacherIndexes.Count != 2 ||
            cluster.StrongIndexes.Distinct().Count() != 3 ||
            cluster.StrongIndexes.Any(index => !cluster.MemberIndexes.Contains(index)))
            return RouteDecision.Refuse("the cluster does not hold two teachers and one disjoint audit");
        // Checked before any lookup, so a missing reading becomes a refusal instead of a
        // KeyNotFoundException.
        if (cluster.StrongIndexes.Any(index => !strongReadings.ContainsKey(index)))
            return RouteDecision.Refuse("one or more strong readings are missing");
        // The readings are in StrongIndexes order: teacher, teacher, audit.
        var strongs = cluster.StrongIndexes.Select(index => strongReadings[index]).ToList();
        // Each receipt must match the survey and the current page. Three distinct page and content
        // digests make sure three different pages were read, not one page repeated or duplicated
        // under another path.
        if (strongs.Select((reading, position) => ReceiptMatches(cluster, cluster.StrongIndexes[position], groups, reading)).Any(matches => !matches) ||
            strongs.Select(reading => reading.Receipt.PageDigest).Distinct(StringComparer.Ordinal).Count() != 3 ||
            strongs.Select(reading => reading.Receipt.ContentDigest).Distinct(StringComparer.Ordinal).Count() != 3)
            return RouteDecision.Refuse("the strong receipts are not three exact, independent readings of the surveyed pages");
        // All three readings must name one reader contract, and it must have the shape of a
        // 64-character hex digest.
        var readerContracts = strongs.Select(reading => reading.Receipt.ReaderContractDigest).Distinct(StringComparer.Ordinal).ToList();
        if (readerContracts.Count != 1 || !IsSha256(readerContracts[0]))
            return RouteDecision.Refuse("the strong readings do not share one exact reader contract");
        // documents holds the teachers only. strongDocuments appends the audit last, so its
        // positions line up with strongs and, later, with scalarSets.
        var documents = cluster.TeacherIndexes.Select(index => strongReadings[index].Document).ToList();
        var auditDocument = strongReadings[cluster.AuditIndex].Document;
        List<DocumentResult> strongDocuments = [.. documents, auditDocument];
        // Rejects readings that failed, span several pages, carry findings, are already verified
        // or trusted, hold verified or learned-route fields or verified rows, or carry a
        // bootstrap-selective source. The last check keeps TryApply's own provisional output from
        // teaching new routes.
        if (strongDocuments.Any(document =>
            document.NotReadReason is not null || document.Pages.Count != 1 ||
            document.ValidationFindings.Count > 0 || document.DocumentTypeVerified ||
            document.DocumentTypeTrust != DocumentTypeTrustLevel.Unspecified ||
            document.Fields.Any(field => field.Verified || field.LearnedScalarRouteUse is not null) ||
            document.LineItems.Any(row => row.Verified) || HasSelectiveSource(document)))
            return RouteDecision.Refuse("a strong reading is incomplete or invalid");

        // Normalize trims, lowercases and collapses whitespace, so " Sales  Invoice" and "sales
        // invoice" agree; "unclassified" never counts as an agreed type.
        var types = strongDocuments.Select(document => Normalize(document.DocumentType)).ToList();
        if (types.Any(string.IsNullOrWhiteSpace) ||
            types.Any(type => type.Equals("unclassified", StringComparison.Ordinal)) ||
            types.Distinct(StringComparer.Ordinal).Count() != 1)
            return RouteDecision.Refuse("the strong readings do not agree on one document type");
        // The cue is searched with each document's raw type name. Distinct uses record equality,
        // so identity, line index and both bands must be identical on all three pages.
        var typeCues = strongDocuments.Select(document =>
            FindTypeCue(document.Pages[0], document.DocumentType)).ToList();
        if (typeCues.Any(cue => cue is null) ||
            typeCues.Select(cue => cue).Distinct().Count() != 1)
            return RouteDecision.Refuse("the strong pages do not share one position-bound document type cue");
        // The null check above guarantees a cue here; every entry is equal, so the first one
        // stands for all.
        var typeCue = typeCues[0]!;
        // Null type ids and signatures become empty strings so that a missing value agrees with a
        // missing value; the Route turns empty back into null.
        var typeIds = strongDocuments.Select(document => document.DocumentTypeId ?? string.Empty)
            .Distinct(StringComparer.Ordinal).ToList();
        var schemaVersions = strongDocuments.Select(document => document.DocumentTypeSchemaVersion).Distinct().ToList();
        var fieldSignatures = strongDocuments.Select(document => document.FieldContractSignature ?? string.Empty)
            .Distinct(StringComparer.Ordinal).ToList();
        if (typeIds.Count != 1 || schemaVersions.Count != 1 || fieldSignatures.Count != 1)
            return RouteDecision.Refuse("the strong readings do not share one durable document and field schema identity");

        // ScalarFields returns null on any rule break, which refuses the whole cluster.
        var scalarSets = strongDocuments.Select(ScalarFields).ToList();
        if (scalarSets.Any(fields => fields is null))
            return RouteDecision.Refuse("a strong reading has duplicate, blank, ungrounded, or capped scalar fields");
        // Keys join the normalized name and kind. All three sets must hold the same non-empty key
        // list, compared after ordinal sorting.
        var fieldKeys = scalarSets[0]!.Keys.OrderBy(key => key, StringComparer.Ordinal).ToList();
        if (fieldKeys.Count == 0 || scalarSets.Skip(1).Any(fields => !fields!.Keys.OrderBy(key => key, StringComparer.Ordinal).SequenceEqual(fieldKeys)))
            return RouteDecision.Refuse("the strong readings do not agree on one complete scalar schema");
        // For each key the durable FieldId must be the same on all three readings, with null
        // matching only null.
        if (fieldKeys.Any(fieldKey =>
            scalarSets.Select(fields => fields![fieldKey].FieldId ?? string.Empty)
                .Distinct(StringComparer.Ordinal).Count() != 1))
            return RouteDecision.Refuse("the strong readings disagree on one or more durable field identities");

        var fieldRoutes = new List<FieldRoute>(fieldKeys.Count);
        foreach (var fieldKey in fieldKeys)
        {
            // scalarSets[index] works for the teachers because they occupy the first two positions
            // of strongDocuments; the audit examples add the third position.
            var strongExamples = documents.Select((document, index) => FieldExample(document.Pages[0], scalarSets[index]![fieldKey])).ToList();
            var auditExamples = strongDocuments.Select((document, index) => FieldExample(document.Pages[0], scalarSets[index]![fieldKey])).ToList();
            // The taught map comes from the teachers alone. The audited map is learned again with
            // the audit page added, and the two must match under SameMap; the taught map is the
            // one stored.
            var taught = LayoutFieldMapper.Learn(cluster.Id, scalarSets[0]![fieldKey].Name, strongExamples);
            var audited = LayoutFieldMapper.Learn(cluster.Id, scalarSets[0]![fieldKey].Name, auditExamples);
            if (taught is null || audited is null || !SameMap(taught, audited))
                return RouteDecision.Refuse($"the audit did not reproduce the {scalarSets[0]![fieldKey].Name} route");
            fieldRoutes.Add(new FieldRoute(taught, scalarSets[0]![fieldKey].FieldKind, scalarSets[0]![fieldKey].FieldId));
        }

        // Either all three readings have line items or none do; a mixed answer refuses.
        var tablePresence = strongDocuments.Select(document => document.LineItems.Count > 0).Distinct().ToList();
        if (tablePresence.Count != 1)
            return RouteDecision.Refuse("the strong readings do not agree on table presence");
        var expectsTable = tablePresence[0];
        // The readers' table answer is cross-checked against StructuralTablePresent on each page,
        // so a reading that misses or invents a table refuses the route.
        if (strongDocuments.Any(document => StructuralTablePresent(document.Pages[0]) != expectsTable))
            return RouteDecision.Refuse("the strong table answer disagrees with the page structure");
        LayoutTableMapper.TableMap? tableMap = null;
        if (expectsTable)
        {
            // Same teach-then-audit test as for fields, with table maps compared on layout id and
            // both anchors.
            var strongTable = documents.Select(TableExample).ToList();
            var auditTable = strongDocuments.Select(TableExample).ToList();
            var taught = LayoutTableMapper.Learn(cluster.Id, strongTable);
            var audited = LayoutTableMapper.Learn(cluster.Id, auditTable);
            if (taught is null || audited is null || !SameMap(taught, audited))
                return RouteDecision.Refuse("the audit did not reproduce the complete table route");
            tableMap = taught;
        }

        // A target is kept only if it is still eligible, unchanged since the survey, shows the
        // same type cue, and has the audited table shape. Targets that fail are left out of the
        // route and cause no refusal.
        var targetDigests = cluster.TargetIndexes
            .Where(index =>
                Eligible(groups[index]) &&
                cluster.MemberPageDigests.TryGetValue(index, out var expected) &&
                expected.Equals(PageDigest(groups[index].Pages[0]), StringComparison.Ordinal) &&
                MatchesTypeCue(groups[index].Pages[0], typeCue) &&
                StructuralTablePresent(groups[index].Pages[0]) == expectsTable)
            .ToDictionary(index => index, index => cluster.MemberPageDigests[index]);
        // A route with nothing left to read is refused.
        if (targetDigests.Count == 0)
            return RouteDecision.Refuse("no surveyed target independently supports the audited type and table shape");
        var fields = fieldRoutes.AsReadOnly();
        var targets = new System.Collections.ObjectModel.ReadOnlyDictionary<int, string>(targetDigests);
        // The proof basis text records the cluster and all three strong readings, and the route
        // digest is built on top of it.
        var proof = StrongProofBasis(cluster, strongs, strongDocuments, readerContracts[0]);
        // ProofDigest starts empty. RouteDigest never reads it, so the placeholder has no effect
        // on the digest computed next.
        var route = new Route(
            cluster.ScopeId,
            cluster.Id,
            proof,
            string.Empty,
            strongDocuments[0].DocumentType.Trim(),
            string.IsNullOrEmpty(typeIds[0]) ? null : typeIds[0],
            schemaVersions[0],
            string.IsNullOrEmpty(fieldSignatures[0]) ? null : fieldSignatures[0],
            typeCue,
            fields,
            expectsTable,
            tableMap,
            targets,
            3);
        // The digest covers the proof basis and the route's scope, cluster, type identity, cue,
        // field maps, table anchors and targets; TryApply recomputes it before use.
        route = route with { ProofDigest = RouteDigest(route) };
        return new RouteDecision(route, null);
    }

    /// <summary>
    /// The cheap identity and integrity checks run before extraction. Any failing field or row
    /// refuses the whole reading, so a caller never gets partial provisional output.
    /// </summary>
    internal static ApplyDecision TryApply(Route route, string scopeId, int groupIndex, PageGroup group)
    {
        // The route applies only inside its own scope and only to group indexes that survived
        // target filtering.
        if (!route.ScopeId.Equals(scopeId, StringComparison.Ordinal) ||
            !route.TargetPageDigests.TryGetValue(groupIndex, out var expectedDigest))
            return ApplyDecision.Refuse("the route does not belong to this surveyed target and job wave");
        if (!Eligible(group)) return ApplyDecision.Refuse("the target is not one complete single-page document");
        var page = group.Pages[0];
        // Compares the current page with the digest captured at survey time; any change to text,
        // words, paths or size refuses.
        if (!expectedDigest.Equals(PageDigest(page), StringComparison.Ordinal))
            return ApplyDecision.Refuse("the surveyed target changed after the route was proved");
        // Recomputing the digest detects any change, after proof, to the route contents it covers.
        if (!RouteDigest(route).Equals(route.ProofDigest, StringComparison.Ordinal))
            return ApplyDecision.Refuse("the route no longer matches its proof digest");
        if (!MatchesTypeCue(page, route.DocumentTypeCue))
            return ApplyDecision.Refuse("the target does not reproduce the audited document type cue");
        if (StructuralTablePresent(page) != route.ExpectsTable)
            return ApplyDecision.Refuse("the target table structure differs from the audited route");
        var values = new List<ProvisionalField>(route.Fields.Count);
        var evidenceIdentities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var routedField in route.Fields)
        {
            var map = routedField.Map;
            // The extracted value must point at one or more lines, and every line index must fall
            // within the page's lines.
            var mapped = LayoutFieldMapper.Extract(map, page);
            if (mapped is null || mapped.LineIndexes.Count == 0 ||
                mapped.LineIndexes.Any(index => index < 0 || index >= page.Lines.Count))
                return ApplyDecision.Refuse($"the {map.FieldName} route refused this target");
            // Kinds "amount" and "money" are interpreted as "currency"; the status must be
            // "valid", compared case-insensitively.
            var interpreted = FieldValueInterpreter.Interpret(InterpretationKind(routedField.Kind), mapped.Value);
            if (!interpreted.Status.Equals("valid", StringComparison.OrdinalIgnoreCase))
                return ApplyDecision.Refuse($"the {map.FieldName} route produced a value that does not fit {routedField.Kind}");
            var evidence = $"{page.Number}:{string.Join(',', mapped.LineIndexes.Order())}";
            if (!evidenceIdentities.Add(evidence))
                return ApplyDecision.Refuse("two provisional scalar routes claim the same printed evidence");
            values.Add(new ProvisionalField(
                map.FieldName,
                routedField.Kind,
                routedField.FieldId,
                mapped.Value,
                interpreted.CanonicalValue,
                page.Number,
                mapped.LineIndexes.ToList().AsReadOnly()));
        }
        var rows = new List<LineItemRow>();
        if (route.ExpectsTable)
        {
            // A table route without a map refuses exactly as an extraction failure does.
            var mapped = route.TableMap is null ? null : LayoutTableMapper.Extract(
                route.TableMap, DocumentPipeline.BuildSpatialText(page));
            if (mapped is null)
                return ApplyDecision.Refuse("the complete table route refused this target");
            foreach (var (row, index) in mapped.Select((row, index) => (row, index)))
            {
                // Each mapped row is rebound to page evidence through DocumentPipeline.ToLineItem
                // at confidence 0.49, with a source tagged by cluster id; index is the row
                // position.
                var grounded = DocumentPipeline.ToLineItem(
                    new SemanticLineItem(row.Description, row.Quantity, row.UnitPrice, row.Amount, 0.49,
                        null, $"bootstrap-selective:{route.ClusterId}"), index, [page]);
                // Description evidence is required, every present number needs its own evidence,
                // and a row with all three numbers must pass arithmetic validation.
                if (!CompleteCellEvidence(grounded))
                    return ApplyDecision.Refuse("a mapped table row has no complete cell evidence");
                // The binder must keep each proved cell value in its role, or the whole reading
                // refuses.
                if (!SameMappedRow(row, grounded))
                    return ApplyDecision.Refuse("the evidence binder changed a proved table cell role");
                // Confidence is capped at the same 0.49 and Verified forced false, so the rows
                // stay provisional. The source tag is what HasSelectiveSource later detects.
                rows.Add(grounded with
                {
                    Confidence = Math.Min(grounded.Confidence, 0.49),
                    Verified = false,
                    Source = $"bootstrap-selective:{route.ClusterId}"
                });
            }
        }
        // The reading carries the route's trimmed type name and its proof digest.
        return new ApplyDecision(
            new ProvisionalReading(route.DocumentType, values.AsReadOnly(), rows.AsReadOnly(), route.ProofDigest),
            null);
    }

    /// <summary>
    /// The first teacher is the medoid: the member with the highest average agreement with all the
    /// others. The second teacher is the member least like the medoid. The audit is the remaining
    /// member whose best agreement with either teacher is lowest. Ties go to the lower index. For
    /// members 3,4,6,8 with medoid 4 and agreements 3→0.9, 6→0.7, 8→0.8, the second is 6; with
    /// agreement 6→3 at 0.6 and 6→8 at 0.85, the audit scores are 0.9 and 0.85, so 8 audits.
    /// </summary>
    private static Cluster SelectRoles(string scopeId, string id, IReadOnlyList<int> members, IReadOnlyList<PageGroup> groups)
    {
        var marks = members.ToDictionary(
            index => index, index => LayoutFingerprint.Marks(groups[index].Pages[0]));
        // Weights are derived once from all members' marks, so every agreement score in this
        // cluster uses the same weighting.
        var weights = LayoutFingerprint.WeighByDocument(members.Select(index => marks[index]).ToList());
        double Agreement(int left, int right) =>
            LayoutFingerprint.Agreement(marks[left], marks[right], weights);
        var medoid = members.Select(index => (Index: index, Score: members
                .Where(other => other != index).Select(other => Agreement(index, other))
                .DefaultIfEmpty(1d).Average()))
            .OrderByDescending(item => item.Score).ThenBy(item => item.Index).First().Index;
        var second = members.Where(index => index != medoid)
            .Select(index => (Index: index, Score: Agreement(medoid, index)))
            .OrderBy(item => item.Score).ThenBy(item => item.Index).First().Index;
        var audit = members.Where(index => index != medoid && index != second)
            .Select(index => (Index: index, Score: Math.Max(Agreement(medoid, index), Agreement(second, index))))
            .OrderBy(item => item.Score).ThenBy(item => item.Index).First().Index;
        // The digests captured here are the reference that ReceiptMatches and target filtering
        // compare against later.
        return new Cluster(
            scopeId,
            id,
            members.ToList().AsReadOnly(),
            new System.Collections.ObjectModel.ReadOnlyDictionary<int, string>(
                members.ToDictionary(index => index, index => PageDigest(groups[index].Pages[0]))),
            new System.Collections.ObjectModel.ReadOnlyDictionary<int, string>(
                members.ToDictionary(index => index, index => ContentDigest(groups[index].Pages[0]))),
            new List<int> { medoid, second }.AsReadOnly(),
            audit);
    }

    /// <summary>
    /// Requires one page that is not blank, was read, has text and lines, and yields at least eight
    /// layout marks.
    /// </summary>
    private static bool Eligible(PageGroup group) =>
        group.Pages.Count == 1 && group.Pages[0] is { } page && !page.Blank && page.NotReadReason is null &&
        !string.IsNullOrWhiteSpace(group.Pages[0].Text) && group.Pages[0].Lines.Count > 0 &&
        LayoutFingerprint.Marks(group.Pages[0]).Count >= 8;

    /// <summary>
    /// Skips the document-type and line-item fields. Returns null on a duplicate key, a blank name,
    /// kind or value, an invalid value, a reused normalized name, shared evidence lines, evidence
    /// on another page or outside the page's lines, or twelve or more fields.
    /// </summary>
    private static Dictionary<string, FieldResult>? ScalarFields(DocumentResult document)
    {
        var result = new Dictionary<string, FieldResult>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var evidence = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in document.Fields.Where(field =>
            !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) &&
            !field.Name.Equals("Line Items", StringComparison.OrdinalIgnoreCase) &&
            !(field.FieldKind ?? string.Empty).Equals("line-items", StringComparison.OrdinalIgnoreCase)))
        {
            var fieldName = Normalize(field.Name);
            var fieldKind = Normalize(field.FieldKind ?? string.Empty);
            var key = fieldName + "|" + fieldKind;
            // Indexes are sorted so that evidence order does not matter. Null indexes give "n:",
            // and such fields are rejected by the Count check below.
            var evidenceIdentity = $"{field.EvidencePageNumber}:{string.Join(',', (field.EvidenceLineIndexes ?? []).Order())}";
            if (result.ContainsKey(key) || string.IsNullOrWhiteSpace(field.Name) || string.IsNullOrWhiteSpace(fieldKind) ||
                string.IsNullOrWhiteSpace(field.Value) || !FieldValueInterpreter.Interpret(
                        InterpretationKind(field.FieldKind), field.Value).Status.Equals("valid", StringComparison.OrdinalIgnoreCase) ||
                !names.Add(fieldName) || !evidence.Add(evidenceIdentity) ||
                    field.EvidencePageNumber != document.Pages[0].Number ||
                field.EvidenceLineIndexes is not { Count: > 0 } ||
                    field.EvidenceLineIndexes.Any(index => index < 0 || index >= document.Pages[0].Lines.Count))
                return null;
            result.Add(key, field);
        }
        // At most eleven scalar fields are accepted; twelve or more refuse.
        return result.Count < 12 ? result : null;
    }

    /// <summary>
    /// Shapes one field into the page, value and evidence-lines tuple that LayoutFieldMapper.Learn
    /// takes.
    /// </summary>
    private static (PageResult Page, string Value, IReadOnlyList<int> Lines) FieldExample(PageResult page, FieldResult field) =>
        (page, field.Value, field.EvidenceLineIndexes);

    /// <summary>
    /// Pairs the spatial text of the document's only page with its rows, reduced to the four cells
    /// the table mapper works with.
    /// </summary>
    private static (string Text, IReadOnlyList<LayoutTableMapper.MappedRow> Rows) TableExample(DocumentResult document) =>
        (DocumentPipeline.BuildSpatialText(document.Pages[0]),
            [.. document.LineItems.Select(row => new LayoutTableMapper.MappedRow(
                row.Description, row.Quantity, row.UnitPrice, row.Amount))]);

    /// <summary>
    /// Maps count as the same only when layout id, field name, strategy, anchor and value line
    /// count all match, strings compared ordinally.
    /// </summary>
    private static bool SameMap(LayoutFieldMap taught, LayoutFieldMap audited) =>
        taught.LayoutId.Equals(audited.LayoutId, StringComparison.Ordinal) &&
        taught.FieldName.Equals(audited.FieldName, StringComparison.Ordinal) &&
        taught.Strategy.Equals(audited.Strategy, StringComparison.Ordinal) &&
        taught.Anchor.Equals(audited.Anchor, StringComparison.Ordinal) &&
        taught.ValueLineCount == audited.ValueLineCount;

    /// <summary>
    /// Table maps are compared on layout id and header and footer anchors only.
    /// </summary>
    private static bool SameMap(LayoutTableMapper.TableMap taught, LayoutTableMapper.TableMap audited) =>
        taught.LayoutId.Equals(audited.LayoutId, StringComparison.Ordinal) &&
        taught.HeaderAnchor.Equals(audited.HeaderAnchor, StringComparison.Ordinal) &&
        taught.FooterAnchor.Equals(audited.FooterAnchor, StringComparison.Ordinal);

    /// <summary>
    /// A row with quantity and amount but no unit price passes without the arithmetic check,
    /// because only rows with all three numbers need ArithmeticValidated.
    /// </summary>
    private static bool CompleteCellEvidence(LineItemRow row)
    {
        var evidence = row.CellEvidence;
        if (evidence is null || evidence.DescriptionLineIndexes.Count == 0) return false;
        if (row.Quantity is not null && evidence.QuantityLineIndexes.Count == 0) return false;
        if (row.UnitPrice is not null && evidence.UnitPriceLineIndexes.Count == 0) return false;
        if (row.Amount is not null && evidence.AmountLineIndexes.Count == 0) return false;
        return row is not { Quantity: not null, UnitPrice: not null, Amount: not null } || row.ArithmeticValidated;
    }

    /// <summary>
    /// Descriptions are compared after CollapseForAgreement. Numbers must be exactly equal, with a
    /// null cell matching only a null cell.
    /// </summary>
    private static bool SameMappedRow(LayoutTableMapper.MappedRow mapped, LineItemRow grounded) =>
        DocumentPipeline.CollapseForAgreement(mapped.Description).Equals(
            DocumentPipeline.CollapseForAgreement(grounded.Description), StringComparison.Ordinal) &&
        mapped.Quantity == grounded.Quantity && mapped.UnitPrice == grounded.UnitPrice && mapped.Amount == grounded.Amount;

    /// <summary>
    /// Each digest is checked three ways: the receipt against the survey, the receipt against the
    /// current group page, and the receipt against the page inside the reading's own document. The
    /// bounds check comes first so that indexing into groups cannot throw.
    /// </summary>
    private static bool ReceiptMatches(
        Cluster cluster,
        int groupIndex,
        IReadOnlyList<PageGroup> groups,
        StrongReading reading)
    {
        if (groupIndex < 0 || groupIndex >= groups.Count || groups[groupIndex].Pages.Count != 1)
            return false;
        var receipt = reading.Receipt;
        const StrongReadOperation required = CompleteStrongRead;
        return receipt.ScopeId.Equals(cluster.ScopeId, StringComparison.Ordinal) &&
               receipt.GroupIndex == groupIndex &&
               receipt.SchemaComplete && !receipt.ShortcutUsed &&
               (receipt.CompletedOperations & required) == required &&
               cluster.MemberPageDigests.TryGetValue(groupIndex, out var expectedPageDigest) &&
               expectedPageDigest.Equals(receipt.PageDigest, StringComparison.Ordinal) &&
               receipt.PageDigest.Equals(PageDigest(groups[groupIndex].Pages[0]), StringComparison.Ordinal) &&
               cluster.MemberContentDigests.TryGetValue(groupIndex, out var expectedContentDigest) &&
               expectedContentDigest.Equals(receipt.ContentDigest, StringComparison.Ordinal) &&
               receipt.ContentDigest.Equals(ContentDigest(groups[groupIndex].Pages[0]), StringComparison.Ordinal) &&
               reading.Document.Pages.Count == 1 &&
               receipt.PageDigest.Equals(PageDigest(reading.Document.Pages[0]), StringComparison.Ordinal) &&
               receipt.ContentDigest.Equals(ContentDigest(reading.Document.Pages[0]), StringComparison.Ordinal);
    }

    /// <summary>
    /// Looks for the selective tag case-insensitively in the type source, every field source and
    /// every row source.
    /// </summary>
    private static bool HasSelectiveSource(DocumentResult document) =>
        document.DocumentTypeSource?.Contains("bootstrap-selective", StringComparison.OrdinalIgnoreCase) == true ||
        document.Fields.Any(field => field.Source.Contains("bootstrap-selective", StringComparison.OrdinalIgnoreCase)) ||
        document.LineItems.Any(row => row.Source?.Contains("bootstrap-selective", StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>
    /// The type name must reduce to at least three characters, and the page needs positive pixel
    /// size. Among the first sixteen lines exactly one must equal the name in full after
    /// PrintedIdentity; none or several give null.
    /// </summary>
    private static TypeCue? FindTypeCue(PageResult page, string documentType)
    {
        var wanted = PrintedIdentity(documentType);
        if (wanted.Length < 3 || page.PixelWidth <= 0 || page.PixelHeight <= 0) return null;
        var matches = page.Lines
            .Select((line, index) => (Line: line, Index: index))
            .Where(item => item.Index < 16 && !string.IsNullOrWhiteSpace(item.Line.Text) &&
                PrintedIdentity(item.Line.Text).Equals(wanted, StringComparison.Ordinal))
            .ToList();
        if (matches.Count != 1) return null;
        var match = matches[0];
        // The position comes from the smallest word box corner on that line, falls back to the
        // line polygon, and gives null when there is no geometry at all.
        var words = page.Words.Where(word => word.LineIndex == match.Index).ToList();
        int left;
        int top;
        if (words.Count > 0)
        {
            left = words.Min(word => word.Box.X);
            top = words.Min(word => word.Box.Y);
        }
        else if (match.Line.Polygon.Count > 0)
        {
            left = match.Line.Polygon.Min(point => point.X);
            top = match.Line.Polygon.Min(point => point.Y);
        }
        else return null;
        return new TypeCue(
            wanted,
            match.Index,
            PositionBand(top, page.PixelHeight),
            PositionBand(left, page.PixelWidth));
    }

    /// <summary>
    /// Searches again with the stored identity, and record equality then requires the same line
    /// index and both bands.
    /// </summary>
    private static bool MatchesTypeCue(PageResult page, TypeCue cue) =>
        FindTypeCue(page, cue.Identity) is { } actual && actual == cue;

    /// <summary>
    /// A top of 500 on a 1000-pixel page gives floor(500*12/1000) = 6. Negative coordinates count
    /// as 0, an extent below 1 counts as 1, and a coordinate at the full extent clamps to 11.
    /// </summary>
    private static int PositionBand(int coordinate, int extent) =>
        Math.Clamp((int)Math.Floor(Math.Max(0, coordinate) * 12d / Math.Max(1, extent)), 0, 11);

    /// <summary>
    /// A table is present when any spatial line parses as a row, or when one line holds description
    /// words, quantity words, and unit-price or amount words. Contains matches substrings, so
    /// "items" counts as "item".
    /// </summary>
    private static bool StructuralTablePresent(PageResult page)
    {
        var lines = DocumentPipeline.BuildSpatialText(page)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Any(line => LayoutTableMapper.ParseRow(line) is not null))
            return true;
        foreach (var text in lines.Select(PrintedIdentity))
        {
            var description = text.Contains("description", StringComparison.Ordinal) ||
                text.Contains("item", StringComparison.Ordinal);
            var quantity = text.Contains("qty", StringComparison.Ordinal) ||
                text.Contains("quantity", StringComparison.Ordinal);
            var unit = text.Contains("unit price", StringComparison.Ordinal) ||
                text.Contains("unit cost", StringComparison.Ordinal);
            var amount = text.Contains("amount", StringComparison.Ordinal) ||
                text.Contains("extended", StringComparison.Ordinal);
            if (description && quantity && (unit || amount)) return true;
        }
        return false;
    }

    /// <summary>
    /// Maps "amount" and "money" to "currency"; every other kind passes through in normalized form.
    /// </summary>
    private static string InterpretationKind(string kind)
    {
        var normalized = Normalize(kind);
        return normalized is "amount" or "money" ? "currency" : normalized;
    }

    /// <summary>
    /// Each entry is length-prefixed by AddProof. Layout tuning, reader contract, member digests,
    /// roles and every field and row of all three readings are recorded, so any difference in them
    /// gives a different route digest.
    /// </summary>
    private static string StrongProofBasis(
        Cluster cluster,
        IReadOnlyList<StrongReading> readings,
        IReadOnlyList<DocumentResult> documents,
        string readerContractDigest)
    {
        var proof = new StringBuilder();
        AddProof(proof, "version", "1");
        AddProof(proof, "scope", cluster.ScopeId);
        AddProof(proof, "cluster", cluster.Id);
        AddProof(proof, "layout-tuning", LayoutTuning.InForce.Describe());
        AddProof(proof, "reader-contract", readerContractDigest);
        AddProof(proof, "members", string.Join(',', cluster.MemberIndexes));
        foreach (var item in cluster.MemberPageDigests.OrderBy(item => item.Key))
            AddProof(proof, "member-page", $"{item.Key}:{item.Value}");
        foreach (var item in cluster.MemberContentDigests.OrderBy(item => item.Key))
            AddProof(proof, "member-content", $"{item.Key}:{item.Value}");
        AddProof(proof, "teachers", string.Join(',', cluster.TeacherIndexes));
        AddProof(proof, "audit", cluster.AuditIndex.ToString(CultureInfo.InvariantCulture));
        // readings and documents are walked in parallel, teachers first and audit last.
        for (var readingIndex = 0; readingIndex < readings.Count; readingIndex++)
        {
            var receipt = readings[readingIndex].Receipt;
            var document = documents[readingIndex];
            AddProof(proof, $"strong-{readingIndex}-group", receipt.GroupIndex.ToString(CultureInfo.InvariantCulture));
            AddProof(proof, $"strong-{readingIndex}-page", receipt.PageDigest);
            AddProof(proof, $"strong-{readingIndex}-content", receipt.ContentDigest);
            AddProof(proof, $"strong-{readingIndex}-operations", ((int)receipt.CompletedOperations)
                .ToString(CultureInfo.InvariantCulture));
            AddProof(proof, $"strong-{readingIndex}-type", Normalize(document.DocumentType));
            AddProof(proof, $"strong-{readingIndex}-type-id", document.DocumentTypeId ?? string.Empty);
            AddProof(proof, $"strong-{readingIndex}-schema-version",
                document.DocumentTypeSchemaVersion.ToString(CultureInfo.InvariantCulture));
            AddProof(proof, $"strong-{readingIndex}-field-contract", document.FieldContractSignature ?? string.Empty);
            // All fields are listed here, not only scalar ones, ordered by normalized name.
            foreach (var field in document.Fields.OrderBy(field => Normalize(field.Name), StringComparer.Ordinal))
            {
                AddProof(proof, $"strong-{readingIndex}-field-name", Normalize(field.Name));
                AddProof(proof, $"strong-{readingIndex}-field-kind", Normalize(field.FieldKind ?? string.Empty));
                AddProof(proof, $"strong-{readingIndex}-field-id", field.FieldId ?? string.Empty);
                AddProof(proof, $"strong-{readingIndex}-field-value", field.Value);
                AddProof(proof, $"strong-{readingIndex}-field-evidence",
                    $"{field.EvidencePageNumber}:{string.Join(',', field.EvidenceLineIndexes ?? [])}");
            }
            foreach (var row in document.LineItems.OrderBy(row => row.RowNumber))
                AddProof(proof, $"strong-{readingIndex}-row",
                    FormattableString.Invariant($"{row.Description}|{row.Quantity}|{row.UnitPrice}|{row.Amount}"));
        }
        return proof.ToString();
    }

    /// <summary>
    /// Starts from the stored proof basis and appends the route's own contents. Fields are ordered
    /// by field name and targets by index, so the digest does not depend on list order.
    /// </summary>
    private static string RouteDigest(Route route)
    {
        var proof = new StringBuilder(route.ProofBasis);
        AddProof(proof, "route-scope", route.ScopeId);
        AddProof(proof, "route-cluster", route.ClusterId);
        AddProof(proof, "route-type", Normalize(route.DocumentType));
        AddProof(proof, "route-type-id", route.DocumentTypeId ?? string.Empty);
        AddProof(proof, "route-schema-version",
            route.DocumentTypeSchemaVersion.ToString(CultureInfo.InvariantCulture));
        AddProof(proof, "route-field-contract", route.FieldContractSignature ?? string.Empty);
        AddProof(proof, "route-type-cue", FormattableString.Invariant(
            $"{route.DocumentTypeCue.Identity}|{route.DocumentTypeCue.LineOrdinal}|{route.DocumentTypeCue.RowBand}|{route.DocumentTypeCue.ColumnBand}"));
        foreach (var field in route.Fields.OrderBy(field => field.Map.FieldName, StringComparer.Ordinal))
            AddProof(proof, "route-field", string.Join('|',
                Normalize(field.Map.FieldName), Normalize(field.Kind), field.FieldId ?? string.Empty,
                field.Map.Strategy, field.Map.Anchor,
                field.Map.ValueLineCount.ToString(CultureInfo.InvariantCulture)));
        AddProof(proof, "route-table", route.TableMap is null
            ? "-" : route.TableMap.HeaderAnchor + "|" + route.TableMap.FooterAnchor);
        foreach (var target in route.TargetPageDigests.OrderBy(item => item.Key))
            AddProof(proof, "route-target", $"{target.Key}:{target.Value}");
        return HashText(proof.ToString());
    }

    /// <summary>
    /// Includes page number, preview and source paths, source page and occurrence. The same printed
    /// content loaded from another path therefore gets a different page digest.
    /// </summary>
    private static string PageDigest(PageResult page)
    {
        var builder = new StringBuilder();
        AddProof(builder, "number", page.Number.ToString(CultureInfo.InvariantCulture));
        AddProof(builder, "preview", page.PreviewPath);
        AddProof(builder, "source", page.SourcePath ?? string.Empty);
        AddProof(builder, "source-page", page.SourcePageNumber.ToString(CultureInfo.InvariantCulture));
        AddProof(builder, "occurrence", page.SourceOccurrenceId ?? string.Empty);
        AddProof(builder, "pixels", $"{page.PixelWidth}x{page.PixelHeight}");
        AddProof(builder, "text", page.Text);
        foreach (var line in page.Lines) AddProof(builder, "line", line.Text);
        foreach (var word in page.Words)
            AddProof(builder, "word", FormattableString.Invariant(
                $"{word.Text}|{word.LineIndex}|{word.Box.X}|{word.Box.Y}|{word.Box.Width}|{word.Box.Height}"));
        return HashText(builder.ToString());
    }

    /// <summary>
    /// Leaves out the page identity fields and adds line polygons. Two copies of one page from
    /// different paths share this digest, which is why three distinct content digests are demanded.
    /// </summary>
    private static string ContentDigest(PageResult page)
    {
        var builder = new StringBuilder();
        AddProof(builder, "pixels", $"{page.PixelWidth}x{page.PixelHeight}");
        AddProof(builder, "text", page.Text);
        foreach (var line in page.Lines)
        {
            AddProof(builder, "line-text", line.Text);
            AddProof(builder, "line-polygon", string.Join(';', line.Polygon.Select(point =>
                FormattableString.Invariant($"{point.X},{point.Y}"))));
        }
        foreach (var word in page.Words)
            AddProof(builder, "word", FormattableString.Invariant(
                $"{word.Text}|{word.LineIndex}|{word.Box.X}|{word.Box.Y}|{word.Box.Width}|{word.Box.Height}"));
        return HashText(builder.ToString());
    }

    /// <summary>
    /// Length-prefixing keeps concatenated entries unambiguous: ("a","bc") writes "1:a=2:bc" plus a
    /// newline. Lengths count UTF-16 characters.
    /// </summary>
    private static void AddProof(StringBuilder proof, string name, string value) =>
        proof.Append(name.Length).Append(':').Append(name).Append('=')
            .Append(value.Length).Append(':').Append(value).Append('\n');

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string HashText(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Accepts 64 hex digits of either case.
    /// </summary>
    private static bool IsSha256(string value) =>
        value.Length == 64 && value.All(character => char.IsAsciiHexDigit(character));

    /// <summary>
    /// Lowercases, turns every non-letter-or-digit into a space and collapses spaces, so "INVOICE
    /// No." becomes "invoice no".
    /// </summary>
    private static string PrintedIdentity(string value)
    {
        var simple = new string(value.ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : ' ').ToArray());
        return string.Join(' ', simple.Split([' '], StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Unlike PrintedIdentity this keeps punctuation: "Due  Date:" becomes "due date:".
    /// </summary>
    private static string Normalize(string value) =>
        string.Join(' ', value.Trim().ToLowerInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static string SurveyId(int index) => $"survey-{index:D8}";
}
