/*
 * Checks cloud delivery end to end through a CloudExportWorld, where every storage service is
 * answered by one local CloudStorageServer. SetUpAsync signs in, creates an Invoices folder and
 * saves it as job1's destination. Each test then adds documents to the world's export source, runs
 * a delivery pass with RunOnceAsync and inspects the destination view, the store, or the bytes
 * read back from the server. The cases cover subfolders, name clashes, a folder that is gone, a
 * refused token, and an unreachable service with its backoff.
 */
using System.Text;
using ZaldaRen.CloudExport.Delivery;
using ZaldaRen.CloudExport.Desktop;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Tests;

public sealed class CloudDeliveryTests : IDisposable
{
    private readonly CloudExportWorld _world = new();
    private readonly CancellationToken _none = CancellationToken.None;

    /// <summary>
    /// Disposes the world, which stops its server and deletes its data folder.
    /// </summary>
    public void Dispose() => _world.Dispose();

    /// <summary>Sign in, make a folder where the picker starts, and file the job's documents there.</summary>
    private async Task<CloudAccount> SetUpAsync(string kind, string? location = null)
    {
        var account = await _world.SignInAsync(kind);
        // Takes the first entry of the account's top level as the place to create the folder.
        var top = (await _world.Service.BrowseAsync(account.AccountId, null, null, _none))[0];
        if (kind == StorageKinds.NucleusOne)
        {
            // For this kind the folder is made one level further down, inside the first entry
            // under the top one.
            top = (await _world.Service.BrowseAsync(account.AccountId, top.Id, null, _none))[0];
        }
        var folder = await _world.Service.CreateFolderAsync(account.AccountId, top.Id, "Invoices", _none);
        // A given location replaces the created folder's id while the shown name stays Invoices,
        // which lets a test point job1 at a folder that does not exist.
        _world.Service.SaveDestination(new CloudDestinationSettings("job1", account.AccountId, location ?? folder.Id, "Invoices"));
        return account;
    }

    [Theory]
    [InlineData(StorageKinds.Dropbox, "dropbox")]
    [InlineData(StorageKinds.GoogleDrive, "drive")]
    [InlineData(StorageKinds.Microsoft, "graph")]
    [InlineData(StorageKinds.NucleusOne, "nucleus")]
    public async Task A_document_is_delivered_into_its_folder_and_reads_back(string kind, string space)
    {
        await SetUpAsync(kind);
        // A test delivery must pass before any real document is queued; its Message is shown if it
        // fails.
        var tested = await _world.Service.TestDeliveryAsync("job1", _none);
        Assert.True(tested.Succeeded, tested.Message);

        // A base name with a colon and one subfolder, 2024, so the file is expected under
        // Invoices/2024.
        var document = _world.Source.Add("Invoice: 17", "2024");
        Assert.Equal(1, await _world.Service.RunOnceAsync(_none));

        var sent = Assert.Single(_world.Service.Destination("job1").Recent);
        Assert.Equal(CloudDeliveryStates.Sent, sent.State);
        // The colon becomes an underscore in the file name, and .pdf is appended.
        Assert.Equal("Invoice_ 17.pdf", sent.FileName);
        // Reads the filed bytes back from the server under the space name given in the theory
        // data.
        var filed = await _world.ReadBackAsync(space, "Invoices/2024/Invoice_ 17.pdf");
        Assert.NotNull(filed);
        // What was filed is the export with its values written in after it.
        Assert.Equal(document.Pdf, filed[..document.Pdf.Length]);
        Assert.Contains("A-17", Encoding.Latin1.GetString(filed));
    }

    [Fact]
    public async Task A_name_already_taken_is_filed_as_the_next_copy()
    {
        await SetUpAsync(StorageKinds.Dropbox);
        _world.Source.Add("Invoice");
        // Same base name twice; the PDFs still differ, since Exports.Add writes the running count
        // into each.
        _world.Source.Add("Invoice");
        Assert.Equal(2, await _world.Service.RunOnceAsync(_none));

        Assert.NotNull(await _world.ReadBackAsync("dropbox", "Invoices/Invoice.pdf"));
        // The second is filed with (2) before the extension rather than replacing the first.
        Assert.NotNull(await _world.ReadBackAsync("dropbox", "Invoices/Invoice (2).pdf"));
    }

    [Fact]
    public async Task A_missing_folder_fails_the_test_and_the_delivery()
    {
        // folder:gone is saved as the location, an id the server never created.
        await SetUpAsync(StorageKinds.GoogleDrive, "folder:gone");
        Assert.False((await _world.Service.TestDeliveryAsync("job1", _none)).Succeeded);

        _world.Source.Add("Invoice");
        // The pass still attempts the delivery against the missing folder; the outcome shows in
        // the destination's counts and recent list.
        await _world.Service.RunOnceAsync(_none);
        var view = _world.Service.Destination("job1");
        Assert.Equal(new CloudDeliveryCounts(0, 0, 1, 0), view.Counts);
        Assert.Contains("no longer shows", view.Recent[0].Message);
    }

    [Fact]
    public async Task A_token_the_service_refuses_fails_the_delivery_and_asks_for_a_new_sign_in()
    {
        var account = await SetUpAsync(StorageKinds.Microsoft);
        // Overwrites the account's saved tokens, through the token store the service also uses,
        // with an access token the server never issued and an expiry of DateTimeOffset.MaxValue.
        new DpapiCloudTokenStore(_world.Root).Save(account.AccountId, new StorageTokens("not-issued", null, DateTimeOffset.MaxValue));

        _world.Source.Add("Invoice");
        await _world.Service.RunOnceAsync(_none);

        var view = _world.Service.Destination("job1");
        Assert.Equal(CloudDeliveryStates.Failed, view.Recent[0].State);
        Assert.Contains("Sign in", view.Recent[0].Message);
        // Besides failing the delivery, the refusal moves the account to Reconnect, a state the
        // store does not claim deliveries for.
        Assert.Equal(CloudAccountStates.Reconnect, view.Account.State);
    }

    [Fact]
    public async Task An_unreachable_service_leaves_the_delivery_waiting_for_its_backoff()
    {
        await SetUpAsync(StorageKinds.Dropbox);
        // Stopping the server before the pass makes every request to it fail to connect.
        _world.Server.Dispose();
        _world.Source.Add("Invoice");

        // The pass still counts the delivery it attempted, though nothing arrived.
        Assert.Equal(1, await _world.Service.RunOnceAsync(_none));
        // Read straight from the store to see NextAttemptUtc and Failure.
        var waiting = Assert.Single(_world.Store.Recent(_world.Service.Destination("job1").Destination.DestinationId, 8));
        Assert.Equal(CloudDeliveryStates.Waiting, waiting.State);
        Assert.Contains("Could not reach", waiting.Failure);
        // The first retry is due one minute after the failure, matching Backoff(0); the range
        // allows a second either way.
        Assert.InRange(waiting.NextAttemptUtc - waiting.UpdatedUtc, TimeSpan.FromSeconds(59), TimeSpan.FromSeconds(61));
        // Not due again until then.
        Assert.Equal(0, await _world.Service.RunOnceAsync(_none));
        // By attempt count: 0 and 1 give 1 minute, 2 gives 5, 3 gives 15, and 4 and above stay at
        // 60, as 9 shows.
        Assert.Equal([1, 1, 5, 15, 60, 60], new[] { 0, 1, 2, 3, 4, 9 }.Select(a => CloudExportService.Backoff(a).TotalMinutes));
    }
}
