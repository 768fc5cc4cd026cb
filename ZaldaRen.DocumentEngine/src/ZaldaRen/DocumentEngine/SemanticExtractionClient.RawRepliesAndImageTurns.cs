/*
 * Declares record shapes for raw model replies about useful fields and line items, plus a
 * per-image turn that serializes work sharing one key. SameImageTurn pairs a one-slot semaphore
 * with a user count. The count is kept under the lock on SameImageTurns. The last user to leave
 * removes the entry and releases any runtime gate handed on to it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    private sealed record RawUsefulFieldVocabulary(
        bool HasRepeatingRows,
        IReadOnlyList<string> DocumentFields,
        IReadOnlyList<string> RepeatingTableColumns);

    private sealed record RawUsefulFieldList(
        IReadOnlyList<string> DocumentFields,
        IReadOnlyList<string> LineItemFields);

    private sealed record RawUsefulFieldDecisions(IReadOnlyList<RawUsefulFieldDecision> Fields);

    private sealed record RawCombinedUsefulFieldDecisions(
        bool HasRepeatingRows,
        IReadOnlyList<RawUsefulFieldDecision> Fields);

    private sealed record RawUsefulFieldDecision(string Name, bool IsLineItem);

    /// <summary>
    /// Picks fields by their numbers rather than by their names.
    /// </summary>
    private sealed record RawUsefulFieldCuration(
        IReadOnlyList<int> DocumentFieldNumbers,
        bool UseRepeatingRows,
        IReadOnlyList<int> RepeatingTableColumnNumbers);

    private sealed record RawLineItemPresence(bool HasLineItems);

    private sealed class SameImageTurn : IDisposable
    {
        private readonly string _key;
        internal readonly SemaphoreSlim Gate;
        internal int Users;
        private GatedRuntimeUse? _handedOn;

        public SameImageTurn(string key)
        {
            _key = key;
            Gate = new SemaphoreSlim(1, 1);
        }

        internal string Key => _key;

        /// <summary>
        /// Stores the use only while two or more callers share the turn and no use is stored yet.
        /// Its gate is then released by the last caller to leave.
        /// </summary>
        internal bool TryHandOn(GatedRuntimeUse use)
        {
            lock (SameImageTurns)
            {
                if (Users >= 2 && !_handedOn.HasValue)
                {
                    _handedOn = use;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Clears the slot while returning it, so the caller takes over releasing that gate and
        /// Leave will not release it again.
        /// </summary>
        internal GatedRuntimeUse? TakeHandedOn()
        {
            lock (SameImageTurns)
            {
                GatedRuntimeUse? handedOn = _handedOn;
                _handedOn = null;
                return handedOn;
            }
        }

        public void Dispose()
        {
            // Frees the per-image gate before the count drops, so the next waiter can proceed.
            Gate.Release();
            Leave();
        }

        /// <summary>
        /// With two users and a use handed on, the first Leave drops Users to 1 and releases
        /// nothing. The second drops it to 0, removes the key and releases the gate once, outside
        /// the lock.
        /// </summary>
        internal void Leave()
        {
            GatedRuntimeUse? handedOn = null;
            lock (SameImageTurns)
            {
                if (--Users == 0)
                {
                    SameImageTurns.Remove(_key);
                    handedOn = _handedOn;
                    _handedOn = null;
                }
            }

            if (handedOn.HasValue)
            {
                handedOn.Value.Gate.Release();
            }
        }
    }

    private sealed partial record RuntimeCandidate
    {
        private readonly string nameField;
        private readonly bool usesVisionField;
        private readonly bool usesGpuField;
        private readonly string executableField;
        private readonly string backendLibraryField;
    }
}
