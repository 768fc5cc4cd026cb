/*
 * Turns JSON answer text into validated records: a field design, a per-candidate pick list and a
 * set of accepted proposal ids. Each parser opens its own JsonDocument and checks the values
 * against the families, role ids or counts it is given. Values out of range throw
 * InvalidDataException, and a missing required property throws from the JSON library. FamilyOf and
 * Bounded serve both the design and pick parsers, resolving the family and trimming and
 * length-checking text.
 */
using System.Text.Json;
using static ZaldaRen.DocumentEngine.SetupSchemaLibrary;
namespace ZaldaRen.DocumentEngine;

internal static class SetupDesignAnswers
{
    internal static Design ParseDesign(string answer, IReadOnlyList<Family> families, IReadOnlyList<string> absentIds)
    {
        using var json=JsonDocument.Parse(answer);
        var root=json.RootElement;
        var roles=SetupDesignQuestions.RoleIds(families).ToHashSet(StringComparer.Ordinal);
        // A missing or null role becomes "custom" and a null kind becomes "text", but a missing
        // kind throws.
        List<DesignedField> fields=[..root.GetProperty("fields").EnumerateArray().Select(static item=>new DesignedField(Bounded(item,"label",32),Bounded(item,"name",40),
            item.TryGetProperty("role",out var role)?role.GetString()??"custom":"custom",item.GetProperty("kind").GetString()??"text"))];
        // Between 1 and 12 fields are accepted, and any role other than "custom" must be a known
        // role id.
        if(fields.Count is<1 or>12 || fields.Any(field=>field.Role!="custom"&&!roles.Contains(field.Role))||fields.Any(field=>!SetupDesignQuestions.Kinds.Contains(field.Kind)))
            throw new InvalidDataException("Setup design answer is out of bounds.");
        List<string> absent=root.TryGetProperty("absent",out var omitted)?[..omitted.EnumerateArray().Select(static id=>id.GetString()??"")]:[];
        // Duplicates pass this check and are removed only when the record is built.
        if(absent.Any(id=>!absentIds.Contains(id)))throw new InvalidDataException("Setup design answer names an unknown absent role.");
        // Null or empty column entries are dropped rather than rejected.
        var columns=root.GetProperty("columns").EnumerateArray().Select(static column=>column.GetString()??"").Where(static column=>column.Length>0).ToList();
        var labels=fields.Select(static field=>SetupPrintedLabels.Fold(field.Label)).ToList();
        // True only with exactly 12 fields where one folded label appears three or more times.
        var repeated=fields.Count==12&&labels.GroupBy(static label=>label,StringComparer.Ordinal).Any(static group=>group.Count()>2);
        return new(FamilyOf(root,families),fields,columns,[.. absent.Distinct(StringComparer.Ordinal)],repeated);
    }

    internal static Pick ParsePick(string answer,IReadOnlyList<Family> families,int candidates)
    {
        using var json=JsonDocument.Parse(answer);
        var root=json.RootElement;
        var allowed=new HashSet<string>(["skip","field",..SetupDesignQuestions.RoleIds(families)],StringComparer.Ordinal);
        var picks=root.GetProperty("pick").EnumerateArray().Select(static item=>item.GetString()??"").ToList();
        // Each candidate needs exactly one answer, in order: "skip", "field" or a role id.
        if(picks.Count!=candidates||picks.Any(pick=>!allowed.Contains(pick)))throw new InvalidDataException("Setup pick answer does not answer each candidate once.");
        // Select is lazy, so only the first three extras are bounds-checked and later ones are
        // ignored unchecked.
        var extras=root.GetProperty("extra").EnumerateArray().Select(static item=>new Extra(Bounded(item,"label",40),Bounded(item,"name",40))).Take(3).ToList();
        return new(FamilyOf(root,families),picks,extras);
    }

    internal static int[] ParseChallenge(string answer,int proposals)
    {
        using var json=JsonDocument.Parse(answer);
        var ids=json.RootElement.GetProperty("acceptedIds").EnumerateArray().Select(static id=>id.GetInt32()).ToArray();
        // Ids run from 1 to proposals. With proposals=3, [2,2,3] returns [2,3] and [0] throws.
        return ids.Any(id=>id<1||id>proposals)?throw new InvalidDataException("Setup challenge accepted an unknown proposal."):ids.Distinct().ToArray();
    }

    private static string? FamilyOf(JsonElement root,IReadOnlyList<Family> families)
    {
        // A single family wins whatever the answer says, and an unknown family id yields null.
        if(families.Count==1)return families[0].Id;
        if(families.Count==0||!root.TryGetProperty("family",out var family))return null;
        var id=family.GetString();
        return families.Any(item=>item.Id==id)?id:null;
    }

    private static string Bounded(JsonElement item,string property,int max)
    {
        var text=item.GetProperty(property).GetString()?.Trim()??"";
        // For example, "  Date " becomes "Date". Text that is empty after trimming, or longer than
        // max, throws.
        return text.Length is>0 and var length&&length<=max?text:throw new InvalidDataException("Setup design text is out of bounds.");
    }

    internal sealed record DesignedField(string Label,string Name,string Role,string Kind);
    internal sealed record Design(string? Family,IReadOnlyList<DesignedField> Fields,IReadOnlyList<string> Columns,IReadOnlyList<string> Absent, bool Repeated);
    internal sealed record Extra(string Label,string Name);
    internal sealed record Pick(string? Family,IReadOnlyList<string> Picks,IReadOnlyList<Extra> Extras);
}
