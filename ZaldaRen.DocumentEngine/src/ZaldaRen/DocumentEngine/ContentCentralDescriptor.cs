/*
 * Immutable records that carry named content in and report an export's outcome: a descriptor
 * count, the rows produced, refused descriptors with a reason and names, and a string-to-int map
 * of left-out fields.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine
{
    public sealed record ContentCentralDescriptor(string Name, string Content);

    public sealed record ContentCentralDescriptorRefusal(string Descriptor, string Reason, IReadOnlyList<string> Names);

    public sealed record ContentCentralExportRows(
        int Descriptors,
        IReadOnlyList<TruthRow> Rows,
        IReadOnlyList<ContentCentralDescriptorRefusal> Refused,
        IReadOnlyDictionary<string, int> LeftOutFields);
}
