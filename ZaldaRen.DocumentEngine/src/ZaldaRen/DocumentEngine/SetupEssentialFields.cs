/*
 * Limits each document type's scalar fields during setup to a small budget, using a catalog family
 * of roles to decide which fields must stay. Before reading, Preselect resolves a family, adds
 * unbound printed role names and trims the field names to a read budget. After reading, Apply runs
 * Select for each type, rewrites the proposal's field lists and strips left-out values and line
 * items from the readings. Select measures each field across the type's example readings, binds
 * fields to roles through BindRoles, ranks them and records a keep or drop Decision with a reason
 * for every field.
 */
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal static class SetupEssentialFields
{
    /// <summary>
    /// Budget when the family has a tier-1 role with id "total", and the upper clamp for a designed
    /// field count when no family is known.
    /// </summary>
    internal const int MaxBudget = 8;

    /// <summary>
    /// Absolute ceiling: Budget never returns more than this, and fields outside the budget stop
    /// being kept once this many fields are kept in total.
    /// </summary>
    internal const int HardCap = 12;

    /// <summary>
    /// One entry per considered field. Drops carry a Reasons code; keeps carry "catalog-role",
    /// "role-part", "ranked" or "table-rows". RelatedTo names the kept field that a repeat or
    /// letterhead matched, or the field holding the role that a part belongs to.
    /// </summary>
    internal sealed record Decision(
        string Field, bool Kept, string Reason,
        string? Role = null, string? RelatedTo = null, int? Tier = null);

    /// <summary>
    /// Fields are the kept scalars in their original order followed by kept tables, renumbered from
    /// zero; Decisions covers every field considered, kept or not.
    /// </summary>
    internal sealed record Selection(
        IReadOnlyList<JobFieldDefinition> Fields, IReadOnlyList<Decision> Decisions);

    /// <summary>
    /// Drop reason codes written into Decision.Reason; Apply counts them per code for its log line.
    /// </summary>
    internal static class Reasons
    {
        internal const string Constant = "constant";
        internal const string Title = "title";
        internal const string Paragraph = "paragraph";
        internal const string Rare = "rare";
        internal const string Repeat = "repeat";
        internal const string Letterhead = "letterhead";
        internal const string Block = "block";
        internal const string OverBudget = "over-budget";
        internal const string Weak = "weak-evidence";
        internal const string NoTable = "no-table";
    }

    /// <summary>
    /// Budget when no family is resolved, and the upper clamp for a family's role count.
    /// </summary>
    internal const int DefaultBudget = 5;
    /// <summary>
    /// Lower clamp for a family's role count, so a family with one or two roles still allows three
    /// fields.
    /// </summary>
    internal const int MinBudget = 3;
    /// <summary>
    /// Extra names Preselect lets through before reading, on top of the budget and the role parts.
    /// </summary>
    internal const int ReadSlack = 2;

    /// <summary>
    /// Unbound fields present in fewer than half of the examples are dropped as rare.
    /// </summary>
    internal const double MinimumPresence = 0.5;
    /// <summary>
    /// Unbound fields present in at least half of the examples but under 80% of them are dropped as
    /// weak evidence.
    /// </summary>
    internal const double StrongPresence = 0.8;

    /// <summary>
    /// A field counts as constant when at least three examples have it and its most common folded
    /// value makes up at least 80% of them, e.g. 4 of 5.
    /// </summary>
    internal const double ConstantShare = 0.8;
    internal const int ConstantMinimumExamples = 3;

    /// <summary>
    /// Share of co-present examples with equal folded values at which a field is a repeat of a kept
    /// field; also the two-way threshold in Letterhead.
    /// </summary>
    internal const double RepeatShare = 0.9;
    /// <summary>
    /// Overlap at which a field is deferred until the rest of its group is placed; Measure also
    /// reuses it as the minimum share of letters in a paragraph.
    /// </summary>
    internal const double PartialRepeatShare = 0.7;

    /// <summary>
    /// Compared with FieldResult.Source to tell whether a value was read beside its printed label.
    /// </summary>
    private const string PrintedLabelSource = "Exact printed field label";

    /// <summary>
    /// No family gives 5, a family with a tier-1 "total" role gives 8, and any other family gives
    /// its role count clamped to 3..5. A positive designedWithoutFamily, clamped to 5..8, may raise
    /// that. The result is then raised to the number of bound roles and capped at 12. Example: a
    /// 7-role family without "total", nothing designed and 6 bound roles gives 5, then max(6, 5) =
    /// 6.
    /// </summary>
    internal static int Budget(SetupSchemaLibrary.Family? family, int boundRoles = 0, int designedWithoutFamily = 0)
    {
        int familyBudget = ((family == null) ? DefaultBudget : (family.Roles.Any((SetupSchemaLibrary.Role role) => role.Id == "total" && role.Tier == 1) ? MaxBudget : Math.Clamp(family.Roles.Length, MinBudget, DefaultBudget)));
        int budget = Math.Max(familyBudget, designedWithoutFamily > 0 ? Math.Clamp(designedWithoutFamily, DefaultBudget, MaxBudget) : 0);
        return Math.Min(HardCap, Math.Max(boundRoles, budget));
    }

    /// <summary>
    /// The family is chosen in order: the given match, then the family the type name alone decides,
    /// then a vote. In the vote each family scores how many of its tier-1 roles bind to the names
    /// by exact key match. Only scores of at least 2 count, and the top score must be unique.
    /// Example: scores 3, 3, 1 return null; scores 4, 3 return the first family.
    /// </summary>
    internal static SetupSchemaLibrary.Family? Resolve(string typeName, IReadOnlyList<string> names, SetupSchemaLibrary.Family? matched = null)
    {
        SetupSchemaLibrary.Family? family = matched ?? SetupSchemaAlignment.DecisiveFamily(typeName);
        if (family != null)
        {
            return family;
        }
        List<(SetupSchemaLibrary.Family, int)> votes = SetupSchemaLibrary.Families
            .Select((SetupSchemaLibrary.Family candidate) => (candidate, BindRoles(typeName, names, candidate, exactOnly: true).Values.Count((SetupSchemaLibrary.Role role) => role.Tier == 1)))
            .Where(((SetupSchemaLibrary.Family, int) item) => item.Item2 >= 2)
            .OrderByDescending(((SetupSchemaLibrary.Family, int) item) => item.Item2)
            .ToList();
        if (votes.Count <= 0)
        {
            return null;
        }
        // A tie at the top score leaves the type without a family rather than picking one by
        // catalog order.
        if (votes.Count != 1 && votes[1].Item2 >= votes[0].Item2)
        {
            return null;
        }
        return votes[0].Item1;
    }

    /// <summary>
    /// Turns schema decision receipts into a matched family for Resolve. Only receipts for the
    /// single name that ReceiptNamesFor settles on contribute, and only when their ReferenceReview
    /// object has outcome "matched". If exactly one distinct familyId remains and names a catalog
    /// family, it is passed as the match. Otherwise Resolve falls back to the type name and the
    /// field-name vote.
    /// </summary>
    internal static SetupSchemaLibrary.Family? FamilyFor(string typeName, IEnumerable<SetupSchemaDecisionReceipt>? receipts = null, IReadOnlyList<string>? names = null, IReadOnlyCollection<string>? setupNames = null)
    {
        List<SetupSchemaDecisionReceipt> receiptList = (receipts == null) ? new List<SetupSchemaDecisionReceipt>() : receipts.ToList();
        IReadOnlyList<string>? receiptNames = ReceiptNamesFor(typeName, receiptList, setupNames);
        string[] receiptIds;
        if (receiptNames != null && receiptNames.Count == 1)
        {
            string name = receiptNames[0];
            receiptIds = receiptList.Where(delegate (SetupSchemaDecisionReceipt receipt)
            {
                if (receipt.DocumentType.Equals(name, StringComparison.OrdinalIgnoreCase) && receipt.ReferenceReview is JsonElement { ValueKind: JsonValueKind.Object } review)
                {
                    if (review.TryGetProperty("outcome", out var outcome))
                    {
                        return outcome.GetString() == "matched";
                    }

                    return false;
                }
                return false;
            }).Select(delegate (SetupSchemaDecisionReceipt receipt)
            {
                JsonElement value;
                // ReferenceReview is known to be an object here because the filter above required
                // it; a receipt without familyId yields null and is removed next.
                return receipt.ReferenceReview!.Value.TryGetProperty("familyId", out value) ? value.GetString() : null;
            }).Where((string? id) => id != null)
                .Select((string? id) => id!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
        else
        {
            receiptIds = Array.Empty<string>();
        }
        return Resolve(typeName, names ?? Array.Empty<string>(), (receiptIds.Length == 1) ? SetupSchemaLibrary.Families.FirstOrDefault((SetupSchemaLibrary.Family family) => family.Id == receiptIds[0]) : null);
    }

    /// <summary>
    /// Settles the document type name under which receipts are read. The type's own name is used
    /// when no setup names are given or when a receipt already exists under that name; otherwise
    /// the single setup name that has receipts is used. Take(2) is enough to tell one name from
    /// several. Zero or several names give an empty list, so callers then get no receipt family and
    /// no facts.
    /// </summary>
    private static IReadOnlyList<string>? ReceiptNamesFor(string typeName, IReadOnlyList<SetupSchemaDecisionReceipt> receipts, IReadOnlyCollection<string>? setupNames)
    {
        if (setupNames == null || setupNames.Count == 0 || receipts.Any((SetupSchemaDecisionReceipt receipt) => receipt.DocumentType.Equals(typeName, StringComparison.OrdinalIgnoreCase)))
        {
            return new[] { typeName };
        }
        List<string> named = setupNames.Where((string name) => receipts.Any((SetupSchemaDecisionReceipt receipt) => receipt.DocumentType.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToList();
        if (named.Count != 1)
        {
            return new List<string>();
        }
        return named;
    }

    /// <summary>
    /// Facts are looked up only when the receipts resolve to exactly one name. Non-null facts
    /// switch Select and PreselectNames to their designed ordering.
    /// </summary>
    private static SetupFieldFacts? FactsFor(string typeName, IReadOnlyList<SetupSchemaDecisionReceipt> receipts, IReadOnlyCollection<string>? setupNames)
    {
        IReadOnlyList<string>? receiptNames = ReceiptNamesFor(typeName, receipts, setupNames);
        if (receiptNames != null && receiptNames.Count == 1)
        {
            return SetupFieldDescriptions.FactsFor(receiptNames[0], receipts);
        }
        return null;
    }

    /// <summary>
    /// Bounds how many field names are read. Missing printed role names are appended, then roles
    /// and role parts are bound over the widened list. The read budget is Budget plus parts plus 2,
    /// capped at 12. Example: Budget 5 and one part give 8, so 11 names are cut to 8 by
    /// PreselectNames, while 7 names are all kept.
    /// </summary>
    internal static LabUsefulFieldDiscoveryResult Preselect(string typeName, LabUsefulFieldDiscoveryResult discovered, IReadOnlyList<string> exampleTexts, SetupSchemaLibrary.Family? matched = null, SetupFieldFacts? facts = null)
    {
        SetupSchemaLibrary.Family? family = Resolve(typeName, discovered.DocumentFields, matched);
        List<string> fields = discovered.DocumentFields.ToList();
        IReadOnlyList<string> printedOmissions = PrintedOmissions(typeName, fields, exampleTexts, family, facts);
        fields.AddRange(printedOmissions);
        Dictionary<int, SetupSchemaLibrary.Role> roles = BindRoles(typeName, fields, family, preBound: facts?.Roles);
        int partCount = facts == null ? 0 : SetupRoleParts.Find(fields, roles, facts.Roles).Count;
        int readBudget = Math.Min(HardCap, Budget(family, roles.Count, facts?.DesignedWithoutFamily ?? 0) + partCount + ReadSlack);
        IReadOnlyList<string> readFields = ((fields.Count <= readBudget) ? fields : PreselectNames(typeName, fields, exampleTexts, readBudget, family, facts));
        // When nothing was added and nothing was cut, the discovered result is returned as is
        // rather than as a copy.
        if (printedOmissions.Count == 0 && readFields.Count == discovered.DocumentFields.Count)
        {
            return discovered;
        }
        EngineLog.Write($"Setup field budget before reading: kept {readFields.Count} of {discovered.DocumentFields.Count} discovered document field(s) and {printedOmissions.Count} printed catalog role(s).");
        return discovered with
        {
            DocumentFields = readFields
        };
    }

    /// <summary>
    /// A family role is added as a field when no field is bound to it and no field already has its
    /// name. Roles the facts list as absent are left out unless they are core roles. Tier-1 roles
    /// qualify on those tests alone. Other roles must also appear as a whole-word phrase in more
    /// than half of the example texts, e.g. 3 of 4 texts but not 2 of 4. With no family, nothing is
    /// added.
    /// </summary>
    internal static IReadOnlyList<string> PrintedOmissions(string typeName, IReadOnlyList<string> fields, IReadOnlyList<string> exampleTexts, SetupSchemaLibrary.Family? family, SetupFieldFacts? facts = null)
    {
        if (family == null)
        {
            return Array.Empty<string>();
        }
        HashSet<SetupSchemaLibrary.Role> bound = BindRoles(typeName, fields, family, preBound: facts?.Roles).Values.ToHashSet();
        // Each text is reduced to its words joined by single spaces and padded with a space on
        // both sides, so a phrase padded the same way matches only whole words.
        string[] texts = exampleTexts.Select((string text) => " " + string.Join(' ', SetupSchemaAlignment.Words(text)) + " ").ToArray();
        return (from role in family.Roles
                where !bound.Contains(role) && !fields.Contains(role.Name, StringComparer.OrdinalIgnoreCase) && (facts?.AbsentRoles.Contains(role.Id) != true || SetupRoleKinds.IsCore(role))
                let words = SetupSchemaAlignment.Words(role.Name)
                where role.Tier == 1 || (texts.Length != 0 && words != null && words.Count > 0 && texts.Count((string text) => text.Contains(" " + string.Join(' ', words) + " ", StringComparison.Ordinal)) * 2 > texts.Length)
                select role.Name).ToList();
    }

    /// <summary>
    /// Keeps the best `limit` names and returns them in their original order. With facts, role
    /// parts are merged into the role map so they rank like bound fields, and the designed ordering
    /// is used. Without facts, names are ordered by role tier (unbound counts as 3), then bound or
    /// printed in at least half of the texts first, then by position.
    /// </summary>
    internal static IReadOnlyList<string> PreselectNames(string typeName, IReadOnlyList<string> fields, IReadOnlyList<string> exampleTexts, int limit, SetupSchemaLibrary.Family? family = null, SetupFieldFacts? facts = null)
    {
        SetupSchemaLibrary.Family? resolvedFamily = family ?? Resolve(typeName, fields);
        Dictionary<int, SetupSchemaLibrary.Role> roles = BindRoles(typeName, fields, resolvedFamily, preBound: facts?.Roles);
        if (facts != null)
        {
            foreach (KeyValuePair<int, SetupSchemaLibrary.Role> item in SetupRoleParts.Find(fields, roles, facts.Roles))
            {
                roles[item.Key] = item.Value;
            }
        }
        string[] texts = exampleTexts.Select((string text) => " " + string.Join(' ', SetupSchemaAlignment.Words(text)) + " ").ToArray();
        // Fraction of example texts that contain the name's words as a whole phrase, e.g. 2 of 5
        // texts gives 0.4; 0 when the name has no words or there are no texts.
        double RoleShare(string name)
        {
            IReadOnlyList<string> nameWords = SetupSchemaAlignment.Words(name);
            if (nameWords.Count == 0 || texts.Length == 0)
            {
                return 0.0;
            }
            string phrase = " " + string.Join(' ', nameWords) + " ";
            return (double)texts.Count((string text) => text.Contains(phrase, StringComparison.Ordinal)) / texts.Length;
        }
        var ranked = fields.Select((string name, int position) => (Position: position, Role: roles.GetValueOrDefault(position), Share: RoleShare(name)));
        // With facts, the order is: roles outside the budget first, then field group, bound before
        // unbound, group rank, tier, printed share, the name rank for unbound names, and finally
        // position, which settles every remaining tie.
        HashSet<int> chosen = ((facts == null)
                ? ranked.OrderBy(item => item.Role?.Tier ?? 3)
                    .ThenBy(item => (item.Role != null || item.Share >= 0.5) ? 0 : 1)
                    .ThenBy(item => item.Position)
                : ranked.OrderBy(item => !OutsideBudget(item.Role) ? 1 : 0)
                    .ThenBy(item => SetupFieldGroup.Of(fields[item.Position], null, item.Role, typeName))
                    .ThenBy(item => (item.Role == null) ? 1 : 0)
                    .ThenBy(item => SetupFieldGroup.Rank(fields[item.Position], null, item.Role, typeName))
                    .ThenBy(item => item.Role?.Tier ?? 3)
                    .ThenBy(item => (item.Role != null || item.Share >= 0.5) ? 0 : 1)
                    .ThenBy(item => (item.Role != null) ? 0 : SetupFieldNameRank.Of(fields[item.Position]))
                    .ThenBy(item => item.Position))
            .Take(limit)
            .Select(item => item.Position)
            .ToHashSet();
        return fields.Where((string a, int position) => chosen.Contains(position)).ToList();
    }

    /// <summary>
    /// Runs Select for every type in the proposal and keeps the readings consistent with the
    /// result. For each type, the example readings are found and their setup names collected
    /// through setupNameByDocument. Family and facts come from the proposal's schema decisions. The
    /// readings are copied into a list that is rewritten in place, so values of left-out fields do
    /// not reach the returned documents.
    /// </summary>
    internal static (JobBootstrapProposal Proposal, List<DocumentResult> Documents) Apply(JobBootstrapProposal proposal, IReadOnlyList<DocumentResult> documents, IReadOnlyDictionary<string, string>? setupNameByDocument = null)
    {
        List<DocumentResult> readings = documents.ToList();
        IReadOnlyList<SetupSchemaDecisionReceipt> schemaDecisions = proposal.SchemaDecisions ?? Array.Empty<SetupSchemaDecisionReceipt>();
        List<JobDocumentTypeDefinition> types = new List<JobDocumentTypeDefinition>();
        int keptFields = 0;
        int leftOut = 0;
        Dictionary<string, int> reasons = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (JobDocumentTypeDefinition type in proposal.DocumentTypes)
        {
            IReadOnlyList<DocumentResult> examples = ExamplesOf(type, readings);
            // Document ids without a setup name are skipped. A null map leaves setupNames null,
            // which makes ReceiptNamesFor use the type name itself.
            List<string>? setupNames = ((setupNameByDocument == null) ? null : examples.Select((DocumentResult document) => setupNameByDocument.GetValueOrDefault(document.Id)).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList());
            Selection selection = Select(type, examples, FamilyFor(type.Name, schemaDecisions, (from field in type.Fields
                                                                                                select field.Name).ToList(), setupNames), FactsFor(type.Name, schemaDecisions, setupNames));
            types.Add(type with
            {
                Fields = selection.Fields
            });
            // Only kept scalar fields go into the logged count, while leftOut below also counts
            // dropped tables.
            keptFields += selection.Fields.Count((JobFieldDefinition field) => !IsTable(field));
            // Dropped fields are found by Id among all of the type's fields, tables included.
            List<JobFieldDefinition> dropped = (from field in type.Fields
                                              where selection.Fields.All((JobFieldDefinition chosen) => chosen.Id != field.Id)
                                              select field).ToList();
            leftOut += dropped.Count;
            foreach (Decision item in selection.Decisions.Where((Decision item) => !item.Kept))
            {
                reasons[item.Reason] = reasons.GetValueOrDefault(item.Reason) + 1;
            }
            if (dropped.Count == 0)
            {
                continue;
            }
            // Both sets are needed because a reading value may carry a FieldId or only a Name.
            // Names compare case-insensitively, as in Measure.
            HashSet<string> removedIds = dropped.Select((JobFieldDefinition field) => field.Id).ToHashSet(StringComparer.Ordinal);
            HashSet<string> removedNames = dropped.Select((JobFieldDefinition field) => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Line items are not tied to a particular table field, so dropping any table field
            // clears every row in this type's example readings.
            bool dropsTable = dropped.Any(IsTable);
            HashSet<string> exampleIds = examples.Select((DocumentResult document) => document.Id).ToHashSet(StringComparer.Ordinal);
            for (int i = 0; i < readings.Count; i++)
            {
                DocumentResult reading = readings[i];
                // Only this type's examples are rewritten; readings matched to other types keep
                // their values here.
                if (exampleIds.Contains(reading.Id))
                {
                    readings[i] = reading with
                    {
                        Fields = reading.Fields.Where(delegate (FieldResult value)
                        {
                            string? fieldId = value.FieldId;
                            return fieldId == null ? !removedNames.Contains(value.Name) : !removedIds.Contains(fieldId);
                        }).ToList(),
                        LineItems = (dropsTable ? Array.Empty<LineItemRow>() : reading.LineItems)
                    };
                }
            }
        }
        // The log line is written only when at least one field was left out in some type.
        if (leftOut > 0)
        {
            EngineLog.Write($"Setup field budget on the readings: {keptFields} document field(s) kept across {types.Count} type(s); {leftOut} left out ({reasons.GetValueOrDefault(Reasons.Constant)} constant, {reasons.GetValueOrDefault(Reasons.Title)} title, {reasons.GetValueOrDefault(Reasons.Paragraph)} paragraph, {reasons.GetValueOrDefault(Reasons.Rare)} rare, {reasons.GetValueOrDefault(Reasons.Repeat)} repeat, {reasons.GetValueOrDefault(Reasons.Letterhead)} letterhead, {reasons.GetValueOrDefault(Reasons.Block)} block, {reasons.GetValueOrDefault(Reasons.Weak)} weak evidence, {reasons.GetValueOrDefault(Reasons.OverBudget)} over budget, {reasons.GetValueOrDefault(Reasons.NoTable)} table without rows).");
        }
        return (proposal: proposal with
        {
            DocumentTypes = types
        }, documents: readings);
    }

    /// <summary>
    /// Readings are matched by DocumentTypeId, and only when none match does the type name decide,
    /// compared case-insensitively.
    /// </summary>
    internal static IReadOnlyList<DocumentResult> ExamplesOf(JobDocumentTypeDefinition type, IReadOnlyList<DocumentResult> documents)
    {
        List<DocumentResult> byId = documents.Where((DocumentResult document) => document.DocumentTypeId == type.Id).ToList();
        if (byId.Count <= 0)
        {
            return documents.Where((DocumentResult document) => document.DocumentType.Equals(type.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        return byId;
    }

    private static bool IsTable(JobFieldDefinition field)
    {
        // Table fields have kind "line-items" in any letter case. They are not measured or bound,
        // and Select judges them after the scalar budget.
        return field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so spacing and punctuation do not separate equal
    /// values; e.g. "Inv-001 " folds to "INV001".
    /// </summary>
    private static string Fold(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    /// <summary>
    /// Scalar fields are measured over the examples and bound to roles; with facts, role parts are
    /// also marked. The fields are ranked and then considered one by one. Unbound fields must pass
    /// the evidence checks, and every field must fit its budget. Tables are judged afterwards by
    /// how many examples have line items.
    /// </summary>
    internal static Selection Select(JobDocumentTypeDefinition type, IReadOnlyList<DocumentResult> examples, SetupSchemaLibrary.Family? matched = null, SetupFieldFacts? facts = null)
    {
        List<JobFieldDefinition> scalarFields = type.Fields.Where((JobFieldDefinition field) => !IsTable(field)).ToList();
        SetupSchemaLibrary.Family? family = Resolve(type.Name, scalarFields.Select((JobFieldDefinition field) => field.Name).ToList(), matched);
        // Words of the type name without "form". Values made only of these words are treated as
        // titles and are not folded.
        HashSet<string> typeWords = SetupSchemaAlignment.Words(type.Name).Where((string word) => word != "form").ToHashSet(StringComparer.Ordinal);
        List<Evidence> evidence = scalarFields.Select((JobFieldDefinition field) => Measure(field, examples, typeWords)).ToList();
        List<JobFieldDefinition> tables = type.Fields.Where(IsTable).ToList();
        Dictionary<int, SetupSchemaLibrary.Role> roles = BindRoles(type.Name, scalarFields.Select((JobFieldDefinition field) => field.Name).ToList(), family, preBound: facts?.Roles);
        foreach (KeyValuePair<int, SetupSchemaLibrary.Role> item in roles)
        {
            // Evidence is aligned index for index with scalarFields, the non-table fields, and BindRoles
            // keys by the same index.
            evidence[item.Key].Role = item.Value;
        }
        bool designed = facts != null;
        if (designed)
        {
            // Find returns positions of fields that hold a part of a role. Those fields keep Role
            // null and record the role in PartOf, which the budget rules below treat separately.
            foreach (KeyValuePair<int, SetupSchemaLibrary.Role> part in SetupRoleParts.Find(scalarFields.Select((JobFieldDefinition field) => field.Name).ToList(), roles, facts!.Roles))
            {
                evidence[part.Key].PartOf = part.Value;
            }
        }
        // Fields inside the budget are capped by this limit; kept role parts do not count against
        // it.
        int limit = Budget(family, roles.Count, facts?.DesignedWithoutFamily ?? 0);
        List<Decision> decisions = new List<Decision>();
        List<Evidence> kept = new List<Evidence>();
        // With no examples, every evidence check is skipped and only role binding and the budget
        // decide.
        bool measured = examples.Count > 0;
        // Designed ordering puts roles outside the budget first, then orders by field group, role
        // or part before plain fields, group rank, tier, and role before part. Without facts only
        // tier leads, with unbound fields counting as tier 3.
        IOrderedEnumerable<Evidence> ordered = designed
            ? evidence.OrderBy((Evidence item) => !OutsideBudget(item.Role) ? 1 : 0)
                .ThenBy((Evidence item) => SetupFieldGroup.Of(item.Field.Name, item.Field.Kind, item.Role ?? item.PartOf, type.Name))
                .ThenBy((Evidence item) => (item.Role != null || item.PartOf != null) ? 0 : 1)
                .ThenBy((Evidence item) => SetupFieldGroup.Rank(item.Field.Name, item.Field.Kind, item.Role ?? item.PartOf, type.Name))
                .ThenBy((Evidence item) => item.Role?.Tier ?? item.PartOf?.Tier ?? 3)
                .ThenBy((Evidence item) => (item.Role != null) ? 0 : (item.PartOf != null) ? 1 : 2)
            : evidence.OrderBy((Evidence item) => item.Role?.Tier ?? 3);
        // Shared tie-breaks for unbound fields: numeric kinds, then identifiers, then dates, then
        // other kinds; labelled before unlabelled; single-line before multi-line; not digit-heavy
        // before digit-heavy; then higher presence and original position. Bound fields tie at 0 on
        // each of these.
        List<Evidence> ranked = ordered
            .ThenBy((Evidence item) => (item.Role != null) ? 0 : item.ValueRank)
            .ThenBy((Evidence item) => (item.Role != null || item.Labelled) ? 0 : 1)
            .ThenBy((Evidence item) => (item.Role != null || !item.MultiLine) ? 0 : 1)
            .ThenBy((Evidence item) => (item.Role != null || !item.DigitHeavy) ? 0 : 1)
            .ThenByDescending((Evidence item) => item.Presence)
            .ThenBy((Evidence item) => item.Field.Position)
            .ToList();
        List<Evidence> deferred = new List<Evidence>();
        int keptParts = 0;
        // Unbound fields go through the evidence checks in a fixed order, so a field that is both
        // a title and rare is reported as a title. Bound fields skip these checks and face only
        // the budget. mayDefer lets a field that partly repeats a kept one wait until the rest of
        // its group is placed.
        void Consider(Evidence item, bool mayDefer)
        {
            string? reason = null;
            string? relatedTo = null;
            if (item.Role == null)
            {
                if (measured && item.Title)
                {
                    reason = Reasons.Title;
                }
                else if (measured && item.Present >= ConstantMinimumExamples && item.DominantShare >= ConstantShare)
                {
                    reason = Reasons.Constant;
                }
                else if (measured && item.Paragraph)
                {
                    reason = Reasons.Paragraph;
                }
                else if (measured && item.Presence < MinimumPresence)
                {
                    reason = Reasons.Rare;
                }
                else if (measured && item.Presence < StrongPresence)
                {
                    reason = Reasons.Weak;
                }
                else
                {
                    // Repeat and letterhead checks compare only with fields already kept, so of
                    // two duplicate fields the higher-ranked one survives.
                    Evidence? repeated = measured ? kept.FirstOrDefault((Evidence chosen) => SameShare(item, chosen) >= RepeatShare) : null;
                    Evidence? letterhead = (measured && repeated == null) ? kept.FirstOrDefault((Evidence chosen) => Letterhead(item, chosen)) : null;
                    if (repeated != null)
                    {
                        relatedTo = repeated.Field.Name;
                        reason = Reasons.Repeat;
                    }
                    else if (letterhead != null)
                    {
                        relatedTo = letterhead.Field.Name;
                        reason = Reasons.Letterhead;
                    }
                    else if (measured && item.MultiLine)
                    {
                        reason = Reasons.Block;
                    }
                    else if (mayDefer && measured && kept.Any((Evidence chosen) => SameShare(item, chosen) >= PartialRepeatShare))
                    {
                        // An overlap from 0.7 up to 0.9 is not yet a repeat. The field is retried
                        // after its group, when more kept fields may turn it into a repeat, a
                        // letterhead or an over-budget drop.
                        deferred.Add(item);
                        return;
                    }
                }
            }
            // A part counts as outside the budget when its role does, or when the field bound to
            // that role is already kept. Parts are considered after every other field, so this
            // check sees the final list of kept non-parts.
            bool isPart = designed && item.Role == null && item.PartOf != null;
            bool partOutsideBudget = isPart && (OutsideBudget(item.PartOf) || kept.Any((Evidence chosen) => chosen.Role?.Id == item.PartOf!.Id));
            bool outsideBudget = designed ? (OutsideBudget(item.Role) | partOutsideBudget) : (item.Role != null);
            // A part whose role is inside the budget and whose role field was not kept is dropped.
            // It is related to the field bound to that role or, failing that, to the role name.
            if (reason == null && isPart && !partOutsideBudget)
            {
                relatedTo = evidence.FirstOrDefault((Evidence other) => other.Role?.Id == item.PartOf!.Id)?.Field.Name ?? item.PartOf!.Name;
                reason = Reasons.OverBudget;
            }
            // Fields outside the budget are stopped only by HardCap on all kept fields; the others
            // by limit, with kept parts subtracted. Example: limit 5 with 3 tier-1 roles and 1
            // part kept gives 4 - 1 = 3, so two more fields fit.
            if (reason == null && (outsideBudget ? (kept.Count >= HardCap) : (kept.Count - keptParts >= limit)))
            {
                reason = Reasons.OverBudget;
            }
            if (reason == null)
            {
                kept.Add(item);
                // Only kept parts are counted here; bound roles outside the budget still use up
                // the limit.
                if (item.Role == null && outsideBudget)
                {
                    keptParts++;
                }
                decisions.Add(new Decision(item.Field.Name, true, (item.Role != null) ? "catalog-role" : ((item.PartOf != null) ? "role-part" : "ranked"), item.Role?.Name ?? item.PartOf?.Name, null, item.Role?.Tier ?? item.PartOf?.Tier));
            }
            else
            {
                decisions.Add(new Decision(item.Field.Name, false, reason, item.Role?.Name, relatedTo, item.Role?.Tier));
            }
        }
        // Two passes: all non-part fields first, then parts, each with its own deferred list, so
        // deferred non-parts are settled before any part is judged.
        List<Evidence> parts = ranked.Where((Evidence item) => designed && item.Role == null && item.PartOf != null).ToList();
        foreach (List<Evidence> group in new[] { ranked.Except(parts).ToList(), parts })
        {
            deferred.Clear();
            foreach (Evidence candidate in group)
            {
                Consider(candidate, mayDefer: true);
            }
            // Deferred items are retried with mayDefer false, so each field is deferred at most
            // once.
            foreach (Evidence deferredItem in deferred.ToList())
            {
                Consider(deferredItem, mayDefer: false);
            }
        }
        // Kept scalars return to their original field order before tables are appended.
        List<JobFieldDefinition> keptFields = kept.OrderBy((Evidence item) => item.Field.Position).Select((Evidence item) => item.Field).ToList();
        foreach (JobFieldDefinition table in tables)
        {
            int count = examples.Count((DocumentResult document) => document.LineItems.Count > 0);
            // A table is kept when there are no examples, or when at least one example, and at
            // least 20% of them rounded up, has line items; e.g. 7 examples need 2. The count
            // covers all line items of a reading, so the result is the same for every table field
            // of the type.
            bool keepTable = !measured || count >= Math.Max(1, (int)Math.Ceiling((double)examples.Count * 0.2));
            if (keepTable)
            {
                keptFields.Add(table);
            }
            decisions.Add(new Decision(table.Name, keepTable, keepTable ? "table-rows" : Reasons.NoTable));
        }
        // Positions are renumbered from zero over the kept list, tables included.
        return new Selection(keptFields.Select((JobFieldDefinition field, int position) => field with
        {
            Position = position
        }).ToList(), decisions);
    }

    /// <summary>
    /// The value arrays keep one slot per example, in example order, so SameShare and Letterhead
    /// compare two fields on the same document. A value is found by FieldId first, then by a name
    /// match among values that have no FieldId. Blank values become null.
    /// </summary>
    private static Evidence Measure(JobFieldDefinition field, IReadOnlyList<DocumentResult> examples, HashSet<string> typeWords)
    {
        FieldResult?[] values = examples.Select((DocumentResult document) =>
            document.Fields.FirstOrDefault((FieldResult value) => value.FieldId == field.Id)
            ?? document.Fields.FirstOrDefault((FieldResult value) => value.FieldId == null && value.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase)))
        .Select(delegate (FieldResult? value)
        {
            if (value == null || string.IsNullOrWhiteSpace(value.Value))
            {
                return null;
            }
            return value;
        }).ToArray();
        List<string> present = values.Where((FieldResult? value) => value != null).Select((FieldResult? value) => value!.Value.Trim()).ToList();
        // The label count includes blank values, because it uses the values before blanks are
        // removed.
        int labelled = values.Count((FieldResult? value) => value?.Source == PrintedLabelSource);
        // True when every word of the value is a type-name word or "form". False when the type
        // name gives no words or the value has none.
        Func<string, bool> onlyTypeWords = delegate (string value)
        {
            if (typeWords.Count > 0)
            {
                IReadOnlyList<string> words = SetupSchemaAlignment.Words(value);
                if (words != null && words.Count > 0)
                {
                    return words.All((string word) => typeWords.Contains(word) || word == "form");
                }
            }

            return false;
        };
        // A folded value is null when the value is missing, made only of type-name words, or has
        // no letters or digits. Such values are then ignored by the constant, repeat and
        // letterhead checks.
        string?[] folded = values.Select((FieldResult? value) => (value != null && !onlyTypeWords(value.Value)) ? Fold(value.Value) : null).Select((string? value) => (!string.IsNullOrEmpty(value)) ? value : null).ToArray();
        // Size of the largest group of equal folded values, 0 when there are none. It is divided
        // by all present values below, so values left out of folding lower DominantShare.
        int topCount = folded.Where((string? value) => value != null).GroupBy((string? value) => value, StringComparer.Ordinal).Select((IGrouping<string?, string?> group) => group.Count())
            .DefaultIfEmpty()
            .Max();
        // Splitting on null separators splits on any whitespace, giving the word counts for the
        // paragraph test.
        List<int> wordCounts = present.Select((string value) => value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length).ToList();
        int letters = present.Sum((string value) => value.Count(char.IsLetter));
        int visible = present.Sum((string value) => value.Count((char ch) => !char.IsWhiteSpace(ch)));
        int digits = present.Sum((string value) => value.Count(char.IsDigit));
        // Presence is 1.0 without examples, so the rarity checks cannot fire. DigitHeavy needs
        // digits to be at least a quarter of the visible characters; e.g. "INV 2024-001" has 7
        // digits in 11. Paragraph needs at least nine words on average and letters making up at
        // least 70% of the visible characters. MultiLine and Labelled need more than half of the
        // present values.
        return new Evidence
        {
            Field = field,
            Values = folded,
            Present = present.Count,
            Presence = ((examples.Count == 0) ? 1.0 : ((double)present.Count / examples.Count)),
            DominantShare = ((present.Count == 0) ? 0.0 : ((double)topCount / present.Count)),
            MultiLine = (present.Count > 0 && present.Count((string value) => value.Contains('\n')) * 2 > present.Count),
            DigitHeavy = (visible > 0 && (double)(digits * 4) >= (double)visible),
            Labelled = (present.Count > 0 && labelled * 2 > present.Count),
            Paragraph = (present.Count > 0 && wordCounts.Average() >= 9.0 && visible > 0 && letters >= (double)visible * PartialRepeatShare),
            Title = (present.Count > 0 && typeWords.Count > 0 && present.All(delegate (string value)
            {
                // Title requires every present value, not just most of them, to consist solely of
                // type-name words or "form".
                IReadOnlyList<string> words = SetupSchemaAlignment.Words(value);
                if (words != null && words.Count > 0)
                {
                    return words.All((string word) => typeWords.Contains(word) || word == "form");
                }
                return false;
            }))
        };
    }

    /// <summary>
    /// Maps field positions to family roles, using each role and each position at most once.
    /// Pre-bound name-to-id pairs from the facts go first. Roles are then taken in tier order
    /// through up to three passes of growing looseness: equal keys, one key containing the other,
    /// and equal non-generic words. exactOnly stops after the first pass; Resolve uses that mode
    /// for its vote.
    /// </summary>
    private static Dictionary<int, SetupSchemaLibrary.Role> BindRoles(string typeName, IReadOnlyList<string> names, SetupSchemaLibrary.Family? family, bool exactOnly = false, IReadOnlyDictionary<string, string>? preBound = null)
    {
        Dictionary<int, SetupSchemaLibrary.Role> bound = new Dictionary<int, SetupSchemaLibrary.Role>();
        if (family == null)
        {
            return bound;
        }
        // A pre-bound id binds only if the family has that role and no earlier position already
        // holds it, so with duplicate names the first position wins.
        for (int i = 0; preBound != null && i < names.Count; i++)
        {
            if (!preBound.TryGetValue(names[i], out string? id))
            {
                continue;
            }
            SetupSchemaLibrary.Role? preBoundRole = family.Roles.FirstOrDefault((SetupSchemaLibrary.Role candidate) => candidate.Id == id);
            if (preBoundRole != null && !bound.ContainsValue(preBoundRole))
            {
                bound[i] = preBoundRole;
            }
        }
        // The role key of a name relative to the type, split into a set of words, so word order
        // and repeated words do not count.
        HashSet<string> KeyOf(string name)
        {
            return SetupSchemaAlignment.RoleKey(name, typeName).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        }
        HashSet<string>[] keys = names.Select(KeyOf).ToArray();
        HashSet<string>[] typeWords = names.Select((string name) => SetupSchemaAlignment.TypeWordsIn(name, typeName)).ToArray();
        // Free positions whose date-ness matches the role's, so date names bind only to date roles
        // and the reverse, and whose type words agree with those in the role name.
        List<int> Candidates(SetupSchemaLibrary.Role target)
        {
            HashSet<string> roleTypeWords = SetupSchemaAlignment.TypeWordsIn(target.Name, typeName);
            return Enumerable.Range(0, names.Count).Where(delegate (int position)
            {
                if (!bound.ContainsKey(position) && DateField(names[position]) == DateField(target.Name))
                {
                    string? preBoundId = preBound?.GetValueOrDefault(names[position]);
                    if (preBoundId != "")
                    {
                        return SetupSchemaAlignment.TypeWordsAgree(typeWords[position], roleTypeWords);
                    }
                }
                return false;
            }).ToList();
        }
        // Lower tiers bind first in each pass, so tier-1 roles get first pick of the fields.
        List<SetupSchemaLibrary.Role> roles = family.Roles.OrderBy((SetupSchemaLibrary.Role candidate) => candidate.Tier).ToList();
        foreach (SetupSchemaLibrary.Role role in roles)
        {
            HashSet<string> roleKey = KeyOf(role.Name);
            if (roleKey.Count == 0 || bound.ContainsValue(role))
            {
                continue;
            }
            IReadOnlyList<string> roleWords = SetupSchemaAlignment.Words(role.Name);
            List<int> matched = Candidates(role).Where((int position) => keys[position].SetEquals(roleKey)).ToList();
            // Among fields with an equal key, a field whose words match the role's words in the
            // same order is preferred; otherwise the first in field order is used.
            int? match = matched.Where((int position) => SetupSchemaAlignment.Words(names[position]).SequenceEqual(roleWords))
                .Concat(matched)
                .Select((int position) => (int?)position)
                .FirstOrDefault();
            if (match.HasValue)
            {
                bound[match.Value] = role;
            }
        }
        if (exactOnly)
        {
            return bound;
        }
        foreach (SetupSchemaLibrary.Role role in roles)
        {
            HashSet<string> roleKey = KeyOf(role.Name);
            if (roleKey.Count == 0 || bound.ContainsValue(role))
            {
                continue;
            }
            int? match = Candidates(role).Where(delegate (int position)
            {
                HashSet<string> key = keys[position];
                if (key.Count == 0)
                {
                    return false;
                }
                // A tier-1 role binds to any field whose key contains the whole role key. Other
                // roles need one key to contain the other, and the smaller key must hold a
                // non-generic word. With keys {total} and {total, amount}, only a tier-1 role
                // binds, since "total" is generic.
                if (role.Tier == 1 && roleKey.IsSubsetOf(key))
                {
                    return true;
                }
                (HashSet<string> smaller, HashSet<string> larger) = (key.Count > roleKey.Count) ? (roleKey, key) : (key, roleKey);
                return smaller.IsSubsetOf(larger) && smaller.Any((string word) => !GenericWords.Contains(word));
            }).Select((int position) => (int?)position).FirstOrDefault();
            if (match.HasValue)
            {
                bound[match.Value] = role;
            }
        }
        foreach (SetupSchemaLibrary.Role role in roles)
        {
            // The last pass ignores generic words on both sides: keys {invoice, number} and
            // {invoice, ref} both reduce to {invoice} and match. Roles made only of generic words
            // are skipped.
            HashSet<string> distinctive = KeyOf(role.Name).Where((string word) => !GenericWords.Contains(word))
                .ToHashSet(StringComparer.Ordinal);
            if (distinctive.Count == 0 || bound.ContainsValue(role))
            {
                continue;
            }
            int? match = Candidates(role)
                .Where((int position) => keys[position].Where((string word) => !GenericWords.Contains(word)).ToHashSet(StringComparer.Ordinal).SetEquals(distinctive))
                .Select((int position) => (int?)position)
                .FirstOrDefault();
            if (match.HasValue)
            {
                bound[match.Value] = role;
            }
        }
        return bound;
    }

    /// <summary>
    /// Tier-1 roles, and identity-key roles of any tier, sit outside the budget: they are ranked
    /// first and limited only by HardCap. A null role is inside.
    /// </summary>
    private static bool OutsideBudget(SetupSchemaLibrary.Role? role)
    {
        if (role != null)
        {
            if (role.Tier != 1)
            {
                return SetupRoleKinds.IsIdentityKey(role);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Share of equal folded values over the examples where both fields have one. Fewer than two
    /// such examples give 0, so a single coincidence never makes a repeat. Example: 5 shared
    /// examples with 4 equal give 0.8, enough to defer but not to drop as a repeat.
    /// </summary>
    private static double SameShare(Evidence candidate, Evidence chosen)
    {
        int both = 0;
        int same = 0;
        for (int i = 0; i < candidate.Values.Length; i++)
        {
            string? value = candidate.Values[i];
            if (value != null)
            {
                string? chosenValue = chosen.Values[i];
                if (chosenValue != null)
                {
                    both++;
                    if (value == chosenValue)
                    {
                        same++;
                    }
                }
            }
        }
        if (both < 2)
        {
            return 0.0;
        }
        return (double)same / both;
    }

    /// <summary>
    /// Two fields form a letterhead pair when each repeats its values and each field's value
    /// predicts the other's, in both directions. This needs at least four examples with both
    /// values, both shares at least 0.9, and at least two recurring values on each side.
    /// </summary>
    private static bool Letterhead(Evidence candidate, Evidence chosen)
    {
        bool repeats(Evidence item)
        {
            // Distinct values must be no more than 80% of present values, e.g. at most 8 distinct
            // among 10.
            return item.Values.Where((string? value) => value != null).Distinct(StringComparer.Ordinal).Count() <= (double)item.Present * 0.8;
        }
        if (!repeats(candidate) || !repeats(chosen))
        {
            return false;
        }
        List<(string, string)> pairs = new List<(string, string)>();
        for (int i = 0; i < candidate.Values.Length; i++)
        {
            string? value = candidate.Values[i];
            if (value != null)
            {
                string? chosenValue = chosen.Values[i];
                if (chosenValue != null)
                {
                    pairs.Add((value, chosenValue));
                }
            }
        }
        if (pairs.Count < 4)
        {
            return false;
        }
        var (forwardShare, forwardKeys) = Share(pairs);
        var (backwardShare, backwardKeys) = Share((from pair in pairs
                                  select (pair.Item2, pair.Item1)).ToList());
        if (forwardShare >= RepeatShare && backwardShare >= RepeatShare && Math.Min(forwardKeys, backwardKeys) >= 2)
        {
            return true;
        }
        return false;
    }

    private static readonly HashSet<string> TypedKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "identifier", "date", "date-time", "currency", "number", "integer", "decimal", "percentage", "barcode"
    };

    /// <summary>
    /// Words too common to bind a role by themselves in BindRoles' looser passes.
    /// </summary>
    internal static readonly HashSet<string> GenericWords = new HashSet<string>(StringComparer.Ordinal)
    {
        "number", "date", "total", "amount", "name", "identification", "to", "of", "the", "a", "party", "original", "reference", "ref", "against", "related"
    };

    /// <summary>
    /// Candidates uses this to keep date and non-date names apart.
    /// </summary>
    internal static bool DateField(string name)
    {
        return SetupSchemaAlignment.Words(name).Contains("date");
    }

    /// <summary>
    /// For each distinct first value, counts the pairs that carry its most frequent second value,
    /// sums these counts and divides by the number of pairs. The second result counts first values
    /// seen at least twice. Example: (A,x), (A,x), (B,y), (B,z) gives (2 + 1) / 4 = 0.75 and 2
    /// recurring keys.
    /// </summary>
    internal static (double, int) Share(IReadOnlyList<(string, string)> pairs)
    {
        List<IGrouping<string, (string, string)>> byFirst = pairs.GroupBy(((string, string) pair) => pair.Item1, StringComparer.Ordinal)
            .ToList();
        return ((double)byFirst.Sum((IGrouping<string, (string, string)> group) => group.GroupBy(((string, string) pair) => pair.Item2, StringComparer.Ordinal).Max((IGrouping<string, (string, string)> inner) => inner.Count())) / pairs.Count, byFirst.Count((IGrouping<string, (string, string)> group) => group.Count() >= 2));
    }

    /// <summary>
    /// Holds one field's measurements from Measure. Select fills in Role and PartOf afterwards.
    /// </summary>
    private sealed class Evidence
    {
        public required JobFieldDefinition Field { get; init; }

        /// <summary>
        /// Folded values, one slot per example in example order; null marks a value that is missing
        /// or ignored.
        /// </summary>
        public required string?[] Values { get; init; }

        /// <summary>
        /// Count of non-blank values; Presence is this count divided by the example count.
        /// </summary>
        public int Present { get; init; }

        public double Presence { get; init; }

        public double DominantShare { get; init; }

        public bool MultiLine { get; init; }

        public bool DigitHeavy { get; init; }

        public bool Paragraph { get; init; }

        public bool Title { get; init; }

        public bool Labelled { get; init; }

        public bool Typed
        {
            get
            {
                return TypedKinds.Contains(Field.Kind);
            }
        }

        /// <summary>
        /// Sort key for unbound fields: numeric kinds first, then identifiers and barcodes, then
        /// dates, then any other kind.
        /// </summary>
        public int ValueRank
        {
            get
            {
                return Field.Kind.ToLowerInvariant() switch
                {
                    "currency" or
                    "number" or
                    "decimal" or
                    "integer" or
                    "percentage" => 0,
                    "barcode" or
                    "identifier" => 1,
                    "date" or
                    "date-time" => 2,
                    _ => 3,
                };
            }
        }

        public SetupSchemaLibrary.Role? Role { get; set; }

        public SetupSchemaLibrary.Role? PartOf { get; set; }
    }
}
