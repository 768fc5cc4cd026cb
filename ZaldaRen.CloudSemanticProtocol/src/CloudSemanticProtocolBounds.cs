/*
 * Each selectable bound defaults to its ceiling, so a default instance is the widest permitted
 * configuration.
 */
namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// Selects managed cloud-reader input bounds inside the fixed protocol ceilings. Semantic output tokens remain
/// compile-time protocol contract constants.
/// </summary>
public sealed record CloudSemanticProtocolBounds(
    int MaximumPages = CloudSemanticProtocolBounds.AbsoluteMaximumPages,
    int MaximumEvidenceCharacters = CloudSemanticProtocolBounds.AbsoluteMaximumEvidenceCharacters,
    int MaximumLines = CloudSemanticProtocolBounds.AbsoluteMaximumLines,
    int MaximumSchemaCharacters = CloudSemanticProtocolBounds.AbsoluteMaximumSchemaCharacters)
{
    /// <summary>
    /// 2097152 bytes is 2 MiB. This constant and the document type, field, table column and output
    /// token ceilings are not checked by Validate; it covers only the four constructor bounds.
    /// </summary>
    public const int AbsoluteMaximumBodyBytes = 2097152;
    public const int AbsoluteMaximumPages = 32;
    public const int AbsoluteMaximumEvidenceCharacters = 750000;
    public const int AbsoluteMaximumLines = 10000;
    public const int AbsoluteMaximumSchemaCharacters = 128000;
    public const int AbsoluteMaximumDocumentTypes = 128;
    public const int AbsoluteMaximumFields = 256;
    public const int AbsoluteMaximumTableColumns = 128;
    public const int AbsoluteMaximumOutputTokens = 8192;

    /// <summary>
    /// Each bound must lie in 1 through its ceiling: MaximumPages 32 passes, while 0 or 33 throws
    /// InvalidOperationException rather than a protocol error.
    /// </summary>
    public void Validate()
    {
        if (MaximumPages is < 1 or > AbsoluteMaximumPages ||
            MaximumEvidenceCharacters is < 1 or > AbsoluteMaximumEvidenceCharacters ||
            MaximumLines is < 1 or > AbsoluteMaximumLines ||
            MaximumSchemaCharacters is < 1 or > AbsoluteMaximumSchemaCharacters)
        {
            throw new InvalidOperationException("cloud_semantic_protocol_bounds_are_invalid");
        }
    }
}
