/*
 * Splits a page stream into evidence documents and deals them into training, search and final
 * slices. Create checks the source strictly. It then finds each document's opening page and
 * extends the document until the next visible page that is not a confirmed continuation. Only
 * documents holding at least one gap are kept. ProposalSource calls Create and narrows the
 * confirmed starts to training gaps.
 */
namespace ZaldaRen.DocumentEngine;

internal static class BoundaryDocumentPlanner
{
    /// <summary>Keeps only the confirmed starts that training documents hold as gaps.</summary>
    internal static BoundaryExperimentSource ProposalSource(BoundaryExperimentSource source)
    {
        // Create returns null when training or final is empty; that case becomes an exception
        // here, so callers never get a source without a plan.
        BoundaryDocumentPlan plan = Create(source)
            ?? throw new InvalidDataException("More independently confirmed documents are needed for boundary learning.");
        // Gaps come only from training documents, so the labels of search and final documents are
        // left out of the returned confirmed starts.
        HashSet<int> gaps = plan.Training
            .SelectMany(document => document.Gaps)
            .ToHashSet();
        return source with
        {
            Stream = source.Stream with
            {
                ConfirmedStarts = source.Stream.ConfirmedStarts
                    .Where(pair => gaps.Contains(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value)
            }
        };
    }

    internal static BoundaryDocumentPlan? Create(BoundaryExperimentSource source)
    {
        int[] pages = source.Stream.Pages.Select(page => page.Number).ToArray();
        // Pages must be positive, strictly ascending and unique. There must be one unique
        // 64-hex-digit fingerprint per page, compared ignoring case. Confirmed starts may not name
        // the first page, and source starts must name real pages; any breach throws rather than
        // returning null.
        if (string.IsNullOrWhiteSpace(source.Stream.Id)
            || source.KnownMissingContextPages != 0
            || pages.Length < 2
            || pages.Any(page => page <= 0)
            || !pages.SequenceEqual(pages.Order())
            || pages.Distinct().Count() != pages.Length
            || source.PageFingerprints.Count != pages.Length
            || source.PageFingerprints.Any(hash => hash.Length != 64
                || !hash.All(Uri.IsHexDigit))
            || source.PageFingerprints.Distinct(StringComparer.OrdinalIgnoreCase).Count() != pages.Length
            || source.Stream.ConfirmedStarts.Keys.Any(page => !pages[1..].Contains(page))
            || source.Stream.SourceStarts.Any(page => !pages.Contains(page)))
        {
            throw new InvalidDataException("Document-level boundary partitions require complete independent original context.");
        }

        List<BoundaryEvidenceDocument> documents = [];
        HashSet<int> answerPages = BoundaryConfigurationReplay.VisiblePages(
                BoundaryConfigurationReplay.Acquisitions(source.Stream.Pages))
            .Select(page => page.Number)
            .ToHashSet();
        // The earliest visible page is excluded from gaps below.
        int firstAnswerPage = answerPages.Min();
        IReadOnlyDictionary<int, bool> confirmed = source.Stream.ConfirmedStarts;
        int unprovable = 0;
        int index = 0;
        while (index < pages.Length)
        {
            int page = pages[index];
            // A page opens a document when it is the first page or is confirmed as a start.
            bool opens = index == 0 || confirmed.TryGetValue(page, out bool start) && start;
            // An unconfirmed page opens a document when the next visible page after it is
            // confirmed as a continuation. With pages 1 to 5, visible {1,3,5} and page 3 confirmed
            // false, page 2 opens.
            if (!opens && !confirmed.ContainsKey(page))
            {
                int? answer = null;
                for (int candidate = index + 1; candidate < pages.Length; candidate++)
                {
                    if (answerPages.Contains(pages[candidate]))
                    {
                        answer = candidate;
                        break;
                    }
                }
                opens = answer.HasValue
                    && confirmed.TryGetValue(pages[answer.Value], out bool nextStart) && !nextStart;
            }
            if (!opens)
            {
                index++;
                continue;
            }

            List<int> evidence = new()
            {
                page
            };
            int cursor = index + 1;
            // The document absorbs hidden pages and visible confirmed continuations. It stops at a
            // visible page that is a confirmed start or unconfirmed.
            while (cursor < pages.Length
                && (!answerPages.Contains(pages[cursor])
                    || confirmed.TryGetValue(pages[cursor], out bool eventStart) && !eventStart))
            {
                evidence.Add(pages[cursor++]);
            }

            // Gaps are the visible, confirmed pages inside the document, other than the earliest
            // visible page.
            int[] gaps = evidence.Where(candidate => candidate != firstAnswerPage
                && answerPages.Contains(candidate)
                && confirmed.ContainsKey(candidate)).ToArray();
            // A document without gaps is only counted as unprovable and is not kept.
            if (gaps.Length == 0)
                unprovable++;
            else
                documents.Add(new BoundaryEvidenceDocument($"{source.Stream.Id}:{page}", evidence.ToArray(), gaps));
            // The scan resumes at the stopping page, so no page belongs to two documents.
            index = cursor;
        }

        List<BoundaryEvidenceDocument> train = [];
        List<BoundaryEvidenceDocument> search = [];
        List<BoundaryEvidenceDocument> final = [];
        Dictionary<int, int> positions = source.Stream.Pages
            .Select((page, index) => (page.Number, index))
            .ToDictionary(item => item.Number, item => item.index);
        // A document is spent when any of its pages matches SpentFinalSources, either by
        // fingerprint or by its stream position key.
        bool Spent(BoundaryEvidenceDocument document)
        {
            IReadOnlySet<string>? spent = source.SpentFinalSources;
            return spent is { Count: > 0 } && document.Pages.Any(page =>
                spent.Contains(source.PageFingerprints[positions[page]])
                || spent.Contains(DocumentStore.SpentPosition(source.Stream.Id, positions[page])));
        }

        // Only documents with internal gaps contribute to a supplied gate; unprovable
        // single-page documents may support parsing but not boundary validation.
        foreach (IGrouping<bool, BoundaryEvidenceDocument> band in documents
            .GroupBy(document => document.Pages.Count > 1))
        {
            // Keep spent and fresh documents in disjoint consecutive-date bands; the
            // fixed five-document wheel must not make a fresh neighbour of a spent one.
            train.AddRange(band.Where(Spent));
            // Independent documents are rare, so only one in five enters searching.
            foreach ((BoundaryEvidenceDocument document, int place) in band.Where(document => !Spent(document)).Select((document, place) => (document, place)))
            {
                // Place counts fresh documents within one band. Places 1, 6, 11 go to final,
                // places 4, 9 go to search, and the rest go to training; five fresh documents give
                // three training, one final and one search.
                switch (place % 5)
                {
                    case 1:
                        final.Add(document);
                        break;
                    case 4:
                        search.Add(document);
                        break;
                    default:
                        train.Add(document);
                        break;
                }
            }
        }
        // Without training or final documents, firm decisions are too scarce.
        // Such a stream stays repair-only.
        if (train.Count == 0 || final.Count == 0)
            return null;
        // Each slice is returned sorted by the document's first page, and the unprovable count is
        // carried along.
        return new BoundaryDocumentPlan(Order(train), Order(search), Order(final), unprovable);

        IReadOnlyList<BoundaryEvidenceDocument> Order(List<BoundaryEvidenceDocument> slice)
            => slice.OrderBy(document => document.Pages[0]).ToArray();
    }
}
