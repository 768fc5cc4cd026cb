using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The step that applies the operator's adopted intake rules to a document's fields and
/// line-item table. A rule answer that breaks the document's own arithmetic is withdrawn
/// or sent for review.
/// </summary>
internal static class IntakeRuleStep
{
    /// <summary>
    /// Markers appended to a field's source when an answer is rewritten into one of the
    /// operator's confirmed forms.
    /// </summary>
    internal const string PouredMarker = " · written as your confirmed answers write it";
    internal const string RewrittenMarker = " · written as you confirmed it before";
    internal const string FormWrittenMarker = " · written the way you correct it";
    internal const string ShapedMarker = " · held to the shape of your confirmed answers";
    internal const string ReadAsOneWord = "Read as one word, where nearly every confirmed answer has two or more: its spaces may be lost.";

    /// <summary>
    /// Answer the fields nothing else answered from the adopted field rules. A field already
    /// in <paramref name="already"/> is skipped; a rule that vetoes its field is reported as
    /// disagreed, one that finds nothing or an invalid value as declined. Answers that make
    /// the document's own checks fail are withdrawn and reported as check failures.
    /// </summary>
    internal static IntakeFieldOutcome AnswerFields(IntakeRules rules, DocumentTypeSchema type, IReadOnlyList<PageResult> pages, string? layout, IReadOnlyCollection<FieldResult> already, DocumentFacts? facts = null)
    {
        // With no field rules or no pages, nothing is searched and the outcome is empty.
        if (rules == null || rules.Fields.Count == 0 || pages.Count == 0)
        {
            return IntakeFieldOutcome.None;
        }

        List<FieldResult> answered = [];
        List<string> declined = [];
        List<string> disagreed = [];

        foreach (FieldSchema field in type.Fields)
        {
            // Line-item tables are answered by AnswerTable, and fields that are not read as text
            // have no value to search for.
            if (field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase) || !field.ReadText)
            {
                continue;
            }

            if (already.Any(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            AdoptedFieldRules? set = rules.For(type.Name, field.Name);
            if (set == null)
            {
                continue;
            }

            RuleSearch.IntakeAnswer? found;
            bool vetoed;
            try
            {
                // A missing layout is searched under "unrecognised".
                found = RuleSearch.Answer(set, pages, layout ?? "unrecognised", out vetoed, facts);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                EngineLog.Write($"Field rules declined at intake after {EngineLogTerm.Kind(ex)}; the reader keeps the field.");
                declined.Add(field.Name);
                continue;
            }

            if (vetoed)
            {
                disagreed.Add(field.Name);
                continue;
            }

            if (found is null)
            {
                declined.Add(field.Name);
                continue;
            }

            // An empty found value is kept as an answer with status "empty". It skips spelling and
            // validation, since there is nothing to judge.
            if (found.Value.Length == 0)
            {
                answered.Add(new FieldResult(
                    field.Name, "", set.Confidence, DocumentStore.RuleAnswerSource(set, found.Rule),
                    false, found.Page.Number, Array.Empty<int>(), null, "empty",
                    null, false, null, field.Id, field.Kind));
                continue;
            }

            found = found with { Value = Spell(found.Value, set, pages) };
            FieldInterpretation shaped = DocumentPipeline.ApplyExpectedFormat(
                FieldValueInterpreter.Interpret(field.Kind, found.Value), found.Value, field);
            // A value that cannot be held to the field's expected format is declined rather than
            // answered with a warning.
            if (shaped.Status != "valid")
            {
                declined.Add(field.Name);
                continue;
            }

            // Evidence lines are distinct and sorted, since a value can span several pieces of the
            // same line.
            IReadOnlyList<int> evidenceLines = found.Spans.Select(span => span.LineIndex).Distinct().OrderBy(index => index).ToList();
            answered.Add(new FieldResult(
                field.Name, found.Value, set.Confidence, DocumentStore.RuleAnswerSource(set, found.Rule), false,
                found.Page.Number, evidenceLines, shaped.CanonicalValue, shaped.Status, shaped.Message, false, null,
                field.Id, field.Kind));
        }

        // The document's own arithmetic is the corroboration:
        // an answer that breaks it is withdrawn below.
        Dictionary<string, string> known = already.Concat(answered).ToDictionary(item => item.Name, item => item.Value, StringComparer.OrdinalIgnoreCase);
        List<string> failed = [];
        foreach (TruthlessChecks.Result check in TruthlessChecks.Run(
            type.Fields.Select(field => (field.Name, field.Kind)).ToList(), name => known.TryGetValue(name, out string? value) ? value : null, pages))
        {
            if (check.Passed == false)
            {
                // Only fields this step answered are blamed for a failed check. A failing check
                // that involves a field answered earlier (in `already`) withdraws nothing from
                // that field, though the rule answers sharing the check are withdrawn.
                failed.AddRange(check.Fields.Where(name => answered.Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))));
            }
        }

        if (failed.Count > 0)
        {
            // Withdrawal happens once, after all checks run. Every check therefore sees the full
            // set of answers, including ones it later helps withdraw.
            answered.RemoveAll(item => failed.Contains(item.Name, StringComparer.OrdinalIgnoreCase));
        }

        // A field can fail several checks, so the names are made distinct here. The withdrawal
        // above already matched them without regard to case.
        return new IntakeFieldOutcome(answered, declined, disagreed, [.. failed.Distinct(StringComparer.OrdinalIgnoreCase)]);
    }

    /// <summary>
    /// Flags for review every rule answer that makes one of the document's own checks fail.
    /// </summary>
    internal static IReadOnlyList<FieldResult> ReviewFailedChecks(IReadOnlyList<FieldResult> fields, DocumentTypeSchema type, IReadOnlyList<PageResult>? pages = null)
    {
        if (!fields.Any(IsRuleAnswer))
        {
            return fields;
        }

        // When a name appears more than once, only its first entry's value is checked.
        Dictionary<string, string> values = fields.GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.OrdinalIgnoreCase);
        HashSet<string> failed = new(StringComparer.OrdinalIgnoreCase);

        foreach (TruthlessChecks.Result check in TruthlessChecks.Run(
            type.Fields.Select(field => (field.Name, field.Kind)).ToList(),
            name => values.TryGetValue(name, out string? value) ? value : "", pages))
        {
            if (check.Passed == false)
            {
                failed.UnionWith(check.Fields);
            }
        }

        if (failed.Count == 0)
        {
            return fields;
        }

        List<FieldResult> result = [];
        // Only rule answers not already under review are flagged. Reader answers tied into the
        // same failed check are left as they are, and the result keeps the input order.
        result.AddRange(fields.Select(field => IsRuleAnswer(field) && failed.Contains(field.Name) && !field.NeedsReview
            ? field with { NeedsReview = true, ValidationMessage = "This rule answer breaks the document's own totals or dates." }
            : field));

        return result;
    }

    /// <summary>
    /// The warning for a value read after another of the page's labels than the one this
    /// field's confirmed answers are printed after.
    /// </summary>
    internal static string ReadAfterOtherLabel(string label) =>
        $"Read after “{label.Trim()}”, where this field's confirmed answers are printed after another label.";

    internal static string PrintedAfterMainLabel(string label, string printed) =>
        $"The page prints “{printed.Trim()}” after “{label.Trim()}”, where this field's confirmed answers are printed.";

    /// <summary>
    /// A reader answer the stored rules can already write — restated, poured into the
    /// confirmed shape or form, respelled — is rewritten into that form, and doubtful
    /// answers are flagged for review. The result then passes through the echo, guard,
    /// form-writing and own-name steps.
    /// </summary>
    internal static IReadOnlyList<FieldResult> PourReaderAnswers(IReadOnlyList<FieldResult> fields, IntakeRules? rules, string typeName, IReadOnlyList<PageResult>? pages = null)
    {
        // Without field rules, only the own-name rules still apply.
        if (rules?.Fields is not { Count: > 0 })
        {
            return SetOurNameAside(fields, rules, typeName, pages);
        }

        bool changed = false;
        List<FieldResult> working = fields.Select(field =>
        {
            // Verified and blank fields are never touched by any of the rewrites below.
            if (field.Verified || string.IsNullOrWhiteSpace(field.Value))
            {
                return field;
            }

            string source = field.Source ?? "";
            // Operator-entered and form-written values, and values claimed by own-name rules, keep
            // their text.
            if (source.StartsWith("operator", StringComparison.OrdinalIgnoreCase)
                || source.EndsWith(FormWrittenMarker, StringComparison.Ordinal)
                || OwnNames.Stands(source))
            {
                return field;
            }

            // A restated READER answer comes first, so the later steps see the
            // restated value; a restatement that is not valid decides nothing.
            AdoptedFieldRules? restateRules = rules.For(typeName, field.Name);
            // Rule answers, layout-map, lookup and barcode answers are not restated. An answer
            // that already carries RewrittenMarker is skipped too, so running the step a second
            // time leaves it unchanged.
            if (restateRules?.Reader is { } restated && !IsRuleAnswer(field) && !source.StartsWith("layout map", StringComparison.OrdinalIgnoreCase)
                && !source.StartsWith("lookup", StringComparison.OrdinalIgnoreCase)
                && !source.Contains("barcode", StringComparison.OrdinalIgnoreCase)
                && !source.EndsWith(RewrittenMarker, StringComparison.Ordinal))
            {
                string redone = restated.Apply(field.Value, pages ?? Array.Empty<PageResult>(), field.FieldKind ?? restateRules.Kind);
                if (redone != field.Value)
                {
                    FieldInterpretation judged = FieldValueInterpreter.Interpret(field.FieldKind ?? restateRules.Kind, redone);
                    if (judged.Status == "valid")
                    {
                        changed = true;
                        // A format warning is lifted along with its review flag once the restated
                        // value is valid. Any other warning keeps both its message and its review
                        // flag.
                        bool lapsed = field.ValidationStatus == "warning" && FieldValueInterpreter.IsFormatVerdict(field.ValidationMessage);
                        field = field with
                        {
                            Value = redone, CanonicalValue = judged.CanonicalValue, ValidationStatus = judged.Status,
                            ValidationMessage = lapsed ? null : field.ValidationMessage,
                            NeedsReview = !lapsed && field.NeedsReview,
                            Source = source + RewrittenMarker,
                            ReaderEvidence = field.ReaderEvidence ?? new FieldReaderEvidence("", field.Value)
                        };
                        source = field.Source ?? "";
                    }
                }
            }

            AdoptedFieldRules? shapeRules = rules.For(typeName, field.Name);
            // Date pouring is used only when the field has a shape but no closed list of form
            // values. Fields with a form value list are snapped to a member further down instead.
            if (shapeRules?.Shape is { } shape && shapeRules.Form?.Values == null
                && !IsRuleAnswer(field) && !source.StartsWith("layout map", StringComparison.OrdinalIgnoreCase)
                && !source.StartsWith("lookup", StringComparison.OrdinalIgnoreCase)
                && !source.Contains("barcode", StringComparison.OrdinalIgnoreCase)
                && !source.EndsWith(PouredMarker, StringComparison.Ordinal))
            {
                string poured = shape.PourDate(field.Value, pages);
                // The comparison is against the trimmed value, so a pour that only trims
                // whitespace counts as no change.
                if (poured != field.Value.Trim())
                {
                    FieldInterpretation judged = FieldValueInterpreter.Interpret(field.FieldKind ?? shapeRules.Kind, poured);
                    if (judged is not null && judged.Status == "valid")
                    {
                        changed = true;
                        field = field with
                        {
                            Value = poured, CanonicalValue = judged.CanonicalValue,
                            Source = source + PouredMarker,
                            ReaderEvidence = field.ReaderEvidence ?? new FieldReaderEvidence("", field.Value)
                        };
                        source = field.Source ?? "";
                    }
                }
            }

            // Only text fields go on to spelling, label and form checks. Date or amount answers
            // return after restating and pouring.
            if (!(field.FieldKind ?? "text").Equals("text", StringComparison.OrdinalIgnoreCase))
            {
                return field;
            }

            AdoptedFieldRules? set = rules.For(typeName, field.Name);
            if (set == null)
            {
                return field;
            }

            // A rule answer, a layout-map answer or an already poured answer keeps its
            // value; only its spelling is taken from the confirmed answers, and doubts
            // are flagged for review.
            if (IsRuleAnswer(field) || source.StartsWith("layout map", StringComparison.OrdinalIgnoreCase) || source.EndsWith(PouredMarker, StringComparison.Ordinal))
            {
                string spelled = Spell(field.Value, set, pages);
                FieldResult spelledField = spelled == field.Value
                    ? field : field with { Value = spelled, CanonicalValue = spelled };

                // The page prints the value after another of the form's labels.
                if (pages != null && pages.Count > 0 && set.Labels is { Count: > 0 } labels && !spelledField.NeedsReview
                    && FieldLabel.Contradicts(pages, spelledField.Value, labels, printed => CouldAnswer(printed, set)) is var contradiction
                    && contradiction is { } owned)
                {
                    spelledField = spelledField with
                    {
                        NeedsReview = true, Confidence = Math.Min(spelledField.Confidence, 0.4),
                        ValidationMessage = PrintedAfterMainLabel(owned.Item1, owned.Item2)
                    };
                }
                // Each Doubted step returns the same instance when it adds no doubt, so reference
                // equality tells whether anything changed.
                spelledField = DoubtedIfOneWord(DoubtedIfOtherValuePrinted(spelledField, set, pages), set);
                if (ReferenceEquals(spelledField, field))
                {
                    return field;
                }

                changed = true;
                return spelledField;
            }

            // A field with form values is snapped to the nearest member. Otherwise it is poured
            // into the shape when there is one, or only trimmed.
            string pouredValue = set.Form?.Values == null
                ? (set.Shape is { } fieldShape ? fieldShape.Pour(field.Value) : field.Value.Trim())
                : set.Form.Snap(field.Value.Trim());

            pouredValue = Spell(pouredValue, set, pages);

            FieldResult pouredField = field;
            if (pouredValue != field.Value.Trim())
            {
                changed = true;
                pouredField = field with { Value = pouredValue, CanonicalValue = pouredValue, Source = source + PouredMarker, ReaderEvidence = field.ReaderEvidence ?? new FieldReaderEvidence("", field.Value) };
            }

            // A review flag already set stands. The label doubt only adds a flag where none
            // exists.
            if (pages != null && pages.Count > 0 && set.Labels is { Count: > 0 } formLabels && !pouredField.NeedsReview)
            {
                // The value was read after another label than the confirmed ones.
                string? failedLabel = FieldLabel.Doubt(pages, pouredField.Value, formLabels);
                if (failedLabel is not null)
                {
                    changed = true;
                    pouredField = pouredField with
                    {
                        NeedsReview = true, Confidence = Math.Min(pouredField.Confidence, 0.4),
                        ValidationMessage = ReadAfterOtherLabel(failedLabel)
                    };
                }
            }

            pouredField = DoubtedIfOtherValuePrinted(pouredField, set, pages);
            pouredField = DoubtedIfOneWord(pouredField, set);
            // A review flag alone, with no value change, still counts as a change, so the new list
            // is returned.
            changed |= !ReferenceEquals(pouredField, field);
            return pouredField;
        }).ToList();

        // When nothing changed, the caller's own list is passed on rather than a copy.
        IReadOnlyList<FieldResult> settled = changed ? working : fields;
        // The order is echo, then guard, then form writing, then own names. Echoed values are
        // therefore guarded and rewritten, and own-name rules see the final values.
        return SetOurNameAside(WriteForms(GuardAnswers(EchoBlanks(settled, rules, typeName), rules, typeName, pages), rules, typeName, pages), rules, typeName, pages);
    }

    /// <summary>
    /// A blank field whose rules name an echo source takes that source field's value,
    /// when the value is not invalid for the blank field's kind.
    /// </summary>
    internal static IReadOnlyList<FieldResult> EchoBlanks(IReadOnlyList<FieldResult> fields, IntakeRules rules, string typeName)
    {
        List<FieldResult>? working = null;
        // Rule keys hold the type name in upper case. Matching the type compares exactly against
        // the upper-cased name, while matching the field name ignores case.
        foreach ((string, string) key in rules.Fields.Keys.Where(key => key.Item1 == typeName.ToUpperInvariant()))
        {
            AdoptedFieldRules? rule = rules.Fields[key];
            if (rule == null || rule.Echo is not { } echo)
            {
                continue;
            }

            // The target is looked up in the working copy, so a field filled earlier in this loop
            // is no longer blank. The echo source, however, is always read from the original list,
            // so echoes do not chain.
            FieldResult? stored = (working ?? fields).FirstOrDefault(item => item.Name.Equals(key.Item2, StringComparison.OrdinalIgnoreCase));
            if (stored == null || stored.Verified || !string.IsNullOrWhiteSpace(stored.Value))
            {
                continue;
            }

            FieldResult? heading = fields.FirstOrDefault(item => item.Name.Equals(echo.Source, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Value));
            if (heading == null)
            {
                continue;
            }

            string kind = stored.FieldKind ?? rules.Fields[key].Kind;
            FieldInterpretation judged = FieldValueInterpreter.Interpret(kind, heading.Value);
            // Only an invalid value is refused. A value with a warning is still echoed, with its
            // message.
            if (judged.Status == "invalid")
            {
                continue;
            }

            working ??= fields.ToList();
            working[working.IndexOf(stored)] = stored with
            {
                Value = heading.Value.Trim(), CanonicalValue = judged.CanonicalValue, ValidationStatus = judged.Status,
                ValidationMessage = judged.Message, Confidence = heading.Confidence, NeedsReview = heading.NeedsReview,
                Source = heading.Source + FieldEcho.Marker(heading.Name), EvidencePageNumber = heading.EvidencePageNumber, EvidenceLineIndexes = heading.EvidenceLineIndexes,
                FieldKind = kind
            };
        }

        return working ?? fields;
    }

    /// <summary>
    /// Applies the operator's own-name rules, when there are any.
    /// </summary>
    internal static IReadOnlyList<FieldResult> SetOurNameAside(IReadOnlyList<FieldResult> fields, IntakeRules? rules, string typeName, IReadOnlyList<PageResult>? pages)
    {
        return rules?.OwnNames?.Apply(typeName, fields, pages ?? Array.Empty<PageResult>()) ?? fields;
    }

    /// <summary>
    /// Writes an answer the way the operator corrects it, when the field's rules carry a
    /// rewrite and the rewritten value is valid. The value as read is kept in
    /// <see cref="FieldResult.FormRead"/>.
    /// </summary>
    internal static IReadOnlyList<FieldResult> WriteForms(IReadOnlyList<FieldResult> fields, IntakeRules? rules, string typeName, IReadOnlyList<PageResult>? pages)
    {
        if (rules?.Fields is not { Count: > 0 })
        {
            return fields;
        }

        bool changed = false;
        List<FieldResult> result = fields.Select(field =>
        {
            if (field.Verified || string.IsNullOrWhiteSpace(field.Value))
            {
                return field;
            }

            AdoptedFieldRules? fieldRules = rules.For(typeName, field.Name);
            if (fieldRules?.Rewrite is not { } rewrite)
            {
                return field;
            }

            string source = field.Source ?? "";
            if (source.StartsWith("operator", StringComparison.OrdinalIgnoreCase) || source.StartsWith("lookup", StringComparison.OrdinalIgnoreCase)
                || source.Contains("barcode", StringComparison.OrdinalIgnoreCase) || source.EndsWith(FormWrittenMarker, StringComparison.Ordinal)
                || OwnNames.Stands(source))
            {
                return field;
            }

            string written = rewrite.Apply(field.Value, pages ?? Array.Empty<PageResult>());
            if (written == field.Value)
            {
                return field;
            }

            FieldInterpretation judged = FieldValueInterpreter.Interpret(field.FieldKind ?? fieldRules.Kind, written);
            if (judged.Status != "valid")
            {
                return field;
            }

            changed = true;
            // A format warning is lifted once the rewritten value is valid, as in the restating
            // step.
            bool lapsed = field.ValidationStatus == "warning" && FieldValueInterpreter.IsFormatVerdict(field.ValidationMessage);
            return field with
            {
                Value = written, CanonicalValue = judged.CanonicalValue, ValidationStatus = judged.Status,
                Source = source + FormWrittenMarker,
                ValidationMessage = lapsed ? null : field.ValidationMessage,
                NeedsReview = !lapsed && field.NeedsReview,
                FormRead = field.Value
            };
        }).ToList();

        return changed ? result : fields;
    }

    /// <summary>
    /// An answer is held to the shape (<see cref="AnswerShape"/>) and affix
    /// (<see cref="AnswerAffix"/>) of the confirmed answers. An answer that does not fit
    /// the shape is cleared, with a message saying why.
    /// </summary>
    internal static IReadOnlyList<FieldResult> GuardAnswers(IReadOnlyList<FieldResult> fields, IntakeRules? rules, string typeName, IReadOnlyList<PageResult>? pages)
    {
        bool changed = false;
        var result = fields.Select(field =>
        {
            if (field.Verified || string.IsNullOrWhiteSpace(field.Value))
            {
                return field;
            }

            AdoptedFieldRules? fieldRules = rules.For(typeName, field.Name);
            if (fieldRules == null || (fieldRules.Guard == null && fieldRules.Affix == null))
            {
                return field;
            }

            string source = field.Source ?? "";
            if (source.StartsWith("operator", StringComparison.OrdinalIgnoreCase) || source.StartsWith("lookup", StringComparison.OrdinalIgnoreCase)
                || source.Contains("barcode", StringComparison.OrdinalIgnoreCase) || source.EndsWith(ShapedMarker, StringComparison.Ordinal)
                || source.EndsWith(FormWrittenMarker, StringComparison.Ordinal) || source.EndsWith("the list, printed on the page", StringComparison.Ordinal))
            {
                return field;
            }

            string guarded = fieldRules.Guard?.Apply(field.Value, pages ?? Array.Empty<PageResult>()) ?? field.Value;
            if (fieldRules.Affix is { } affix)
            {
                guarded = affix.Apply(guarded);
            }
            if (guarded == field.Value)
            {
                return field;
            }

            changed = true;
            // A guard can blank a value. The text as read then survives only in the message and
            // the reader evidence.
            bool cleared = guarded.Trim().Length == 0;
            return field with
            {
                Value = guarded, CanonicalValue = cleared ? null : guarded, Source = source + ShapedMarker,
                ValidationStatus = cleared ? null : field.ValidationStatus,
                ValidationMessage = cleared ? "“" + field.Value.Trim() + "” does not fit the shape of this field's confirmed answers." : field.ValidationMessage,
                NeedsReview = field.NeedsReview,
                ReaderEvidence = field.ReaderEvidence ?? new FieldReaderEvidence("", field.Value)
            };
        }).ToList();

        return changed ? result : fields;
    }

    private static FieldResult DoubtedIfOneWord(FieldResult field, AdoptedFieldRules set)
    {
        if (set.Spaced && !field.NeedsReview)
        {
            string value = field.Value.Trim();
            // Confirmed spellings are exempt. A single-word value the operator has confirmed
            // before is never doubted for missing spaces.
            if (value.Length > 0 && !value.Contains(' ') && !Confirmed(value, set))
            {
                return field with { NeedsReview = true, Confidence = Math.Min(field.Confidence, 0.4), ValidationMessage = ReadAsOneWord };
            }
        }

        return field;
    }

    private static bool Confirmed(string value, AdoptedFieldRules set) =>
        set.Spellings is { } spellings && spellings.Any(spelling => spelling.Equals(value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether a printed value could be one of this field's answers: it must carry a digit
    /// when the field has a shape, be a member of the field's form when it has one, and
    /// hold more than one word when the confirmed answers do, unless it is a confirmed
    /// spelling.
    /// </summary>
    internal static bool CouldAnswer(string printed, AdoptedFieldRules set)
    {
        string text = printed.Trim();

        // A field with a shape needs a digit in the printed text to count as a possible answer.
        if (set.Shape != null && !text.Any(char.IsDigit))
        {
            return false;
        }

        if (set.Form?.Values is { } answered && !answered.Any(member => AnswerForm.Key(member) == AnswerForm.Key(text)))
        {
            return false;
        }

        return !set.Spaced || text.Contains(' ') || Confirmed(text, set);
    }

    /// <summary>
    /// The warning for a page that prints another of the field's confirmed values and not
    /// the value read. The read value stays, for the operator to judge.
    /// </summary>
    internal static string OtherValuePrinted(string printed, string value) =>
        $"The page prints “{printed}”, another of this field's values, and not “{value}”.";

    private static FieldResult DoubtedIfOtherValuePrinted(FieldResult field, AdoptedFieldRules set, IReadOnlyList<PageResult>? pages)
    {
        // With fewer than two form values there is no other value to notice, so the check is
        // skipped.
        if (field.NeedsReview || pages == null || pages.Count == 0 || set.Form?.Values is not { Count: > 1 } named)
        {
            return field;
        }

        // ToDictionary throws if two form values share a key under AnswerForm.Key.
        Dictionary<string, string> others = named.ToDictionary(AnswerForm.Key, value => value);
        List<string> printed = pages
            .SelectMany(page => page.Lines)
            .Select(line => AnswerForm.Key(line.Text ?? ""))
            .Where(others.ContainsKey)
            .Distinct()
            .ToList();

        string readKey = AnswerForm.Key(field.Value);
        // If the page prints the value that was read, no doubt is raised, even when other form
        // values are printed as well.
        if (printed.Count == 0 || printed.Contains(readKey))
        {
            return field;
        }

        // The first printed form value found, in page and line order, is the one named in the
        // message.
        return field with { NeedsReview = true, Confidence = Math.Min(field.Confidence, 0.4), ValidationMessage = OtherValuePrinted(others[printed[0]], field.Value.Trim()) };
    }

    internal static string Spell(string value, AdoptedFieldRules set, IReadOnlyList<PageResult> pages)
    {
        // The check uses the rule set's kind, not the field's, so only text rule sets are
        // respelled.
        if (!set.Kind.Trim().Equals("text", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        return FieldSpelling.Spell(value, set.Spellings, pages);
    }

    internal static bool IsRuleAnswer(FieldResult field)
    {
        string source = field.Source ?? "";
        // "agrees" and "disputes" sources share the searched prefix but are confirmations of
        // another answer, so they are not counted as rule answers.
        return source.StartsWith("learned rule · searched", StringComparison.Ordinal)
            && !source.StartsWith("learned rule · searched · agrees", StringComparison.Ordinal)
            && !source.StartsWith("learned rule · searched · disputes", StringComparison.Ordinal);
    }

    /// <summary>
    /// The one-line summary of an outcome.
    /// </summary>
    internal static string Trace(IntakeFieldOutcome outcome, int configured)
    {
        return $"@@RULES@@ fields={configured} answered={outcome.Answered.Count} declined={outcome.Declined.Count} disagreed={outcome.Disagreed.Count} checkFailed={outcome.CheckFailed.Count}";
    }

    /// <summary>
    /// The line-items field's table from the confirmed table rules
    /// (<see cref="IIntakeTableRules"/>) — null when there are none, when the type has no
    /// line-items field, or when the rules answer no rows.
    /// </summary>
    internal static IntakeTableAnswer? AnswerTable(IntakeRules? rules, DocumentTypeSchema type, IReadOnlyList<PageResult> pages, string? layout)
    {
        if (rules?.Tables is not { } tables
            || pages.Count == 0
            || !type.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        try
        {
            IntakeTableAnswer? answer = tables.Answer(type, pages, layout);
            // A table with no rows counts as no answer, so the reader's table is kept.
            return answer is { Rows: { Count: > 0 } } ? answer : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            EngineLog.Write($"Table rules declined at intake after {EngineLogTerm.Kind(ex)}; the reader keeps the table.");
            return null;
        }
    }
}
