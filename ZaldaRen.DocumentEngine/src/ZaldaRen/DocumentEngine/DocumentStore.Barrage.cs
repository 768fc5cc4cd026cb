using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// One read of the shared store, named rather than positional: a return with
    /// eight anonymous slots cannot be reordered without Add Parameter, which tooling
    /// does not carry through the extracted methods that take one.
    /// </summary>
    internal sealed partial record BarrageEvidence(
        JobDefinition Job,
        IReadOnlyDictionary<(string Type, string Field), AdoptedFieldRules> InForce,
        IReadOnlyDictionary<string, DocumentResult> Documents,
        IReadOnlyList<string> Arrival,
        IReadOnlyDictionary<string, string> VerifiedTypes,
        IReadOnlyList<(string Type, string Field, string Kind)> Fields,
        IReadOnlyDictionary<(string Type, string Field), List<SearchExample>> Examples)
    {
        /// <summary>
        /// The reckoning a Job has PROVEN, keyed (Job, parameter key) like everything else
        /// that decodes this stamp. Read ONLY here (<see cref="ConfirmationOnRecord"/>) --
        /// the hub's advice and the end user's reviewing window read the same record.
        /// </summary>
        public IReadOnlyDictionary<(string Type, string Field), string> Stamps { get; init; }
            = new Dictionary<(string, string), string>();

        /// <summary>Per (Job, field): (run, value) proofs in review order (<see cref="ConfirmedReckoning(Document,string,string,string[])"/>).</summary>
        public IReadOnlyDictionary<(string Type, string Field), List<(IReadOnlyList<PageResult> Pages, string Value)>> Confirmed { get; init; }
            = new Dictionary<(string, string), List<(IReadOnlyList<PageResult> Pages, string Value)>>();

        /// <summary>
        /// The Formation findings whose Person setting prefers one of this Job's fields,
        /// grouped (Document, setting name). Loaded here with the rest of the evidence so
        /// the worker's commit decides from what the read below rendered, not from a
        /// later second read. Empty until a finding of that shape exists.
        /// </summary>
        public IReadOnlyDictionary<string, DocumentFacts> Facts { get; init; }
            = new Dictionary<string, DocumentFacts>(StringComparer.Ordinal);
    }
}
