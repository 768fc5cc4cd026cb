namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One local image reader's installed files: its model, its vision projector and the bundled
/// folder they are delivered in, with the identity the reader reports.
/// </summary>
internal sealed record ImageReaderModel(string ModelFileName, string MmprojFileName, string BundledDirectory, string Identity);
