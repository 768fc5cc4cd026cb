/*
 * Turns OCR lines, or typed terms, into a sorted list of sender keys, each a kind prefix
 * ("domain:", "phone:", "tax:", "account:", "box:", "address:") followed by a normalized value.
 * Of(pages) merges the keys of the first and last page, and Of(page) caches one list per
 * PageResult object. OfLines runs every pattern over every line, while OfTerms matches each whole
 * term against anchored patterns. All values pass through Add, which drops empty ones, and domains
 * are normalized by Domain first.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The hard evidence a page of OCR text carries about its sender: an email domain, a physical
/// address, a phone number, a tax ID, an account number, a P.O. box.
/// </summary>
internal static partial class SenderIdentity
{
    /// <summary>
    /// Only these top-level domains are accepted, so a domain ending in any other is never turned
    /// into a key.
    /// </summary>
    private const string Tld = @"(?:com|net|org|biz|info|us|co|io|ca|edu|gov)";

    /// <summary>
    /// Keyed on the PageResult instance and released with it; a different object with the same
    /// lines is computed again.
    /// </summary>
    private static readonly ConditionalWeakTable<PageResult, IReadOnlyList<string>> Cache = new();

    /// <summary>
    /// Both the first page and the last page, deduplicated.
    /// </summary>
    internal static IReadOnlyList<string> Of(IReadOnlyList<PageResult> pages)
    {
        if (pages.Count == 0) return Array.Empty<string>();
        // One page is both first and last, so its list is returned as is.
        if (pages.Count == 1) return Of(pages[0]);

        // The first page's keys come first, then keys found only on the last page; the combined
        // list is not sorted again.
        return [.. Of(pages[0]).Concat(Of(pages[^1])).Distinct(StringComparer.Ordinal)];
    }

    internal static IReadOnlyList<string> Of(PageResult page) => Cache.GetValue(page, item =>
        OfLines([.. item.Lines.Select(line => line.Text)]));

    internal static IReadOnlyList<string> OfLines(IReadOnlyList<string> lines)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];

            foreach (Match m in Email().Matches(line))
            {
                Add(keys, "domain:", Domain(m.Groups["domain"].Value));
            }

            foreach (Match m in Web().Matches(line))
            {
                Add(keys, "domain:", Domain(m.Groups["domain"].Value));
            }

            foreach (Match m in Phone().Matches(line))
            {
                // Only the ten digits are kept, so "+1 (312) 555-0199" becomes "phone:3125550199".
                Add(keys, "phone:", m.Groups["a"].Value + m.Groups["b"].Value + m.Groups["c"].Value);
            }

            foreach (Match m in TaxId().Matches(line))
            {
                // "12-3456789" becomes "tax:123456789".
                Add(keys, "tax:", m.Groups["id"].Value.Replace("-", ""));
            }

            foreach (Match m in Account().Matches(line))
            {
                // A real account identifier always contains a digit.
                if (m.Groups["id"].Value.Any(char.IsDigit))
                {
                    // "Acct: ab-1234" becomes "account:AB1234".
                    Add(keys, "account:", m.Groups["id"].Value.ToUpperInvariant().Replace("-", ""));
                }
            }

            // An address is a street line and a city-state-ZIP line, which may be up to two
            // lines below it.
            var zip = Enumerable.Range(i, Math.Min(3, lines.Count - i))
                .Select(at => Zip().Match(lines[at]))
                .FirstOrDefault(found => found.Success);

            // The box and street are looked for only when a ZIP is found on this line or within
            // the next two, and the nearest one is used.
            if (zip is not null)
            {
                foreach (Match m in Box().Matches(line))
                {
                    Add(keys, "box:", m.Groups["box"].Value + "|" + zip.Groups["zip"].Value);
                }

                var street = Street().Match(line);

                if (street is { Success: true })
                {
                    // Only the first word after the house number is kept, so "12 Main Street"
                    // above "Springfield IL 62701" becomes "address:12|MAIN|62701".
                    Add(keys, "address:", street.Groups["number"].Value + "|" + street.Groups["name"].Value.ToUpperInvariant() + "|" + zip.Groups["zip"].Value);
                }
            }
        }

        // Ordinal sorting makes the same evidence give the same list, whatever order the lines
        // were in.
        return [.. keys.Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// The same keys, computed from typed terms rather than text OCR read.
    /// </summary>
    internal static IReadOnlyList<string> OfTerms(IEnumerable<string> terms)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var term in terms)
        {
            // Each term gives at most one key, tried as a domain, then a phone, then a tax ID.
            // TermDomain has no IgnoreCase, so a term with capital letters is not taken as a
            // domain.
            if (TermDomain().Match(term) is { Success: true } word)
            {
                Add(keys, "domain:", Domain(word.Groups["domain"].Value));
            }
            else if (TermPhone().Match(term) is { Success: true } phone)
            {
                Add(keys, "phone:", phone.Groups["a"].Value + phone.Groups["b"].Value + phone.Groups["c"].Value);
            }
            else if (TaxId().Match(term) is { Success: true } tax && tax.Length == term.Length)
            {
                Add(keys, "tax:", tax.Groups["id"].Value.Replace("-", ""));
            }
        }

        return [.. keys.Order(StringComparer.Ordinal)];
    }

    private static void Add(HashSet<string> keys, string kind, string value)
    {
        if (value.Length > 0)
        {
            keys.Add(kind + value);
        }
    }

    private static string Domain(string value)
    {
        var domain = value.Trim('.').ToLowerInvariant();
        return domain.StartsWith("www.", StringComparison.Ordinal) ? domain[4..] : domain;
    }

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@(?<domain>[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\." + Tld + @")\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    /// <summary>
    /// The lookbehind stops a match from starting inside a word or right after "@", so an email's
    /// domain is not matched again here.
    /// </summary>
    [GeneratedRegex(@"(?<![@A-Za-z0-9.-])(?:https?://)?(?<domain>(?:www\.)?[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\." + Tld + @")(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Web();

    /// <summary>
    /// The area code must start with 2 to 9, and an optional leading "+1" is skipped.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?:\+?1[\s.-]?)?\(?(?<a>[2-9]\d{2})\)?[\s.-]{0,2}(?<b>\d{3})[\s.-](?<c>\d{4})(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex Phone();

    [GeneratedRegex(@"(?<![\d-])(?<id>\d{2}-\d{7})(?![\d-])", RegexOptions.CultureInvariant)]
    private static partial Regex TaxId();

    [GeneratedRegex(@"\b(?:acct|account|customer|cust)\.?\s*(?:no|number|num|#|id)?\.?\s*[:#]?\s*(?<id>[A-Za-z0-9][A-Za-z0-9-]{3,19})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Account();

    /// <summary>
    /// A bare "BOX" followed by 2 to 7 digits also counts.
    /// </summary>
    [GeneratedRegex(@"\b(?:P\.?\s?O\.?\s*BOX|POST\s+OFFICE\s+BOX|LOCK\s?BOX|BOX)\s*#?\s*(?<box>\d{2,7})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Box();

    /// <summary>
    /// Anchored at the line start, with a street-type word required later on the line.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<number>\d{1,6})\s+(?<name>[A-Za-z0-9]+)\b.*\b(?:st|street|ave|avenue|rd|road|blvd|boulevard|dr|drive|way|ln|lane|pkwy|parkway|hwy|highway|ct|court|pl|place|cir|circle|ter|terrace)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Street();

    /// <summary>
    /// Case-sensitive: the state must be two capital letters before the five-digit ZIP, and any
    /// "-1234" extension is dropped.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{2}\s+(?<zip>\d{5})(?:-\d{4})?\b", RegexOptions.CultureInvariant)]
    private static partial Regex Zip();

    [GeneratedRegex(@"^(?:www\.)?(?<domain>[a-z0-9-]+(?:\.[a-z0-9-]+)*\." + Tld + @")$", RegexOptions.CultureInvariant)]
    private static partial Regex TermDomain();

    [GeneratedRegex(@"^(?:1[.-])?(?<a>[2-9]\d{2})[.-](?<b>\d{3})[.-](?<c>\d{4})$", RegexOptions.CultureInvariant)]
    private static partial Regex TermPhone();
}
