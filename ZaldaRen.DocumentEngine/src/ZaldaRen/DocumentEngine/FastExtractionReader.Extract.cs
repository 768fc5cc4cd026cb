using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class FastExtractionReader
{
    private readonly Func<string, IReadOnlyList<FastScalarField>, CancellationToken, Task<FastScalarResult>> _scalars;
    private readonly Func<IReadOnlyList<PageResult>, CancellationToken, Task<FastTableProposal>> _table;
    private readonly Func<LayoutQaRequest, CancellationToken, Task<LayoutQaResult>>? _layout;
    private readonly Func<CancellationToken, Task<string?>> _probe;

    /// <param name="scalars">GLiNER's read of the scalar fields from the pages' text.</param>
    /// <param name="table">The designed table reader's proposal for the pages.</param>
    /// <param name="layout">The layout reader; null when it is off.</param>
    /// <param name="probe">GLiNER's readiness: null when it reads, else why it does not.</param>
    internal FastExtractionReader(
        Func<string, IReadOnlyList<FastScalarField>, CancellationToken, Task<FastScalarResult>> scalars,
        Func<IReadOnlyList<PageResult>, CancellationToken, Task<FastTableProposal>> table,
        Func<LayoutQaRequest, CancellationToken, Task<LayoutQaResult>>? layout,
        Func<CancellationToken, Task<string?>> probe)
    {
        _scalars = scalars;
        _table = table;
        _layout = layout;
        _probe = probe;
    }

    /// <summary>
    /// Reads a document under one type: the layout reader answers the fields it can, GLiNER is asked
    /// the rest once its probe passes, and the designed table reader proposes the rows. Fields
    /// already mapped leave the scalar readers unasked; rows already mapped leave the table reader
    /// unasked. A failed layout reader is reported and its fields go to GLiNER.
    /// </summary>
    internal async Task<Reading> ExtractAsync(
        IReadOnlyList<PageResult> pages,
        DocumentTypeSchema schema,
        SemanticValue type,
        bool scalarsFullyMapped = false,
        IReadOnlyList<SemanticLineItem>? mappedRows = null,
        CancellationToken cancellationToken = default)
    {
        var clock = Stopwatch.StartNew();
        static bool isTable(FieldSchema field) => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase);
        var scalarFields = schema.Fields.Where(field => !isTable(field)).ToList();
        var answers = new Dictionary<string, SemanticField>(StringComparer.Ordinal);
        int layoutValues = 0, glinerAsked = 0, glinerValues = 0;
        string? layoutUnavailable = null, device = null;
        if (!scalarsFullyMapped && scalarFields.Count > 0)
        {
            if (_layout is null) layoutUnavailable = "off";
            else
            {
                try
                {
                    var (request, wordIndexes) = LayoutFieldReader.BuildRequest(pages, scalarFields);
                    var read = await _layout(request, cancellationToken);
                    foreach (var selection in LayoutFieldReader.Select(pages, scalarFields, read, wordIndexes)
                                 .Where(selection => !string.IsNullOrWhiteSpace(selection.Value)))
                        answers[selection.Field] = new SemanticField(selection.Field, selection.Value!, selection.Probability, selection.Value);
                    layoutValues = answers.Count;
                }
                catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
                {
                    layoutUnavailable = exception.GetType().Name;
                }
            }
            var rest = scalarFields.Where(field => !answers.ContainsKey(field.Name)).ToList();
            if (rest.Count > 0 && await _probe(cancellationToken) is null)
            {
                glinerAsked = rest.Count;
                var text = ScalarText(string.Join("\n", pages.Select(page => page.Text)));
                var read = await _scalars(text, [.. rest.Select(field => new FastScalarField(field.Name, field.Description ?? field.Name))], cancellationToken);
                device = read.Device;
                foreach (var selection in FastScalarSelector.Select(pages, rest, read))
                {
                    if (selection.Values.OrderByDescending(value => value.Confidence).FirstOrDefault() is not { } best) continue;
                    answers[selection.Field] = new SemanticField(selection.Field, best.Text, best.Confidence, best.Text);
                    glinerValues++;
                }
            }
        }
        FastTableProposal? evidence = null;
        IReadOnlyList<SemanticLineItem> rows = mappedRows ?? [];
        IReadOnlyList<string> issues = [];
        if (mappedRows is null && schema.Fields.Any(isTable))
        {
            evidence = await _table(pages, cancellationToken);
            var mapping = FastTableMapper.Read(evidence, pages, FastTableMapper.DesignedColumns.For(schema));
            (rows, issues) = (mapping.Rows, mapping.Issues);
        }
        var fields = scalarFields.Where(field => answers.ContainsKey(field.Name)).Select(field => answers[field.Name]).ToList();
        var result = new SemanticExtractionResult(
            new SemanticEngineInfo(Provider, "GLiNER, layout reader and designed table reader", device ?? "cpu", null),
            new SemanticExtraction(type, fields, rows),
            clock.Elapsed.TotalMilliseconds,
            LineItemReadIssue: issues.Count == 0 ? null : string.Join(" ", issues));
        return new Reading(result, layoutValues, glinerAsked, glinerValues, evidence, layoutUnavailable);
    }
}
