using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One document's answer to "who sent this, and who is it going to". Either name may be null.
/// </summary>
internal sealed record DocumentParties(string? Sender, string? Recipient);

/// <summary>
/// One document of a layout: its id and the text of its first page.
/// </summary>
internal sealed record LayoutNameSample(string DocumentId, string FirstPageText);

/// <summary>One unnamed layout: the model sees a few documents of it, not all of them.</summary>
internal sealed record UnnamedLayout(string LayoutId, string Anchor, string DocumentType, int Documents, IReadOnlyList<LayoutNameSample> Samples);

/// <summary>
/// What the store hands the namer: the layouts that are still unnamed, the user's own
/// organization as chosen in an earlier round (null when none was), and the names already
/// given.
/// </summary>
internal sealed record LayoutNamingRound(
    IReadOnlyList<UnnamedLayout> Layouts,
    string? OwnOrganization,
    IReadOnlyList<(string Organization, string Name)> Existing);

/// <summary>
/// Names the layouts the analysis job grouped. For a few documents of each layout a local
/// model is asked who sent it and who it is going to. A layout whose documents all name the
/// same sender, printed on their first page, is named after that sender unless it is the
/// user's own organization; any other layout is named by its document type.
/// </summary>
internal static class LayoutNamer
{
    /// <summary>Returned by <see cref="NameNewLayoutsAsync"/> when it stopped to let newer work run.</summary>
    internal const int Yielded = -1;

    /// <summary>Document names go into the user's file list, so keep them shorter than a sentence.</summary>
    private const int MaximumDocumentNameLength = 80;

    private static readonly HashSet<string> LegalWords = new(StringComparer.Ordinal)
    {
        "llc",
        "inc",
        "co",
        "corp",
        "corporation",
        "company",
        "ltd",
        "limited",
        "the",
        "l",
        "p",
        "lp",
        "llp",
        "plc",
    };

    /// <summary>
    /// Runs of anything but letters, digits and &amp; split words, so "AT&amp;T" stays one word.
    /// </summary>
    private static readonly Regex NonWord = new(@"[^\p{L}\p{N}&]+", RegexOptions.Compiled);

    /// <summary>
    /// A first page that says the document goes on: a continuation banner near "page" or
    /// "sheet", or "Page 1 of" a count of two or more.
    /// </summary>
    private static readonly Regex Continues = new(
        @"\b(continue[sd]?|continuation)\b[^\n]{0,40}\b(page|sheet)\b|\bpage\s+1\s+of\s+(?:[2-9]|[1-9]\d+)(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The answer for a document whose first page has no text to ask about.
    /// </summary>
    internal static readonly DocumentParties NoParties = new(null, null);

    /// <summary>
    /// Works out the user's own organization from the answers: every printed sender and
    /// recipient is counted by organization, and the one named most often leads, recipients
    /// breaking ties.
    ///
    /// <para>Null when fewer than two organizations are named, when the leader is named fewer
    /// than twice, or when it ties the runner-up on both counts.</para>
    /// </summary>
    internal static string? OwnOrganization(IEnumerable<DocumentParties> answers)
    {
        var first = new List<(string Organization, int Layouts, int Layers)>();

        foreach (var answer in answers)
        {
            var printed = new List<(string Text, bool IsRecipient)>();
            var sender = Usable(answer.Sender);
            if (sender != null)
                printed.Add((sender, false));
            var recipient = Usable(answer.Recipient);
            // A recipient that matches this answer's own sender is not counted again, so a
            // document sent to the sender's own organization adds one mention, not two.
            if (recipient != null && !SameOrganization(recipient, answer.Sender))
                printed.Add((recipient, true));

            foreach (var (name, isRecipient) in printed)
            {
                // Matching is fuzzy, so an entry is found by SameOrganization rather than by key,
                // and a name joins the first entry it matches.
                var i = first.FindIndex(entry => SameOrganization(entry.Organization, name));
                if (i < 0)
                {
                    first.Add((name, 1, isRecipient ? 1 : 0));
                }
                else
                {
                    // The first spelling seen stays as the organization's text; later spellings
                    // that match it only raise the counts.
                    first[i] = (first[i].Organization, first[i].Layouts + 1, first[i].Layers + (isRecipient ? 1 : 0));
                }
            }
        }

        if (first.Count < 2)
            return null;

        var ranked = first.OrderByDescending(entry => entry.Layouts).ThenByDescending(entry => entry.Layers).ToList();
        var leader = ranked[0];
        var runnerUp = ranked[1];
        if (leader.Layouts < 2)
            return null;
        // The leader loses only when it is no better on both counts; leading on either mentions or
        // recipient mentions is enough. For example, leader (3, 1) against runner-up (3, 2) cannot
        // happen after the sort, but (3, 0) against (3, 0) returns null.
        return leader.Layouts <= runnerUp.Layouts && leader.Layers <= runnerUp.Layers
            ? null
            : leader.Organization;
    }

    /// <summary>
    /// Builds a name for every layout that has one to build. A layout whose samples all print
    /// the same sender is named after it, or after its document type when that sender is the
    /// user's own organization, and is skipped when the own organization is unknown. Any other
    /// layout is named by its document type.
    ///
    /// <para>Names are kept unique per document type, against the existing names as well, by
    /// a "design n" suffix.</para>
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Name(
        IReadOnlyList<UnnamedLayout> layouts,
        IReadOnlyDictionary<string, IReadOnlyList<DocumentParties>> parties,
        string? ownOrganization,
        IReadOnlyList<(string Organization, string Name)> existing)
    {
        // The names already given, grouped case-insensitively, so that a new one does not
        // repeat them.
        var taken = existing
            .GroupBy(entry => entry.Organization.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(entry => entry.Name).ToHashSet(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);

        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var layout in layouts)
        {
            if (layout.Samples.Count == 0)
                continue;

            // Answers line up with samples by position; a layout missing from the answers counts
            // as having no printed senders and is named by its type.
            var answers = parties.GetValueOrDefault(layout.LayoutId) ?? [];

            // The sender names a layout only when every sample printed one, and the same one.
            var senders = layout.Samples
                .Select((sample, index) => PrintedOn(index < answers.Count ? answers[index]?.Sender : null, sample.FirstPageText))
                .ToList();

            var type = string.IsNullOrWhiteSpace(layout.DocumentType) ? "Layout" : layout.DocumentType.Trim();

            // When all samples print one sender: with no own organization known the layout is
            // skipped for this round, a sender matching the own organization falls back to the
            // type, and otherwise the first sample's wording of the sender becomes the name.
            var name = senders.All(sender => sender != null) && senders.All(sender => SameOrganization(sender!, senders[0]!))
                ? ownOrganization == null ? null : SameOrganization(senders[0]!, ownOrganization) ? type : senders[0]
                : type;
            if (name == null)
                continue;

            // A layout whose every sample goes on past its first page says so in its name.
            if (layout.Samples.All(sample => Continues.IsMatch(sample.FirstPageText)))
                name = Join(name, "multi-page");

            // Uniqueness is kept per document type, even when the name is a sender's, so the key
            // is the type, not the name.
            if (!taken.TryGetValue(type, out var used))
                taken[type] = used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var candidate = Fit(name);
            // The first layout of a name keeps it plain; later ones take ", design 2", ", design
            // 3" and so on, and each suffix is checked against names already used for this type.
            for (var suffix = 2; used.Contains(candidate); suffix++)
                candidate = Join(name, "design " + suffix);
            used.Add(candidate);

            names[layout.LayoutId] = candidate;
        }

        return names;
    }

    /// <summary>
    /// Asks who the documents of the job's unnamed layouts are from and to, runs the answers
    /// through the namer, and saves the names it builds.
    /// </summary>
    /// <param name="store">The store the analysis job wrote its layouts into.</param>
    /// <param name="identify">One local-model question: who sent this text, and who is it going to. Null when the question failed.</param>
    /// <param name="jobId">The analysis job.</param>
    /// <param name="cancellationToken">Passed to each question.</param>
    /// <param name="yieldNow">
    /// Evaluated before each question: when it returns true the naming stops and returns
    /// <see cref="Yielded"/>.
    /// </param>
    /// <returns>What the store reports for the saved names, or <see cref="Yielded"/>.</returns>
    /// <param name="answered">
    /// Answers already known, keyed by document id; a document found here is not asked again,
    /// and new answers are added to it.
    /// </param>
    internal static async Task<int> NameNewLayoutsAsync(
        DocumentStore store,
        Func<string, CancellationToken, Task<DocumentParties?>> identify,
        string jobId,
        CancellationToken cancellationToken,
        Func<bool>? yieldNow = null,
        IDictionary<string, DocumentParties>? answered = null)
    {
        var round = store.ReadUnnamedLayouts(jobId);
        if (round.Layouts.Count == 0)
            return 0;

        var asked = new List<UnnamedLayout>();
        var parties = new Dictionary<string, IReadOnlyList<DocumentParties>>(StringComparer.Ordinal);
        foreach (var layout in round.Layouts)
        {
            var answers = new List<DocumentParties>();
            var failed = false;
            foreach (var sample in layout.Samples)
            {
                // Answered before: not asked again.
                if (answered != null && answered.TryGetValue(sample.DocumentId, out var reply) && reply != null)
                {
                    answers.Add(reply);
                    continue;
                }

                // A page without text has nothing to ask about.
                if (string.IsNullOrWhiteSpace(sample.FirstPageText))
                {
                    answers.Add(NoParties);
                    continue;
                }

                // Checked only before a real question, so a layout answered entirely from cache or
                // blank pages never yields.
                if (yieldNow?.Invoke() == true)
                    return Yielded;

                var reading = await identify(sample.FirstPageText, cancellationToken);
                if (reading == null)
                {
                    // A failed question leaves this layout out of the round; the others are
                    // still named.
                    failed = true;
                    // The remaining samples of this layout are not asked, and the answers already
                    // gathered for it are dropped from this round but stay in the cache.
                    break;
                }

                if (answered != null)
                    answered[sample.DocumentId] = reading;
                answers.Add(reading);
            }

            if (!failed)
            {
                parties[layout.LayoutId] = answers;
                asked.Add(layout);
            }
        }

        // Nothing was asked successfully, so nothing is saved and no own organization is stored.
        if (asked.Count == 0)
            return 0;

        // The organization chosen in an earlier round stands; otherwise it is worked out from
        // the answers.
        var ownOrganization =
            round.OwnOrganization ??
            OwnOrganization(parties.Values.SelectMany(answers => answers).OfType<DocumentParties>());
        var names = Name(asked, parties, ownOrganization, round.Existing);

        IReadOnlyList<(string LayoutId, string Anchor, string Name)> saved =
            [.. asked.Where(layout => names.ContainsKey(layout.LayoutId))
                     .Select(layout => (layout.LayoutId, layout.Anchor, names[layout.LayoutId]))];
        // The own organization is passed to be saved only when this round worked it out; one
        // chosen earlier is not saved again.
        return store.SaveAutomaticLayoutNames(jobId, saved, round.OwnOrganization == null ? ownOrganization : null);
    }

    /// <summary>
    /// Whether two names refer to the same organization, judged by their words without legal
    /// forms and punctuation: they are one when the words they share make up at least 60% of
    /// the shorter name's words.
    /// </summary>
    internal static bool SameOrganization(string left, string right)
    {
        var a = Words(left);
        var b = Words(right);
        // A name made only of legal forms or punctuation, such as "The Co.", has no words and
        // never matches anything.
        if (a.Count == 0 || b.Count == 0)
            return false;

        var shared = a.Count(b.Contains);
        // With shorter name "acme tools" (2 words), one shared word gives 1 < 1.2, so no match;
        // with 5 words, 3 shared are needed.
        return shared > 0 && shared >= 0.6 * Math.Min(a.Count, b.Count);
    }

    /// <summary>
    /// The model's word for who sent a document, believed only when it is printed on the page
    /// itself; null otherwise.
    /// </summary>
    private static string? PrintedOn(string? sender, string pageText)
    {
        var name = Usable(sender);
        if (name == null)
            return null;

        // Both sides are lower-cased and their whitespace collapsed, so line breaks and case on
        // the page do not stop a match; punctuation must still agree.
        return Flatten(pageText).Contains(Flatten(name), StringComparison.Ordinal) ? name : null;
    }

    /// <summary>
    /// A name, trimmed and with its whitespace collapsed; null when it is shorter than two
    /// characters, holds a control character or has no letter.
    /// </summary>
    private static string? Usable(string? value)
    {
        var name = string.Join(' ', (value ?? "").Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
        // A result without letters, such as "12", or a single character is treated as no answer.
        return name.Length < 2 || name.Any(char.IsControl) || !name.Any(char.IsLetter) ? null : name;
    }

    private static string Flatten(string value) =>
        string.Join(' ', value.ToLowerInvariant().Split(null as char[], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// An organization's words, lower-cased, without its legal form and punctuation. &amp; is
    /// not punctuation here.
    /// </summary>
    private static HashSet<string> Words(string? value)
    {
        var words = new HashSet<string>();
        foreach (var word in NonWord.Split((value ?? "").ToLowerInvariant())
            .Where(word => word.Length > 0 && !LegalWords.Contains(word)))
            words.Add(word);
        return words;
    }

    /// <summary>A name and what tells its layout apart from its siblings, kept under the file list's cap.</summary>
    private static string Join(string name, string trait)
    {
        var suffix = ", " + trait;
        // The name is cut before the suffix is added, so an 80-character name with ", multi-page"
        // (12 characters) keeps 68 characters plus the suffix.
        return Fit(name, MaximumDocumentNameLength - suffix.Length) + suffix;
    }

    private static string Fit(string name, int limit = MaximumDocumentNameLength) =>
        name.Length > limit ? name[..limit].TrimEnd(' ', ',', '-', '.') : name;
}
