using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One document type's row in the layout reader's model register.
/// </summary>
/// <param name="DocumentType">The document type this model reads.</param>
/// <param name="AdoptedAt">When the model was adopted.</param>
/// <param name="Version">The model's version stamp.</param>
/// <param name="ModelDirectory">The directory holding the model.</param>
/// <param name="ModelSha256">The SHA-256 of the model, for its integrity.</param>
/// <param name="TrainingDocuments">How many documents of this type the model learned from.</param>
/// <param name="HeldBackDocuments">How many it was judged against, which it did not see.</param>
/// <param name="Before">The rules' score on the held-back documents, at adoption.</param>
/// <param name="After">The model's score on the same documents.</param>
/// <param name="Summary">The verdict's summary at adoption, for the record.</param>
internal sealed record LayoutReaderModelRow(
	string DocumentType,
	string AdoptedAt,
	string Version,
	string ModelDirectory,
	string ModelSha256,
	int TrainingDocuments,
	int HeldBackDocuments,
	RuleTally Before,
	RuleTally After,
	string Summary);

/// <summary>
/// The adoption decision for one document type's layout reader model.
/// </summary>
/// <param name="Adopted">Whether the model should be adopted.</param>
/// <param name="Reason">Says why not, when it is not adopted.</param>
/// <param name="HeldBackDocuments">The size of the held-back sample both scores are measured on.</param>
/// <param name="InForce">The score of what is in force on the held-back documents.</param>
/// <param name="Candidate">The model's score on the same documents.</param>
/// <param name="Regressions">Figures that were answered before and that the model did not answer.</param>
public sealed record LayoutReaderTypeVerdict(
	bool Adopted,
	string Reason,
	int HeldBackDocuments,
	LayoutReaderHeldBackScore InForce,
	LayoutReaderHeldBackScore Candidate,
	int Regressions);
