using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

// Namespace: ZaldaRen.DocumentEngine
// File:      ZaldaRen.DocumentEngine/Engine/AdoptedRoutes.cs
//
// Everything a tenant's adopted routes need in order to run: the tenancy rules plus the optional
// layout catalog and per-layout field and table maps.
namespace ZaldaRen.DocumentEngine
{
    /// <param name="Rules">The tenant's tenancy rules.</param>
    /// <param name="Layouts">The layout catalog, or null when none is supplied.</param>
    /// <param name="FieldMaps">The per-layout field maps.</param>
    /// <param name="TableMaps">The per-layout table maps.</param>
    internal sealed record AdoptedRoutes(
        IntakeRules Rules,
        LayoutIndex Layouts = null,
        IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>> FieldMaps = null,
        IReadOnlyDictionary<string, LayoutTableMapper.TableMap> TableMaps = null);
}
