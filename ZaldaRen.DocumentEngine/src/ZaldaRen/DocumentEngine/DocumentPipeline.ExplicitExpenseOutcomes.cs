/*
 * Pulls explicitly printed label and value pairs out of a page's OCR lines and reconciles them
 * with fields produced by the reader. For expense reports, three outcome labels are searched
 * across all pages, and a value is accepted only when exactly one label occurrence yields exactly
 * one valid currency reading. Matching reader fields are then replaced, deduplicated or
 * supplemented, and any disagreeing values are kept and flagged for review. OCR lines come from
 * IndexedOcrLines, which prefers line polygons, then word boxes grouped by line index, then raw
 * text split on newlines, so the geometry checks must handle lines with no coordinates. Smaller
 * helpers build unique conflict ids, merge findings and project discovered fields onto a schema
 * field.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
	/// <summary>
	/// Looks for the value printed in the first row below a label. A candidate's center must sit at
	/// least max(4, 0.45·height) and at most max(90, 3·height) below the label's center, and it
	/// must overlap the label horizontally within 8 units. For example, a label 20 units tall
	/// accepts centers between 9 and 90 units lower.
	/// </summary>
	private static ExplicitInvoiceField? FindExplicitInvoiceText(
		int pageNumber,
		IReadOnlyList<IndexedOcrLine> lines,
		IndexedOcrLine label,
		ExplicitInvoiceFieldDefinition definition)
	{
		// Every threshold below is derived from the label box, so the search is impossible without
		// full geometry.
		if (!HasCompleteGeometry(label))
			return null;

		// A zero or negative height means a degenerate box and would collapse the height-based
		// thresholds.
		var labelHeight = label.Bottom!.Value - label.Top!.Value;
		if (labelHeight <= 0)
			return null;

		var labelCenterX = (label.Left!.Value + label.Right!.Value) / 2.0;
		var labelCenterY = (label.Top.Value + label.Bottom.Value) / 2.0;
		// Other recognised field labels are excluded so that a label stacked under this one is
		// never taken as its value.
		var candidates = lines
			.Where(candidate =>
				candidate.Index != label.Index &&
				HasCompleteGeometry(candidate) &&
				!IsOwnedInvoiceFieldLabel(candidate.Text))
			.Select(candidate => new
			{
				Line = candidate,
				CenterX = (candidate.Left!.Value + candidate.Right!.Value) / 2.0,
				CenterY = (candidate.Top!.Value + candidate.Bottom!.Value) / 2.0
			})
			.Select(candidate => new
			{
				candidate.Line,
				candidate.CenterX,
				DeltaX = Math.Abs(candidate.CenterX - labelCenterX),
				DeltaY = candidate.CenterY - labelCenterY
			})
			.Where(candidate =>
				candidate.DeltaY >= Math.Max(4, labelHeight * 0.45) &&
				candidate.DeltaY <= Math.Max(90, labelHeight * 3) &&
				candidate.Line.Right!.Value >= label.Left!.Value - 8 &&
				candidate.Line.Left!.Value <= label.Right!.Value + 8 &&
				candidate.DeltaX <= Math.Max(180, (label.Right.Value - label.Left.Value) * 2.5))
			.ToList();

		if (candidates.Count == 0)
			return null;

		// Only the nearest row is kept, with a tolerance of max(8, 0.6·height) for slightly uneven
		// baselines, and the remaining candidates are ordered by horizontal distance from the
		// label center.
		var nearestRow = candidates.Min(candidate => candidate.DeltaY);
		var evidence = candidates
			.Where(candidate => candidate.DeltaY <= nearestRow + Math.Max(8, labelHeight * 0.6))
			.OrderBy(candidate => candidate.DeltaX)
			.ToList();
		if (evidence.Count == 0 || string.IsNullOrWhiteSpace(evidence[0].Line.Text))
			return null;

		// Two candidates whose horizontal distances differ by 8 or less are treated as ambiguous
		// and give no answer. For example, DeltaX values of 10 and 15 return null.
		if (evidence.Count > 1 && evidence[1].DeltaX - evidence[0].DeltaX <= 8)
			return null;

		var value = evidence[0].Line;
		// Confidence is the weaker of the two lines, capped at 0.95.
		return new ExplicitInvoiceField(
			definition.Name,
			definition.SemanticId,
			definition.Kind,
			value.Text.Trim(),
			null,
			pageNumber,
			[label.Index, value.Index],
			Math.Clamp(Math.Min(label.Confidence, value.Confidence), 0, 0.95),
			"Exact printed field label",
			"valid",
			null);
	}


	/// <summary>
	/// Any document whose type is not "Expense Report" (compared case-insensitively) is returned
	/// unchanged.
	/// </summary>
	private static DocumentResult RecoverExplicitExpenseReportOutcomes(DocumentResult document)
	{
		if (!document.DocumentType.Equals("Expense Report", StringComparison.OrdinalIgnoreCase))
			return document;

		// Each outcome is searched independently and is null when its label is absent or
		// ambiguous.
		var outcomes = new[]
		{
			FindUniqueExplicitCurrencyOutcome(document.Pages, "Total Expenses", "total-expenses", ["total expenses"]),
			FindUniqueExplicitCurrencyOutcome(document.Pages, "Cash Advance", "cash-advance", ["less cash advance"]),
			FindUniqueExplicitCurrencyOutcome(document.Pages, "Due Employee", "due-employee", ["due employee"])
		};
		if (outcomes.All(outcome => outcome is null))
			return document;

		var fields = document.Fields.ToList();
		var warnings = document.ValidationFindings.ToList();
		var needsReview = document.NeedsReview;
		foreach (var outcome in outcomes.OfType<ExplicitCurrencyOutcome>())
		{
			// Verified fields are never matched, so they are never overwritten or flagged by this
			// step.
			var matches = fields.Select((field, index) => new { Field = field, Index = index })
				.Where(candidate => !candidate.Field.Verified && ExpenseOutcomeAlias(candidate.Field, document.Pages) == outcome.SemanticId)
				.ToList();
			// An empty field counts as consistent and is filled in. The comparison uses canonical
			// values, not raw text.
			var consistentMatchIndexes = matches
				.Where(candidate =>
					string.IsNullOrWhiteSpace(candidate.Field.Value) ||
					FieldValueInterpreter.Interpret("currency", candidate.Field.Value).CanonicalValue == outcome.CanonicalValue)
				.Select(candidate => candidate.Index)
				.ToList();
			var conflicts = matches
				.Where(candidate =>
					!string.IsNullOrWhiteSpace(candidate.Field.Value) &&
					FieldValueInterpreter.Interpret("currency", candidate.Field.Value).CanonicalValue != outcome.CanonicalValue)
				.ToList();
			foreach (var conflict in conflicts)
			{
				// A conflicting field is kept in place, with its value unchanged, but marked for
				// review with a warning status.
				fields[conflict.Index] = conflict.Field with
				{
					NeedsReview = true,
					Source = "Reader conflict with exact printed outcome",
					ValidationStatus = "warning",
					ValidationMessage = $"The printed {outcome.Name} value is {outcome.Value}; this reader value was retained in the document warning for review."
				};
			}
			var resolved = new FieldResult(
				outcome.Name,
				outcome.Value,
				outcome.Confidence,
				"Exact printed outcome label",
				false,
				outcome.PageNumber,
				outcome.EvidenceLineIndexes,
				outcome.CanonicalValue,
				"valid",
				null,
				false,
				null,
				null,
				"currency");
			// The first consistent match is replaced in place and the remaining ones are removed
			// from the back, so earlier indexes stay valid. For example, with indexes [2, 5, 7],
			// index 2 is replaced, then 7 and 5 are removed.
			if (consistentMatchIndexes.Count > 0)
			{
				fields[consistentMatchIndexes[0]] = resolved;
				for (var position = consistentMatchIndexes.Count - 1; position > 0; position--)
					fields.RemoveAt(consistentMatchIndexes[position]);
			}
			else
			{
				// With no consistent match, the outcome is inserted just before the line-items
				// field, or appended if there is none. Any conflicting fields then remain
				// alongside it.
				var lineItemsIndex = fields.FindIndex(field => field.Name.Equals("Line Items", StringComparison.OrdinalIgnoreCase) || (field.FieldKind ?? string.Empty).Equals("line-items", StringComparison.OrdinalIgnoreCase));
				if (lineItemsIndex < 0)
					fields.Add(resolved);
				else
					fields.Insert(lineItemsIndex, resolved);
			}
			// Any conflict flags the whole document and adds one finding that lists every
			// disagreeing name=value pair.
			if (conflicts.Count > 0)
			{
				needsReview = true;
				var details = string.Join(", ", conflicts.Select(conflict => conflict.Field.Name + "=" + conflict.Field.Value));
				warnings.Add(new ValidationFinding(
					"explicit-outcome-conflict",
					"warning",
					$"The printed {outcome.Name} value is {outcome.Value}, but {details} disagreed. Both readings were retained for review."));
			}
		}
		// Returns a copy of the document; the input record is not modified.
		return document with { Fields = fields, ValidationFindings = warnings, NeedsReview = needsReview };
	}

	/// <summary>
	/// Lowercases the name and turns each run of non-alphanumeric characters into one space, so
	/// "Total_Expenses:" becomes "total expenses". Generic names such as "total" map to a role only
	/// when the lines they cite support it.
	/// </summary>
	private static string? ExpenseOutcomeAlias(FieldResult field, IReadOnlyList<PageResult> pages)
	{
		var normalized = Regex.Replace(field.Name.Trim().ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
		if (normalized is "total expenses" or "expense total" or "report total")
			return "total-expenses";
		if (normalized is "cash advance" or "less cash advance")
			return "cash-advance";
		if (normalized == "due employee")
			return "due-employee";
		if (normalized is "amount due" or "balance due" or "total due" or "total")
			return CitedExplicitExpenseOutcomeRole(field, pages);
		return null;
	}

	/// <summary>
	/// Resolves a role from the lines the field cites as evidence, and only when exactly one
	/// distinct role is found among them.
	/// </summary>
	private static string? CitedExplicitExpenseOutcomeRole(FieldResult field, IReadOnlyList<PageResult> pages)
	{
		var evidenceIndexes = field.EvidenceLineIndexes;
		if (evidenceIndexes is null || evidenceIndexes.Count == 0)
			return null;
		// Taking two pages is enough to tell whether the page number is unique.
		var pagesWithNumber = pages.Where(page => page.Number == field.EvidencePageNumber).Take(2).ToList();
		if (pagesWithNumber.Count != 1)
			return null;
		var sourceLines = IndexedOcrLines(pagesWithNumber[0]).ToDictionary(line => line.Index);
		var roles = new HashSet<string>(StringComparer.Ordinal);

		// A cited line yields a role in one of three ways: it is itself an outcome label, it ends
		// in a currency amount preceded by a label, or it is a valid currency value whose
		// preceding line is a label on the same printed row.
		foreach (var evidenceIndex in evidenceIndexes.Distinct())
		{
			if (!sourceLines.TryGetValue(evidenceIndex, out var line))
				continue;

			var normalized = Regex.Replace(line.Text.Trim().ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
			if (ExplicitExpenseOutcomeRole(normalized) is { } role)
			{
				roles.Add(role);
				continue;
			}

			var trailingCurrency = TrailingCurrency(line.Text);
			if (trailingCurrency is not null &&
				ExplicitExpenseOutcomeRole(Regex.Replace(
					line.Text[..trailingCurrency.Index].Trim().ToLowerInvariant(), "[^a-z0-9]+", " ").Trim()) is { } labelRole)
			{
				roles.Add(labelRole);
				continue;
			}

			if (FieldValueInterpreter.Interpret("currency", line.Text).Status == "valid" &&
				sourceLines.TryGetValue(evidenceIndex - 1, out var previous) &&
				SamePrintedRowWhenKnown(previous, line))
			{
				var previousText = Regex.Replace(previous.Text.Trim().ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
				if (ExplicitExpenseOutcomeRole(previousText) is { } previousRole)
					roles.Add(previousRole);
			}
		}

		return roles.Count == 1 ? roles.Single() : null;
	}

	/// <summary>
	/// Accepts only the exact printed label spellings. This list is narrower than the names
	/// ExpenseOutcomeAlias accepts; for example, plain "cash advance" does not match here.
	/// </summary>
	private static string? ExplicitExpenseOutcomeRole(string normalizedLabel) => normalizedLabel switch
	{
		"total expenses" => "total-expenses",
		"less cash advance" => "cash-advance",
		"due employee" => "due-employee",
		_ => null
	};

	/// <summary>
	/// Returns null if any page number occurs more than once, since evidence is located by page
	/// number.
	/// </summary>
	private static ExplicitCurrencyOutcome? FindUniqueExplicitCurrencyOutcome(
		IReadOnlyList<PageResult> pages,
		string name,
		string semanticId,
		IReadOnlyList<string> acceptedLabels)
	{
		if (pages.GroupBy(page => page.Number).Any(group => group.Count() != 1))
			return null;

		var candidates = new List<ExplicitCurrencyOutcome>();
		// Every label occurrence is counted, even one without a readable value, so a second
		// occurrence of the label still blocks the result.
		var labelMatches = 0;
		foreach (var page in pages)
		{
			var lines = IndexedOcrLines(page);
			for (var index = 0; index < lines.Count; index++)
			{
				var label = lines[index];
				var normalizedLabel = Regex.Replace(label.Text.Trim().ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
				// When the label stands on its own line, its value must be the next line both in
				// list position and in index, and must sit on the same row.
				if (acceptedLabels.Contains(normalizedLabel))
				{
					labelMatches++;
					if (index + 1 >= lines.Count)
						continue;
					var next = lines[index + 1];
					if (next.Index != label.Index + 1 || !SamePrintedRowWhenKnown(label, next))
						continue;
					var interpretation = FieldValueInterpreter.Interpret("currency", next.Text.Trim());
					if (interpretation is { Status: "valid", CanonicalValue: not null } )
						candidates.Add(new ExplicitCurrencyOutcome(name, semanticId, next.Text.Trim(), interpretation.CanonicalValue, page.Number, [label.Index, next.Index], Math.Clamp(Math.Min(label.Confidence, next.Confidence), 0, 0.95)));
					continue;
				}

				// Otherwise the label and value may share one line. For example, "Total Expenses
				// $1,234.50" splits into the label "total expenses" and the value "$1,234.50".
				var trailingCurrency = TrailingCurrency(label.Text);
				if (trailingCurrency is null)
					continue;
				var combinedLabel = Regex.Replace(label.Text[..trailingCurrency.Index].Trim().ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
				if (!acceptedLabels.Contains(combinedLabel))
					continue;
				labelMatches++;
				var combinedValue = trailingCurrency.Value.Trim();
				var combinedInterpretation = FieldValueInterpreter.Interpret("currency", combinedValue);
				if (combinedInterpretation is { Status: "valid", CanonicalValue: not null } )
					candidates.Add(new ExplicitCurrencyOutcome(name, semanticId, combinedValue, combinedInterpretation.CanonicalValue, page.Number, [label.Index], Math.Clamp(label.Confidence, 0, 0.95)));
			}
		}
		// Requires exactly one label and exactly one valid value; anything else is treated as
		// ambiguous.
		return labelMatches == 1 && candidates.Count == 1 ? candidates[0] : null;
	}

	private static Match? TrailingCurrency(string text)
	{
		// Matches an amount at the end of the text, with optional parentheses, one of the symbols
		// $€£¥, a sign, comma-grouped or plain digits and decimals. Requiring Index > 0 means a
		// line that is only a number never counts as label plus value.
		var match = Regex.Match(text, @"(?<value>\(?\s*[$€£¥]?\s*[+-]?(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?\s*\)?)\s*$", RegexOptions.CultureInvariant);
		return match.Success && match.Index > 0 ? match : null;
	}

	private static bool SamePrintedRowWhenKnown(IndexedOcrLine label, IndexedOcrLine value)
	{
		// When none of the eight coordinates is known, as with lines split from raw text, line
		// order alone is accepted. Partial geometry is rejected.
		var coordinates = new[] { label.Left, label.Top, label.Right, label.Bottom, value.Left, value.Top, value.Right, value.Bottom };
		if (coordinates.All(coordinate => coordinate is null))
			return true;
		if (coordinates.Any(coordinate => coordinate is null))
			return false;
		var overlap = Math.Min(label.Bottom!.Value, value.Bottom!.Value) - Math.Max(label.Top!.Value, value.Top!.Value);
		var minHeight = Math.Min(label.Bottom.Value - label.Top!.Value, value.Bottom.Value - value.Top!.Value);
		// The boxes must overlap vertically by at least half the shorter height, and the value may
		// start no more than 8 units left of the label's right edge. For example, heights 20 and
		// 16 with an overlap of 10 pass, since 10 ≥ 8.
		return minHeight > 0 && overlap >= minHeight * 0.5 && value.Left!.Value >= label.Right!.Value - 8;
	}

	private static IReadOnlyList<IndexedOcrLine> IndexedOcrLines(PageResult page)
	{
		if (page.Lines.Count > 0)
			return page.Lines.Select((line, index) =>
			{
				// A line without a polygon keeps its text but has no coordinates.
				if (line.Polygon.Count == 0)
					return new IndexedOcrLine(index, line.Text, line.Confidence, null, null, null, null);
				return new IndexedOcrLine(index, line.Text, line.Confidence,
					line.Polygon.Min(point => point.X),
					line.Polygon.Min(point => point.Y),
					line.Polygon.Max(point => point.X),
					line.Polygon.Max(point => point.Y));
			}).ToList();

		if (page.Words.Count > 0)
		{
			// Keeps each word's LineIndex as the line index, so indexes can skip values. Line
			// confidence is that of the weakest word.
			return page.Words.GroupBy(word => word.LineIndex)
				.OrderBy(group => group.Key)
				.Select(group => new IndexedOcrLine(
					group.Key,
					string.Join(' ', group.OrderBy(word => word.Box.X).Select(word => word.Text)),
					group.Min(word => word.Confidence),
					group.Min(word => word.Box.X),
					group.Min(word => word.Box.Y),
					group.Max(word => word.Box.X + word.Box.Width),
					group.Max(word => word.Box.Y + word.Box.Height)))
				.ToList();
		}

		// The last fallback gives every line the page's overall OCR confidence and no geometry.
		return Regex.Split(page.Text, @"\r?\n")
			.Select((text, index) => new IndexedOcrLine(index, text, page.OcrConfidence, null, null, null, null))
			.ToList();
	}

	private static string NormalizeDiscoveredAliasValue(string value) => Regex.Replace(value.Trim(), @"\s+", " ");

	/// <summary>
	/// Builds an id that is not yet in the set and reserves it there. For example, base "total"
	/// with an empty alias gives "total-conflict", and if that is taken, "total-conflict-2",
	/// "total-conflict-3" and so on.
	/// </summary>
	private static string UniqueConflictSemanticId(string aliasId, string baseSemanticId, HashSet<string> usedSemanticIds)
	{
		var baseId = string.IsNullOrWhiteSpace(aliasId) || aliasId.Equals(baseSemanticId, StringComparison.Ordinal)
			? baseSemanticId + "-conflict"
			: baseSemanticId + "-" + aliasId;
		if (usedSemanticIds.Add(baseId))
			return baseId;
		for (var suffix = 2; ; suffix++)
		{
			var candidate = $"{baseId}-{suffix}";
			if (usedSemanticIds.Add(candidate))
				return candidate;
		}
	}

	/// <summary>
	/// Duplicates are removed using ValidationFinding's default equality, and the existing findings
	/// keep their order ahead of the additions.
	/// </summary>
	private static IReadOnlyList<ValidationFinding> MergeValidationFindings(IReadOnlyList<ValidationFinding> existing, IReadOnlyList<ValidationFinding> additions)
		=> existing.Concat(additions).Distinct().ToList();

	/// <summary>
	/// When the kinds match, only the identity is renamed and the existing validation is kept.
	/// Otherwise the value is reinterpreted under the schema kind, and a warning adds to any
	/// existing review flag without clearing it.
	/// </summary>
	private static FieldResult ProjectDiscoveredField(FieldResult value, JobFieldDefinition schemaField)
	{
		if (string.Equals(value.FieldKind?.Trim(), schemaField.Kind.Trim(), StringComparison.OrdinalIgnoreCase))
			return value with { Name = schemaField.Name, FieldId = schemaField.Id, FieldKind = schemaField.Kind };

		var interpretation = FieldValueInterpreter.Interpret(schemaField.Kind, value.Value);
		return value with
		{
			Name = schemaField.Name,
			FieldId = schemaField.Id,
			FieldKind = schemaField.Kind,
			CanonicalValue = interpretation.CanonicalValue,
			ValidationStatus = interpretation.Status,
			ValidationMessage = interpretation.Message,
			NeedsReview = value.NeedsReview || interpretation.Status == "warning"
		};
	}
}
