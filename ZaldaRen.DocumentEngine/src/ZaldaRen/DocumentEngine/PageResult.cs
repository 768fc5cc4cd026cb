/*
 * An immutable record holds everything known about one page after it is read, and it is meant to
 * be serialized with System.Text.Json. Values enter through a single constructor with 42
 * parameters. Each parameter is copied unchanged into an init-only property of the same name, and
 * Deconstruct hands those same 42 values back in the same order. The later, optional members carry
 * JsonIgnore conditions so that unset values stay out of the output. Four internal properties sit
 * outside the constructor and Deconstruct, so they can only be set through an object initializer
 * or a with-expression.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>The result of reading one page.</summary>
public sealed record PageResult
{
    /// <summary>
    /// The first ten parameters are required. Every later one has a default, so callers usually
    /// pass them by name. No argument is checked, so a null passed for a non-nullable string or
    /// list is stored as-is.
    /// </summary>
    public PageResult(
        int Number, string PreviewPath, string Text, double OcrConfidence,
        OcrEngineInfo OcrEngine, int OrientationDegrees,
        double OcrElapsedMilliseconds, IReadOnlyList<OcrLine> Lines,
        IReadOnlyList<OcrWord> Words, IReadOnlyList<BarcodeResult> Barcodes,
        bool StartsNewDocument = false, double BoundaryConfidence = 0,
        IReadOnlyList<string>? BoundaryReasons = null,
        double BarcodeElapsedMilliseconds = 0, double DeskewDegrees = 0,
        double OrientationConfidence = 0, bool Blank = false,
        string? NotReadReason = null, int ReadAttempts = 0,
        int RotationDegrees = 0, int PixelWidth = 0, int PixelHeight = 0,
        double DpiX = 300, double DpiY = 300,
        string? SourcePath = null, int SourcePageNumber = 0,
        string? SourceOccurrenceId = null,
        bool BarcodeReadThorough = false, string OcrProfile = "standard",
        IReadOnlyList<OcrAlternativeGroup>? OcrAlternatives = null,
        IReadOnlyList<OcrRegionReading>? OcrRecovery = null,
        EnhancedOcrAttempt? EnhancedEscalation = null,
        string? TeachingSourceHash = null,
        string? BreakSheet = null,
        bool TurnedByOperator = false,
        int TaughtTurnDegrees = 0,
        string? SourceSeparation = null,
        string? SourceKind = null,
        bool? Arrival = null,
        bool? DetectedStart = null,
        bool DetectedByRulesOnly = false,
        string? OrientationUnchecked = null)
    {
        this.Number = Number;
        this.PreviewPath = PreviewPath;
        this.Text = Text;
        this.OcrConfidence = OcrConfidence;
        this.OcrEngine = OcrEngine;
        this.OrientationDegrees = OrientationDegrees;
        this.OcrElapsedMilliseconds = OcrElapsedMilliseconds;
        this.Lines = Lines;
        this.Words = Words;
        this.Barcodes = Barcodes;
        this.StartsNewDocument = StartsNewDocument;
        this.BoundaryConfidence = BoundaryConfidence;
        this.BoundaryReasons = BoundaryReasons;
        this.BarcodeElapsedMilliseconds = BarcodeElapsedMilliseconds;
        this.DeskewDegrees = DeskewDegrees;
        this.OrientationConfidence = OrientationConfidence;
        this.Blank = Blank;
        this.NotReadReason = NotReadReason;
        this.ReadAttempts = ReadAttempts;
        this.RotationDegrees = RotationDegrees;
        this.PixelWidth = PixelWidth;
        this.PixelHeight = PixelHeight;
        this.DpiX = DpiX;
        this.DpiY = DpiY;
        this.SourcePath = SourcePath;
        this.SourcePageNumber = SourcePageNumber;
        this.SourceOccurrenceId = SourceOccurrenceId;
        this.BarcodeReadThorough = BarcodeReadThorough;
        this.OcrProfile = OcrProfile;
        this.OcrAlternatives = OcrAlternatives;
        this.OcrRecovery = OcrRecovery;
        this.EnhancedEscalation = EnhancedEscalation;
        this.TeachingSourceHash = TeachingSourceHash;
        this.BreakSheet = BreakSheet;
        this.TurnedByOperator = TurnedByOperator;
        this.TaughtTurnDegrees = TaughtTurnDegrees;
        this.SourceSeparation = SourceSeparation;
        this.SourceKind = SourceKind;
        this.Arrival = Arrival;
        this.DetectedStart = DetectedStart;
        this.DetectedByRulesOnly = DetectedByRulesOnly;
        this.OrientationUnchecked = OrientationUnchecked;
    }

    /// <summary>
    /// The first ten properties come straight from the required parameters. Like everything up to
    /// OcrAlternatives, they have no JsonIgnore attribute, so they are written on every
    /// serialization, even when null or zero.
    /// </summary>
    public int Number { get; init; }
    public string PreviewPath { get; init; }
    public string Text { get; init; }
    public double OcrConfidence { get; init; }
    public OcrEngineInfo OcrEngine { get; init; }
    public int OrientationDegrees { get; init; }
    public double OcrElapsedMilliseconds { get; init; }
    public IReadOnlyList<OcrLine> Lines { get; init; }
    public IReadOnlyList<OcrWord> Words { get; init; }
    public IReadOnlyList<BarcodeResult> Barcodes { get; init; }
    /// <summary>
    /// Both StartsNewDocument and BoundaryConfidence default to false and 0 in the constructor. A
    /// page built without boundary arguments therefore reads as a continuation with zero
    /// confidence, not as an unknown state.
    /// </summary>
    public bool StartsNewDocument { get; init; }
    public double BoundaryConfidence { get; init; }
    /// <summary>
    /// Because this nullable list has no ignore condition, a null value is written as a JSON null
    /// rather than left out.
    /// </summary>
    public IReadOnlyList<string>? BoundaryReasons { get; init; }
    public double BarcodeElapsedMilliseconds { get; init; }
    public double DeskewDegrees { get; init; }
    public double OrientationConfidence { get; init; }
    public bool Blank { get; init; }
    public string? NotReadReason { get; init; }
    public int ReadAttempts { get; init; }
    public int RotationDegrees { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    /// <summary>
    /// The constructor defaults DpiX and DpiY to 300, not 0, so a page built without resolution
    /// arguments still reports 300 on both axes.
    /// </summary>
    public double DpiX { get; init; }
    public double DpiY { get; init; }
    public string? SourcePath { get; init; }
    public int SourcePageNumber { get; init; }
    public string? SourceOccurrenceId { get; init; }
    public bool BarcodeReadThorough { get; init; }
    /// <summary>OCR read profile used for the page.</summary>
    public string OcrProfile { get; init; }
    /// <summary>Surviving candidate interpretations of ambiguous glyph
    /// groups.</summary>
    public IReadOnlyList<OcrAlternativeGroup>? OcrAlternatives { get; init; }
    /// <summary>
    /// Unlike the members after it, OcrRecovery carries no ignore condition, so a null is still
    /// emitted as JSON null.
    /// </summary>
    public IReadOnlyList<OcrRegionReading>? OcrRecovery { get; init; }
    /// <summary>
    /// WhenWritingNull leaves the property out of the JSON only while it is null, so any non-null
    /// escalation record is written in full.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EnhancedOcrAttempt? EnhancedEscalation { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TeachingSourceHash { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BreakSheet { get; init; }
    /// <summary>
    /// WhenWritingDefault omits a bool when it is false and an int when it is 0. For example,
    /// TaughtTurnDegrees 0 produces no property, while 90 is written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool TurnedByOperator { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int TaughtTurnDegrees { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceSeparation { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceKind { get; init; }
    /// <summary>
    /// These nullable bools use WhenWritingNull, not WhenWritingDefault. Null is omitted, but an
    /// explicit false is still written, so the JSON keeps "false" apart from "not set".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Arrival { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DetectedStart { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DetectedByRulesOnly { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrientationUnchecked { get; init; }
    /// <summary>
    /// System.Text.Json skips non-public properties unless they are marked for inclusion, so these
    /// four internal values never appear in the serialized page. They are not constructor
    /// parameters either: they start at their defaults and are set only with an initializer or a
    /// with-expression. A with-expression copies them along with the rest. The compiler-generated
    /// record equality also compares them, so two pages that differ only here are not equal.
    /// </summary>
    internal double SuppressedStartConfidence { get; init; }
    internal string? NotReadCause { get; init; }
    internal BoundaryImprovementReceipt? BoundaryImprovementReceipt { get; init; }
    internal IReadOnlyList<BoundaryLessonReceipt>? BoundaryLessonReceipts { get; init; }

    /// <summary>
    /// A record declared with an explicit constructor, rather than a positional parameter list,
    /// gets no generated Deconstruct, so this one is written by hand. Callers bind its out values
    /// by position, which means a member added to the constructor must be added here at the same
    /// index.
    /// </summary>
    public void Deconstruct(
        out int Number, out string PreviewPath, out string Text, out double OcrConfidence,
        out OcrEngineInfo OcrEngine, out int OrientationDegrees,
        out double OcrElapsedMilliseconds, out IReadOnlyList<OcrLine> Lines,
        out IReadOnlyList<OcrWord> Words, out IReadOnlyList<BarcodeResult> Barcodes,
        out bool StartsNewDocument, out double BoundaryConfidence,
        out IReadOnlyList<string>? BoundaryReasons,
        out double BarcodeElapsedMilliseconds, out double DeskewDegrees,
        out double OrientationConfidence, out bool Blank,
        out string? NotReadReason, out int ReadAttempts,
        out int RotationDegrees, out int PixelWidth, out int PixelHeight,
        out double DpiX, out double DpiY,
        out string? SourcePath, out int SourcePageNumber,
        out string? SourceOccurrenceId,
        out bool BarcodeReadThorough, out string OcrProfile,
        out IReadOnlyList<OcrAlternativeGroup>? OcrAlternatives,
        out IReadOnlyList<OcrRegionReading>? OcrRecovery,
        out EnhancedOcrAttempt? EnhancedEscalation,
        out string? TeachingSourceHash,
        out string? BreakSheet,
        out bool TurnedByOperator,
        out int TaughtTurnDegrees,
        out string? SourceSeparation,
        out string? SourceKind,
        out bool? Arrival,
        out bool? DetectedStart,
        out bool DetectedByRulesOnly,
        out string? OrientationUnchecked)
    {
        // Each out value is the current property value, so a copy made with a with-expression
        // deconstructs to its changed values. The internal properties are not exposed through this
        // path.
        Number = this.Number;
        PreviewPath = this.PreviewPath;
        Text = this.Text;
        OcrConfidence = this.OcrConfidence;
        OcrEngine = this.OcrEngine;
        OrientationDegrees = this.OrientationDegrees;
        OcrElapsedMilliseconds = this.OcrElapsedMilliseconds;
        Lines = this.Lines;
        Words = this.Words;
        Barcodes = this.Barcodes;
        StartsNewDocument = this.StartsNewDocument;
        BoundaryConfidence = this.BoundaryConfidence;
        BoundaryReasons = this.BoundaryReasons;
        BarcodeElapsedMilliseconds = this.BarcodeElapsedMilliseconds;
        DeskewDegrees = this.DeskewDegrees;
        OrientationConfidence = this.OrientationConfidence;
        Blank = this.Blank;
        NotReadReason = this.NotReadReason;
        ReadAttempts = this.ReadAttempts;
        RotationDegrees = this.RotationDegrees;
        PixelWidth = this.PixelWidth;
        PixelHeight = this.PixelHeight;
        DpiX = this.DpiX;
        DpiY = this.DpiY;
        SourcePath = this.SourcePath;
        SourcePageNumber = this.SourcePageNumber;
        SourceOccurrenceId = this.SourceOccurrenceId;
        BarcodeReadThorough = this.BarcodeReadThorough;
        OcrProfile = this.OcrProfile;
        OcrAlternatives = this.OcrAlternatives;
        OcrRecovery = this.OcrRecovery;
        EnhancedEscalation = this.EnhancedEscalation;
        TeachingSourceHash = this.TeachingSourceHash;
        BreakSheet = this.BreakSheet;
        TurnedByOperator = this.TurnedByOperator;
        TaughtTurnDegrees = this.TaughtTurnDegrees;
        SourceSeparation = this.SourceSeparation;
        SourceKind = this.SourceKind;
        Arrival = this.Arrival;
        DetectedStart = this.DetectedStart;
        DetectedByRulesOnly = this.DetectedByRulesOnly;
        OrientationUnchecked = this.OrientationUnchecked;
    }
}
