using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>Writes what each field on a learned document means, so the extractor knows which value to take.</summary>
/// <remarks>
/// This reads the strongest piece of evidence about each field: where it is
/// printed on this document type and what the governing schema says it means.
/// The label names itself when the documents print one beside the value, a
/// date field's name says which date of a printed range is meant, and an
/// identifier with a placeholder printed beside it is never the placeholder.
/// </remarks>
internal static partial class SetupFieldDescriptions
{
    /// <summary>Where a document type's issuer is printed.</summary>
    /// <remarks>
    /// The issuer answers to more names than any other role — merchant, seller,
    /// supplier, dealer, maker — so it is described by where it is printed
    /// rather than by any of those names.
    /// </remarks>
    internal const string IssuerHint = "The company named at the top of the first page, not the Bill To, Ship To or Credit To party.";

    /// <summary>Tells the reasoner to keep the sign a document prints around or beside an amount.</summary>
    internal const string SignHint = "Keep the parentheses or minus sign it is printed with.";

    /// <summary>Builds the meaning to write against each field a type has learned.</summary>
    /// <remarks>
    /// Field names are identifiers the matcher declined to reduce, so "PaidDate"
    /// reaches the prompt as a run of words that is too vague to choose with and
    /// is precisely the thing that separates two candidates on the same invoice.
    /// A field nothing can be said about is left out.
    /// </remarks>
    internal static Dictionary<string, string> Describe(
        string? typeName,
        IReadOnlyList<string> fields,
        IReadOnlyList<string> sampleTexts,
        IReadOnlyList<IReadOnlyList<PageResult>> documents,
        SetupSchemaLibrary.Family? family,
        SetupFieldFacts? facts)
    {
        var descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var printed = PrintedLabels(fields, sampleTexts, family, facts);
        foreach (var field in fields)
        {
            var role = RoleOf(field, family, facts);
            // A printed label wins over a range reading, and a range reading wins over the schema
            // meaning; a field with none of these gets no entry.
            var description = printed.TryGetValue(field, out var label)
                ? Labelled(label.Spelling, role, documents, typeName)
                : RangePart(field, role, sampleTexts, documents, typeName)
                  ?? Unlabelled(role);
            if (description is not null)
            {
                descriptions[field] = description;
            }
        }
        return descriptions;
    }

    /// <summary>The family role a field name is known by, for describing it.</summary>
    /// <remarks>
    /// A role can answer to more than one name — a table column answers to the
    /// header beside it and the "Qty Ordered" under it — so the role is read off
    /// the recorded facts where there are any, and only otherwise by comparing
    /// the field's name with the role's.
    /// </remarks>
    private static SetupSchemaLibrary.Role? RoleOf(string field, SetupSchemaLibrary.Family? family, SetupFieldFacts? facts)
    {
        if (family is null)
        {
            return null;
        }
        var roleId = facts?.Roles.GetValueOrDefault(field);
        // A recorded role id takes precedence; the name comparison is used only when the facts
        // hold no role for the field. A recorded id missing from the family gives no role.
        return roleId is null
            ? family.Roles.FirstOrDefault(role => role.Name.Equals(field, StringComparison.OrdinalIgnoreCase))
            : family.Roles.FirstOrDefault(role => role.Id == roleId);
    }

    /// <summary>States where a labelled value is printed and what the governing schema says it means.</summary>
    private static string Labelled(string label, SetupSchemaLibrary.Role? role, IReadOnlyList<IReadOnlyList<PageResult>> documents, string? typeName)
    {
        var where = Placeholder(label, documents, typeName) is { } marker
            ? $"Printed as \"{label}\", but never the placeholder \"{marker}\" printed beside it on every document."
            : $"Printed as \"{label}\".";
        if (Negative(label, documents, typeName))
        {
            // A report prints the sign itself — "(4,978.98)" or "(4,978.98- US $)" —
            // and the value is meant with it.
            where += $" {SignHint}";
        }
        var notWhat = role is null ? null : NotClause(role.Meaning);
        return notWhat is null ? where : $"{where} {notWhat}";
    }

    /// <summary>Whether the labelled value is usually printed negative, so the reason to bring its sign along can be given.</summary>
    /// <remarks>
    /// Read off the values printed beside the label rather than from a kind the
    /// labelled field may not have. Only money values count: a document counts
    /// as negative when more than half of them are bracketed or start with a
    /// minus sign, and the label does when more than half of the documents that
    /// print money beside it do.
    /// </remarks>
    internal static bool Negative(string label, IReadOnlyList<IReadOnlyList<PageResult>> documents, string? typeName)
    {
        var beside = SetupFieldKinds.ValuesBeside(label, documents, typeName)
            .Select(found => found.Where(value => SetupFieldKinds.ValueShape(value) is "money").ToList())
            .Where(amounts => amounts.Count > 0)
            .ToList();
        return beside.Count > 0
            && beside.Count(amounts => amounts.Count(value => value.Contains('(') && value.Contains(')') || value.TrimStart('$', ' ').StartsWith('-')) * 2 > amounts.Count) * 2 > beside.Count;
    }

    /// <summary>What the schema says an unlabelled field means, with the issuer described by where it is printed.</summary>
    private static string? Unlabelled(SetupSchemaLibrary.Role? role)
    {
        if (role is null)
        {
            return null;
        }
        // The issuer's schema meaning is replaced by where it is printed.
        return role.Id == "issuer" ? IssuerHint : role.Meaning;
    }

    /// <summary>Which date of a printed range a field means, when its name says it starts or ends one.</summary>
    private static string? RangePart(string field, SetupSchemaLibrary.Role? role, IReadOnlyList<string> sampleTexts, IReadOnlyList<IReadOnlyList<PageResult>> documents, string? typeName)
    {
        var words = SetupSchemaAlignment.Words(field);
        var starts = words.Any(StartWords.Contains);
        if (!starts && !words.Any(EndWords.Contains))
        {
            return null;
        }
        // A named range only describes a date role, unless the role's own name
        // speaks of a period or a term that the range still marks.
        if (role is not null && SetupRoleKinds.KindOf(role) != "date")
        {
            if (!SetupSchemaAlignment.Words(role.Name).Any(word => word is "period" or "term"))
            {
                return null;
            }
        }
        // What is left of the name once the range words are dropped is the
        // label the range is printed under.
        var naming = string.Join(' ', words.Where(word => !StartWords.Contains(word) && !EndWords.Contains(word) && word != "date"));
        if (naming.Length == 0 || SetupPrintedLabels.Find(naming, sampleTexts) is not { } label)
        {
            return null;
        }
        // Without a role to vouch for it, the values printed under the label
        // have to read as a date range.
        if (role is null)
        {
            var printed = new List<string>();
            printed.AddRange(SetupFieldKinds.ValuesBeside(label.Spelling, documents, typeName)
                .Select(found => found.FirstOrDefault()).OfType<string>());
            if (!SetupLabelGuards.IsDateRange(printed))
            {
                return null;
            }
        }
        // A name holding both a start and an end word counts as the start, so it reads as the
        // first date.
        var position = starts ? "first" : "second";
        return $"The {position} date printed under \"{label.Spelling}\".";
    }

    /// <summary>
    /// What each field's value is printed under, so a value is chased by what the document prints rather than by
    /// what the model called it. Where two fields find the same label, the closest claim keeps it and the others
    /// fall back to their role's own name.
    /// </summary>
    internal static Dictionary<string, SetupPrintedLabels.Found> PrintedLabels(IReadOnlyList<string> fields, IReadOnlyList<string> sampleTexts, SetupSchemaLibrary.Family? family, SetupFieldFacts? facts)
    {
        var claims = new List<Claim>();
        // Duplicate field names, compared without case, make one claim; Order is the position
        // among the distinct names.
        foreach (var (field, order) in fields.Distinct(StringComparer.OrdinalIgnoreCase).Select((field, order) => (field, order)))
        {
            // The recorded label is preferred; with no facts the field name itself is searched.
            var label = facts?.Labels.GetValueOrDefault(field) ?? field;
            if (SetupPrintedLabels.Find(label, sampleTexts) is { } found)
            {
                // The label the model named is tried first; the field's own name
                // only where that label is not printed.
                claims.Add(new Claim(field, label, found, order));
            }
            else if (label != field && SetupPrintedLabels.Find(field, sampleTexts) is { } rename)
            {
                claims.Add(new Claim(field, field, rename, order));
            }
        }

        var printed = new Dictionary<string, SetupPrintedLabels.Found>(StringComparer.OrdinalIgnoreCase);
        var losers = new List<Claim>();
        foreach (var contested in claims.GroupBy(claim => SetupPrintedLabels.Fold(claim.Found.Spelling), StringComparer.Ordinal))
        {
            // Ties are broken in a fixed order: closeness of the words asked after, then a role
            // that can take its own printed name elsewhere gives way, then closeness of the role's
            // name, then field order, so the owner is deterministic.
            var owner = contested
                .OrderBy(claim => Closeness(claim.Source, claim.Found))
                .ThenBy(claim => HasOwnLabel(claim, sampleTexts, family, facts) ? 1 : 0)
                .ThenBy(claim => Closeness(RoleOf(claim.Field, family, facts)?.Name ?? claim.Field, claim.Found))
                .ThenBy(claim => claim.Order)
                .First();
            foreach (var claim in contested)
            {
                // Fields asking with the same folded words for the same role all keep the label;
                // only a different ask or a different role loses it.
                if (Shares(claim, owner, family, facts))
                {
                    printed[claim.Field] = claim.Found;
                }
                else
                {
                    losers.Add(claim);
                }
            }
        }

        // A claim that lost its label falls back to its role's own name, in
        // field order.
        foreach (var loser in losers.OrderBy(claim => claim.Order))
        {
            Reassign(loser, sampleTexts, family, facts, printed);
        }

        return printed;
    }

    /// <summary>Gives a rejected claim its own role's label back, where nothing already holds it.</summary>
    private static void Reassign(Claim loser, IReadOnlyList<string> sampleTexts, SetupSchemaLibrary.Family? family, SetupFieldFacts? facts,
        Dictionary<string, SetupPrintedLabels.Found> printed)
    {
        // Held labels are recomputed for each loser because earlier reassignments add to the
        // printed labels.
        var held = printed.Values.Select(found => SetupPrintedLabels.Fold(found.Spelling)).ToHashSet(StringComparer.Ordinal);
        if (RoleOf(loser.Field, family, facts)?.Name is not { } name)
        {
            return;
        }
        var chosen = SetupPrintedLabels.Find(name, sampleTexts);
        // A role name whose label is already held leaves the field without a printed label, and it
        // then falls to a range or the role's meaning in Describe.
        if (chosen is not null && !held.Contains(SetupPrintedLabels.Fold(chosen.Spelling)))
        {
            printed[loser.Field] = chosen;
        }
    }

    /// <summary>A claim that is the owner's claim, or one asking with the same words for the same role.</summary>
    private static bool Shares(Claim claim, Claim owner, SetupSchemaLibrary.Family? family, SetupFieldFacts? facts)
        => claim == owner || (SetupPrintedLabels.Fold(claim.Source) == SetupPrintedLabels.Fold(owner.Source)
                              && RoleOf(claim.Field, family, facts)?.Id == RoleOf(owner.Field, family, facts)?.Id);

    /// <summary>Whether the claim's role has its own name printed as another label, so it can give this one up.</summary>
    private static bool HasOwnLabel(Claim claim, IReadOnlyList<string> sampleTexts, SetupSchemaLibrary.Family? family, SetupFieldFacts? facts)
    {
        if (RoleOf(claim.Field, family, facts)?.Name is not { } name || SetupPrintedLabels.Find(name, sampleTexts) is not { } own)
        {
            return false;
        }
        // The found spelling must fold to the role name itself, and must differ from the contested
        // label; otherwise giving this label up would leave the claim nothing.
        return SetupPrintedLabels.Fold(own.Spelling) == SetupPrintedLabels.Fold(name) && SetupPrintedLabels.Fold(own.Spelling) != SetupPrintedLabels.Fold(claim.Found.Spelling);
    }

    private sealed record Claim(string Field, string Source, SetupPrintedLabels.Found Found, int Order);

    /// <summary>Closeness as edits between the words asked after and the label found, in folded letters.</summary>
    private static int Closeness(string words, SetupPrintedLabels.Found found)
        => SetupPrintedLabels.Distance(SetupPrintedLabels.Fold(words), SetupPrintedLabels.Fold(found.Spelling));

    /// <summary>
    /// The value printed beside the label on at least four documents in five, when there are three or more and it
    /// holds no digit.
    /// </summary>
    internal static string? Placeholder(string label, IReadOnlyList<IReadOnlyList<PageResult>> documents, string? typeName)
    {
        // Fewer than three documents give no pattern to call a printed value a placeholder.
        if (documents.Count < 3)
        {
            return null;
        }
        var counts = SetupFieldKinds.ValuesBeside(label, documents, typeName)
            .SelectMany(found => found.Select(value => value.Trim()).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            .GroupBy(value => SetupPrintedLabels.Fold(value), StringComparer.Ordinal)
            .Where(group => group.Key.Length > 0);
        var placeholder = counts.OrderByDescending(group => group.Count()).FirstOrDefault();
        // The commonest folded value must appear on at least four documents in five, so with 5
        // documents it needs 4 and with 6 it needs 5 (5*5=25 ≥ 24). Each document counts a value
        // at most once because values are deduplicated per document first. A value holding any
        // digit is never a placeholder, since a real identifier would contain digits.
        return placeholder is null || placeholder.Count() * 5 < documents.Count * 4 || placeholder.First().Any(char.IsDigit) ? null : placeholder.First();
    }

    /// <summary>What a meaning says the value is not, as a sentence of its own.</summary>
    internal static string? NotClause(string meaning)
    {
        var match = NotPattern().Match(meaning);
        if (!match.Success)
        {
            return null;
        }
        // The clause runs from "not" up to the next full stop or semicolon, so "the total, not the
        // subtotal." yields "Not the subtotal." Only the first "not" is used, and one matched with
        // nothing after the trimming gives no clause.
        var rest = match.Groups["clause"].Value.Trim().TrimEnd('.', ',', ';').Trim();
        return rest.Length == 0 ? null : $"Not {rest}.";
    }

    /// <summary>Finds where a schema decision receipt has written down what its fields are called and what each value means.</summary>
    internal static SetupFieldFacts? FactsFor(string? typeName, IEnumerable<SetupSchemaDecisionReceipt> receipts)
    {
        var receipt = FactsReceipt(typeName, receipts);
        return receipt is null ? null : SetupFieldFacts.From(receipt);
    }

    /// <summary>The last receipt for the type that records field roles, field descriptions or absent roles.</summary>
    private static SetupSchemaDecisionReceipt? FactsReceipt(string? typeName, IEnumerable<SetupSchemaDecisionReceipt>? receipts)
        => (receipts ?? []).LastOrDefault(receipt => receipt.DocumentType.Equals(typeName, StringComparison.OrdinalIgnoreCase) && (receipt.FieldRoles is not null || receipt.FieldDescriptions is not null || receipt.AbsentRoles is not null));

    // Words that mark a field as the start or the end of a printed date range.
    private static readonly HashSet<string> StartWords = new(StringComparer.Ordinal) { "start", "from", "begin", "beginning" };
    /// <summary>
    /// "to" is a range end word, so any field whose split name contains "to", such as one naming a
    /// "Bill To" party, is read as the end of a range when its label is not found first.
    /// </summary>
    private static readonly HashSet<string> EndWords = new(StringComparer.Ordinal) { "end", "to", "through", "thru", "ending" };

    // The clause of a meaning that says what the value is not.
    [GeneratedRegex(@"\bnot\s+(?<clause>[^.;]+)", RegexOptions.IgnoreCase)]
    private static partial Regex NotPattern();
}
