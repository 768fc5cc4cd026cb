/*
 * Checks that resending an unconfirmed Microsoft delivery files no duplicate: after a filed upload
 * the delivery is marked unconfirmed and resent, and it must end Sent with outcome already-there
 * while the server holds only one Invoice.pdf.
 */
using ZaldaRen.CloudExport.Delivery;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Tests;

public sealed class ContentHashTests : IDisposable
{
    private readonly CloudExportWorld _world = new();
    private readonly CancellationToken _none = CancellationToken.None;

    public void Dispose() => _world.Dispose();

    [Fact]
    public async Task A_Microsoft_delivery_sent_again_finds_its_file_there_and_files_no_copy()
    {
        var account = await _world.SignInAsync(StorageKinds.Microsoft);
        var top = (await _world.Service.BrowseAsync(account.AccountId, null, null, _none))[0];
        var folder = await _world.Service.CreateFolderAsync(account.AccountId, top.Id, "Invoices", _none);
        _world.Service.SaveDestination(new CloudDestinationSettings("job1", account.AccountId, folder.Id, "Invoices"));
        _world.Source.Add("Invoice");
        Assert.Equal(1, await _world.Service.RunOnceAsync(_none));
        var destination = _world.Service.Destination("job1").Destination.DestinationId;
        var first = Assert.Single(_world.Store.Recent(destination, 8));
        Assert.Equal("filed", first.Outcome);

        // The answer to the upload was lost: the person sends it again.
        _world.Store.MarkUnconfirmed(first.DeliveryId, "Could not reach Microsoft 365", DateTimeOffset.UtcNow);
        Assert.Equal(1, _world.Service.ResendUnconfirmed("job1"));
        // The second pass finds the existing file instead of uploading again, so no Invoice
        // (2).pdf appears.
        Assert.Equal(1, await _world.Service.RunOnceAsync(_none));

        var again = Assert.Single(_world.Store.Recent(destination, 8));
        Assert.Equal((CloudDeliveryStates.Sent, "already-there", "Invoice.pdf"), (again.State, again.Outcome, again.FileName));
        Assert.NotNull(await _world.ReadBackAsync("graph", "Invoices/Invoice.pdf"));
        Assert.Null(await _world.ReadBackAsync("graph", "Invoices/Invoice (2).pdf"));
    }
}
