/*
 * Sizes what one read of a document may carry. Token costs are estimated at the densest rate, and
 * scalar, evidence and table selectors pick page indexes within a token budget, each returning a
 * PageSelection with a completeness flag and a reason. SelectScalarWindows builds on the first
 * scalar or evidence selection, cutting the leftover pages into further windows and ranking them.
 * SplitIntoRegions breaks over-long text into overlapping line regions, and DescribePages renders
 * page numbers for messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// How much of a document one read may carry: the token estimate of a text, the pages
/// a scalar or table read is handed within a token budget, the further windows of
/// pages after the first, and the overlapping regions a long text is split into.
/// </summary>
internal static class ExtractionBudget
{
	/// <summary>
	/// Two characters per token is the densest rate assumed, so every estimate built on it is an
	/// upper bound.
	/// </summary>
	internal const double DensestCharactersPerToken = 2d;
	internal const int MaxTablePages = 3;
	internal const int MaxScalarPages = 4;
	internal const int TableBearingMinimumAmountLines = 3;
	/// <summary>
	/// A neighbouring page joins a table run when it has at least this share of the seed page's
	/// amount lines, and never fewer than TableBearingMinimumAmountLines.
	/// </summary>
	private const double RunContinuationFraction = 0.25;
	/// <summary>
	/// The largest score penalty a table run can take for starting late: a run starting at the last
	/// page loses nearly 15 percent.
	/// </summary>
	private const double PositionPrior = 0.15;
	internal const int RegionOverlapLines = 4;
	internal const int MaxFieldReadPages = 100;

	/// <summary>The most tokens a text can cost, at the densest characters per token.</summary>
	internal static int CeilingTokens(string text)
	{
		// Null and empty text cost nothing, which also keeps SplitIntoRegions from splitting them.
		if (string.IsNullOrEmpty(text))
		{
			return 0;
		}
		// For example, a 5-character text costs Ceiling(2.5) = 3 tokens.
		return (int)Math.Ceiling(text.Length / DensestCharactersPerToken);
	}

	/// <summary>Head and tail pages, alternating, within the token budget; pages to avoid
	/// are left out first when some remain.</summary>
	internal static PageSelection SelectScalarPages(IReadOnlyList<int> pageTokens, int tokenBudget, int perPageOverheadTokens, IReadOnlySet<int> avoid = null)
	{
		// Avoided pages are dropped only when some pages would remain. With every page avoided,
		// the normal head and tail pass below runs over all pages.
		if (avoid != null && avoid.Count > 0 && avoid.Count < pageTokens.Count)
		{
			List<int> keep = Enumerable.Range(0, pageTokens.Count).Where(index => !avoid.Contains(index)).ToList();
			// The recursion passes null for avoid, so it runs the head and tail pass once over the
			// kept pages, which are renumbered from zero.
			PageSelection kept = SelectScalarPages(keep.Select(index => pageTokens[index]).ToList(), tokenBudget, perPageOverheadTokens, null);
			// Positions in the kept list are mapped back to original page indexes. This branch
			// always reports incomplete, even when every kept page fit.
			return new PageSelection([.. kept.Indexes.Select(index => keep[index])], false, kept.Reason + "; pages of prose left out");
		}
		if (pageTokens.Count == 0)
		{
			return new PageSelection(Array.Empty<int>(), true, "the document has no pages");
		}
		var selected = new SortedSet<int>();
		int used = 0;
		int head = 0;
		int tail = pageTokens.Count - 1;
		bool fromHead = true;
		// With 6 pages that all fit, the pick order is 0, 5, 1, 4, after which the four-page cap
		// stops it.
		while (selected.Count < MaxScalarPages && head <= tail)
		{
			int index = fromHead ? head : tail;
			int cost = pageTokens[index] + perPageOverheadTokens;
			// The first page is taken even when it alone exceeds the budget, so a non-empty
			// document never yields an empty selection. The first later page that overflows ends
			// the whole pass.
			if (selected.Count > 0 && used + cost > tokenBudget)
			{
				break;
			}
			selected.Add(index);
			used += cost;
			if (fromHead)
			{
				head++;
			}
			else
			{
				tail--;
			}
			fromHead = !fromHead;
		}
		bool complete = selected.Count == pageTokens.Count;
		return new PageSelection([.. selected], complete, complete ? "every page fits" : $"head and tail pages within {tokenBudget} tokens");
	}

	/// <summary>The pages printing the job's learned field evidence first, then the ask
	/// order's head and tail, within the token budget.</summary>
	internal static PageSelection SelectEvidencePages(IReadOnlyList<int> pageTokens, int tokenBudget, int perPageOverheadTokens, IReadOnlyList<int> evidence, IReadOnlySet<int> avoid = null)
	{
		if (pageTokens.Count == 0)
		{
			return new PageSelection(Array.Empty<int>(), true, "the document has no pages");
		}
		// Pages are tried in the order FieldPageEvidence.AskOrder returns for this evidence and
		// avoid set.
		IReadOnlyList<int> order = FieldPageEvidence.AskOrder(pageTokens.Count, evidence, avoid);
		var selected = new SortedSet<int>();
		int used = 0;
		foreach (int index in order)
		{
			if (selected.Count >= MaxScalarPages)
			{
				break;
			}
			int cost = pageTokens[index] + perPageOverheadTokens;
			// Unlike the head and tail pass, a page that does not fit is skipped and later,
			// cheaper pages are still tried. The first page in the order is always taken.
			if (selected.Count <= 0 || used + cost <= tokenBudget)
			{
				selected.Add(index);
				used += cost;
			}
		}
		bool complete = selected.Count == pageTokens.Count;
		return new PageSelection([.. selected], complete, complete ? "every page fits" : $"pages printing this job's learned field evidence, then head and tail, within {tokenBudget} tokens");
	}

	/// <summary>The first selection, then further windows of the pages it left out - likely
	/// pages first, windows made only of avoided pages last - up to the page budget.</summary>
	internal static IReadOnlyList<PageSelection> SelectScalarWindows(IReadOnlyList<int> pageTokens, int tokenBudget, int perPageOverheadTokens, IReadOnlySet<int> avoid = null, IReadOnlySet<int> likely = null, int pageBudget = MaxFieldReadPages, IReadOnlyList<int> evidence = null)
	{
		bool hasEvidence = evidence != null && evidence.Count > 0;
		PageSelection first = hasEvidence
			? SelectEvidencePages(pageTokens, tokenBudget, perPageOverheadTokens, evidence, avoid)
			: SelectScalarPages(pageTokens, tokenBudget, perPageOverheadTokens, avoid);
		if (hasEvidence)
		{
			// Evidence pages count as likely pages, so windows holding them are read first.
			likely = new HashSet<int>((likely ?? new HashSet<int>()).Concat(evidence));
		}
		if (first.Indexes.Count >= pageTokens.Count)
		{
			return [first];
		}
		HashSet<int> taken = first.Indexes.ToHashSet();
		var windows = new List<List<int>>();
		List<int> window = null;
		int windowTokens = 0;
		// Untaken pages are cut into windows of contiguous indexes. A taken page ends the current
		// window, and a window also closes at four pages or when the next page would pass the
		// token budget.
		for (int index = 0; index < pageTokens.Count; index++)
		{
			if (taken.Contains(index))
			{
				window = null;
				continue;
			}
			int cost = pageTokens[index] + perPageOverheadTokens;
			// A single page that alone exceeds the budget still gets a window of its own.
			if (window == null || window.Count >= MaxScalarPages || windowTokens + cost > tokenBudget)
			{
				window = new List<int>();
				windows.Add(window);
				windowTokens = 0;
			}
			window.Add(index);
			windowTokens += cost;
		}
		// Rank 0 holds windows with any likely page, rank 1 the rest, and rank 2 windows made only
		// of avoided pages. OrderBy is stable, so windows keep document order within a rank.
		List<List<int>> ordered = windows.OrderBy(run =>
		{
			if (likely != null && likely.Count > 0 && run.Any(likely.Contains))
			{
				return 0;
			}
			return avoid != null && avoid.Count > 0 && run.All(avoid.Contains) ? 2 : 1;
		}).ToList();
		var selections = new List<PageSelection> { first };
		// Pages in the first selection count against pageBudget, so if it already meets the budget
		// only the first selection is returned.
		int pagesRead = first.Indexes.Count;
		foreach (List<int> candidate in ordered)
		{
			if (pagesRead >= pageBudget)
			{
				break;
			}
			// The last window admitted is cut to whatever remains of the page budget.
			List<int> pages = candidate.Take(pageBudget - pagesRead).ToList();
			selections.Add(new PageSelection(pages, false, "a further window of pages"));
			pagesRead += pages.Count;
		}
		return selections;
	}

	/// <summary>The run of pages carrying the table: the best-scoring run of amount-shaped
	/// pages, earlier runs preferred; the first pages when no page carries a table.</summary>
	internal static PageSelection SelectTablePages(IReadOnlyList<int> amountShapedLines, IReadOnlyList<bool> carriesContinuationMarker, IReadOnlyList<int> pageTokens, int tokenBudget, int perPageOverheadTokens)
	{
		bool Continues(int index, int threshold)
		{
			return amountShapedLines[index] >= threshold || (carriesContinuationMarker[index] && amountShapedLines[index] >= 1);
		}

		int pageCount = pageTokens.Count;
		if (pageCount == 0)
		{
			return new PageSelection(Array.Empty<int>(), true, "the document has no pages");
		}
		(int Start, int Length, double Score) best = (-1, 0, double.MinValue);
		for (int page = 0; page < pageCount; page++)
		{
			// Only pages with at least three amount-shaped lines seed a run.
			if (amountShapedLines[page] < TableBearingMinimumAmountLines)
			{
				continue;
			}
			// A seed page with 20 amount lines gives a threshold of Max(3, 5) = 5.
			int threshold = Math.Max(TableBearingMinimumAmountLines, (int)(amountShapedLines[page] * RunContinuationFraction));
			int start = page;
			// The run extends both ways over pages that meet the threshold, or that carry a
			// continuation marker and have at least one amount line.
			while (start > 0 && Continues(start - 1, threshold))
			{
				start--;
			}
			int end = page;
			while (end < pageCount - 1 && Continues(end + 1, threshold))
			{
				end++;
			}
			int lines = 0;
			for (int index = start; index <= end; index++)
			{
				lines += amountShapedLines[index];
			}
			// For example, a 40-line run starting at page 5 of 10 scores 40 × (1 − 0.15 × 5 / 10)
			// = 37.
			double score = lines * (1d - PositionPrior * start / Math.Max(1, pageCount));
			// The comparison is strict, so on a tied score the earlier seed's run is kept.
			if (score > best.Score)
			{
				best = (start, end - start + 1, score);
			}
		}
		if (best.Start < 0)
		{
			// With no table-bearing page, up to the first three pages are read, as many as fit the
			// budget.
			IReadOnlyList<int> firstPages = FitContiguous(0, Math.Min(MaxTablePages, pageCount), pageTokens, tokenBudget, perPageOverheadTokens, true);
			return new PageSelection(firstPages, firstPages.Count == pageCount, "no page carries table-shaped amounts; the first pages were read");
		}
		// The chosen run is returned whole. Neither the token budget nor MaxTablePages is applied
		// to it.
		IReadOnlyList<int> run = [.. Enumerable.Range(best.Start, best.Length)];
		bool complete = run.Count == pageCount;
		return new PageSelection(run, complete, complete ? "every page fits" : "the pages carrying the table");
	}

	private static IReadOnlyList<int> FitContiguous(int start, int length, IReadOnlyList<int> pageTokens, int tokenBudget, int perPageOverheadTokens, bool forward)
	{
		var pages = new List<int>();
		int used = 0;
		for (int step = 0; step < length; step++)
		{
			// When forward is false, pages are walked back from start. Either way the walk stops
			// at the document's edge or at the first page that would pass the budget, and the
			// first page is always kept.
			int index = forward ? start + step : start - step;
			if (index < 0 || index >= pageTokens.Count)
			{
				break;
			}
			int cost = pageTokens[index] + perPageOverheadTokens;
			if (pages.Count > 0 && used + cost > tokenBudget)
			{
				break;
			}
			pages.Add(index);
			used += cost;
		}
		pages.Sort();
		return pages;
	}

	/// <summary>The text whole when it fits the budget, else regions of whole lines, each
	/// region starting with the last lines of the one before.</summary>
	internal static IReadOnlyList<string> SplitIntoRegions(string text, int tokenBudget)
	{
		if (string.IsNullOrEmpty(text) || CeilingTokens(text) <= tokenBudget)
		{
			return [text];
		}
		string[] lines = text.Split('\n', StringSplitOptions.None);
		// The budget becomes a character limit at two characters per token, for example 10 tokens
		// gives 20 characters, and is never below 1.
		int maxCharacters = Math.Max(1, (int)(tokenBudget * DensestCharactersPerToken));
		var regions = new List<string>();
		var current = new List<string>();
		int characters = 0;
		foreach (string line in lines)
		{
			// Each line is charged one extra character for the newline that rejoins it.
			int cost = line.Length + 1;
			if (current.Count > 0 && characters + cost > maxCharacters)
			{
				regions.Add(string.Join("\n", current));
				// The closed region's last four lines start the next region, so text near a
				// boundary appears in both. A single line longer than the limit still makes up a
				// region of its own.
				current = (current.Count <= RegionOverlapLines ? current : current.GetRange(current.Count - RegionOverlapLines, RegionOverlapLines)).ToList();
				characters = current.Sum(item => item.Length + 1);
			}
			current.Add(line);
			characters += cost;
		}
		if (current.Count > 0)
		{
			regions.Add(string.Join("\n", current));
		}
		return regions;
	}

	/// <summary>Page numbers as ranges: "1-3, 5", or "none".</summary>
	internal static string DescribePages(IReadOnlyList<int> pageNumbers)
	{
		if (pageNumbers.Count == 0)
		{
			return "none";
		}
		// Duplicates are merged and the numbers sorted, so [5, 1, 2, 3, 2] reads "1-3, 5".
		List<int> ordered = pageNumbers.Distinct().OrderBy(number => number).ToList();
		var ranges = new List<string>();
		int start = ordered[0];
		int end = ordered[0];
		foreach (int number in ordered.Skip(1))
		{
			if (number == end + 1)
			{
				end = number;
				continue;
			}
			ranges.Add(start == end ? $"{start}" : $"{start}-{end}");
			start = number;
			end = number;
		}
		ranges.Add(start == end ? $"{start}" : $"{start}-{end}");
		return string.Join(", ", ranges);
	}

	/// <summary>
	/// Indexes are zero-based page positions. IsComplete is true only when every page of the
	/// document was selected.
	/// </summary>
	internal sealed record PageSelection(IReadOnlyList<int> Indexes, bool IsComplete, string Reason);
}
