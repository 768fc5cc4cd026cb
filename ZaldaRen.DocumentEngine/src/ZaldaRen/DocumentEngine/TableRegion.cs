namespace ZaldaRen.DocumentEngine;

/// <summary>One region on one retained page, in the rasters' 300-dpi pixel space.</summary>
/// <param name="PageNumber">The one-based page the region is on.</param>
/// <param name="X">The region's left edge, in pixels.</param>
/// <param name="Y">The region's top edge, in pixels.</param>
/// <param name="Width">The region's width, in pixels.</param>
/// <param name="Height">The region's height, in pixels.</param>
public sealed record TableRegion(int PageNumber, int X, int Y, int Width, int Height);
