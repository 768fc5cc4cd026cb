/*
 * Reapplies a layout's learned description map to line items, returning the very same instance
 * whenever nothing changes so callers can detect a no-op by reference. ApplyCurrent re-matches the
 * first page before delegating to the document overload. The ProcessResult overload runs that
 * overload over every document and rebuilds the result only if some document changed.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine
{
    /// <summary>
    /// Reapplies a layout's learned line-item description map to a document's
    /// line items. A no-op when the layout has no usable mapper.
    /// </summary>
    internal static class FinalLineItemDescriptionProjection
    {
        internal static DocumentResult ApplyCurrent(DocumentResult document,
            IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> maps,
            LayoutIndex layouts)
        {
            if (maps is null || maps.Count == 0 || layouts is null || document.Pages.Count == 0)
            {
                return document;
            }

            // If re-matching the first page yields a layout id other than the recorded one, the
            // document is returned untouched.
            var match = layouts.Match(document.Pages[0]);
            if (!string.Equals(match.LayoutId, document.RecognisedLayoutId, System.StringComparison.Ordinal))
            {
                return document;
            }

            return Apply(document, maps);
        }

        internal static DocumentResult Apply(DocumentResult document,
            IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> maps)
        {
            if (maps is null || maps.Count == 0)
            {
                return document;
            }

            var layoutId = document.RecognisedLayoutId;
            // A map stored under this key but carrying a different LayoutId is ignored, as are an
            // empty id, a missing key and a null map.
            if (string.IsNullOrEmpty(layoutId)
                || !maps.TryGetValue(layoutId, out var map)
                || map is null
                || !string.Equals(map.LayoutId, layoutId, System.StringComparison.Ordinal))
            {
                return document;
            }

            var mapped = DocumentPipeline.ApplyLearnedLineItemDescriptions(
                map, document.LineItems, null, null, null, document.Pages);
            // A reference-equal list means no description was changed, so the original record is
            // kept rather than copied.
            return ReferenceEquals(mapped, document.LineItems)
                ? document
                : document with { LineItems = mapped };
        }

        internal static ProcessResult Apply(ProcessResult result,
            IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> maps)
        {
            if (maps is null || maps.Count == 0 || result.Documents.Count == 0)
            {
                return result;
            }

            var changed = false;
            // ToList runs the lambda before changed is read on the return line; a lazy sequence
            // would leave the flag false.
            var documents = result.Documents.Select(document =>
            {
                var applied = Apply(document, maps);
                if (ReferenceEquals(applied, document))
                {
                    return document;
                }

                changed = true;
                return applied;
            }).ToList();

            return changed ? result with { Documents = documents } : result;
        }
    }
}
