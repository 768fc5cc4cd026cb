/*
 * Holds DocumentStore's nested types for layout memory: a header record with a positional
 * Deconstruct, small records for learning state and memo keys, and LearnedTypeNames, which maps a
 * stored type name plus type id to a current type. LearnedTypeNames takes the current (id, name)
 * pairs when it is constructed. It also takes a history callback, which it invokes only when a
 * lookup first needs the name index, and keeps that index for the instance's lifetime. For and
 * TypeOf accept a stored name that matches a current name. Otherwise they follow a rename only
 * when the given id, or a single carrier id, links the old name to a current type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>Immutable layout metadata shared by a published snapshot, its cold
    /// persisted form, and a reader's owner-matching memo key.</summary>
    internal sealed partial record LayoutCacheHeader
    {
        /// <summary>
        /// Emits the ten values in a fixed positional order, so a deconstruction pattern must list
        /// its variables in this same order; swapping two string outs would still compile.
        /// </summary>
        public void Deconstruct(out string ConfirmationsKey, out int DocumentCount,
            out string Mode, out string BaseKey, out string FullBuiltAt, out string Algorithm,
            out string ConfirmedJson, out string DeferredJson, out string MembershipMark,
            out int FullConfirmedCount)
        {
            ConfirmationsKey = this.ConfirmationsKey;
            DocumentCount = this.DocumentCount;
            Mode = this.Mode;
            BaseKey = this.BaseKey;
            FullBuiltAt = this.FullBuiltAt;
            Algorithm = this.Algorithm;
            ConfirmedJson = this.ConfirmedJson;
            DeferredJson = this.DeferredJson;
            MembershipMark = this.MembershipMark;
            FullConfirmedCount = this.FullConfirmedCount;
        }
    }

    private sealed record ConfirmedDocument(string DocumentId, string DocumentType);

    /// <summary>An immutable runtime memory version.</summary>
    private sealed record LayoutLearningState(
        long Generation,
        long MembershipRequestedGeneration,
        long MembershipPublishedGeneration,
        long MapsRequestedGeneration,
        long MapsPublishedGeneration,
        string LastError)
    {
        /// <summary>
        /// Due means a request has outrun its publish: requested 5 and published 4 gives true,
        /// while equal generations mean nothing is pending.
        /// </summary>
        public bool MembershipDue => MembershipRequestedGeneration > MembershipPublishedGeneration;
        public bool MapsDue => MapsRequestedGeneration > MapsPublishedGeneration;
        public bool IsCaughtUp => !MembershipDue && !MapsDue;
    }

    /// <summary>
    /// Record equality compares all six members, so a memo key matches only when revision, build
    /// time, header, digest, tuning and adoption all compare equal.
    /// </summary>
    private sealed record RuntimeLayoutMemoKey(
        long Revision,
        string BuiltAt,
        LayoutCacheHeader Header,
        string InheritedDigest,
        LayoutTuning CurrentTuning,
        string Adoption);

    private sealed record CorrectedLineItemEnvelope(LineItemRow Row);

    /// <summary>Resolves learned type NAMES for a later reading, and nothing else.</summary>
    internal sealed class LearnedTypeNames
    {
        /// <summary>
        /// A repeated id keeps the last name seen.
        /// </summary>
        private readonly Dictionary<string, string> _currentById = new(StringComparer.Ordinal);
        /// <summary>
        /// Lets a stored name be accepted as current when no known id is supplied.
        /// </summary>
        private readonly HashSet<string> _liveNames =
            new(StringComparer.OrdinalIgnoreCase);

        // Built on the first stored-name query only. Construction must not read
        // history.
        private readonly Func<IEnumerable<(string TypeId, string TypeName)>> _readHistory;
        private Dictionary<string, HashSet<string>>? _idsByName;

        internal LearnedTypeNames(IEnumerable<(string TypeId, string TypeName)> current,
            Func<IEnumerable<(string TypeId, string TypeName)>> readHistory)
        {
            foreach (var (typeId, typeName) in current)
            {
                // Blank ids or names are dropped, so neither map ever holds them.
                if (string.IsNullOrWhiteSpace(typeId) || string.IsNullOrWhiteSpace(typeName))
                    continue;
                _currentById[typeId] = typeName;
                _liveNames.Add(typeName.Trim());
            }
            _readHistory = readHistory;
        }

        // For(name, typeId) — a stored shape's display name.
        // typeId resolves; name is the fallback.
        internal string For(string storedName, string typeId)
        {
            var probe = storedName.Trim();
            // A whitespace-only stored name is returned unchanged, without any lookup.
            if (probe.Length == 0) return storedName;
            var current = !string.IsNullOrWhiteSpace(typeId) && _currentById.TryGetValue(typeId, out var name) ? name : null;
            if (current is not null && string.Equals(current.Trim(), probe, StringComparison.OrdinalIgnoreCase)) return storedName;
            if (current is null && _liveNames.Contains(probe)) return storedName;
            // Reached only after the cheap current-name checks fail; this may be the first call
            // that reads history.
            var ids = IdsThatCarried(probe);
            if (current is not null)
            {
                // With a known id, a rename is followed only if that id once carried the stored
                // name: current t1=Invoice and history t1=Bill turn For("Bill", "t1") into
                // "Invoice".
                if (!ids.Contains(typeId)) return storedName;
                return current;
            }
            // Without a known id, the name must lead to exactly one id that still exists; two
            // carriers are ambiguous and the stored name stays.
            return ids.Count == 1 && _currentById.TryGetValue(ids.First(), out var only)
                ? only
                : storedName;
        }

        internal (string TypeId, string TypeName)? TypeOf(string storedName, string typeId)
        {
            var probe = storedName.Trim();
            if (probe.Length == 0) return null;
            // A known id decides alone, giving (id, current name) on a match or past carry and
            // null otherwise; a blank or unknown id falls through to the name-based steps.
            if (!string.IsNullOrWhiteSpace(typeId) && _currentById.TryGetValue(typeId, out var byCurrentId))
                return byCurrentId.Trim().Equals(probe, StringComparison.OrdinalIgnoreCase) || IdsThatCarried(probe).Contains(typeId)
                    ? (typeId, byCurrentId)
                    : null;
            // A name that is current for some id wins over any historical carrier.
            if (CurrentIdOf(probe) is { } currentId) return (currentId, _currentById[currentId]);
            var ids = IdsThatCarried(probe);
            return ids.Count == 1 && _currentById.TryGetValue(ids.First(), out var renamed)
                ? (ids.First(), renamed)
                : null;
        }

        /// <summary>Current Id, by current name.</summary>
        internal string? CurrentIdOf(string name)
        {
            var probe = name.Trim();
            // This is a linear scan; if several ids share a current name, the first one the
            // enumeration reaches is returned.
            foreach (var (id, current) in _currentById)
                if (current.Trim().Equals(probe, StringComparison.OrdinalIgnoreCase)) return id;
            return null;
        }

        /// <summary>Every subject that has ever carried this name — here and in
        /// history alike. One shared index serves every lookup; built on the first
        /// stored-name lookup only, because constructing it must not read history.</summary>
        private IReadOnlySet<string> IdsThatCarried(string name)
        {
            // The index is filled once per instance, so history is read at most once and later
            // history changes are not seen.
            if (_idsByName is null)
            {
                _idsByName = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                // Current pairs are added alongside history so that a name carried only today
                // still maps to its id.
                foreach (var (typeId, typeName) in _readHistory().Concat(_currentById.Select(entry => (entry.Key, entry.Value))))
                {
                    if (string.IsNullOrWhiteSpace(typeId) || string.IsNullOrWhiteSpace(typeName)) continue;
                    var trimmed = typeName.Trim();
                    if (!_idsByName.TryGetValue(trimmed, out var carriers))
                        _idsByName[trimmed] = carriers = new HashSet<string>(StringComparer.Ordinal);
                    carriers.Add(typeId);
                }
            }
            // Keys are trimmed and case-insensitive; a miss returns a fresh empty set rather than
            // null.
            return _idsByName.TryGetValue(name, out var ids) ? ids : new HashSet<string>();
        }
    }

    private sealed record TableUsePart(IReadOnlyList<(string, string, int)> Rows);
}
