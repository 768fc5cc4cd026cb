namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A confirmed value together with the printed numbers of the paper it was confirmed
/// on, held back from a later check so that paper can never be confirmed twice.
/// </summary>
/// <remarks>
/// A value alone is too small a thing to keep back: values repeat between papers, and
/// a receipt with the same charge on it is a different paper. The numbers of the
/// earlier paper are what make the hold back precise, and what put it into force once
/// the earlier paper itself is gone. No engine reads a file while it works out one
/// confirmation's evidence, so a checked paper that is later confirmed under a value
/// its check never produced is held over the printed numbers of the one that produced
/// the value — and from then on the number set alone keeps those numbers' paper out,
/// under whatever value a later homeless paper carries. Without the set, a paper
/// confirmed under a quitted paper's value went unheld and was adopted from anyone's
/// same-number paper once the quitted paper was gone.
/// </remarks>
internal sealed record SpentFinalFence(
    IReadOnlyList<string> Values, IReadOnlySet<string>? Numbers)
{
    internal SpentFinalFence Without(IReadOnlySet<string> common)
    {
        // With no numbers, or nothing to remove, the same instance is returned unchanged.
        if (Numbers is null || common.Count == 0) return this;
        // Numbers are compared ordinally, so case and form must match exactly to be removed.
        var remaining = Numbers.Where(number => !common.Contains(number))
            .ToHashSet(StringComparer.Ordinal);
        // A set emptied by the removal collapses to null, so null is the only way "no numbers left
        // to hold" is represented.
        return this with { Numbers = remaining.Count == 0 ? null : remaining };
    }
}

/// <summary>
/// How much of a questioned paper the engine could still see against, and what that
/// means for a change it found in earlier reading of the same paper.
/// </summary>
/// <remarks>
/// The earlier reading of a paper is valuable only inside this engine's own final
/// pass, which is allowed to read the paper's value and nothing more. When a
/// confirmation kept its values but lost their files, the engine cannot run that
/// pass any longer — it runs against the file, and there is no file. The retained
/// value still provably belongs to one earlier final of the same paper: only a
/// final that confirmed a value reaches this set, and matching a questioned paper
/// to that value works unchanged. The printed numbers of such a paper were never
/// this engine's to keep. Here the value decides — from the engine's own rule for
/// a final, restated over the value — so a held value of the same paper is refused
/// and every adoption it would forbid is counted rather than invited. The change
/// itself is not judged it: the pass that found it still carries its verdict.
/// </remarks>
internal sealed class RetainedOriginalCoverage
{
    /// <summary>Values whose final was still on this computer, so that final's own printed numbers decided.</summary>
    internal int Checked { get; set; }

    /// <summary>Values whose file is gone, and whose reading was therefore not re-checked at all.</summary>
    internal int LeftOut { get; set; }

    internal int UnidentifiedFinals { get; set; }

    internal int FencedByValue { get; set; }

    /// <summary>
    /// May carry numbers the value cannot restate: one of the two questioned papers produced no
    /// printed numbers, so this final is told about on the value alone. Far more papers would match a
    /// value than would match its printed numbers, which is the extent kept to one final.
    /// </summary>
    internal int ValueOnlyFinals { get; set; }

    internal int UnfencedFinals { get; set; }

    /// <summary>
    /// A single final that kept no value to match by is enough to refuse every adoption.
    /// </summary>
    internal bool RefusesAdoption => UnfencedFinals > 0;

    internal string Sentence()
    {
        // Each clause starts with its own leading space so that clauses can be appended in any
        // combination. When every count is zero, the result is the empty string.
        var text = LeftOut is 0 ? "" : $" {LeftOut} confirmed value(s) were not checked: their original files are no longer on this computer.";
        if (UnidentifiedFinals > 0)
            text += $" {UnidentifiedFinals} earlier final-check document(s) could not be identified"
                + $" by their files, which are no longer on this computer, so"
                + $" {FencedByValue} confirmed value(s) on documents that could be the same paper (the same confirmed value and printed"
                + " numbers) were kept out of new checks.";
        // This clause and the next say "of them", referring back to the unidentified finals
        // counted in the clause above.
        if (ValueOnlyFinals > 0)
            text += $" {ValueOnlyFinals} of them carry no printed numbers to compare, so for those"
                + " the confirmed value alone decided.";
        if (UnfencedFinals > 0)
            text += $" {UnfencedFinals} of them kept no confirmed value to match them by, so no reading"
                + " change is adopted.";
        return text;
    }
}

internal sealed record ReviewedAccuracyReplay(
    IReadOnlyDictionary<string, string?> Fields,
    IReadOnlyList<LineItemRow>? Table = null);

internal static class ReviewedAccuracyCells
{
    /// <summary>How many of a row's four things this replay actually carries, and they match.</summary>
    internal static int Matches(LineItemRow before, LineItemRow after) =>
        Convert.ToInt32(before.Description == after.Description)
        + Convert.ToInt32(before.Quantity == after.Quantity)
        + Convert.ToInt32(before.UnitPrice == after.UnitPrice)
        + Convert.ToInt32(before.Amount == after.Amount);
}

/// <summary>
/// Decides whether a second paper carries a value that was also read off a first paper —
/// the rule the humans-only duplicate defence turns on, and the rule that decides which
/// confirmed value an upgrade for one questioned paper is allowed to carry to another.
/// </summary>
/// <remarks>
/// A value alone is a wrong yardstick, but so is an exact name. A field named "Total" on
/// one paper is very likely to be named "Total" on a different layout, and an exact-name
/// match would invent that paper's evidence out of the first one's answer. The value is
/// still the kernel — but the name is only a kernel we can rebuild when it is the one that
/// was lost. A questioned paper's own job fields live in each paper's private container
/// and never reach an engine call; what an engine call receives is the job's confirmed
/// fields plus this one paper's untrusted auto-read fields. So the name may fill a slot
/// whose identity was gone (an upgrade's reading kept its name only in a pack the engine
/// cannot open, or a check built from one paper's reading), and only where the schema
/// names that very slot — and then only when the type fits, because the engine's rule
/// that a change follows a single reviewed doubtful slot is decided in the slot's own
/// schema and a fitting type never changes that decision. Where a real identity exists
/// it is matched alone: slot for slot when both papers kept theirs, and by semantic
/// identity when the carrier is an older confirmation whose slots carry none. A name
/// never overrides a semantic identity that answered, and a name that names no current
/// slot answers nothing — a confirmation never evaporates into an evidence reset over a
/// stale name.
/// </remarks>
internal static class ReviewedFieldMatch
{
    internal static bool SameField(FieldResult left, FieldResult right)
    {
        // If either side lacks an identity, the two are matched by name, ignoring case. An
        // identity is never compared against a blank one.
        if (string.IsNullOrWhiteSpace(left.FieldId) || string.IsNullOrWhiteSpace(right.FieldId))
            return left.Name.Equals(right.Name, StringComparison.OrdinalIgnoreCase);
        // When both identities exist, the names are not consulted at all. Same-named slots with
        // different identities are different fields.
        return left.FieldId.Equals(right.FieldId, StringComparison.Ordinal);
    }

    /// <summary>
    /// A slot's full shape. Only the identity of a slot serves as the kernel: its name is only a
    /// kernel when no identity was kept. A confirmation may keep a stale name after its slot was
    /// renamed; when that slot still has an identity and the current definitions do not carry it
    /// forward, the slot must fold out rather than keep an unprovable old name.
    /// </summary>
    internal readonly record struct FieldShape(string? Id, string Name, string? SemanticId, string? Kind);

    /// <summary>The read's shape with the slot's kind from its schema, if its kernel names one.</summary>
    internal static FieldShape ShapeOf(FieldResult field, IReadOnlyList<FieldShape>? definitions)
    {
        // The identity decides only when both the read and the definition carry one. Otherwise the
        // name is compared, ignoring case. When nothing matches, the default shape contributes a
        // null kind and a null semantic identity.
        var slot = definitions?.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(field.FieldId)
            && !string.IsNullOrWhiteSpace(candidate.Id)
                ? candidate.Id.Equals(field.FieldId, StringComparison.Ordinal)
                : candidate.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
        // A kind recorded on the read itself wins over the schema's kind. The schema only fills a
        // blank one.
        var kind = string.IsNullOrWhiteSpace(field.FieldKind) ? slot?.Kind : field.FieldKind;
        return new(field.FieldId, field.Name, slot?.SemanticId, kind);
    }

    /// <summary>
    /// Job field definitions and schema fields are reduced to the same four-part shape, so the
    /// matching rules treat both sources alike.
    /// </summary>
    internal static IReadOnlyList<FieldShape> ShapesOf(IEnumerable<JobFieldDefinition> fields)
    {
        var shapes = new List<FieldShape>();
        shapes.AddRange(fields.Select(field =>
            new FieldShape(field.Id, field.Name, field.SemanticId, field.Kind)));
        return shapes.AsReadOnly();
    }

    internal static IReadOnlyList<FieldShape> ShapesOf(IEnumerable<FieldSchema> fields)
    {
        var shapes = new List<FieldShape>();
        shapes.AddRange(fields.Select(field =>
            new FieldShape(field.Id, field.Name, field.SemanticId, field.Kind)));
        return shapes.AsReadOnly();
    }

    /// <summary>
    /// Where each reviewed answer lands among current slots other than line items, or null when
    /// any answer cannot be placed. Answer k takes the first slot whose semantic identity it
    /// shares, or failing that the first slot carrying its name; a slot already taken by an
    /// earlier answer places nothing. An answer may land on a kind other than its own only when
    /// its text fits the target's kind.
    /// </summary>
    internal static int[]? CrossTypeHomes(
        IReadOnlyList<(FieldShape Answer, string? Value)> answers, IReadOnlyList<FieldShape> candidates)
    {
        var homes = new int[answers.Count];
        var taken = new HashSet<int>();
        for (var k = 0; k < answers.Count; k++)
        {
            var (answer, value) = answers[k];
            // -1 means no slot has been found yet.
            var at = -1;
            if (!string.IsNullOrWhiteSpace(answer.SemanticId))
                at = IndexOf(candidates, candidate => answer.SemanticId
                    .Equals(candidate.SemanticId, StringComparison.OrdinalIgnoreCase));
            // The semantic identity is tried first. A name match is used only when no
            // non-line-item slot shares that identity.
            if (at < 0)
                // Without a semantic match, an answer lands only on a slot that still exists
                // under the same name.
                at = IndexOf(candidates, candidate => candidate.Name.Equals(
                    answer.Name,
                    StringComparison.OrdinalIgnoreCase));
            // A slot already claimed by an earlier answer fails the whole placement rather than
            // moving this answer elsewhere. Two answers sharing a semantic identity or name
            // therefore make the result null.
            if (at < 0 || !taken.Add(at)) return null;
            // An answer of the same kind always fits. For another kind, its text must read as
            // valid or empty under the target kind. For example, "12.50" can land on a number
            // slot, but "twelve" on a number slot makes the whole placement null.
            var fits = SameKind(answer.Kind, candidates[at].Kind) || Fits(value, candidates[at].Kind);
            if (!fits) return null;
            homes[k] = at;
        }
        return homes;
    }

    /// <summary>
    /// The reviewed answer, carried to the slot it matched. The answer keeps whatever value it
    /// carries, whether the kinds agree or not: the value was reviewed, and only the text could
    /// be re-seen under the other slot's kind. A value that does not parse under its new kind is
    /// left unparsed to be labelled unconfirmed by the same engine that rejects any other
    /// unconfirmed entry — there is nothing here to decide about it. A name is carried in step
    /// with its slot.
    /// </summary>
    internal static FieldResult CarriedTo(FieldResult answer, string? answerKind, FieldShape home)
    {
        // The name, identity and kind are all taken from the home slot together, so the carried
        // read never mixes an old name with a new identity.
        var carried = answer with { Name = home.Name, FieldId = home.Id, FieldKind = home.Kind };
        // When the kinds agree, the stored canonical value and validation are kept as reviewed.
        // Only a kind change triggers a re-read.
        if (SameKind(answerKind, home.Kind)) return carried;
        // The re-read uses the original text, not the old canonical value, so the new kind parses
        // it from scratch.
        var reinterpreted = FieldValueInterpreter.Interpret(Kind(home.Kind), answer.Value);
        return carried with
        {
            CanonicalValue = reinterpreted.CanonicalValue,
            ValidationStatus = reinterpreted.Status,
            ValidationMessage = reinterpreted.Message
        };
    }

    /// <summary>Whether a value's text fits a kind, judged by the engine that will re-read it.</summary>
    private static bool Fits(string? value, string? kind)
    {
        // Empty text counts as fitting, so a blank or null answer can land on a slot of any kind.
        var status = FieldValueInterpreter.Interpret(Kind(kind), value ?? string.Empty).Status;
        return status is "valid" or "empty";
    }

    /// <summary>
    /// A blank kind is treated as "text" for both comparison and interpretation. Blank and "text"
    /// therefore count as the same kind.
    /// </summary>
    private static string Kind(string? kind) => string.IsNullOrWhiteSpace(kind) ? "text" : kind;

    private static bool SameKind(string? left, string? right) =>
        string.Equals(Kind(left), Kind(right), StringComparison.OrdinalIgnoreCase);

    private static int IndexOf(IReadOnlyList<FieldShape> candidates, Func<FieldShape, bool> match)
    {
        // Line-item slots are never a landing place for a single answer, whatever their name or
        // semantic identity.
        for (var i = 0; i < candidates.Count; i++)
            if (!string.Equals(candidates[i].Kind, "line-items", StringComparison.OrdinalIgnoreCase)
                && match(candidates[i])) return i;
        return -1;
    }
}
