#nullable enable
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A closed-choice question in a read document, answered by a ticked box: the
/// field, its options, the boxes they sit in, and what answered.
/// </summary>
/// <param name="DocumentId">The document answered from.</param>
/// <param name="DocumentType">The type the document was set up under.</param>
/// <param name="Field">The question's field name.</param>
/// <param name="LayoutId">The layout the boxes were found under.</param>
/// <param name="Answer">What answered, or null when nothing was ticked.</param>
/// <param name="Confirmed">True when a person confirmed the answer rather than a guess
/// standing.</param>
/// <param name="Group">The options offered, in layout order.</param>
/// <param name="Boxes">Where each option's box sits, saved so the answer can be
/// checked again later.</param>
/// <param name="OneMark">Whether the form reads one mark per question; null when
/// not known.</param>
internal sealed record ChoiceObservation(
    string DocumentId,
    string DocumentType,
    string Field,
    string LayoutId,
    string? Answer,
    bool Confirmed,
    IReadOnlyList<string>Group,
    IReadOnlyList<OptionBox>Boxes,
    bool? OneMark = null);
