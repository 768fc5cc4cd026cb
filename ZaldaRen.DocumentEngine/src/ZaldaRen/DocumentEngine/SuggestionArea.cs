namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The area of the job a suggestion kind changes: "new-types" adds a document type, "new-fields"
/// adds a field, "boundaries" changes where documents start, "reading" changes how values are read.
/// The operator's learning stance and a destination's schema authority stop whole areas.
/// </summary>
internal static class SuggestionArea
{
    internal static string Of(string kind) => kind switch
    {
        "document-type" => "new-types",
        "new-field" => "new-fields",
        "boundary-opening" or "boundary-continuation" or "separator-sheet" or "boundary-barcode" => "boundaries",
        _ => "reading",
    };
}
