/*
 * Tests a job's destination and sends one claimed delivery, recording each outcome in the store as
 * sent, failed, retried or unconfirmed. TestDeliveryAsync opens a session for the destination's
 * account and looks up its folder, and turns egress errors into a failed CloudTestResult instead
 * of throwing. DeliverAsync finds the destination, opens the document and a possibly renewed
 * session, then either hands off to the repository path or creates subfolders and uploads under
 * free copy names. A committed flag is set before any upload may reach the service, and it decides
 * whether a later unreachable error or cancellation becomes unconfirmed rather than retried.
 */
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Delivery;

/// <summary>Testing a destination, and sending one claimed delivery to it.</summary>
public sealed partial class CloudExportService
{
    /// <summary>
    /// Whether the job's destination can be filed to now: its account signs in, its folder is still
    /// there and, where the service keeps fields, the field map's targets are among them.
    /// </summary>
    public async Task<CloudTestResult> TestDeliveryAsync(string jobId, CancellationToken cancellationToken)
    {
        // A missing destination throws instead of returning a failed result, so only egress errors
        // below become a CloudTestResult.
        var destination = _store.Destination(jobId) ?? throw new InvalidDataException("Set up the destination first.");
        var place = Place(destination.LocationPath);
        try
        {
            var (provider, session) = await OpenAsync(destination.AccountId, cancellationToken);
            var folder = await session.FolderAsync(destination.LocationId, cancellationToken);
            if (folder is null)
            {
                return new CloudTestResult(false, $"{provider.Info.Product} no longer shows {place}. Choose the folder again.", place);
            }
            // Only repository sessions check field-map targets, with a null map checked as empty;
            // other sessions report null fields.
            var fields = session is IRepositorySession repository
                ? await repository.CheckAsync(folder, destination.FieldMap ?? [], cancellationToken)
                : null;
            _log("tested:" + destination.Kind);
            return new CloudTestResult(true, $"Connected to {provider.Info.Product}: documents go to {place}.", place, fields);
        }
        catch (EgressException ex)
        {
            // Egress errors from opening, folder lookup or the field check are returned as a
            // failed test; other exceptions propagate.
            _log($"test-failed:{destination.Kind}:{ex.Failure}");
            return new CloudTestResult(false, ex.Message, place);
        }
    }

    /// <summary>
    /// Send one claimed delivery. A service that cannot be reached is tried again later (<see cref="Backoff"/>);
    /// a refusal is failed; a sign-in the service refuses is renewed once, and otherwise the account is
    /// marked to sign in again and the delivery failed; an upload that errs after it may have arrived is
    /// unconfirmed.
    /// </summary>
    private async Task DeliverAsync(CloudDelivery delivery, CancellationToken cancellationToken)
    {
        // Job destinations and route destinations are searched together by id, and the first match
        // wins.
        var destination = _store.Destinations().Concat(_store.RouteDestinations())
            .FirstOrDefault(d => d.DestinationId == delivery.DestinationId);
        if (destination is null)
        {
            // This delivery is failed outright rather than retried, since the destination is not
            // expected to return.
            _store.MarkFailed(delivery.DeliveryId, "Its destination is no longer set up.", _clock.GetUtcNow());
            return;
        }

        // renewed records whether OpenRenewingAsync already renewed the sign-in, so an auth
        // failure is not renewed a second time.
        var committed = false;
        var renewed = false;
        // provider stays null when the failure comes before a session opens, and the auth handler
        // then looks the provider up by kind.
        IStorageProvider? provider = null;
        try
        {
            var document = _source.Open(delivery.ExportId);
            if (document is null)
            {
                _store.MarkFailed(delivery.DeliveryId, "This document is no longer kept, so it cannot be sent.", _clock.GetUtcNow());
                return;
            }

            (provider, var session, renewed) = await OpenRenewingAsync(destination.AccountId, cancellationToken);
            // A vanished folder is thrown as Invalid, so it reaches the generic handler and fails
            // the delivery instead of retrying.
            var folder = await session.FolderAsync(destination.LocationId, cancellationToken)
                ?? throw new EgressException(EgressFailure.Invalid, $"{provider.Info.Product} no longer shows {Place(destination.LocationPath)}. Choose the folder again.");
            // Everything after this line uses the destination returned by Follow.
            destination = Follow(destination, folder);

            var name = provider.Info.NameRules.Name(document.Folders, document.BaseName);
            // Values are embedded only when the destination sends them and the document lacks
            // them; otherwise the original PDF bytes go out with no warning.
            var (pdf, warning) = destination.SendValues && !document.ValuesEmbedded
                ? Embed(document, delivery.DocumentLabel)
                : (document.Pdf, null);

            if (session is IRepositorySession repository)
            {
                // The callback sets committed, so a failure inside the repository path after
                // committing is handled like one here.
                await AddToRepositoryAsync(repository, delivery, destination, folder, document, name, pdf, warning, () => committed = true, cancellationToken);
                return;
            }

            // Each part is found or created inside the previous one, so the final folder is the
            // deepest.
            foreach (var part in name.Folders)
            {
                folder = await session.EnsureFolderAsync(folder, part, cancellationToken);
            }

            // A name that is taken is never written over: the same content already there counts as
            // filed, anything else is filed under the next free copy name.
            var hash = provider.ContentHash(pdf);
            StorageItem? item = null;
            var outcome = FilingOutcome.Filed;
            // A null UploadAsync result moves on to the next copy name unless the existing file's
            // hash matches. When the provider gives no hash, a match never happens. For example,
            // copy 1 taken by different content and copy 2 uploaded gives outcome Filed.
            for (var copy = 1; item is null; copy++)
            {
                var fileName = name.FileName("pdf", copy);
                // Marked before every attempt, so an answer lost mid-upload is recorded as
                // unconfirmed and not resent blindly.
                _store.MarkCommitting(delivery.DeliveryId, _clock.GetUtcNow());
                committed = true;
                item = await session.UploadAsync(new StorageUpload(folder, fileName, pdf, "application/pdf"), cancellationToken);
                if (item is null && hash is not null
                    && await session.FindAsync(folder, fileName, cancellationToken) is { } there
                    && string.Equals(there.ContentHash, hash, StringComparison.OrdinalIgnoreCase))
                {
                    (item, outcome) = (there, FilingOutcome.AlreadyThere);
                }
            }

            var messages = new List<string>();
            if (warning is not null)
            {
                messages.Add(warning);
            }
            messages.AddRange(name.Problems);
            // Field values are written only to a freshly filed item; unmatched names join the
            // messages.
            if (destination.SendValues && outcome == FilingOutcome.Filed)
            {
                var values = FieldMap.Apply(document.Fields, destination.FieldMap).ToList();
                if (values.Count > 0)
                {
                    messages.AddRange((await session.DescribeAsync(item, values, cancellationToken)).Unmatched);
                }
            }

            // Location "Invoices" with folders ["North", "East"] gives "Invoices / North / East".
            var path = name.Folders.Count == 0 ? destination.LocationPath : destination.LocationPath + " / " + string.Join(" / ", name.Folders);
            _store.MarkSent(delivery.DeliveryId, path, item.Name, item.WebUrl,
                outcome == FilingOutcome.AlreadyThere ? "already-there" : "filed",
                messages.Count == 0 ? null : string.Join("; ", messages), _clock.GetUtcNow());
            _log("sent:" + destination.Kind);
        }
        catch (EgressException ex) when (committed && ex.Failure == EgressFailure.Unreachable)
        {
            // This handler precedes the plain unreachable one, so an unreachable error after
            // committing is never retried.
            _store.MarkUnconfirmed(delivery.DeliveryId,
                $"{ex.Message}. The document may have arrived: look for it there before sending it again.", _clock.GetUtcNow());
            _log("unconfirmed:" + destination.Kind);
        }
        catch (EgressException ex) when (ex.Failure == EgressFailure.Unreachable)
        {
            // The wait is the larger of Backoff and Retry-After: a 30-second backoff with
            // Retry-After of 120 seconds waits 120.
            var wait = Backoff(delivery.Attempts);
            if (ex.RetryAfter is { } asked && asked > wait)
            {
                wait = asked;
            }
            _store.MarkRetry(delivery.DeliveryId, ex.Message, _clock.GetUtcNow() + wait, _clock.GetUtcNow());
            _log($"retry:{destination.Kind}");
        }
        catch (EgressException ex) when (ex.Failure == EgressFailure.AuthFailed)
        {
            // A token the service refused is renewed once, when the account can be; otherwise the
            // person signs in again, and the delivery says so.
            if (provider is not null && !committed && !renewed && await RenewNextAsync(destination.AccountId, cancellationToken))
            {
                // The retry is due now, because the renewed sign-in can be used at once.
                _store.MarkRetry(delivery.DeliveryId, ex.Message, _clock.GetUtcNow(), _clock.GetUtcNow());
                return;
            }
            var again = Again(provider ?? _providers.Find(destination.Kind));
            // The account is marked to reconnect only while the store still has it.
            if (_store.Account(destination.AccountId) is not null)
            {
                _store.SetAccountState(destination.AccountId, CloudAccountStates.Reconnect);
            }
            _store.MarkFailed(delivery.DeliveryId, again, _clock.GetUtcNow());
            _log($"auth-failed:{destination.Kind}");
        }
        catch (EgressException ex)
        {
            _store.MarkFailed(delivery.DeliveryId, ex.Message, _clock.GetUtcNow());
            _log($"failed:{destination.Kind}");
        }
        catch (Exception ex) when (TokenFileTrouble(ex))
        {
            // Token-file trouble is retried after Backoff alone, since there is no Retry-After to
            // honour.
            _store.MarkRetry(delivery.DeliveryId, "ZaldaRen could not read its saved sign-in just now.", _clock.GetUtcNow() + Backoff(delivery.Attempts), _clock.GetUtcNow());
            _log($"token-file:{ex.GetType().Name}");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // After committing, the upload may have landed, so the delivery is unconfirmed; before
            // that it is retried at once. The exception is rethrown either way.
            if (committed)
            {
                _store.MarkUnconfirmed(delivery.DeliveryId, CloudDeliveryStates.ClosedWhileFiling, _clock.GetUtcNow());
            }
            else
            {
                _store.MarkRetry(delivery.DeliveryId, "Stopped before it was sent.", _clock.GetUtcNow(), _clock.GetUtcNow());
            }
            throw;
        }
    }
}
