
namespace ZaldaRen.DocumentEngine;

/// <summary>The presentation group and rank of a field, read from its role, its kind, and the
/// words of its name.</summary>
internal static class SetupFieldGroup
{
    /// <summary>The presentation band a field's name places it in: the identity leads, then the
    /// decision, then reference material, and the rest stands last.</summary>
    internal const int Identifier = 0;
    /// <summary>
    /// The bands are the tens digit of Rank: 0 to 9 is Identifier, 10 to 19 is Decision, 20 to 29
    /// is Reference, and 30 is Rest.
    /// </summary>
    internal const int Decision = 1;
    internal const int Reference = 2;
    internal const int Rest = 3;

    internal static int Of(string name, string? kind = null, SetupSchemaLibrary.Role? role = null,
        string? typeName = null)
        => Rank(name, kind, role, typeName) / 10;

    /// <summary>The field's rank; its tens are the field's group.</summary>
    internal static int Rank(string name, string? kind = null, SetupSchemaLibrary.Role? role = null,
        string? typeName = null)
    {
        // A known role takes precedence over the words of the name. Identity roles lead, and party
        // roles fall back to the Decision band.
        if (role is not null && (role.Id is "reference" or "tax-id" or "account"
            || SetupRoleKinds.KindOf(role) == "identifier"))
            return Identifier;
        if (role is not null && SetupRoleKinds.IsParty(role))
            return Decision * 10;
        var words = SetupSchemaAlignment.Words(name);
        // A name part counts as a stroke only alongside "name", so "First Name" ranks 30 while a
        // bare "First" is tested further.
        if (words.Contains("signature") || words.Contains("initial")
            || words.Contains("code") || (words.Contains("name") && words.Any(NamePartWords.Contains)))
            return 30;                // the form's own strokes: to one side of the fields it certifies
        if (words.Any(PersonalIdWords.Contains))
            return 0;                 // a person's own number leads
        var measure = kind is not null && MeasureKinds.Contains(kind);
        // With a measuring kind, "number" means a quantity and not an id, so "Number of Hours"
        // typed as an integer skips this branch.
        if (words.Any(word => NumberWords.Contains(word) && !(word == "number" && measure)))
        {
            // A number neither the type nor a party owns stands apart from the identity.
            if (!Owned(words, typeName) && !words.Any(PartyWords.Contains))
                return 20;
            // A number the type or a party owns leads with the identity, as "Employee Number" does
            // on an employee form.
            return 0;
        }
        // This test comes after the number test, so "Name Number" ranks as a number and not a
        // name.
        if (words.Contains("name"))
            return Decision * 10;
        // A party's contact follows the party it belongs to ("Vendor Address", "Web Site Address").
        if (words.Any(ContactWords.Contains))
            return Reference * 10;
        if (kind == "identifier")
        {
            if (!Owned(words, typeName) && !words.Any(PartyWords.Contains))
                return 20;
            return Identifier;
        }
        // Dates rank 11 and come before money (10) only in the order of these tests. "Due Amount"
        // therefore ranks as a date.
        if (words.Any(DateWords.Contains) || kind is "date" or "date-time")
            return 11;
        if (words.Any(MoneyWords.Contains) || kind is "currency" or "percentage")
            return 10;                // a proceeding's terms and money read at the heading of its group
        if (words.Any(CategoryWords.Contains))
            return 12;                // a determination follows the dates and amounts it ties to
        // A field with no matching word and no party word falls to the last band, while a party
        // word alone keeps it in Decision.
        if (!words.Any(PartyWords.Contains))
            return 30;                // an unclaimed record leads nothing its own words do not support
        return Decision * 10;
    }

    // A field is owned when it echoes a word of the type's name other than "form", "of", "the", or a
    // number word ("Employee Vacation Request Form" owns the employee).
    private static bool Owned(IReadOnlyList<string> words, string? typeName)
        => typeName is not null
            && SetupSchemaAlignment.Words(typeName)
                .Where(word => word is not ("form" or "of" or "the"))
                .Any(word => words.Contains(word) && !NumberWords.Contains(word));

    /// <summary>
    /// These words are matched with ordinal comparison, so the words must already be lower case for
    /// the lookup to succeed.
    /// </summary>
    private static readonly HashSet<string> NumberWords = new(StringComparer.Ordinal)
    {
        "number", "identification", "ssn", "ein", "tin",
    };

    // A personal id is its owner's identity, not one of its numbers: it always leads.
    private static readonly HashSet<string> PersonalIdWords = new(StringComparer.Ordinal)
    {
        "ssn", "ein", "tin", "social", "birth",
    };

    // Contact information follows the party it belongs to.
    private static readonly HashSet<string> ContactWords = new(StringComparer.Ordinal)
    {
        "phone", "email", "address", "zip",
    };

    // The parts of one person's name, whatever order they come in.
    private static readonly HashSet<string> NamePartWords = new(StringComparer.Ordinal)
    {
        "first", "last", "middle", "given", "family",
    };

    // Sums, pay, and scores.
    private static readonly HashSet<string> MoneyWords = new(StringComparer.Ordinal)
    {
        "total", "subtotal", "tax", "amount", "balance", "price", "cost", "fee", "charge", "premium",
        "pay", "wage", "salary", "compensation", "advance", "reimbursement", "withholding", "award",
        "hour", "score", "gpa",
    };

    private static readonly HashSet<string> DateWords = new(StringComparer.Ordinal)
    {
        // A "Vacation Start/End" pair is a plan's period; a "Date Last Employed"/"Original Hire Date"
        // or "Need For Overtime From/To" request lead their block as ordinary date fields do.
        "date", "day", "deadline", "due", "period", "term", "year", "start", "end", "need",
    };

    // A determination or choice for a record, and what the record concerns.
    private static readonly HashSet<string> CategoryWords = new(StringComparer.Ordinal)
    {
        // A proceeding's own outcome, however its domain calls it: a board's determination,
        // a committee's credentialing evidence, an academic hold, a benefits plan's coverage choice.
        "status", "type", "category", "classification", "tier", "level", "rating",
        "decision", "determination", "result", "outcome", "eligibility", "citizenship",
        "hold", "compliance", "plan", "coverage", "program",
        // What the record concerns: the credential sought, the school's degree and department,
        // its center, an exam, and a requested item.
        "major", "degree", "position", "department", "center", "exam", "requested",
    };

    // Kinds that measure rather than identify: their "number" is a quantity.
    private static readonly HashSet<string> MeasureKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "number", "integer", "decimal", "currency", "percentage",
    };

    private static readonly HashSet<string> PartyWords = new(StringComparer.Ordinal)
    {
        "employee", "employer", "student", "applicant", "candidate", "worker",
        "vendor", "supplier", "seller", "buyer", "customer", "client",
        "company", "organization", "institution", "school", "college", "university", "agency",
        "recipient", "patient", "member", "taxpayer", "examinee", "affiant", "manager",
        "payee", "payer", "insured",
        "borrower", "lender", "tenant", "landlord", "owner", "carrier", "shipper",
        "consignee", "provider", "contractor", "issuer", "beneficiary", "claimant",
        "participant", "holder", "taker", "reviewer",
    };
}
