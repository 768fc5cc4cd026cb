/*
 * Immutable record holding a proposed name, shared marks and member document ids; NamedByReader
 * defaults to false.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

public sealed record DocumentTypeSuggestionPayload(
  string ProposedName,
  IReadOnlyList<string> SharedMarks,
  IReadOnlyList<string> MemberDocumentIds,
  bool NamedByReader = false);
