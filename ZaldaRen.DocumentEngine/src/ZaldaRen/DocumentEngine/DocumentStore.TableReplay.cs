/*
 * Small state holders whose methods act as predicates for replaying table truth and
 * dedicated-table work. Each one captures the values a filter needs, such as a plan, a layout set,
 * a route or a confirmed-truth replay.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    private sealed class SameLayoutWork { public DedicatedTablePlan? plan; internal bool HasSameLayout(TableWork x) => x.Plan.LayoutId == plan!.LayoutId; }
    /// <summary>
    /// A null onlyLayouts lets every route through. HasConfirmedRows and IsHeld match only on the
    /// Job element and ignore the id set.
    /// </summary>
    private sealed class TableTruthReplay { public IReadOnlySet<string>? onlyLayouts; public ConfirmedTableTruthReplay? truth; public Dictionary<string, PageResult>? pages; public Func<(string Layout, string Type, string Field, string Value), bool>? routeFilter; public Func<(string Job, HashSet<string> Ids), bool>? rowsFilter; public Func<(string Job, HashSet<string> Ids), bool>? heldFilter; internal bool RouteInLayouts((string Layout, string Type, string Field, string Value) x) => onlyLayouts == null || onlyLayouts.Contains(x.Layout); internal bool HasConfirmedRows((string Job, HashSet<string> Ids) x) => truth!.RowsByDocument.ContainsKey(x.Job); internal bool IsHeld((string Job, HashSet<string> Ids) x) => truth!.HeldDocumentIds.Contains(x.Job); }
    /// <summary>
    /// A type matches only when its status is exactly "active" and its name equals the route type,
    /// ignoring case.
    /// </summary>
    private sealed class TableTruthRoute { public (string Layout, string Type, string Field, string Value) route; public TableTruthReplay? replay; internal bool IsRouteLayout(LayoutFingerprint.LearnedLayout x) => x.Id == route.Layout; internal bool IsActiveRouteType(JobDocumentTypeDefinition x) => x.Status == "active" && x.Name.Equals(route.Type, StringComparison.OrdinalIgnoreCase); }
    private sealed partial class TableTruthRule { public DedicatedTableExperiment.Rule rule = null!; public TableTruthRoute? truthRoute; }
}
