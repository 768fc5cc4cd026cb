/*
 * Stores and checks the destination binding that ties a local job to either a filesystem
 * destination or a Content Central catalog in SQLite. The public save and create methods first
 * take the guard returned by Enter, then open a transaction, then run the core save inside it and
 * commit only after every step succeeds. The core save checks the requested binding against the
 * stored job and its export routing. It then upserts the binding row, deletes its child rows and
 * writes the type, field and unsent-field rows again from the request. Creating a catalog-backed
 * job writes the job, its binding and default export settings in one transaction, and refuses a
 * second local job for an already bound catalog unless the caller names the job it reviewed.
 * Separate static helpers compare a stored binding with a fresh catalog observation and bind the
 * parameters of an observation token.
 */
namespace ZaldaRen.DocumentEngine;

using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using Microsoft.Data.Sqlite;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns true only when the binding still agrees with a catalog observation. The catalog
    /// name, schema revision, filing revision and status must be ordinal-equal, and each bound
    /// type's hold reason must equal the one derived from blockedTypes. Bound remote type ids are
    /// indexed ignoring case, so ToDictionary throws if two bound types share a remote id that
    /// differs only in case. Catalog types that no binding entry refers to are ignored. Example: a
    /// bound type "a1" named "Invoice" against a catalog type "A1" named "Invoices" returns false.
    /// </summary>
    private static bool MatchesContentCentralCatalogObservation(
        JobDestinationBinding binding,
        ContentCentralCatalogDefinition catalog,
        string status,
        IReadOnlyDictionary<string, string> blockedTypes)
    {
        if (!string.Equals(binding.RemoteCatalogName, catalog.Catalog.Name, StringComparison.Ordinal)
            || !string.Equals(binding.RemoteDeliverySchemaRevision, catalog.Catalog.SchemaRevision, StringComparison.Ordinal)
            || !string.Equals(binding.RemoteFilingRevisionObserved, catalog.Catalog.FilingRevision, StringComparison.Ordinal)
            || !binding.Status.Equals(status, StringComparison.Ordinal))
        {
            return false;
        }
        // A type with a null HoldReason matches only when blockedTypes has no entry for it or the
        // entry is blank, because HoldReasonFor returns null in both cases.
        if (binding.DocumentTypes.Any(type =>
            !string.Equals(type.HoldReason, HoldReasonFor(blockedTypes, type.LocalDocumentTypeId), StringComparison.Ordinal)))
        {
            return false;
        }
        Dictionary<string, string> boundNames = binding.DocumentTypes.ToDictionary(
            value => value.RemoteDocumentTypeId,
            value => value.RemoteName,
            StringComparer.OrdinalIgnoreCase);
        // Only catalog types that appear in the binding are compared, and their names are compared
        // case-sensitively.
        return catalog.DocumentTypes.All(type =>
            !boundNames.TryGetValue(type.Id, out string? boundName)
            || boundName.Equals(type.Name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Yields null when the local type has no entry or its reason is null, empty or whitespace.
    /// Otherwise it returns the reason after ContentCentralFailure.SafeLine with a limit argument
    /// of 1000, so the same text is produced both when reasons are compared and when they are
    /// stored.
    /// </summary>
    private static string? HoldReasonFor(
        IReadOnlyDictionary<string, string> blockedTypes,
        string localDocumentTypeId)
    {
        return blockedTypes.TryGetValue(localDocumentTypeId, out string? reason)
            && !string.IsNullOrWhiteSpace(reason)
            ? ContentCentralFailure.SafeLine(reason, 1000)
            : null;
    }

    /// <summary>
    /// Binds the eight token values under fixed names, so any command text that uses this helper
    /// can refer to $jobId through $remoteConnectionId. Only RemoteConnectionId is mapped to DBNull
    /// when it is null. The others are passed exactly as they are.
    /// </summary>
    private static void AddContentCentralBindingObservationParameters(
        SqliteCommand command,
        ContentCentralBindingObservationToken expected)
    {
        command.Parameters.AddWithValue("$jobId", expected.JobId);
        command.Parameters.AddWithValue("$bindingId", expected.BindingId);
        command.Parameters.AddWithValue("$bindingRevision", expected.BindingRevision);
        command.Parameters.AddWithValue("$connectionId", expected.ConnectionId);
        command.Parameters.AddWithValue("$credentialReference", expected.CredentialReference);
        command.Parameters.AddWithValue("$catalogId", expected.CatalogId);
        command.Parameters.AddWithValue("$serverInstanceId", expected.ServerInstanceId);
        command.Parameters.AddWithValue("$remoteConnectionId",
            expected.RemoteConnectionId ?? (object)DBNull.Value);
    }

    /// <summary>
    /// If the core save throws, the using block disposes the transaction without a commit.
    /// Microsoft.Data.Sqlite then rolls it back, so no partial binding rows remain.
    /// </summary>
    public JobDestinationBinding SaveJobDestinationBinding(
        JobDestinationBinding requested)
    {
        using var guard = Enter(nameof(SaveJobDestinationBinding));
        using SqliteTransaction transaction = _connection.BeginTransaction();
        JobDestinationBinding result = SaveJobDestinationBindingCore(
            transaction, requested);
        transaction.Commit();
        return result;
    }

    /// <summary>
    /// Creates a new job that is bound to a Content Central catalog, and returns the job, the saved
    /// binding and the caller's warnings unchanged.
    /// </summary>
    public CatalogBackedJobResult CreateCatalogBackedJob(
        JobDefinition requestedJob,
        JobDestinationBinding requestedBinding,
        IReadOnlyList<string> warnings,
        string? acknowledgedBoundJobId)
    {
        using var guard = Enter(nameof(CreateCatalogBackedJob));
        // The job and binding shape are checked before the transaction opens, so malformed input
        // fails without touching the database.
        ValidateJob(requestedJob);
        if (!requestedBinding.JobId.Equals(
            requestedJob.Id, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The catalog binding does not belong to the new job.");
        }
        // Only an exact, case-sensitive "content-central" kind with a connection, a server
        // instance and a remote catalog id gets past this check. A filesystem binding is rejected
        // here.
        if (requestedBinding.DestinationKind != "content-central"
            || string.IsNullOrWhiteSpace(requestedBinding.ConnectionId)
            || string.IsNullOrWhiteSpace(requestedBinding.ServerInstanceId)
            || string.IsNullOrWhiteSpace(requestedBinding.RemoteCatalogId))
        {
            throw new InvalidDataException(
                "A catalog-backed job needs an active Content Central catalog binding.");
        }

        using SqliteTransaction transaction = _connection.BeginTransaction();
        // The existence check runs inside the transaction, so a job created between validation and
        // insert cannot slip through.
        if (ReadJob(transaction, requestedJob.Id) is not null)
        {
            throw new InvalidDataException("That job already exists.");
        }

        // Existence and duplicate-binding validation run in the same
        // transaction as the insert.
        (string JobId, string JobName)? existing = FindJobBoundToCatalogCore(
            transaction,
            requestedBinding.ServerInstanceId,
            requestedBinding.RemoteCatalogId);
        // The acknowledgement must describe what is stored now. If no job is bound, it must be
        // blank. If one is bound, it must be that job's exact id.
        if (existing is null)
        {
            // A non-blank acknowledgement with no bound job means the catalog was reviewed while
            // some job was bound to it, and that binding is now gone. Creation is refused until
            // the catalog is reviewed again.
            if (!string.IsNullOrWhiteSpace(acknowledgedBoundJobId))
            {
                throw new InvalidDataException(
                    "The catalog connection changed after it was reviewed. Review the catalog again before creating this job.");
            }
        }
        else
        {
            if (string.IsNullOrWhiteSpace(acknowledgedBoundJobId))
            {
                throw new InvalidDataException(
                    $"{requestedBinding.RemoteCatalogName ?? "That catalog"} is already connected to the {existing.Value.JobName} job. Confirm that existing job before creating another local job for the same catalog.");
            }
            // Example: a catalog bound to job "j2" while the caller acknowledged "j1" is refused.
            // A new review is needed before a duplicate job is allowed.
            if (!acknowledgedBoundJobId.Equals(
                existing.Value.JobId, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"The catalog connection changed after it was reviewed. Review the current {existing.Value.JobName} job before creating another local job.");
            }
        }

        JobDefinition job = SaveJobCore(
            transaction, requestedJob, null, null);
        // The binding is saved before the export settings, and no settings are passed in. The
        // type-count check inside therefore uses whatever ReadExportSettings finds for the new job
        // at this point.
        JobDestinationBinding binding = SaveJobDestinationBindingCore(
            transaction, requestedBinding);

        // The default settings start at revision 0 with the starter filing plan, and point at the
        // binding id that was just saved, so the job exports to this catalog from the start.
        SaveExportSettingsCore(transaction,
            new ExportJobSettings(
                job.Id,
                "",
                "continuous",
                "searchable-pdf",
                null,
                FilingPlanEvaluator.StarterPlan(job),
                DateTimeOffset.UtcNow,
                DestinationKind: "content-central",
                DestinationBindingId: binding.BindingId,
                Revision: 0L,
                Files: "pdf-data-text"));
        transaction.Commit();
        return new CatalogBackedJobResult(job, binding, warnings);
    }

    /// <summary>
    /// Validates the requested binding against the stored job, then replaces the stored binding for
    /// that job and returns it as reread inside the same transaction. Callers that already hold new
    /// export settings pass them in. Otherwise the stored settings are read.
    /// </summary>
    private JobDestinationBinding SaveJobDestinationBindingCore(
        SqliteTransaction transaction,
        JobDestinationBinding requested,
        ExportJobSettings? exportSettings = null)
    {
        JobDefinition job = ReadJob(transaction, requested.JobId)
            ?? throw new InvalidDataException("That job no longer exists.");
        ExportJobSettings? shippedSettings = exportSettings
            ?? ReadExportSettings(_connection, transaction, requested.JobId);
        // With no type routes, or an empty route set, every non-archived job type counts as a
        // Content Central type. Otherwise ExportTypeRoutes decides. Example: three types, one
        // archived and no routes, gives a count of two.
        IReadOnlySet<string> contentCentralTypes = shippedSettings?.TypeRoutes is not { Count: > 0 }
            ? job.DocumentTypes
                .Where(type => type.Status != "archived")
                .Select(type => type.Id)
                .ToHashSet(StringComparer.Ordinal)
            : ExportTypeRoutes.ContentCentralTypeIds(shippedSettings, job);
        // The kind comparison is ordinal, so "Filesystem" or "Content-Central" is rejected.
        if (requested.DestinationKind != "filesystem"
            && requested.DestinationKind != "content-central")
        {
            throw new InvalidDataException(
                "The destination kind is not supported.");
        }
        if (requested.DestinationKind == "content-central")
        {
            if (string.IsNullOrWhiteSpace(requested.ConnectionId)
                || string.IsNullOrWhiteSpace(requested.RemoteCatalogId)
                || string.IsNullOrWhiteSpace(requested.ServerInstanceId))
            {
                throw new InvalidDataException(
                    "Content Central needs a connection, server, and catalog binding.");
            }
        }
        // Destination-backed bindings cannot silently become local or
        // half-connected. Schema and filing authority are both destination-owned.
        if (requested.DestinationKind == "content-central")
        {
            // Exactly as many document types must have no hold reason as there are Content Central
            // types, so held types are extra entries on top of that count. Local type ids must be
            // unique by ordinal comparison, and remote type ids must be unique ignoring case. The
            // remote catalog id must be a non-empty Guid.
            if (requested.SchemaAuthority != "destination"
                || requested.FilingAuthority != "destination"
                || requested.Status != "connected"
                || !Guid.TryParse(requested.RemoteCatalogId, out Guid remoteCatalogId)
                || remoteCatalogId == Guid.Empty
                || requested.DocumentTypes is null
                || requested.DocumentTypes.Count(type => type.HoldReason is null) != contentCentralTypes.Count
                || requested.DocumentTypes
                    .Select(type => type.LocalDocumentTypeId)
                    .Distinct(StringComparer.Ordinal).Count()
                    != requested.DocumentTypes.Count
                || requested.DocumentTypes.Select(
                    type => type.RemoteDocumentTypeId)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count()
                    != requested.DocumentTypes.Count)
            {
                throw new InvalidDataException(
                    "The Content Central destination binding has an invalid authority or document-type structure.");
            }
        }

        // Every bound type must exist in the job. SingleOrDefault also throws if the job itself
        // lists the same type id twice.
        foreach (DestinationTypeBinding binding in requested.DocumentTypes)
        {
            JobDocumentTypeDefinition localType = job.DocumentTypes.SingleOrDefault(
                candidate => candidate.Id == binding.LocalDocumentTypeId)
                ?? throw new InvalidDataException(
                    "The destination binding contains a document type that is not in this job.");
            // For Content Central, an archived local type, a remote type id that is not a
            // non-empty Guid, or fields that are missing or duplicated on either side all reject
            // the whole binding.
            if (requested.DestinationKind == "content-central"
                && (localType.Status == "archived"
                    || !Guid.TryParse(
                        binding.RemoteDocumentTypeId,
                        out Guid remoteTypeId)
                    || remoteTypeId == Guid.Empty
                    || binding.Fields is null
                    || binding.Fields
                        .Select(field => field.LocalFieldId)
                        .Distinct(StringComparer.Ordinal).Count()
                        != binding.Fields.Count
                    || binding.Fields
                        .Select(field => field.RemoteFieldId)
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count()
                        != binding.Fields.Count))
            {
                throw new InvalidDataException(
                    "The Content Central destination binding contains an invalid document type or duplicate field.");
            }
            // A missing unsent list is treated as empty, so the check below and the insert loop
            // accept null.
            IReadOnlyList<string> unsentLocalFields =
                binding.UnsentLocalFieldIds ?? Array.Empty<string>();
            // An unsent local field must be listed once and must name a field of this type that
            // the binding sends nowhere.
            if (unsentLocalFields.Count
                != unsentLocalFields.Distinct(StringComparer.Ordinal).Count()
                || unsentLocalFields.Any(
                    fieldId => !localType.Fields.Any(
                        field => field.Id == fieldId
                            && binding.Fields?.Any(bound => bound.LocalFieldId == fieldId) != true)))
            {
                // This rejects an id listed twice, an id that is not a field of this local type,
                // and an id that this type's bindings already send.
                throw new InvalidDataException(
                    "The destination binding contains an invalid unsent local field choice.");
            }
            if (requested.DestinationKind == "content-central")
            {
                // SingleOrDefault throws if a local type has more than one line-items field, so at
                // most one table per type is accepted.
                JobFieldDefinition? table = localType.Fields.SingleOrDefault(
                    field => field.Kind == "line-items");
                // Each field must belong to this local type and carry a non-empty Guid remote id,
                // a remote value type and an ownership value. Line-item order must be 0 to 10,000,
                // maximum length 1 to 100,000 and decimal places 0 to 28, with at most 1,000
                // choices. A maximum length of 0 fails.
                foreach (DestinationFieldBinding field in binding.Fields)
                {
                    if (!field.LocalDocumentTypeId.Equals(localType.Id, StringComparison.Ordinal)
                        || !Guid.TryParse(
                            field.RemoteFieldId, out Guid remoteFieldId)
                        || remoteFieldId == Guid.Empty
                        || string.IsNullOrWhiteSpace(field.RemoteValueType)
                        || string.IsNullOrWhiteSpace(field.ValueOwnership)
                        || (field.LineItemOrder is { } lineOrder
                            && (lineOrder is < 0 or > 10_000))
                        || (field.MaximumLength is { } length
                            && (length is < 1 or > 100_000))
                        || (field.DecimalPlaces is { } places
                            && (places is < 0 or > 28))
                        || (field.Choices?.Count ?? 0) > 1000)
                    {
                        throw new InvalidDataException(
                            "The Content Central destination binding contains an invalid field.");
                    }
                    // Fields whose value is not delivered skip every type check below. Their only
                    // rule is the placeholder id.
                    if (!field.DeliverValue)
                    {
                        // Destination-owned fields keep a stable placeholder
                        // identity derived from the remote field id.
                        if (!field.LocalFieldId.Equals(
                            "remote:" + field.RemoteFieldId,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException(
                                "A destination-owned Content Central field has an invalid local placeholder.");
                        }
                        continue;
                    }
                    string expectedType;
                    // A delivered line-item field is addressed as "<table id>:<column>" under the
                    // type's single line-items field. A type without such a field cannot deliver
                    // line items.
                    if (field.IsLineItem)
                    {
                        if (table is null
                            || !field.LocalFieldId.StartsWith(
                            table.Id + ":", StringComparison.Ordinal))
                        {
                            throw new InvalidDataException(
                                "A delivered Content Central line-item field is not in this job's table.");
                        }
                        // Example: table id "items" and local id "items:quantity" give the column
                        // "quantity", which must map to "decimal".
                        string column = field.LocalFieldId[(table.Id.Length + 1)..];
                        expectedType = column switch
                        {
                            "description" => "text",
                            "quantity" or "unitprice" or "amount" => "decimal",
                            _ => ""
                        };
                        // Column names match case-sensitively, so "items:Quantity" is rejected. A
                        // line-item field must also carry an order.
                        if (expectedType.Length == 0
                            || field.RemoteValueType != expectedType
                            || field.LineItemOrder is null)
                        {
                            throw new InvalidDataException(
                                "A delivered Content Central line-item field has an unsupported local column or type.");
                        }
                        continue;
                    }
                    // A delivered field that is not a line item must be a real field of the local
                    // type, looked up by exact id.
                    JobFieldDefinition localField = localType.Fields.SingleOrDefault(
                        candidate => candidate.Id == field.LocalFieldId)
                        ?? throw new InvalidDataException(
                            "A delivered Content Central field is not in this job.");
                    // The local kind is lowercased before mapping. "Currency" maps to "decimal",
                    // and any unlisted kind falls back to "text". The remote type must then equal
                    // that mapped type exactly.
                    expectedType = localField.Kind.ToLowerInvariant() switch
                    {
                        "date" => "date",
                        "decimal" or "currency" or "number" => "decimal",
                        "integer" => "integer",
                        _ => "text"
                    };
                    // A line-item order on a field that is not a line item is rejected even when
                    // its types match.
                    if (field.RemoteValueType != expectedType || field.LineItemOrder is not null)
                    {
                        throw new InvalidDataException(
                            "A delivered Content Central field does not match its local value type.");
                    }
                }
            }
        }
        // The binding id is taken from the stored binding first, then from the request, and is
        // otherwise generated as "bind_" followed by 32 hex digits. A stored id therefore wins
        // over a different requested id.
        JobDestinationBinding? current = ReadJobDestinationBinding(
            transaction, requested.JobId);
        string bindingId = current?.BindingId
            ?? (string.IsNullOrWhiteSpace(requested.BindingId)
                ? $"bind_{Guid.NewGuid():N}"
                : requested.BindingId);
        // Revisions start at 1 and go up by one on each save. Example: a stored revision of 3 is
        // saved as 4.
        int revision = current is null ? 1 : current.BindingRevision + 1;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        using (SqliteCommand binding = _connection.CreateCommand())
        {
            binding.Transaction = transaction;
            // The upsert is keyed on job_id, so each job has at most one binding. The update
            // leaves binding_id and created_at untouched. The three deletes remove the child rows
            // for this binding, so the loops below rebuild them from the request instead of
            // merging.
            binding.CommandText = """
INSERT INTO job_destination_bindings(
    binding_id,job_id,destination_kind,connection_id,remote_catalog_id,
    remote_catalog_name_snapshot,server_instance_id,schema_authority,filing_authority,
    remote_delivery_schema_revision,remote_filing_revision_observed,binding_revision,
    status,created_at,updated_at)
VALUES($id,$jobId,$kind,$connection,$catalog,$catalogName,$server,$schemaAuthority,
    $filingAuthority,$schemaRevision,$filingRevision,$revision,$status,$created,$updated)
ON CONFLICT(job_id) DO UPDATE SET
    destination_kind=excluded.destination_kind,connection_id=excluded.connection_id,
    remote_catalog_id=excluded.remote_catalog_id,remote_catalog_name_snapshot=excluded.remote_catalog_name_snapshot,
    server_instance_id=excluded.server_instance_id,schema_authority=excluded.schema_authority,
    filing_authority=excluded.filing_authority,remote_delivery_schema_revision=excluded.remote_delivery_schema_revision,
    remote_filing_revision_observed=excluded.remote_filing_revision_observed,binding_revision=excluded.binding_revision,
    status=excluded.status,updated_at=excluded.updated_at;
DELETE FROM job_destination_unsent_local_fields WHERE binding_id=$id;
DELETE FROM job_destination_field_bindings WHERE binding_id=$id;
DELETE FROM job_destination_type_bindings WHERE binding_id=$id;
""";
            binding.Parameters.AddWithValue("$id", bindingId);
            binding.Parameters.AddWithValue("$jobId", requested.JobId);
            binding.Parameters.AddWithValue("$kind", requested.DestinationKind);
            binding.Parameters.AddWithValue("$connection", requested.ConnectionId ?? (object)DBNull.Value);
            binding.Parameters.AddWithValue("$catalog", requested.RemoteCatalogId ?? (object)DBNull.Value);
            binding.Parameters.AddWithValue("$catalogName", requested.RemoteCatalogName ?? (object)DBNull.Value);
            binding.Parameters.AddWithValue("$server", requested.ServerInstanceId ?? (object)DBNull.Value);
            binding.Parameters.AddWithValue("$schemaAuthority", requested.SchemaAuthority);
            binding.Parameters.AddWithValue("$filingAuthority", requested.FilingAuthority);
            binding.Parameters.AddWithValue("$schemaRevision", requested.RemoteDeliverySchemaRevision ?? (object)DBNull.Value);
            binding.Parameters.AddWithValue("$filingRevision", requested.RemoteFilingRevisionObserved ?? (object)DBNull.Value);
            binding.Parameters.AddWithValue("$revision", revision);
            binding.Parameters.AddWithValue("$status", requested.Status);
            // Timestamps are stored as round-trip "O" strings. The stored creation time is reused
            // when a binding already exists.
            binding.Parameters.AddWithValue("$created", (current?.CreatedAt ?? now).ToString("O"));
            binding.Parameters.AddWithValue("$updated", now.ToString("O"));
            binding.ExecuteNonQuery();
        }

        // Each type row is written, then its field rows, then its unsent-field rows, all keyed by
        // the binding id chosen above.
        foreach (DestinationTypeBinding type in requested.DocumentTypes)
        {
            using SqliteCommand typeCommand = _connection.CreateCommand();
            typeCommand.Transaction = transaction;
            typeCommand.CommandText = """
INSERT INTO job_destination_type_bindings(binding_id,local_document_type_id,remote_document_type_id,remote_name_snapshot)
VALUES($binding,$local,$remote,$name);
""";
            typeCommand.Parameters.AddWithValue("$binding", bindingId);
            typeCommand.Parameters.AddWithValue("$local", type.LocalDocumentTypeId);
            typeCommand.Parameters.AddWithValue("$remote", type.RemoteDocumentTypeId);
            typeCommand.Parameters.AddWithValue("$name", type.RemoteName);
            typeCommand.ExecuteNonQuery();

            foreach (DestinationFieldBinding field in type.Fields)
            {
                using SqliteCommand fieldCommand = _connection.CreateCommand();
                fieldCommand.Transaction = transaction;
                fieldCommand.CommandText = """
INSERT INTO job_destination_field_bindings(
    binding_id,local_document_type_id,local_field_id,remote_field_id,
    remote_type_snapshot,value_ownership,is_line_item,line_item_order,
    required,multiple,maximum_length,decimal_places,choices_json,deliver_value)
VALUES($binding,$type,$local,$remote,$remoteType,$owner,$lineItem,$lineOrder,
    $required,$multiple,$maximumLength,$decimalPlaces,$choices,$deliverValue);
""";
                fieldCommand.Parameters.AddWithValue("$binding", bindingId);
                fieldCommand.Parameters.AddWithValue("$type", type.LocalDocumentTypeId);
                fieldCommand.Parameters.AddWithValue("$local", field.LocalFieldId);
                fieldCommand.Parameters.AddWithValue("$remote", field.RemoteFieldId);
                fieldCommand.Parameters.AddWithValue("$remoteType", field.RemoteValueType);
                fieldCommand.Parameters.AddWithValue("$owner", field.ValueOwnership);
                fieldCommand.Parameters.AddWithValue("$lineItem", field.IsLineItem ? 1 : 0);
                // Nullable settings are boxed, and null is sent as DBNull, so absent values are
                // stored as SQL NULL rather than zero.
                fieldCommand.Parameters.AddWithValue("$lineOrder", (object?)field.LineItemOrder ?? DBNull.Value);
                fieldCommand.Parameters.AddWithValue("$required", field.Required ? 1 : 0);
                fieldCommand.Parameters.AddWithValue("$multiple", field.Multiple ? 1 : 0);
                fieldCommand.Parameters.AddWithValue("$maximumLength", (object?)field.MaximumLength ?? DBNull.Value);
                fieldCommand.Parameters.AddWithValue("$decimalPlaces", (object?)field.DecimalPlaces ?? DBNull.Value);
                // Choices are always stored as a JSON array using the store's shared _json
                // options. Null choices are stored as an empty array.
                fieldCommand.Parameters.AddWithValue(
                    "$choices",
                    JsonSerializer.Serialize(
                        field.Choices ?? Array.Empty<string>(),
                        _json));
                fieldCommand.Parameters.AddWithValue("$deliverValue", field.DeliverValue ? 1 : 0);
                fieldCommand.ExecuteNonQuery();
            }
            foreach (string localFieldId in type.UnsentLocalFieldIds ?? Array.Empty<string>())
            {
                using SqliteCommand unsentField = _connection.CreateCommand();
                unsentField.Transaction = transaction;
                unsentField.CommandText = """
INSERT INTO job_destination_unsent_local_fields(
    binding_id,local_document_type_id,local_field_id)
VALUES($binding,$type,$local);
""";
                unsentField.Parameters.AddWithValue("$binding", bindingId);
                unsentField.Parameters.AddWithValue("$type", type.LocalDocumentTypeId);
                unsentField.Parameters.AddWithValue("$local", localFieldId);
                unsentField.ExecuteNonQuery();
            }
        }
        // The binding is reread inside the transaction, so the caller gets the stored id, revision
        // and timestamps rather than the request.
        return ReadJobDestinationBinding(transaction, requested.JobId)
            ?? throw new InvalidOperationException("The destination binding could not be saved.");
    }

    /// <summary>
    /// Reads outside any transaction by passing null, and returns null when the job has no binding.
    /// </summary>
    public JobDestinationBinding? GetJobDestinationBinding(string jobId)
    {
        using var guard = Enter(nameof(GetJobDestinationBinding));
        return ReadJobDestinationBinding(null, jobId);
    }
}
