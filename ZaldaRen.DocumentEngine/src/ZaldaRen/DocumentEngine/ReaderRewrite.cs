using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Learned rewrites of the reader's answer: dates through a learned date reading, names through a learned
/// <see cref="NameMap"/>, and — when the question offers a list — the entry the sender's identifiers name.
/// <para>
/// With a list, a rewrite is <b>entry-validated</b>: an answer already naming an entry stands, a proposal survives
/// only if it names an entry, and unless exactly one proposal survives the reader's own answer stands.
/// </para>
/// </summary>
internal sealed record ReaderRewrite(IReadOnlyList<NameMapEntry> Names, DateReadingSpec Dates, IdentityReadSpec Identity, IReadOnlyList<string> Entries)
{
    /// <summary>
    /// The learned rewrites: <see cref="NameMap"/> and <see cref="DateReading"/> over train where the kind applies,
    /// and — when choices open the question — <see cref="IdentityRead"/> with the ordered list of its answers.
    /// </summary>
    internal static ReaderRewrite Learn(IReadOnlyList<SearchExample> train, IReadOnlyList<string> readings, string kind, bool choiceList)
    {
        var names = NameMap.Applies(kind) ? NameMap.Learn(train, readings) : null;
        var dates = DateReading.Applies(kind) ? DateReading.Learn(train, readings) : null;
        var identity = choiceList ? IdentityRead.Learn(train, kind) : null;
        // Entries are trimmed, non-empty, distinct and ordinal-sorted, which the binary search
        // below requires.
        var entries = choiceList && NameMap.Applies(kind)
            ? train.Select(example => example.Answer.Trim()).Where(answer => answer.Length > 0).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList()
            : null;
        // Null when no rewrite applies, so callers must treat a null result as no rewriting.
        return names is null && dates is null && identity is null ? null : new ReaderRewrite(names, dates, identity, entries);
    }

    internal string Apply(string value, IReadOnlyList<PageResult> pages, string kind)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return value;
        }

        if (Dates is not null && DateReading.Applies(kind))
        {
            var redrawn = DateReading.Apply(Dates, trimmed, pages, log: null);
            // A date rewrite replaces the answer only when it is confirmed; dates never fall
            // through to name handling.
            return redrawn is not null && DateReading.Confirmed(redrawn) is not null ? redrawn : value;
        }

        if (!NameMap.Applies(kind))
        {
            return value;
        }

        var entries = Entries;
        // Entries is non-null wherever this is called, since every call sits inside the entries
        // check.
        bool IsEntry(string candidate) => candidate is { Length: > 0 } && entries!.BinarySearch(candidate);
        if (entries is not null)
        {
            // An answer already naming an entry needs no proposal to survive.
            if (IsEntry(value.Trim()))
            {
                return value;
            }

            var survivors = new HashSet<string>(StringComparer.Ordinal);
            if (Names is not null)
            {
                var named = NameMap.Apply(Names, value.Trim(), null, kind);
                // An unchanged name is not a proposal, and a changed one counts only if it is
                // itself an entry.
                if (named != value.Trim() && IsEntry(named))
                {
                    survivors.Add(named);
                }
            }

            if (Identity is not null && pages.Count > 0)
            {
                var read = IdentityRead.Execute(Identity, pages, null);
                if (read is not null && IsEntry(read))
                {
                    survivors.Add(read);
                }
            }

            // Zero survivors or two disagreeing ones leave the reader's answer untouched; agreeing
            // proposals collapse into one in the set.
            return survivors.Count == 1 ? survivors.First() : value;
        }

        // Without a list, the name map applies unvalidated.
        return Names is not null ? NameMap.Apply(Names, value.Trim(), null, kind) : value;
    }

    internal string Describe() => string.Join(", ", new[]
    {
        Names is null ? null : $"names through a map of {Names.Count}",
        Dates is null ? null : DateReading.Describe(Dates),
        Identity is null ? null : "the list entry the sender's identifiers name"
    }.OfType<string>());
}

internal static class ReaderRewriteListing
{
    /// <summary>Ordinal binary search over the list, which is loaded ordered.</summary>
    internal static bool BinarySearch(this IReadOnlyList<string> sorted, string value)
    {
        var low = 0;
        var high = sorted.Count - 1;
        while (low <= high)
        {
            // Counts stay far below int.MaxValue, so the sum cannot overflow here.
            var middle = (low + high) / 2;
            // Ordinal comparison must match the ordinal sort used when the list was built, or
            // lookups miss.
            var comparison = string.CompareOrdinal(sorted[middle], value);
            if (comparison == 0)
            {
                return true;
            }

            if (comparison < 0)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return false;
    }
}
