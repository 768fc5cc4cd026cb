using System.Collections.Concurrent;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

// What a job's confirmed answers already prove: per upper-cased type and field, which read routes
// gave the confirmed value and which missed it; which confirmed tables the first prediction already
// matched; and the layout field and table maps with the documents they were built from.
internal sealed class TeachingProof
{
    private static readonly ConcurrentDictionary<string, string> Names = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<(string Kind, string Value), string> PlainValues = new();

    private readonly Dictionary<(string Type, string Field, string Route), (int Proven, int Missed)> _routes = new();
    private readonly HashSet<string> _provenTables = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Layout, string Field), int> _fieldMaps = new();
    private readonly Dictionary<string, int> _tableMaps = new(StringComparer.Ordinal);

    internal static TeachingProof None { get; } = new();

    internal HashSet<(string Type, string Field)> MissedFields { get; } = new();
    internal HashSet<string> MissedTableDocuments { get; } = new(StringComparer.Ordinal);

    internal static string Upper(string name) => Names.GetOrAdd(name, value => value.ToUpperInvariant());

    // The route a field was read by; every layout-map outcome is keyed to its layout, since a map
    // proves itself only on the layout it was built for. Null when the field names no source.
    internal static string? FieldRouteKey(string? source, string? layoutId)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        var route = AnswerComparison.FieldRoute(source, false, false, false);
        return route is "layout-map" or "map-agreed" or "map-disputed"
            ? layoutId is null ? null : "map:" + layoutId
            : route;
    }

    internal static void ClearForTests()
    {
        Names.Clear();
        PlainValues.Clear();
    }

    private static string Plain(string kind, string value) =>
        PlainValues.GetOrAdd((kind, value), key =>
            FieldValueInterpreter.Interpret(key.Kind, key.Value).CanonicalValue ?? key.Value.Trim().ToUpperInvariant());

    internal void RecordField(string type, string field, string? kind, string? predicted, string verified,
        string? source, string? layout)
    {
        var route = FieldRouteKey(source, layout);
        if (route is null) return;
        var key = (Upper(type), Upper(field), route);
        var counts = _routes.GetValueOrDefault(key);
        if (Plain(kind ?? "", predicted ?? "") == Plain(kind ?? "", verified)) counts.Proven++;
        else
        {
            counts.Missed++;
            MissedFields.Add((key.Item1, key.Item2));
        }
        _routes[key] = counts;
    }

    // A confirmed table is proven when the first prediction held the same rows; otherwise the
    // document is a missed table.
    internal void RecordTable(string documentId, IReadOnlyList<LineItemRow>? predicted, IReadOnlyList<LineItemRow> truth)
    {
        if (predicted is not null && TableShape(predicted) == TableShape(truth)) _provenTables.Add(TableShape(truth));
        else MissedTableDocuments.Add(documentId);
    }

    internal bool ProvesTable(IReadOnlyList<LineItemRow> rows) => rows.Count > 0 && _provenTables.Contains(TableShape(rows));

    private static string TableShape(IReadOnlyList<LineItemRow> rows) => JsonSerializer.Serialize(rows.Select(row =>
        new object?[] { row.Description.Trim().ToUpperInvariant(), row.Quantity, row.UnitPrice, row.Amount }));

    // A field is proven on its route when that route gave the confirmed value at least once and
    // never missed it.
    internal bool ProvesField(string type, FieldResult field, string? layoutId) =>
        FieldRouteKey(field.Source, layoutId) is { } route &&
        _routes.TryGetValue((Upper(type.Trim()), Upper(field.Name), route), out var counts) &&
        counts.Proven > 0 && counts.Missed == 0;

    // How many confirmed answers a map route gave right, with the documents its layout map was built from.
    internal int MapEvidence(string type, string field, string routeKey, string layoutId) =>
        _routes.GetValueOrDefault((Upper(type), Upper(field), routeKey)).Proven +
        _fieldMaps.GetValueOrDefault((layoutId, Upper(field)));

    internal void AddFieldMap(string layoutId, string fieldName, int builtFrom, bool inherited)
    {
        var key = (layoutId, Upper(fieldName));
        _fieldMaps[key] = Math.Max(_fieldMaps.GetValueOrDefault(key), inherited ? 0 : builtFrom);
    }

    internal void AddTableMap(string layoutId, int builtFrom, bool inherited) =>
        _tableMaps[layoutId] = Math.Max(_tableMaps.GetValueOrDefault(layoutId), inherited ? 0 : builtFrom);

    internal void MergeFrom(TeachingProof other)
    {
        foreach (var (key, counts) in other._routes)
        {
            var mine = _routes.GetValueOrDefault(key);
            _routes[key] = (mine.Proven + counts.Proven, mine.Missed + counts.Missed);
        }
        MissedFields.UnionWith(other.MissedFields);
        MissedTableDocuments.UnionWith(other.MissedTableDocuments);
        _provenTables.UnionWith(other._provenTables);
        foreach (var (key, built) in other._fieldMaps) _fieldMaps[key] = Math.Max(_fieldMaps.GetValueOrDefault(key), built);
        foreach (var (key, built) in other._tableMaps) _tableMaps[key] = Math.Max(_tableMaps.GetValueOrDefault(key), built);
    }

    internal TeachingProof Clone()
    {
        var copy = new TeachingProof();
        copy.MergeFrom(this);
        return copy;
    }

    internal string Describe() => JsonSerializer.Serialize(new
    {
        routes = _routes.OrderBy(pair => pair.Key.ToString(), StringComparer.Ordinal)
            .Select(pair => new object[] { pair.Key.Type, pair.Key.Field, pair.Key.Route, pair.Value.Proven, pair.Value.Missed }),
        missedFields = MissedFields.Select(pair => pair.Type + "/" + pair.Field).Order(StringComparer.Ordinal),
        missedTables = MissedTableDocuments.Order(StringComparer.Ordinal),
        provenTables = _provenTables.Count,
        fieldMaps = _fieldMaps.OrderBy(pair => pair.Key.ToString(), StringComparer.Ordinal)
            .Select(pair => new object[] { pair.Key.Layout, pair.Key.Field, pair.Value }),
        tableMaps = _tableMaps.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => new object[] { pair.Key, pair.Value }),
    });
}
