/*
 * Immutable value record pairing a document id with a source fingerprint.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record BarcodeFinalSource(string DocumentId, string SourceFingerprint);
