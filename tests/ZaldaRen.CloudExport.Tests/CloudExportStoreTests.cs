/*
 * Exercises CloudExportStore directly on a database in a temporary folder, with one connected
 * account cacc_1 and one job1 destination set up in the constructor. Claim queues an export and
 * claims the next due delivery, so each test moves deliveries through claimed, committing, sent or
 * failed, then checks the counts per destination. The cases cover recovery after an interruption,
 * an export sent once never queueing again, moving a job to a new folder, and route destinations.
 */
using ZaldaRen.CloudExport.Delivery;

namespace ZaldaRen.CloudExport.Tests;

public sealed class CloudExportStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cloud-store-").FullName;
    private readonly CloudExportStore _store;
    /// <summary>
    /// One timestamp for every call, so queue times and claim times compare equal.
    /// </summary>
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;
    private readonly CloudDestination _destination;

    public CloudExportStoreTests()
    {
        _store = new CloudExportStore(Path.Combine(_root, "cloud-exports.db"));
        _store.UpsertAccount(new CloudAccount("cacc_1", "dropbox", "person", CloudAccountStates.Connected, _now));
        // Counts and comparisons below use the DestinationId of the saved record.
        _destination = _store.SaveDestination(new CloudDestinationSettings("job1", "cacc_1", "1001|/A", "A"), "dropbox", _now);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private CloudDelivery Claim(string exportId)
    {
        // Enqueue reports whether it queued anything; it returns false for an export already sent
        // to this destination, as the second test shows.
        Assert.True(_store.Enqueue(_destination, exportId, exportId, _now, _now));
        // With any earlier export already claimed, the next due delivery is the one just queued.
        return _store.ClaimNext(_now)!;
    }

    [Fact]
    public void An_interrupted_delivery_is_unconfirmed_once_committing_and_waits_again_before()
    {
        var committing = Claim("e1");
        var started = Claim("e2");
        Assert.Equal(CloudDeliveryStates.Sending, started.State);
        // Only the first delivery reaches committing; the second stays Sending.
        _store.MarkCommitting(committing.DeliveryId, _now);

        // As after a restart: the committing delivery becomes unconfirmed, since it may have
        // arrived, and the sending one waits again.
        _store.RecoverInterrupted();

        Assert.Equal(new CloudDeliveryCounts(0, 1, 0, 1), _store.Counts(_destination.DestinationId));
        // A plain retry leaves what may have arrived alone; only resending it on purpose puts it back.
        Assert.Equal(0, _store.RetryFailed("job1", _now));
        Assert.Equal(1, _store.ResendUnconfirmed("job1", _now));
        Assert.Equal(new CloudDeliveryCounts(0, 2, 0, 0), _store.Counts(_destination.DestinationId));
        // Nothing is claimed for an account that must sign in again.
        _store.SetAccountState("cacc_1", CloudAccountStates.Reconnect);
        // Nothing is handed out once the account needs a new sign-in, even with two deliveries
        // waiting.
        Assert.Null(_store.ClaimNext(_now));
    }

    [Fact]
    public void A_sent_export_is_never_queued_again_and_a_new_folder_keeps_what_waited_as_unsent()
    {
        _store.MarkSent(Claim("e1").DeliveryId, "A", "e1.pdf", null, "filed", null, _now);
        Assert.False(_store.Enqueue(_destination, "e1", "e1", _now, _now));
        _store.MarkFailed(Claim("e2").DeliveryId, "refused", _now);

        // A different folder for the same job is saved as a new destination instead of editing the
        // old one.
        var moved = _store.SaveDestination(new CloudDestinationSettings("job1", "cacc_1", "1001|/B", "B"), "dropbox", _now);

        Assert.NotEqual(_destination.DestinationId, moved.DestinationId);
        // Reports what never went out on the old destination, here the failed e2, together with
        // its storage kind.
        Assert.Equal((1, "dropbox"), _store.Unsent("job1"));
        // Queues it on the new destination, after which nothing is reported unsent.
        Assert.Equal(1, _store.SendUnsent(moved, _now));
        Assert.Equal(new CloudDeliveryCounts(0, 1, 0, 0), _store.Counts(moved.DestinationId));
        Assert.Equal((0, null), _store.Unsent("job1"));
    }

    [Fact]
    public void A_follow_up_route_still_gets_an_export_the_job_destination_already_sent()
    {
        _store.MarkSent(Claim("e1").DeliveryId, "A", "e1.pdf", null, "filed", null, _now);
        // A route destination is saved apart from job1's own destination.
        var route = _store.SaveRouteDestination(new CloudDestinationSettings("job1", "cacc_1", "1001|/R", "R"), "dropbox", _now);

        // The sent-once rule does not stop a route destination from queueing an export the job's
        // destination already sent.
        Assert.True(_store.Enqueue(route, "e1", "e1", _now, _now));
    }
}
