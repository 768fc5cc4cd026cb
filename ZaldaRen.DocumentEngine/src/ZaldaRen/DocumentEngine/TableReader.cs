/*
 * Describes table-reading rules as JSON-serializable records: each rule holds start and end
 * markers, row, wrap and column modes, column bounds and text clean-up settings. Each property has
 * a default that System.Text.Json keeps when the property is absent from the input. A rule's Key
 * is a fingerprint of its content, computed on first use and cached per instance.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ZaldaRen.DocumentEngine;

/// <summary>ColumnType marks a column's text alignment ("left-aligned", "right-aligned", "none"); unset, it is
/// left out of the rule's JSON, so a rule's key stays what it was.</summary>
internal sealed record TableRuleColumn(string Role, double Left, double Right, string? HeaderLabel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ColumnType = null);

/// <summary>
/// Every property is init-only, so a changed rule is a new instance made with a with expression,
/// and that instance gets its own Key cache entry.
/// </summary>
internal sealed record TableRule
{
    /// <summary>
    /// Entries are keyed by reference rather than by record equality, and an entry goes away once
    /// its rule is collected.
    /// </summary>
    static readonly ConditionalWeakTable<TableRule,string> Keys = new();
    /// <summary>
    /// Ignored by JSON, so the fingerprint is never stored with the rule; only one fingerprint is
    /// kept per instance.
    /// </summary>
    [JsonIgnore] public string Key => Keys.GetValue(this, static rule => TableRuleText.Fingerprint(rule));
    public string Layout { get; init; } = "";
    public string StartText { get; init; } = "";
    public bool StartExact { get; init; }
    public double StartY { get; init; }
    public IReadOnlyList<string> EndTexts { get; init; } = [];
    public double EndY { get; init; } = 1;
    public bool ContinueFromTop { get; init; }
    public string RowMode { get; init; } = "key";
    public string KeyRole { get; init; } = "amount";
    public bool MergeWraps { get; init; } = true;
    public string WrapMode { get; init; } = "below";
    public string ColumnMode { get; init; } = "numbers";
    public IReadOnlyList<TableRuleColumn> Columns { get; init; } = [];
    public IReadOnlyList<string> NumberRoles { get; init; } = [];
    public IReadOnlyList<string> Roles { get; init; } = [];
    public double Gap { get; init; } = 0.025;
    public int DescriptionSegment { get; init; }
    public int DropLeadingWords { get; init; }
    public string StripPrefix { get; init; } = "";
    public string StripSuffix { get; init; } = "";
    public IReadOnlyList<string[]> Replace { get; init; } = [];
    public IReadOnlyDictionary<string,string> Shapes { get; init; } = new Dictionary<string,string>();
    public bool RepairLookAlikes { get; init; }
    public IReadOnlyList<string> SkipTexts { get; init; } = [];
    public bool Signed { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
    public bool WordDescriptions { get; init; }
    public IReadOnlyList<string> CodeStarts { get; init; } = [];
}
