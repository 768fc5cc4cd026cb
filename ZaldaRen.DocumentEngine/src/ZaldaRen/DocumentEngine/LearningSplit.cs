using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Which of a job's documents learners train on, choose with (validation) and are measured on
/// (test). The split is by source, so every document of one file lands in the same slice and no
/// source straddles training and test; about 60/20/20, fixed by the source key so the same file
/// always falls the same way. A slice once recorded for a job (job_learning_split) stands.
/// </summary>
internal static class LearningSplit
{
    /// <summary>One document to place: its id, the key of the source it came from, and its type.</summary>
    internal sealed record Member(string DocumentId, string SourceKey, string DocumentType);

    /// <summary>The source a document came from: its content hash, else its file, else the document itself.</summary>
    internal static string SourceKey(DocumentResult document)
    {
        var page = document.Pages.FirstOrDefault();
        if (page?.TeachingSourceHash is { Length: > 0 } hash)
            return "content:" + hash.ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(page?.SourcePath))
            return "source:" + Path.GetFullPath(page.SourcePath).ToUpperInvariant();
        return "document:" + document.Id;
    }

    /// <summary>The slice a source falls in when none is recorded: three in five train, one validates, one tests.</summary>
    internal static LearningSlice Assign(string sourceKey)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(sourceKey));
        return (BitConverter.ToUInt32(digest, 0) % 5) switch
        {
            < 3 => LearningSlice.Train,
            3 => LearningSlice.Validation,
            _ => LearningSlice.Test,
        };
    }

    internal static string Name(LearningSlice slice) => slice switch
    {
        LearningSlice.Validation => "validation",
        LearningSlice.Test => "test",
        _ => "train",
    };

    /// <summary>A recorded slice name; anything unknown trains.</summary>
    internal static LearningSlice Parse(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "validation" => LearningSlice.Validation,
        "test" => LearningSlice.Test,
        _ => LearningSlice.Train,
    };

    /// <summary>
    /// Each member document's slice: the one recorded for the document itself (a restored
    /// document keeps its own), else the one recorded for its source, else a new assignment,
    /// recorded when <paramref name="record"/> is set.
    /// </summary>
    internal static Dictionary<string, LearningSlice> ResolveDocuments(SqliteConnection connection,
        SqliteTransaction transaction, string jobId, IReadOnlyList<Member> members, bool record)
    {
        var slices = new Dictionary<string, LearningSlice>(StringComparer.Ordinal);
        using var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "SELECT slice FROM job_learning_split WHERE job_id = $j AND source_key = $k;";
        read.Parameters.AddWithValue("$j", jobId);
        var readKey = read.Parameters.Add("$k", SqliteType.Text);
        using var write = connection.CreateCommand();
        write.Transaction = transaction;
        write.CommandText = "INSERT OR IGNORE INTO job_learning_split(job_id, source_key, slice, assigned_at) VALUES ($j, $k, $s, $at);";
        write.Parameters.AddWithValue("$j", jobId);
        write.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        var writeKey = write.Parameters.Add("$k", SqliteType.Text);
        var writeSlice = write.Parameters.Add("$s", SqliteType.Text);
        var bySource = new Dictionary<string, LearningSlice>(StringComparer.Ordinal);
        foreach (var member in members)
        {
            if (Recorded(member.SourceKey + "#" + member.DocumentId) is { } own)
            {
                slices[member.DocumentId] = own;
                continue;
            }
            if (!bySource.TryGetValue(member.SourceKey, out var slice))
            {
                if (Recorded(member.SourceKey) is { } recorded)
                    slice = recorded;
                else
                {
                    slice = Assign(member.SourceKey);
                    if (record)
                    {
                        writeKey.Value = member.SourceKey;
                        writeSlice.Value = Name(slice);
                        write.ExecuteNonQuery();
                    }
                }
                bySource[member.SourceKey] = slice;
            }
            slices[member.DocumentId] = slice;
        }
        return slices;

        LearningSlice? Recorded(string key)
        {
            readKey.Value = key;
            return read.ExecuteScalar() is string name ? Parse(name) : null;
        }
    }
}
