using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>The extraction schema of a job's document type: its name, fields and identity.</summary>
    internal static DocumentTypeSchema ToDocumentTypeSchema(JobDocumentTypeDefinition type) => new(
        type.Name,
        [.. type.Fields.Select(field => new FieldSchema(field.Name, field.Kind, field.Required, field.ReadText,
            field.ReadBarcode, field.Description, field.Multiple, field.Id, field.SemanticId, field.BarcodeSymbology,
            field.BarcodeValuePrefix, field.ValuePattern, field.FormatExample, field.ReadingInstruction,
            field.LearnedFromCount, field.ShiftLineItemColumns, field.RepairUnbalancedQuantity, field.DefaultValue)
        { TableReadingPlan = field.TableReadingPlan })],
        type.Description, type.Id, type.SchemaVersion, type.SemanticId);

    /// <summary>
    /// The job's learned type names, read on <paramref name="connection"/>: the live types now, the
    /// names every type carried in the job's schema history only when a stored name asks for them.
    /// <paramref name="enter"/>, when given, is the gate both reads are made under.
    /// </summary>
    private static LearnedTypeNames LearnedTypeNamesOf(
        string jobId, SqliteConnection connection, SqliteTransaction? transaction = null, Func<Guard>? enter = null)
    {
        List<(string TypeId, string TypeName)> current;
        using (enter?.Invoke())
            current = ReadTypeNames(connection, transaction, jobId, """
                SELECT json_extract(t.value,'$.id'), json_extract(t.value,'$.name')
                FROM jobs j, json_each(j.definition_json,'$.documentTypes') t
                WHERE j.job_id=$job AND COALESCE(json_extract(t.value,'$.status'),'') <> 'removed';
                """);
        return new LearnedTypeNames(current, () =>
        {
            using (enter?.Invoke())
                return TypeNameHistory(connection, transaction?.Connection is null ? null : transaction, jobId);
        });
    }

    /// <summary>The learned type names of a job as given (not as stored), with the stored schema history.</summary>
    private LearnedTypeNames LearnedTypeNamesOf(JobDefinition job) => new(
        job.DocumentTypes.Where(type => type.Status != "removed").Select(type => (type.Id, type.Name)),
        () => ReadSnapshot((connection, transaction) => TypeNameHistory(connection, transaction, job.Id)));

    /// <summary>The job's learned type names, read once, on first use, under the writer gate.</summary>
    private Func<LearnedTypeNames> TypeIdentitiesOf(string jobId)
    {
        LearnedTypeNames? names = null;
        return () => names ??= LearnedTypeNamesOf(jobId, _connection, null, () => Enter(nameof(TypeIdentitiesOf)));
    }

    private static List<(string TypeId, string TypeName)> TypeNameHistory(
        SqliteConnection connection, SqliteTransaction? transaction, string jobId) =>
        ReadTypeNames(connection, transaction, jobId, """
            SELECT DISTINCT json_extract(t.value,'$.id'), json_extract(t.value,'$.name')
            FROM job_schema_versions v, json_each(v.definition_json,'$.documentTypes') t
            WHERE v.job_id=$job;
            """);

    private static List<(string TypeId, string TypeName)> ReadTypeNames(
        SqliteConnection connection, SqliteTransaction? transaction, string jobId, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$job", jobId);
        var names = new List<(string, string)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                names.Add((reader.GetString(0), reader.GetString(1)));
        return names;
    }
}
