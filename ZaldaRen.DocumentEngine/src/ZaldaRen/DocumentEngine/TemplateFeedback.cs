using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A choice-field candidate for a document type: the field, its options,
/// how much evidence backs it, and optionally the box layouts it was seen
/// with. It carries geometry only, no recognized shape.
/// </summary>
public sealed record JobTemplateChoiceField(
    string DocumentType,
    string Field,
    IReadOnlyList<string> Options,
    int Evidence,
    IReadOnlyList<JobTemplateChoiceLayout>? Layouts = null);

/// <summary>
/// One box arrangement seen for the field, with Confirmations counting how often it was seen.
/// </summary>
public sealed record JobTemplateChoiceLayout(
    string LayoutId,
    int Confirmations,
    IReadOnlyList<JobTemplateChoiceBox> Boxes);

/// <summary>
/// Box geometry for one option. Typed is written to JSON only when true, because WhenWritingDefault
/// skips false; a missing property reads back as false, so old and new output round-trip alike.
/// </summary>
public sealed record JobTemplateChoiceBox(
    string Option,
    double X,
    double Y,
    double Size,
    bool Round,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool Typed = false);

/// <summary>
/// One reader observation for a field: its source, and for each shape how
/// many answers it was right on out of how many.
/// </summary>
public sealed record JobTemplateFastReaderRecord(
    string Source,
    string DocumentType,
    string Field,
    IReadOnlyList<JobTemplateFastReaderShape> Shapes);

/// <summary>
/// Right counts answers that agreed, out of Answers; the record itself does not check either value.
/// </summary>
public sealed record JobTemplateFastReaderShape(string Shape, int Right, int Answers);

/// <summary>
/// The confirmed shapes for a field of a document type. Carries shape names
/// only.
/// </summary>
public sealed record JobTemplateConfirmedShapes(
    string DocumentType,
    string Field,
    IReadOnlyList<string> Shapes);
