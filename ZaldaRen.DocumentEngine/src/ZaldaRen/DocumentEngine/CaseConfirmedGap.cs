using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One boundary someone confirmed by hand, read from a ZaldaRen .cpsiam file for
/// Compare's Job-to-Job check: the pair it joins (Left then Right) and whether it kept the
/// start of the document coming (Start) or only kept the two pages together (Held). ReadStart
/// is the start a correct reading reports at that point, where the file recorded one (the
/// Released File reads it per page at the right page, the way Routing does, so two boundaries
/// at the same place cannot take each other's); Stack is the reading the routing model made,
/// where the file recorded one (the single File Viewer build carries it per page at the right
/// page, so an old file and a new one are told apart the same way). Either comes back empty or
/// absent where it was not recorded, which is how a file written before a model changed is
/// told from one written with it.
/// </summary>
internal sealed record CaseConfirmedGap(string Batch, long RightPage, bool Start, bool Held, bool? ReadStart = null, string? Stack = null);
