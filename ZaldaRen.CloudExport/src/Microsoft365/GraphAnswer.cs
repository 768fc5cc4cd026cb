using System.Text.Json.Nodes;

namespace ZaldaRen.CloudExport.Microsoft365;

/// <summary>What Microsoft 365 answered, when it answered well.</summary>
/// <param name="Status">The status the answer carried.</param>
/// <param name="Body">The body where there was one, absent rather than unreadable.</param>
public sealed record GraphAnswer(int Status, JsonNode Body);
