namespace ZaldaRen.DocumentEngine;

/// <summary>The outcome of one Find the table request.</summary>
/// <param name="Found">True when rows were found and recorded; false with the document unchanged.</param>
/// <param name="Rows">The number of rows now on the document.</param>
/// <param name="Route">The route that produced them, for the browser's record entry.</param>
/// <param name="Document">The document as it now stands, for the browser to refresh on.</param>
public sealed record FindTableResponse(
    bool Found,
    int Rows,
    string Route,
    DocumentResult Document);
