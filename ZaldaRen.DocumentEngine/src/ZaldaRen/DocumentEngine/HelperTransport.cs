/*
 * Declares the transport that sends work to a helper endpoint: health checks, extraction,
 * discovery and residual discovery, single-page recognition, and boundary decisions for a window
 * of pages, each call tagged with a unit id and cancellable. A separate lookup returns a page
 * recognized elsewhere for a given source path and page number.
 */
namespace ZaldaRen.DocumentEngine;

internal interface IHelperTransport
{
    Task<HelperHealth> HealthAsync(HelperEndpoint endpoint, CancellationToken cancellationToken);

    Task<SemanticExtractionResult> ExtractAsync(HelperEndpoint endpoint, string unitId, IReadOnlyList<PageResult> pages, IReadOnlyList<DocumentTypeSchema> documentTypes, CancellationToken cancellationToken);

    Task<SemanticDiscoveryResult> DiscoverAsync(HelperEndpoint endpoint, string unitId, IReadOnlyList<PageResult> pages, CancellationToken cancellationToken);

    Task<SemanticDiscoveryResult> DiscoverResidualAsync(HelperEndpoint endpoint, string unitId, IReadOnlyList<PageResult> pages, ResidualDiscoveryFocus focus, CancellationToken cancellationToken);

    Task<PageResult> RecognizeAsync(HelperEndpoint endpoint, string unitId, int pageNumber, string ownerPreviewPath, bool wantBarcodes, CancellationToken cancellationToken);

    Task<IReadOnlyList<SemanticBoundaryDecision>> BoundaryAsync(HelperEndpoint endpoint, string unitId, IReadOnlyList<PageResult> windowPages, IReadOnlyList<DocumentTypeSchema> documentTypes, CancellationToken cancellationToken);
}

internal interface ISharedPageReadings
{
    PageResult RecognizedElsewhere(string sourcePath, int sourcePageNumber);
}
