/*
 * Turns name/value pairs into Drive application properties plus one combined description, and
 * sends them to the file in a single PATCH. Names become keys through PropertyKey, and Fit cuts
 * each value to the bytes its key leaves. Pairs that cannot become a property are reported back in
 * the outcome rather than failing the call.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.GoogleDrive;

/// <summary>
/// Writing the mapped values of a completed export back onto its file: each as an application property
/// Drive can search on, and all of them together in the file's description.
/// </summary>
public sealed partial class DriveSession
{
    public async Task<MetadataOutcome> DescribeAsync(StorageItem item, IReadOnlyList<KeyValuePair<string, string>> values, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(values);
        var fileId = DrivePlaces.FileOf(item.Id)
            ?? throw new EgressException(EgressFailure.Invalid, "That file is not one ZaldaRen filed");

        var properties = new JsonObject();
        var notes = new List<string>();
        var applied = new List<string>();
        var unmatched = new List<string>();
        foreach (var (name, value) in values)
        {
            // Duplicates are judged after sanitizing: "a b" and "a_b" both become "a_b", so the
            // second is listed twice.
            var key = PropertyKey(name);
            // The checks run in this order, so once 30 properties are held every later pair
            // reports the count, even a nameless one. PropertyKey yields ASCII only, so its byte
            // count equals its length.
            var problem = properties.Count >= MaxProperties ? $"more than {MaxProperties} properties"
                : Encoding.UTF8.GetByteCount(key) >= MaxPropertyBytes ? "the name is too long for a Google Drive property"
                : properties.ContainsKey(key) ? "listed twice"
                : null;
            // An empty key, from a blank or all-whitespace name, has no problem of its own and is
            // reported as having no name.
            if (key.Length == 0 || problem is not null)
            {
                unmatched.Add($"{name}: {problem ?? "no name"}");
                continue;
            }
            // Key and value share one 124-byte budget: a 4-byte key such as "Case" leaves 120
            // bytes for the value.
            properties[key] = Fit(value.Trim(), MaxPropertyBytes - Encoding.UTF8.GetByteCount(key));
            // The description keeps the whole trimmed value, not the fitted one.
            notes.Add($"{name.Trim()}: {value.Trim()}");
            applied.Add(name);
        }
        // With nothing accepted no request is sent, and the outcome lists only unmatched names.
        if (properties.Count > 0)
        {
            var description = string.Join('\n', notes);
            var body = new JsonObject
            {
                ["appProperties"] = properties,
                ["description"] = description.Length <= MaxDescription ? description : description[..MaxDescription],
            };
            // fields=id limits Drive's reply to the id; the reply body is not read here.
            var url = drive.Url($"/files/{Uri.EscapeDataString(fileId)}?{AllDrives}&fields=id");
            await drive.SendAsync(new DriveCall(HttpMethod.Patch, url, accessToken, () => EgressHttp.JsonContent(body)), cancellationToken).ConfigureAwait(false);
        }
        return new MetadataOutcome(applied, unmatched);
    }

    /// <summary>A property key from the name's letters, digits and allowed punctuation; anything else becomes an underscore.</summary>
    public static string PropertyKey(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var key = new StringBuilder();
        var text = name.Trim();
        for (var at = 0; at < text.Length; at++)
        {
            var c = text[at];
            // Each UTF-16 unit is mapped on its own, so "Case #" becomes "Case__" and a non-ASCII
            // letter becomes one underscore.
            key.Append(char.IsAsciiLetterOrDigit(c) || ".!@$%^&*()-_/".Contains(c, StringComparison.Ordinal) ? c : '_');
        }
        return key.ToString();
    }

    /// <summary>As much of the value as fits, cut on a character and never inside one.</summary>
    public static string Fit(string value, int bytes)
    {
        ArgumentNullException.ThrowIfNull(value);
        var fitted = new StringBuilder();
        var used = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            // Adding before checking stops at the first rune that would overflow: with 5 bytes,
            // "abcdé" keeps "abcd" because é needs 2 bytes and would make 6. A budget of zero or
            // less gives an empty string.
            used += rune.Utf8SequenceLength;
            if (used > bytes)
            {
                break;
            }
            fitted.Append(rune);
        }
        return fitted.ToString();
    }
}
