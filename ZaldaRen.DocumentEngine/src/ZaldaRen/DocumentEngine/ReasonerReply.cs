namespace ZaldaRen.DocumentEngine;

/// <summary>A reasoner session's reply to one request, as raw bytes like the request.</summary>
internal sealed record ReasonerReply(byte[] Response);
