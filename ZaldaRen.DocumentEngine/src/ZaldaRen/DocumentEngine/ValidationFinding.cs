/*
 * Validation findings compare by value, counting a null page list as empty, and their page numbers
 * can be remapped through a caller-supplied function.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

public sealed record ValidationFinding(
    string Code,
    string Severity,
    string Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<int>? PageNumbers = null)
{
    public bool Equals(ValidationFinding? other)
    {
        return other is not null
               && Code == other.Code
               && Severity == other.Severity
               && Message == other.Message
               && (PageNumbers ?? Array.Empty<int>()).SequenceEqual(other.PageNumbers ?? Array.Empty<int>());
    }

    /// <summary>
    /// Pages are left out of the hash, but findings equal under Equals still share code, severity
    /// and message, so their hashes agree.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(Code, Severity, Message);
    }

    /// <summary>
    /// A null result from renumber drops that page, as do non-positive results and repeats, e.g.
    /// pages [1, 2, 3] mapped 1→null, 2→1, 3→1 become [1].
    /// </summary>
    internal ValidationFinding WithPagesRenumbered(Func<int, int?> renumber)
    {
        var current = PageNumbers;
        if (current is null || current.Count == 0)
        {
            return this;
        }

        var values = new List<int>();
        values.AddRange(
            current
                .Select(renumber)
                .OfType<int>()
                .Where(number => number > 0)
                .Distinct());

        // If every page is dropped, the list is empty rather than null, so it is still written to
        // JSON.
        return this with { PageNumbers = values };
    }
}
