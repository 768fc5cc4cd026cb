/*
 * Positional record holding an export route's authorization result, its counts and when it was
 * measured.
 */
using System;

namespace ZaldaRen.DocumentEngine;

public sealed record ExportRouteAuthorization(
    string JobId, string Area, string Route, string ScopeId,
    int Judged, int Right, int Wrong, int Reach, bool Authorized,
    DateTimeOffset MeasuredAt, string Evidence);
