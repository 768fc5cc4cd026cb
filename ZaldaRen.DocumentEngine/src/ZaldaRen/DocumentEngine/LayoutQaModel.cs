using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One type's model, wrapped so that a bundle's incumbent has a home.
/// </summary>
/// <param name="Model">The model.</param>
internal sealed record JudgedIncumbent(LayoutQaModel Model);

/// <summary>
/// What a model does on one type's held-back documents.
/// </summary>
/// <param name="Right">Figures it reproduced.</param>
/// <param name="Wrong">Figures it got wrong.</param>
/// <param name="Declined">Figures it would not answer.</param>
/// <param name="Score">The score over every figure.</param>
/// <param name="AssuredScore">The score weighted by how assured each figure is.</param>
public sealed record LayoutReaderHeldBackScore(int Right, int Wrong, int Declined, int Score, double AssuredScore);

/// <summary>
/// One entry in a document type's layout reader model history.
/// </summary>
/// <param name="Version">The version stamp the model was produced under.</param>
/// <param name="Origin">Where this version came from.</param>
/// <param name="AdoptedAt">When this version took over.</param>
/// <param name="ModelSha256">The SHA-256 of the model.</param>
/// <param name="TrainingDocuments">How many documents it was fitted on.</param>
/// <param name="HeldBackDocuments">How many it was judged against, which its training never saw.</param>
/// <param name="Before">What the previous version scored on those documents.</param>
/// <param name="After">What this one scored on them.</param>
/// <param name="Summary">The verdict's summary line, kept verbatim for the record.</param>
public sealed record LayoutReaderModelVersion(
	string Version,
	string Origin,
	string AdoptedAt,
	string ModelSha256,
	int TrainingDocuments,
	int HeldBackDocuments,
	LayoutReaderHeldBackScore Before,
	LayoutReaderHeldBackScore After,
	string Summary);
