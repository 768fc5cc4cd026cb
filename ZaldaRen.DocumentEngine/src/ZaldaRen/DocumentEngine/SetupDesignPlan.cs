namespace ZaldaRen.DocumentEngine;

using System.Text.Json;

/// <summary>
/// A newly named type's fields, proposed from one the person's saying and confirmed as one: what each field means,
/// who wears which schema role, what it reads from, and why it is being offered — none of which a word in the label
/// says by itself. The plan stands confirmed and nothing else, because the person's saying is this application's
/// only window on what anyone wears: a proposal the reading added without being asked is the application storing what
/// only the person should know, and that is reversed the moment the plan is under discussion.
/// </summary>
/// <param name="typeName">Whose fields these are: the analysis reads this rather than inferring it from the words.</param>
/// <param name="family">Who wears which role, and so what an identifier here means. Null when the type is custom.</param>
internal sealed class SetupDesignPlan ( string? typeName, SetupSchemaLibrary.Family? family )
{
	/// <summary>Read the shape and the way of printing from the values beside a label rather than the words around
	/// it: which is what tells a value the person wrote apart from one the system writes in. Kept beside the
	/// vocabulary rather than under a name that claims to be recognition, which it is not.</summary>
	private static string? ShapeKind ( SetupLabelMiner.Candidate candidate ) =>
		candidate.Range ? "date" : candidate.Shape switch
		{
			"date" => "date",
			"money" => "currency",
			"percentage" => "percentage",
			"integer" => SetupSchemaAlignment.Words(candidate.Label).Any(word => word is "number" or "identification" or "code" or "reference") ? "identifier" : "number",
			"code" => "identifier",
			_ => "text"
		};

	/// <summary>The type whose fields these are. The reading carried it through the draft but the plan dropped it:
	/// the analysis then inferred the type from the words, so a type named "Government-Issued Photo Identification"
	/// came back called "Government-Issued Photo Identity" and the person's chosen name was quietly lost. A putting
	/// back the type no longer matches is a finding, never the analysis's correction.</summary>
	internal string? TypeName { get; } = typeName;

	/// <summary>Who names what in the family they are building into: whether "issue date" is the person's own
	/// "Date Issued" or the schema's to correct, and the version the reading abstained from that the person's
	/// saying confirms (EP-doc.facts-confirmation.feature).</summary>
	internal SetupSchemaLibrary.Family? Family { get; } = family;

	/// <summary>The planned fields in the order the person sees them: each named, labelled where the document
	/// prints it, and wearing a role, a pending role or none.</summary>
	internal List<Planned> Fields { get; } = new List<Planned>();

	/// <summary>
	/// These are the designed table columns. Finish treats two or more as a table.
	/// </summary>
	internal List<string> Columns { get; } = new ( );

	// One of the family's fields the person's applications simply lack (the national identification number the
	// license does not print): named once she confirms the plan, so the type never asks for it (the analysis gives
	// the role an absent directive, and Unassigned reports the miss).
	internal HashSet<string> Absent { get; } = new ( StringComparer.Ordinal );

	/// <summary>
	/// These word sets are matched ordinally, so only words exactly as Words returns them count.
	/// They drive both range naming and IsRangePart.
	/// </summary>
	private static readonly HashSet<string> StartWords = new ( StringComparer.Ordinal ) { "start", "from", "begin", "beginning" };
	private static readonly HashSet<string> EndWords = new ( StringComparer.Ordinal ) { "end", "to", "through", "thru", "ending" };

	/// <summary>A vocabulary roles drafted from the document itself: every label ground against the printed, every
	/// clause and heading the reading stated, every value sitting beside a candidate in the documents the analysis
	/// learned from, and every operative clause quoted word for word. The person may have offered nothing else.</summary>
	/// <remarks>The subject has to answer, so she is shown a family — restoring one and putting the fields in anyway
	/// puts back what she refused twice. Only what the words corroborate survives; the rest is the reading's
	/// invention and is left out.</remarks>
	internal static SetupDesignPlan? FromDesign ( string? typeName, SetupSchemaLibrary.Family? family, SetupDesignAnswers.Design answer, IReadOnlyList<string> texts, IReadOnlyList<IReadOnlyList<PageResult>> documents )
	{
		// The plan keeps the type name and family given here. AddLabelled and Finish judge against
		// them.
		SetupDesignPlan plan = new ( typeName, family );
		foreach ( SetupDesignAnswers.DesignedField designed in answer.Fields )
		{
			// The answered field is copied so that later with-expressions can replace its label
			// and name without touching the answer.
			SetupDesignAnswers.DesignedField field = designed;
			// The person's words decide which role a field wears (CONFIRMED.tests: the type the template carries is the
			// reading's, and only an answer changes it): "National ID Number" wears the national-ID role whatever the
			// painted substack says, and a field worn where the person never answered is the reading inventing a role.
			SetupSchemaLibrary.Role? role = family?.Roles.FirstOrDefault ( item => item.Id == field.Role );
			// The label as the document itself prints it (the corpus's fourth read): a proposal whose own label the seal
			// does not print is the person's word for a thing the reader named differently, named once and never
			// proposed again.
			string? printed = Ground(field.Label, texts, documents);
			// A group whose other members are printed under their own heading names that heading where the person's
			// isolated word is sample-bound (the corpus's fifth read): "City" below a block reading "Residence: Street
			// Address, City, State and ZIP Code" is the Street Address's block, and proposing the bare word files the
			// most sensitive part of a national identification number as City (the corpus's fourteenth hard finding).
			// The longest printed phrase ending in the asked words wins; a phrase the document repeats names that block
			// instead, so the identification's own "City" inside "City, State and ZIP Code" stays the word it is.
			(bool Printed, string? Phrase) ground = printed != null && texts.Count != 1 ? default : SetupPrintedValues.Find(documents, printed ?? field.Label);
			// A field counts as named when the document prints its name outright, or when the
			// label grounded and the folded name equals the folded label. Only a named field has
			// its name rewritten from the printed words below.
			bool named = SetupPrintedValues.Find(documents, field.Name).Understood || (ground.Printed && SetupPrintedLabels.Fold(field.Name) == SetupPrintedLabels.Fold(printed ?? field.Label));
			if ( ground.Printed )
			{
				// Phrase may be null even when Printed is true. That case is handled by clearing
				// printed rather than keeping the earlier grounding.
				string? fromSurroundings = ground.Phrase;
				// The surrounding phrase is grounded again, not used as is. If that fails, printed
				// becomes null and the field falls through to the unlabelled and plain-field
				// branches instead of being added as labelled.
				printed = fromSurroundings == null ? null : Ground(fromSurroundings, texts, documents);
				if ( printed != null )
					field = field with { Label = printed };
			}
			// A name the document itself prints is named in the seal's words (corpus read fifteen): the seal words are
			// what the field IS — its label.
			if ( printed != null && named )
			{
				// The name is rebuilt from the printed words only when the document itself prints
				// the field's name.
				field = field with { Name = SetupLabelGuards.NameFromLabel(printed) };
				// A critical part's role read from the seal's words rather than the person's (corpus read sixteen): the
				// seal's words are the one thing the word takes from the document — a document titled "Social Security
				// Card" whose field the reading worded "Citizenship Entitlement" put the identification role on the paper
				// the person's words called that, as long as no field in the plan already wears it.
				if ( role == null )
				{
					// Only a field with no answered role can take a role from its printed words.
					SetupSchemaLibrary.Role? own = SetupLabelGuards.OwnWordsRole(typeName, family, printed);
					// A role taken from the printed words is adopted only when no planned field
					// already wears it and Judge stays Silent. This keeps one wearer per role and
					// lets a challenged role go to the person instead.
					if ( own != null && family != null && plan.Fields.All(item => item.RoleId != own.Id) && SetupLabelGuards.Judge(typeName, family, own, printed) == SetupLabelGuards.Verdict.Silent )
						role = own;
				}
			}
			// A grounded label that another answered field also folds to, and that the asked label
			// does not start with, belongs to that other field. This one skips the labelled path.
			if ( printed != null && !AnothersLabel(field.Label, printed, answer) )
			{
				// A labelled field ends the iteration, so the unlabelled and plain-field branches
				// below never see it.
				plan.AddLabelled(printed, field.Name, role, field.Kind, PrintedShape(printed, documents));
				continue;
			}
			// A column the person's own hands printed: the words show it and nothing must be invented (the pages'
			// footers the columns are laid in).
			if ( role != null && plan.Fields.All(item => item.RoleId != role.Id) && ((role.Tier == 1 && SetupRoleKinds.KindOf(role) == "text") || Quoted(field.Label, texts)) )
			{
				// The field carries the role's own name, no label, and the role's kind.
				plan.AddUnlabelled(role);
				continue;
			}
			// The reading's own fields, which the document's words corroborate: a pure value field the family does not
			// declare is still worth naming once she has seen it. The asked name wearing a role's own words is left to
			// the Challenge below, where that role may be her own to name.
			if ( role == null && !named && Quoted(field.Label, texts) && !SetupLabelGuards.WearsRoleName(typeName, family, field.Name) && plan.Fields.All(item => !item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase)) )
				plan.Fields.Add(new Planned(field.Name, null, "", field.Kind));
		}
		// The person's column list is used only when it names at least two columns. With fewer,
		// the columns come from the table header in the documents.
		plan.Columns.AddRange(answer.Columns.Count >= 2 ? answer.Columns : SetupTableHeader.Columns(documents));
		plan.Absent.UnionWith(answer.Absent);
		// Merge runs last so that range detection and deduplication see every labelled field added
		// above.
		plan.Merge(documents);
		return plan;
	}

	/// <summary>A vocabulary both sides of the documents carry: the person's labels matched against what the words
	/// say beside them, combined periods named once as a range, recurring columns once, and an omitted optional
	/// field no longer asked for (the written picture of the seventh pass's owned vocabulary).</summary>
	internal static SetupDesignPlan FromPick ( string? typeName, SetupSchemaLibrary.Family? family, IReadOnlyList<SetupLabelMiner.Candidate> candidates, SetupDesignAnswers.Pick answer, IReadOnlyList<string> texts, IReadOnlyList<IReadOnlyList<PageResult>> documents )
	{
		SetupDesignPlan plan = new ( typeName, family );
		// Picks are copied so that skips can be rewritten in place. The code assumes one pick per
		// candidate, in the same order; fewer picks than candidates would throw.
		string[] picks = answer.Picks.ToArray();
		for ( int index = 0; index < candidates.Count; index++ )
		{
			SetupLabelMiner.Candidate candidate = candidates[index];
			// A candidate the person skipped whose own words wear a role of this family goes back with that name: in a
			// build the queue carried forward after a refusal still begins with "issue date", and the coin-rolled
			// confirmation order let a step with no answer replay it instead — re-batting a question she already
			// answered until the roll fell the other way (corpus read fourteen; the ordering that replayed it is fixed
			// upstream, and her own name answering that card is the second supplier).
			if ( picks[index] == "skip" && family != null )
			{
				SetupSchemaLibrary.Role? own = SetupLabelGuards.OwnWordsRole(typeName, family, candidate.Label);
				// A skipped candidate takes its own-words role only if no other pick already chose
				// that role id. Two picks therefore never both name it here.
				if ( own != null && !picks.Contains ( own.Id ) && SetupLabelGuards.Judge(typeName, family, own, candidate.Label) == SetupLabelGuards.Verdict.Silent )
					picks[index] = own.Id;
			}
			// The word says the value is money: a field read only as an amount keeps what the bytes print, whatever
			// the person thought it was (reading thirteen — "Sales Amount (Tax)" came out short text because she
			// skipped it as uninterested, and the encrypted values never reached the amount rule).
			if ( picks[index] == "skip" && candidate.Shape == "money" )
				picks[index] = "field";
			if ( picks[index] == "skip" )
				continue;
			SetupSchemaLibrary.Role? chosen = family?.Roles.FirstOrDefault(item => item.Id == picks[index]);
			// The name is the label as asked, not the seal's words: a confirmed label crossing a footer cut or a stray
			// mark grounds to nothing (the tenth reading twice left bound fields worded "Patient Address St" because
			// its label crossed a benefit code's footer cut and was Asked rather than Confirmed — the eleventh's
			// corroboration makes the Ask draw unreachable, with the later revision the backstop), and the printed
			// clause that corroborated without wearing the role is already in this type: the model carries it and binds
			// it whatever the fields say (the acceptance record — the model — "clause that corroborated the answer
			// wear no role").
			plan.AddLabelled(candidate.Label, SetupLabelGuards.NameFromLabel(candidate.Label), chosen, ShapeKind(candidate), ShapeKind(candidate));
		}
		// The fields the person added by hand, each grounded against the printed as the font's own words: the
		// corpus's fourth read found a ground truth's label the reading worded from the document's content rather than
		// the seal, and the printed label is what the field IS. An added name a model ALREADY CARRIES is a
		// correction this type may not own — the "Sandbox" case the sixth reading's own tombstone records, which four
		// readings relearned — so it is adopted under the schema's name (the teaching slot's lesson); a name with no
		// vocabulary of its own is the person's to keep.
		foreach ( SetupDesignAnswers.Extra extra in answer.Extras )
		{
			// When the extra's own name is printed in a text, the name is rebuilt from its label.
			// Otherwise the name typed by the person is kept.
			string addedName = SetupPrintedLabels.Find(extra.Name, texts) == null ? extra.Name : SetupLabelGuards.NameFromLabel(extra.Label);
			string? printed = Ground(extra.Label, texts, documents);
			if ( printed != null )
				plan.AddLabelled(printed, addedName, null, "text");
			else
				plan.Fields.Add(new Planned(addedName, null, "", "text"));
		}
		plan.Columns.AddRange(SetupTableHeader.Columns(documents));
		if ( family != null )
			plan.Absent.UnionWith(family.Roles.Where ( role => role.Tier == 1 && !SetupRoleKinds.IsCore(role) && plan.Fields.All(field => field.RoleId != role.Id && field.Pending?.Id != role.Id) ).Select(role => role.Id));
		plan.Merge(documents);
		return plan;
	}

	/// <summary>The person's own label as this seal prints it: the longest verified printed phrase it extends, whose
	/// corroboration is observed words rather than her saying — grounded against every document before the type
	/// exists, which is what admits one a three-read mint pools refuse (EP-setup.fields-and-titles.feature;
	/// reading seven, where six of a license's seven labels grounded and failed the pooled threshold). The words
	/// after the printed phrase stay her own: she may extend it with words of her own.</summary>
	internal static string? Ground ( string label, IReadOnlyList<string> texts, IReadOnlyList<IReadOnlyList<PageResult>> documents )
	{
		string[] words = label.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// Prefixes are tried longest first. Example: "Date of Birth Place" tries four words, then
		// three, and so on. A phrase counts only when seen in at least two samples, unless there
		// is a single text.
		for ( int length = words.Length; length > 0; length-- )
			// She must have seen the label: a phrase no document carries says nothing about what she asked.
			if ( SetupPrintedLabels.Find(string.Join(' ', words[..length]), texts) is { } found && (found.Samples >= 2 || texts.Count == 1) )
				return SetupTableColumns.IsHeading(found.Spelling, documents) ? null : found.Spelling;
		return null;
	}

	/// <summary>A printed phrase that says something the asked label does not: it grounds the asked words without
	/// covering them (the family's own "ID" over a printed "Driver Id" reads one document's noun collision, not a
	/// law), and a phrase another field also rides is another field's label, not this one's.</summary>
	private static bool AnothersLabel ( string asked, string grounded, SetupDesignAnswers.Design answer ) =>
		SetupPrintedLabels.Fold(asked) is var folded
		&& !folded.StartsWith(SetupPrintedLabels.Fold(grounded), StringComparison.Ordinal)
		&& answer.Fields.Any(other => SetupPrintedLabels.Fold(other.Label) == SetupPrintedLabels.Fold(grounded));

	/// <summary>Whether the label's own words are a clause quoted word for word: the clauses are the family's choice
	/// of words, and there is no other way to ask the title paper for one.</summary>
	internal static bool Quoted ( string label, IReadOnlyList<string> texts )
	{
		// Folding collapses spaces, newlines, tabs and pipes to single spaces and upper-cases the
		// result. Line breaks and table bars inside a quoted clause therefore still match.
		static string folded ( string text ) => string.Join(' ', text.Split([' ', '\n', '\t', '|'], StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
		string quoted = folded(label);
		// At least four letters or digits are required, so a short label such as "ID" never counts
		// as quoted.
		return quoted.Count(char.IsLetterOrDigit) >= 4 && texts.Any(text => folded(text).Contains(quoted, StringComparison.Ordinal));
	}

	/// <summary>A date's words carry no shape: the plan reads the VALUES the document prints beside the label and
	/// ups the guess's reading of them (the same idea the grounded-issue-date seeding reads), so a label whose
	/// values are all dates binds as one rather than as the number the label echo suggests (corpus read two:
	/// the ordinal election's "Certificate Received Date" printed 01-08-2023 reads and admitted as an integer
	/// field named the date).</summary>
	private static string? PrintedShape ( string label, IReadOnlyList<IReadOnlyList<PageResult>> documents )
	{
		List<string> values = SetupFieldKinds.ValuesBeside(label, documents).Select(found => found.FirstOrDefault()).OfType<string>().ToList();
		// The shape is "date" when at least two thirds of the values beside the label read as
		// dates. Example: with 3 values, 2 dates gives 2*3 = 6, which meets 3*2 = 6. With 4
		// values, 2 dates gives 6, which is less than 8, so the shape is not "date".
		return values.Count > 0 && values.Count ( value => SetupFieldKinds.ValueShape(value) == "date" ) * 3 >= values.Count * 2 ? "date" : null;
	}

	/// <summary>Add one labelled proposal, whether or not the schema's roles name it: a label matching a persisted
	/// role's own way of naming a match role's column binds that role, and the words only build speak for fields the
	/// schema's words miss entirely (28.3.1, second half).</summary>
	internal void AddLabelled ( string label, string modelName, SetupSchemaLibrary.Role? role, string kind, string? printedKind = null )
	{
		// A date's words name a role the document's own heading grounded fast: "Valid Till: *" over a footer naming
		// the "second signature" wears the issue-date role until the printed value reads — worth the honest
		// correction (corpus read seven). A date's VALUE is always right, and what the words deny is the slim
		// roles' columns; the wide roles behind them have to work for "valid through → Expires".
		if ( role == null && Family is { } named && SetupLabelGuards.CriticalRoleNamed(TypeName, named, label) is { } naming && !Fields.Any(field => field.RoleId == naming.Id) )
			role = naming;
		// Without a role or a family there is nothing to judge. Reject then adds a plain field
		// with no role.
		SetupLabelGuards.Verdict verdict = role == null || Family == null ? SetupLabelGuards.Verdict.Reject : SetupLabelGuards.Judge ( TypeName, Family, role, label );
		// A date the painting in the PRINT, whatever the width announced: a certificate's margin names the "Issue
		// Date" while the value grounds into the words the document printed; issue date wears no schema column,
		// so the confirmation question it raises is for the person's nothing — a duplicate beside the
		// person's own "Valid From"/"Valid To" (corpus read twelve silent expiration before this rule, the
		// eighteenth naming "Issue Date" printed twice under "Valid To"). The examiner's printed observation is
		// the minimum port's: only when the observation itself confirms the role's kind and the printed words name
		// the role, so a wrong card's naming stays the person's wrong answer (the owned model's own abstention
		// precondition, mirrored one layer up). The OBSERVED word is what counts — the seal's decorative case
		// does not decide a names match (a fixture closed its labels in small caps, prompt 45: "VALID TILL:"
		// compared against the name "Valid Till" differed only in letter case).
		if ( verdict == SetupLabelGuards.Verdict.Challenge && role != null && role.Tier > 1 && printedKind == "date" && SetupRoleKinds.KindOf(role) == "date" )
			verdict = SetupLabelGuards.Verdict.Silent;
		// What the model names the column: the wearer takes the person's own words (the spoken label is what the
		// health card means by "patient ID number" — the model's Patient Id would file her own value under the
		// wrong name, twice over), and for a silently worn column the family word says so (the label stays the
		// handwriting's means reading; 28.3.1's two-meanings distinction).
		string columnName = SetupLabelGuards.WearsRoleName ( TypeName, Family, modelName ) ? SetupLabelGuards.NameFromLabel(label) : modelName;
		// A Silent verdict takes the role's own name and kind, dropping the person's name. A
		// Challenge keeps the person's name and holds the role as Pending until Decide.
		Fields.Add ( verdict switch { SetupLabelGuards.Verdict.Silent => new Planned ( role!.Name, label, role.Id, SetupRoleKinds.KindOf(role) ), SetupLabelGuards.Verdict.Challenge => new Planned ( columnName, label, "", kind, role ), _ => new Planned ( columnName, label, "", kind ) } );
	}

	/// <summary>A column the document's own hands printed, whose role's natural means the document contradicts (a
	/// record date that wants the issue-date column): the schema's word faces a verbatim corroboration too, and only
	/// the person's answer decides (corpus reading two, "Record Date Printed" becoming Date Issued; unquoted and
	/// unanswered candidates keep the decline, 3.6.2-16).</summary>
	internal void AddUnlabelled ( SetupSchemaLibrary.Role role ) =>
		Fields.Add(new Planned(role.Name, null, role.Id, SetupRoleKinds.KindOf(role)));

	/// <summary>The person's decisions upon the proposals the visit drafted: CONFIRMED.tests (word-challenge-pairs) —
	/// every challenging proposal was answered, an accepted row takes its answered name, and a refused or omitted
	/// proposal becomes the reading's own honestly naked field rather than keeping the role by name.</summary>
	internal void Decide ( IReadOnlySet<int> accepted )
	{
		IReadOnlyList<Planned> withheld = Proposals;
		// Proposals is a snapshot taken before any field is replaced. Its positions plus one are
		// the numbers shown in ProposalsJson, and accepted is matched against those numbers.
		for ( int index = 0; index < withheld.Count; index++ )
		{
			// An accepted proposal takes its role only while no field already wears it. Otherwise
			// Pending is dropped and the field stays plain.
			Planned field = withheld[index];
			// IndexOf uses record value equality, so two identical planned fields resolve to the
			// first one.
			int at = Fields.IndexOf(field);
			// A proposal whose card was answered in a previous run ("Answer: Getting married") or by the parent entity
			// comes back already wearing that role: the same answered word is the same answered color, and asking it
			// again per type is a repetition the person refuses by walking away — corpus reading seven, where four
			// "gender or sex" colors in one mint abandoned the type after it.
			Fields[at] = accepted.Contains(index + 1) && Fields.All ( other => other.RoleId != field.Pending!.Id )
				? new Planned ( field.Pending!.Name, field.Label, field.Pending.Id, SetupRoleKinds.KindOf(field.Pending) )
				: field with { Pending = null };
		}
	}

	/// <summary>A labelled run printed under one shared heading is the heading's period, whether or not the words
	/// framed it (the heading check IS the discovery — whole-seal goal's neighbor-binds vector). A range the document
	/// names gets the schema's own start/end words — the label grounds only while its heading members carry them;
	/// without that, the run keeps the label's words (EP-setup.date-period-labels.feature).</summary>
	internal void Merge ( IReadOnlyList<IReadOnlyList<PageResult>> documents )
	{
		// The groups are materialised first because the loop removes fields from Fields and
		// reinserts them. Labels are grouped by folded spelling, so case and spacing variants fall
		// together.
		foreach ( IGrouping<string, Planned> pair in Fields.Where(field => field.Label != null).GroupBy(field => SetupPrintedLabels.Fold(field.Label!), StringComparer.Ordinal).ToList() )
		{
			List<Planned> members = pair.ToList();
			// The values beside the first member's label decide whether the whole group is treated
			// as a date range.
			List<string> heading = SetupFieldKinds.ValuesBeside(members[0].Label!, documents, TypeName).Select(found => found.FirstOrDefault()).OfType<string>().ToList();
			int placed = Fields.IndexOf(members[0]);
			foreach ( Planned member in members )
				Fields.Remove(member);
			// Math.Min is needed because removing the group can leave fewer fields than the
			// group's original index.
			Fields.InsertRange(Math.Min(placed, Fields.Count), SetupLabelGuards.IsDateRange(heading) ? Range(members) : Combine(members));
		}
	}

	private List<Planned> Range ( IReadOnlyList<Planned> members )
	{
		// A range keeps a member's role only when that role's name contains "period" or "term".
		// Otherwise both range parts go without a role.
		string? role = members.Select(member => member.RoleId).FirstOrDefault(id => id is { Length: > 0 } && Family?.Roles.FirstOrDefault(item => item.Id == id) is { } found && SetupSchemaAlignment.Words(found.Name).Any(word => word is "period" or "term"));
		List<string> drafted = members.Select(member => member.Name).ToList();
		// A member already named with a start word is reused. Otherwise the name is built from the
		// first label with " Start" appended, and the end name is built the same way with " End".
		string starts = drafted.FirstOrDefault(name => SetupSchemaAlignment.Words(name).Any(StartWords.Contains)) ?? SetupLabelGuards.NameFromLabel(members[0].Label!) + " Start";
		string ends = drafted.FirstOrDefault(name => SetupSchemaAlignment.Words(name).Any(EndWords.Contains)) ?? SetupLabelGuards.NameFromLabel(members[0].Label!) + " End";
		// Both parts share the first member's label and the same role, and both are always of kind
		// date.
		return [new Planned(starts, members[0].Label, role ?? "", "date"), new Planned(ends, members[0].Label, role ?? "", "date")];
	}

	/// <summary>Several names for one printed block: one per role the person's words wear, the name the schema's
	/// roles give otherwise (SetupSchemaAlignment's own visit, narrowed to one file's fields).</summary>
	private static List<Planned> Combine ( IReadOnlyList<Planned> members )
	{
		// Members are ordered by preference: a worn role first (0), then a plain field (1), then a
		// pending one (2). The first field for each role key therefore wins.
		int Preference ( Planned field ) => string.IsNullOrEmpty(field.RoleId) ? field.Pending == null ? 1 : 2 : 0;
		List<Planned> kept = [];
		foreach ( Planned field in members.OrderBy(Preference) )
		{
			string key = SetupSchemaAlignment.RoleKey(field.Name, "");
			if ( !kept.Any(field => SetupSchemaAlignment.RoleKey(field.Name, "") == key) )
				kept.Add(field);
		}
		// A naked label shown under the role's own words names the label's value exactly as the role's own word
		// would: the person's one proposal stands for the block (corpus candidates 7-H4 and 14-H1).
		string? role = kept.Select(field => field.RoleId).FirstOrDefault(id => id is { Length: > 0 });
		// Plain fields that survive take the first worn role in the group. Pending fields keep
		// their proposal untouched.
		return kept.Select(field => role != null && field.RoleId == "" && field.Pending == null ? field with { RoleId = role } : field).ToList();
	}

	/// <summary>The facts and the designed column list for the type this plan built (25.3.1), and a kind for each
	/// named field (26.1.1): one the schema's word resolves declares its kind, everything else looks first at the
	/// painted way of printing the label's own words the document carries — the top of the two-sources order, where a
	/// font-named round with the values already in hand spends nothing (the type paths' ordering and the predict
	/// column's drafts share it so All Forms' own folk layout wears amount and identifier where the sample printed
	/// them and a word the document never printed keeps closed-set text, CONFIRMED.tests) — and falls through to the
	/// visit the building path runs, which retries tier 2 as co-appearance's partner and reads the values (withheld
	/// directive 1 is what this answers).</summary>
	internal (LabUsefulFieldDiscoveryResult Visit, SetupFieldFacts Facts, Dictionary<string, string> Kinds) Finish ( IReadOnlyList<IReadOnlyList<PageResult>> documents )
	{
		SetupFieldFacts facts = new ( );
		Dictionary<string, string> kinds = new ( StringComparer.Ordinal );
		List<string> names = [];
		HashSet<string> claimed = [];
		foreach ( Planned field in Fields )
		{
			SetupSchemaLibrary.Role? worn = WornRole(field);
			// The first field to wear a role claims it. Any later wearer is contested: it keeps
			// its own name and its kind comes straight from the field.
			bool contested = worn != null && !claimed.Add(worn.Id);
			// A column already wearing this role's name keeps it: the model names its columns by the role, never a
			// family word renumbered, and a contested role keeps the person's own name (the second wearer is the
			// answer the a second-term coupling speaks to, CONFIRMED.tests).
			Planned record = worn != null && !contested ? field with { Name = worn.Name } : field;
			// Names are compared without regard to case and the first one wins. Later duplicates
			// are dropped from the facts, the kinds and the column names.
			if ( names.Contains(record.Name, StringComparer.OrdinalIgnoreCase) )
				continue;
			names.Add(record.Name);
			if ( record.RoleId != null )
				facts.Roles[record.Name] = record.RoleId;
			// A label is stored only when it differs from the name other than in letter case.
			if ( record.Label != null && !record.Label.Equals(record.Name, StringComparison.OrdinalIgnoreCase) )
				facts.Labels[record.Name] = record.Label;
			kinds[record.Name] = KindOf(record, documents, contested);
		}
		facts.AbsentRoles.UnionWith(Absent);
		// The visit reports a table only when at least two columns are known.
		return (new LabUsefulFieldDiscoveryResult(Columns.Count >= 2, names, Columns), facts, kinds);
	}

	private string? KindOf ( Planned field, IReadOnlyList<IReadOnlyList<PageResult>> documents, bool part )
	{
		// A part of a second term wears the element's reading of ITS OWN words, whatever the printed surroundings say:
		// election laws print the nullable one-year presence the date tokens measured, and the person named a TERM —
		// the element answers the word, as its kind settles among its parts (the election synthesis's answered fix).
		if ( part )
			return field.Kind;
		// The role's kind wins unless it is text while the field has its own non-text kind. In
		// that case the printed values are consulted next.
		if ( field.RoleId is { Length: > 0 } id && Family?.Roles.FirstOrDefault(role => role.Id == id) is { } role && SetupRoleKinds.KindOf(role) is var kind && (kind != "text" || field.Kind == "text") )
			return kind;
		// The print speaks first (the corpus's fourth read): the seal names its fields in its own labels and TYPES
		// its own values — a social security number printed XXX-XX rounds identifier sight unseen, while a field
		// whose round changes minute to minute on random values stays text (documents 14 and 17). Text is the
		// round's absence, never its verdict — only a kind whose words outweigh the print's word wins.
		if ( field.Label is not { } label || (field.Kind == "date" && IsRangePart(field)) )
			return field.Kind;
		// Every page of every document is turned into printed lines, so the kind is inferred from
		// values across the whole sample.
		IReadOnlyList<IReadOnlyList<SetupFieldKinds.PrintedLine>>[] pages = documents.Select(pages => pages.Select(SetupFieldKinds.PrintedLines).ToArray( )).ToArray( );
		return SetupFieldKinds.InferFromPrintedValues([label], pages, TypeName ).Kinds[label] is var printed && printed != "text" ? printed : field.Kind;
	}

	/// <summary>The family's own field — across the declared group too (the AKA role's two-part word, CONFIRMED.
	/// seal-evidence) — whose name and words this planned field wears, which the schema's word keeps wherever the
	/// document admitted the field under its way of printing.</summary>
	private SetupSchemaLibrary.Role? WornRole ( Planned field ) =>
		field.RoleId is { Length: > 0 } id && !IsRangePart(field) && Family is { } family ? family.Roles.FirstOrDefault(role => role.Id == id) : null;

	/// <summary>Whether the field's name carries a start or end word, and so is one part of a range.</summary>
	private static bool IsRangePart ( Planned field ) =>
		SetupSchemaAlignment.Words(field.Name).Any(word => StartWords.Contains(word) || EndWords.Contains(word));

	/// <summary>The fields still awaiting the person's answer: each labelled proposal a role challenged, in the
	/// order the person is shown them.</summary>
	internal IReadOnlyList<Planned> Proposals => [.. Fields.Where(planned => planned.Pending != null)];

	/// <summary>What the person is shown to answer the proposals: one card listing each against the role it would
	/// wear and what that role means, answered by the number of each proposal she accepts.</summary>
	internal string ProposalsJson() =>
		JsonSerializer.Serialize(this.Proposals.Select((field, index) => new { number = index + 1, label = field.Label ?? field.Name, role = field.Pending!.Name, meaning = field.Pending.Meaning }));

	/// <summary>One planned field: its name, the label the document prints, the role it wears (empty for none), its
	/// kind, and the role it is proposed for while the person has not answered.</summary>
	internal sealed record Planned ( string Name, string? Label, string RoleId, string Kind, SetupSchemaLibrary.Role? Pending = null );
}
