using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZaldaRen.DocumentEngine;

public sealed record ExportResolvedRoute(
    string Kind,
    string Key,
    string? DestinationRoot,
    string? CloudDestinationId,
    bool IsJobRoute)
{
    /// <summary>Named export (filesystem / cloud) gets a filed name; accepted content gets the stable content identity instead.</summary>
    public bool FilesByName => Kind != "content-central";
}

public sealed record ExportRouteHold(
    string Kind,
    string RouteKey,
    string Code,
    string Message,
    DateTimeOffset HeldAtUtc,
    IReadOnlyList<string>? DocumentTypeIds = null);

/// <summary>
/// Per-document-type destinations. Resolution is by type id with last-match-wins
/// precedence; a route equal to the job default collapses into it so it never opens a
/// separate delivery.
/// </summary>
public static class ExportTypeRoutes
{
    public const string JobRouteKey = "job";

    /// <summary>Resolve a parsed type id to its effective destination; a type without its own route takes the job default.</summary>
    public static ExportResolvedRoute Resolve(ExportJobSettings settings, string? documentTypeId)
    {
        // A null or empty type id never matches a route and always takes the job default.
        var route = string.IsNullOrEmpty(documentTypeId)
            ? null
            : settings.TypeRoutes.LastOrDefault(r => r.DocumentTypeId.Equals(documentTypeId, StringComparison.Ordinal));
        // An unrouted type, or a route that collapses into the job default, yields the job key, so
        // both share one delivery.
        if (route is null || SameAsJob(settings, route))
        {
            return new ExportResolvedRoute(
                settings.DestinationKind,
                JobRouteKey,
                settings.DestinationKind == "filesystem" ? settings.DestinationRoot : null,
                CloudDestinationId: null,
                IsJobRoute: true);
        }

        // Any kind other than filesystem or cloud falls through to content-central, so an unknown
        // kind is never passed on as a kind of its own.
        var key = route.Kind switch
        {
            "filesystem" => FolderKey(route.DestinationRoot!),
            "cloud" => "cloud:" + route.CloudDestinationId,
            _ => "content-central",
        };
        return new ExportResolvedRoute(
            route.Kind is "filesystem" or "cloud" ? route.Kind : "content-central",
            key,
            route.Kind == "filesystem" ? route.DestinationRoot : null,
            route.Kind == "cloud" ? route.CloudDestinationId : null,
            IsJobRoute: false);
    }

    /// <summary>A route that points where the job default already points is the same route.</summary>
    public static bool SameAsJob(ExportJobSettings settings, ExportTypeRoute route) => route.Kind switch
    {
        "content-central" => settings.DestinationKind == "content-central",
        "filesystem" => settings.DestinationKind == "filesystem"
            && !string.IsNullOrWhiteSpace(route.DestinationRoot)
            && !string.IsNullOrWhiteSpace(settings.DestinationRoot)
            && SameFolder(route.DestinationRoot!, settings.DestinationRoot!),
        _ => false,
    };

    /// <summary>
    /// Sanitized copy for persistence: known live types only, the last route per type wins,
    /// and routes equal to the job default are dropped.
    /// </summary>
    public static IReadOnlyList<ExportTypeRoute> Normalize(ExportJobSettings settings, JobDefinition job)
    {
        if (settings.TypeRoutes.Count == 0)
        {
            return Array.Empty<ExportTypeRoute>();
        }

        var known = job.DocumentTypes.Where(type => type.Status != "archived")
            .Select(type => type.Id)
            .ToHashSet(StringComparer.Ordinal);

        var byType = new Dictionary<string, ExportTypeRoute>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var route in settings.TypeRoutes)
        {
            // Null routes, routes without a type id and routes for archived or unknown types are
            // dropped.
            if (route is null || string.IsNullOrEmpty(route.DocumentTypeId) || !known.Contains(route.DocumentTypeId))
            {
                continue;
            }

            // Fields that do not belong to the route's kind are cleared, and a filesystem root is
            // stored as a full path.
            var sanitized = route with
            {
                DestinationRoot = route.Kind == "filesystem" && !string.IsNullOrWhiteSpace(route.DestinationRoot)
                    ? FullPathOrSelf(route.DestinationRoot!) : null,
                CloudDestinationId = route.Kind == "cloud" && !string.IsNullOrWhiteSpace(route.CloudDestinationId)
                    ? route.CloudDestinationId : null,
            };

            // A type keeps the position of its first route while its value comes from its last
            // route, so output order stays stable.
            if (!byType.ContainsKey(route.DocumentTypeId))
            {
                order.Add(route.DocumentTypeId);
            }

            byType[route.DocumentTypeId] = sanitized;
        }

        // Collapsing is checked after sanitizing, so a relative root equal to the job folder is
        // dropped too.
        return [.. order.Select(id => byType[id]).Where(route => !SameAsJob(settings, route))];
    }

    /// <summary>Types whose effective route is content-central.</summary>
    public static IReadOnlySet<string> ContentCentralTypeIds(ExportJobSettings? settings, JobDefinition job)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        // Without settings, no type counts as content-central.
        if (settings is null)
        {
            return result;
        }

        foreach (var type in job.DocumentTypes.Where(type => type.Status != "archived"))
        {
            if (Resolve(settings, type.Id).Kind == "content-central")
            {
                result.Add(type.Id);
            }
        }

        return result;
    }

    public static IReadOnlySet<string> NotContentCentralTypeIds(ExportJobSettings settings, JobDefinition job)
    {
        var central = ContentCentralTypeIds(settings, job);
        return job.DocumentTypes
            .Where(type => type.Status != "archived" && !central.Contains(type.Id))
            .Select(type => type.Id)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// What the content-central accepted leg sees: the routed types only, with every other
    /// live type archived in the view. Returns the definition itself when no type routes to
    /// content-central or every live type does.
    /// </summary>
    public static JobDefinition ContentCentralView(JobDefinition job, ExportJobSettings? settings)
    {
        if (settings is null || settings.TypeRoutes.Count == 0)
        {
            return job;
        }

        // A filesystem job that routes some types to content-central is viewed as a
        // content-central job here, so unrouted types also count as central in this view.
        var effective = settings.DestinationKind == "filesystem" && RoutesAnyToContentCentral(settings)
            ? settings with { DestinationKind = "content-central" }
            : settings;
        var central = ContentCentralTypeIds(effective, job);
        // When no type is central, or every live type is central, there is nothing to split, so
        // the definition is returned unchanged.
        if (central.Count == 0 || !job.DocumentTypes.Any(type => type.Status != "archived" && !central.Contains(type.Id)))
        {
            return job;
        }

        return job with
        {
            DocumentTypes = [.. job.DocumentTypes.Select(type =>
                type.Status != "archived" && !central.Contains(type.Id)
                    ? type with { Status = "archived" }
                    : type)],
        };
    }

    /// <summary>Types whose filed documents get names via naming: the union of the job default and every named route (filesystem, cloud).</summary>
    public static IReadOnlySet<string> NameFiledTypeIds(ExportJobSettings settings, JobDefinition job) =>
        job.DocumentTypes
            .Where(type => type.Status != "archived" && Resolve(settings, type.Id).FilesByName)
            .Select(type => type.Id)
            .ToHashSet(StringComparer.Ordinal);

    public static bool RoutesAnyToContentCentral(ExportJobSettings settings) =>
        settings.TypeRoutes.Any(route => route.Kind == "content-central" && !SameAsJob(settings, route));

    /// <summary>Never a raw path: a fixed-length key that survives the settings round trip.</summary>
    public static string FolderKey(string root)
    {
        // A blank root maps to a single fixed key, so every unset folder shares one key.
        if (string.IsNullOrWhiteSpace(root))
        {
            return "folder:unset";
        }

        // The path is made absolute, stripped of trailing separators and upper-cased, so "c:\out\"
        // and "C:\OUT" hash to the same key.
        var bytes = Encoding.UTF8.GetBytes(FullPathOrSelf(root).TrimEnd('\\', '/').ToUpperInvariant());
        var digest = SHA256.HashData(bytes);
        // The first 16 hex characters of the SHA-256 digest are kept, so every set folder key is
        // "folder:" plus 16 lowercase hex digits.
        return "folder:" + Convert.ToHexString(digest)[..16].ToLowerInvariant();
    }

    private static bool SameFolder(string left, string right) =>
        string.Equals(FullPathOrSelf(left).TrimEnd('\\', '/'), FullPathOrSelf(right).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    private static string FullPathOrSelf(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Paths that Path.GetFullPath rejects are compared and hashed exactly as given.
            return path;
        }
    }
}
