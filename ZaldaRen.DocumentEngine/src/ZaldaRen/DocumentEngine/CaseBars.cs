using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

sealed record CaseBars(double Speak, double Lead, double DropBelow)
{
	/// <summary>
	/// Speak 2.0 lies above any candidate bar tried, so Silent never takes an alternative and never
	/// drops.
	/// </summary>
	public static readonly CaseBars Silent = new(2.0, 0.0, 0.0);
	const int NeededPay = 8;
	const double Never = 2.0;

	/// <summary>
	/// Load must read the three values in this same order.
	/// </summary>
	public void Save(BinaryWriter writer) { writer.Write(Speak); writer.Write(Lead); writer.Write(DropBelow); }
	public static CaseBars Load(BinaryReader reader) => new(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());

	/// Reward per group held in agreement, the check from which a group agrees
	/// without. The safe leaves the check nothing sign can be set from. One
	/// function, the measurement's and the document's.
	internal static double secure(bool right, bool blank) => right ? 1.0 : blank ? 0.0 : -4.0;

	/// One pair's anchor and where its point lie: the one they agree on, the one it
	/// is selected from, whether holding them agrees at all, the similarity of the
	/// two, and whether that agreement is right.
	static (bool, double, bool, double, bool) AnchorAndNearest(
		IGrouping<int, (int Forms, string Body, bool Lead, double Anchor)> group,
		IReadOnlyList<string>? reads,
		IReadOnlyList<string> answers,
		Func<string, string, bool> same)
	{
		string read = (reads?[group.Key] ?? "").Trim();
		double anchored = group.Where(item => item.Body == read).Select(item => item.Anchor).DefaultIfEmpty(0).Max();
		var nearest = group.Where(item => item.Body != read).OrderByDescending(item => item.Anchor).FirstOrDefault();
		bool spoke = read.Length > 0;
		bool right = spoke ? answers[group.Key].Length > 0 && same(read, answers[group.Key]) : answers[group.Key].Length == 0;
		// With no alternative in the group, Nearest is 0 and Drop false, so that group never gets
		// an alternative.
		return (spoke, anchored, right, nearest.Body == null ? 0 : nearest.Anchor, nearest.Body != null && nearest.Lead);
	}

	public static CaseBars Set(
		List<(int Forms, string Body, bool Lead, double Anchor)> scored,
		IReadOnlyList<string> answers,
		IReadOnlyList<string> reads,
		Func<string, string, bool> same)
	{
		var summaries = scored.GroupBy(item => item.Forms).Select(group => AnchorAndNearest(group, reads, answers, same)).ToList();
		// Baseline with no alternative taken: each group scores +1 when right, 0 when silent and
		// correctly blank, -4 when wrong.
		double promised = summaries.Sum(item => secure(item.Item3, !item.Item1));
		double bar = 0.5, lead = 0.1, best = double.MinValue;
		foreach (double margin in new[] { 0.0, 0.05, 0.1, 0.2, 0.3, 0.5 })
		{
			// Steps of 0.03 from 0.1 give candidate bars 0.1, 0.13, up to 0.97.
			for (double candidate = 0.1; candidate < 0.99; candidate += 0.03)
			{
				double score = summaries.Sum(item =>
					item.Item4 >= candidate && item.Item4 >= item.Item2 + margin
						? secure(item.Item5, false)
						: secure(item.Item3, !item.Item1));
				if (score > best) { best = score; bar = candidate; lead = margin; }
			}
		}
		// Keeping an alternative only pays if it beats never keeping one by at least NeededPay;
		// otherwise Speak becomes Never (2.0), which no similarity can reach, and the drop search
		// scores against the baseline.
		if (best < promised + NeededPay) { bar = Never; best = promised; }

		// Whether the voice's reading is corroborated by one as much like it but said
		// by another prompt's answer, and so is not the deliberation understanding
		// but its confabulation.
		bool endorsed((bool Spoke, double Anchor, bool Right, double Nearest, bool Drop) item) =>
			item.Nearest >= bar && item.Nearest >= item.Anchor + lead;

		double drop = 0, dropped = best;
		for (double candidate = 0.02; candidate < 0.5; candidate += 0.02)
		{
			var falling = summaries.Where(item => item.Item1 && item.Item2 < candidate && !endorsed(item)).ToList();
			// A drop bar is tried only when the answers it would silence are at least two wrong
			// for each right one, since each wrong costs 4 and each right gains only 1.
			if (falling.Count == 0 || falling.Count(item => !item.Item3) < 2 * falling.Count(item => item.Item3)) continue;
			// Dropping an answer scores 0 in place of its +1 or -4.
			double score = summaries.Sum(item => endorsed(item) ? secure(item.Item5, false) : item.Item1 && item.Item2 < candidate ? 0 : secure(item.Item3, !item.Item1));
			if (score > dropped) { dropped = score; drop = candidate; }
		}
		return new CaseBars(bar, lead, drop);
	}
}
