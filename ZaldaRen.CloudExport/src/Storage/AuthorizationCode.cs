/*
 * Immutable record holding a code, a verifier string and a redirect URI, compared by value.
 */
using System;

namespace ZaldaRen.CloudExport.Storage;

public sealed record AuthorizationCode(string Code, string Verifier, Uri RedirectUri);
