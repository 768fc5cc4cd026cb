/*
 * Record types nested in the partial DocumentPipeline class that only carry data. One holds a
 * printed line-item candidate, one holds setup design evidence over grouped documents, and one
 * holds a setup type design with its examples and sample documents.
 */
using System;
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    internal sealed partial record FocusedPrintedRow;

    /// <summary>
    /// The three numeric values are nullable, so a candidate can lack any of them. Line indexes are
    /// kept separately for description, quantity, unit price and amount.
    /// </summary>
    private sealed record PrintedLineItemCandidate(
        decimal? Quantity,
        decimal? UnitPrice,
        decimal? Amount,
        string Description,
        string Item,
        bool HasExplicitDescriptionCell,
        int DescriptionScore,
        int PageNumber,
        IReadOnlyList<int> DescriptionLineIndexes,
        IReadOnlyList<int> QuantityLineIndexes,
        IReadOnlyList<int> UnitPriceLineIndexes,
        IReadOnlyList<int> AmountLineIndexes);

    /// <summary>
    /// Documents groups pages per document, while Counts and Whole hold nullable integers.
    /// </summary>
    internal sealed record SetupDesignEvidence(
        IReadOnlyList<IReadOnlyList<PageResult>> Documents,
        IReadOnlyList<int?> Counts,
        int Excerpted,
        IReadOnlyList<int?> Whole);

    private sealed partial record SetupTypeDesign(
        LabUsefulFieldDiscoveryResult Discovered,
        FilingAdvisorClient.SetupSchemaSession.DesignedType Designed,
        IReadOnlyDictionary<string, string> FieldDescriptions,
        List<string> Examples,
        List<PageResult> ExamplePages,
        List<IReadOnlyList<PageResult>> ExampleDocuments,
        string[] CoverageExamples,
        IReadOnlyList<PageResult>[] SampleDocuments,
        bool FastProcessorSetup);
}
