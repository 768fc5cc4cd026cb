/*
 * Picks which proposed field labels to add to a schema, keeping only those whose quoted evidence
 * pairs the label with its value and appears verbatim, starting at a line start, in the cited
 * example. Fields are compared by a letters-and-digits key, so each accepted label also blocks
 * later candidates with the same key.
 */
namespace ZaldaRen.SemanticReader;

public static class SchemaOutcomeEvidence
{
	public static IReadOnlyList<string> SelectAdditions(
		IReadOnlyList<string> examples,
		IEnumerable<SchemaOutcomeCandidate> candidates,
		IEnumerable<string> existingDocumentFields,
		IEnumerable<string> existingLineItemColumns)
	{
		// Keys drop punctuation, spacing and case, so "Due Date" and "due-date" collide; among
		// candidates, only the first with a given key can be accepted.
		var fields = existingDocumentFields.Concat(existingLineItemColumns).Select(FieldKey).ToHashSet(StringComparer.Ordinal);
		var sources = examples.Select(SourceLines).ToArray();
		var additions = new List<string>();
		foreach (var candidate in candidates)
		{
			// ExampleNumber is 1-based; an out-of-range number or an empty or overlong text makes
			// the candidate be skipped silently rather than raise an error.
			if (candidate.ExampleNumber < 1
				|| candidate.ExampleNumber > sources.Length
				|| string.IsNullOrWhiteSpace(candidate.Label) || candidate.Label.Length > 80
				|| string.IsNullOrWhiteSpace(candidate.Value) || candidate.Value.Length > 160
				|| string.IsNullOrWhiteSpace(candidate.EvidenceText) || candidate.EvidenceText.Length > 320)
			{
				continue;
			}
			var label = Normalize(candidate.Label);
			var value = Normalize(candidate.Value);
			var evidence = Normalize(candidate.EvidenceText);
			var field = FieldKey(label);
			if (field.Length == 0
				|| fields.Contains(field)
				|| label.Equals(value, StringComparison.OrdinalIgnoreCase)
				|| !AdjacentPair(evidence, label, value))
			{
				continue;
			}
			(var source, var starts) = sources[candidate.ExampleNumber - 1];
			// A hit counts only if it begins at a recorded line start and is not followed by a
			// token character; evidence "Total: 12" inside "Total: 12.50" fails because '.'
			// follows, so the search resumes one character further on.
			var search = source.IndexOf(evidence, StringComparison.OrdinalIgnoreCase);
			var exact = false;
			while (search >= 0)
			{
				var end = search + evidence.Length;
				if (starts.Contains(search) && (end == source.Length || !IsTokenCharacter(source[end])))
				{
					exact = true;
					break;
				}
				search = source.IndexOf(evidence, search + 1, StringComparison.OrdinalIgnoreCase);
			}
			if (!exact)
			{
				continue;
			}
			fields.Add(field);
			additions.Add(label);
		}
		return additions;
	}

	private static string Normalize(string text)
		=> System.Text.RegularExpressions.Regex.Replace(text.Trim(), @"\s+", " ");

	/// <summary>
	/// Accepts the label, then whitespace or a colon, then the value, optionally after one currency
	/// symbol: "Total: $ 12.50" with value "12.50" strips ":" and then "$" and matches.
	/// </summary>
	private static bool AdjacentPair(string evidence, string label, string value)
	{
		if (!evidence.StartsWith(label, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		var remainder = evidence[label.Length..];
		if (remainder.Length == 0 || !char.IsWhiteSpace(remainder[0]) && remainder[0] != ':')
		{
			return false;
		}
		remainder = remainder.TrimStart();
		if (remainder.StartsWith(':'))
		{
			remainder = remainder[1..].TrimStart();
		}
		if (remainder.Equals(value, StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}
		var currency = remainder.Length > 1
			&& char.GetUnicodeCategory(remainder[0]) == System.Globalization.UnicodeCategory.CurrencySymbol;
		return currency
			&& (char.IsDigit(value[0]) || value[0] is '(' or '+' or '-')
			&& remainder[1..].TrimStart().Equals(value, StringComparison.OrdinalIgnoreCase);
	}

	private static (string Source, HashSet<int> Starts) SourceLines(string text)
	{
		// Blank lines disappear and the rest join with single spaces, so evidence may run across a
		// line break; for lines "Invoice No: 5" and "Total: 12" the starts are 0 and 14.
		var lines = text.ReplaceLineEndings("\n")
			.Split('\n', StringSplitOptions.None)
			.Select(Normalize)
			.Where(line => line.Length > 0)
			.ToArray();
		var starts = new HashSet<int>();
		var position = 0;
		foreach (var line in lines)
		{
			starts.Add(position);
			position += line.Length + 1;
		}
		return (string.Join(" ", lines), starts);
	}

	private static bool IsTokenCharacter(char value)
		=> char.IsLetterOrDigit(value) || value is ',' or '-' or '.' or '/' or '_';

	private static string FieldKey(string text)
		=> new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}
