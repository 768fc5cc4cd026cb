/*
 * Holds a stored layout index either as one JSON aggregate or as per-layout rows with marks and
 * ink grids. PreparedLayoutIndex wraps a snapshot with optional prepared rows and serializes the
 * whole snapshot to JSON only when no rows exist or Json is read. RawStoredLayoutIndex.Parse turns
 * stored JSON into a StoredLayoutIndex, parsing the row form when raw rows are present and the
 * whole-index JSON otherwise.
 */
using System.Buffers;
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.Data.Sqlite;

using SkiaSharp;

namespace ZaldaRen.DocumentEngine;
internal sealed partial class DocumentStore : IDisposable
{
  internal sealed partial record LayoutCacheStamp;

  private sealed record InheritedLayouts(List<LayoutSnapshotEntry> Entries, Dictionary<string, List<float[]>>? Ink);
  internal sealed record StoredLayoutIndex(LayoutCacheHeader Header, long Revision, string BuiltAt, LayoutIndexSnapshot Snapshot);
  internal sealed class PreparedLayoutIndex
  {
    private readonly LayoutIndexSnapshot _snapshot;
    private string? _json;

    internal PreparedLayoutIndex(LayoutIndexSnapshot snapshot, PreparedLayoutRows? rows)
    {
      _snapshot = snapshot;
      Rows = rows;
      // A fallback aggregate pays the whole JSON property string immediately.
      if (rows is null) _json = JsonSerializer.Serialize(snapshot);
    }

    internal PreparedLayoutRows? Rows { get; }
    /// <summary>
    /// Caches the first serialization, so later reads return the same string even if the snapshot
    /// changes afterwards.
    /// </summary>
    internal string Json => _json ??= JsonSerializer.Serialize(_snapshot);
    /// <summary>
    /// With rows, the size comes from Rows.Bytes and is clamped, so 3,000,000,000 bytes reports
    /// int.MaxValue.
    /// </summary>
    internal int Length => Rows is null ? Json.Length : (int)Math.Min(int.MaxValue, Rows.Bytes);
  }
  internal sealed record PreparedLayoutRows(string HeaderJson, IReadOnlyList<PreparedLayoutRow> Layouts, long Bytes);
  internal sealed record PreparedLayoutRow(string Id, int Ordinal, int? InkOrdinal, string EntryJson, string Hash, string[] MarksJson, List<float[]> Grids);
  private sealed record LayoutListHeader(LayoutTuning? Tuning = null, Dictionary<string, LayoutPrintedTitle>? PrintedTitles = null);
  /// <summary>
  /// Layouts keeps each raw entry JSON with its id and optional ink ordinal.
  /// </summary>
  private sealed class RawLayoutRows { internal Dictionary<string, List<string>> MarksJson; internal Dictionary<string, List<byte[]>> Ink; internal readonly List<(string Id, int? InkOrdinal, string Entry)> Layouts = []; }

  private sealed partial record RawStoredLayoutIndex(LayoutCacheHeader Header, long Revision, string BuiltAt, string IndexJson, RawLayoutRows? Rows)
  { internal StoredLayoutIndex Parse(LayoutIndexParts parts) => new(Header, Revision, BuiltAt, Rows is null ? ParseStoredLayoutIndex(IndexJson, parts) : ParseStoredLayoutRows(IndexJson, Rows, parts)); }
}
