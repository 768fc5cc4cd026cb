/*
 * Bundles a content receipt with its JSON text, operation identifier and request fingerprint as
 * one immutable value.
 */
using ZaldaRen.CloudSemanticProtocol;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;
internal sealed record VerifiedContentCentralReceipt(
        ContentCentralDocumentReceipt Receipt,
        string ReceiptJson,
        string OperationId,
        string RequestFingerprint);
