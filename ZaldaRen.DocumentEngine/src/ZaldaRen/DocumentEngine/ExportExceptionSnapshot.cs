/*
 * Immutable value record carrying an export problem's reason, detail, source file and page range,
 * plus optional timestamps and extra strings.
 */
using System;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// As a positional record it compares by value, and the last four parameters default to null so
/// callers may omit them.
/// </summary>
public sealed record ExportExceptionSnapshot(
    string Reason,
    string ReasonText,
    string Detail,
    string SourceFile,
    int    FirstPage,
    int    LastPage,
    DateTimeOffset? ReceivedAtUtc  = null,
    DateTimeOffset? ProcessedAtUtc = null,
    string?         AiAnswer       = null,
    string?         TeachId        = null);
