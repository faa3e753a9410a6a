/*
 * Checks the plugin's admin order sync list and the panel it adds to the host's order page,
 * reading both as a browser would. The list is queried through its search form and JSON reply, and
 * the panel by parsing its HTML. Orders are uploaded behind the licence through UploadedAsync, so
 * the pages show ledger rows and company documents made by actual uploads.
 */
using System.Text.Json;
using AngleSharp.Html.Parser;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Xunit;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Tests;

public class SyncListTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public SyncListTests(HostFixture host) => _host = host;

    /// <summary>
    /// Connects with invoices as the document type, which the list rows report as Invoice.
    /// </summary>
    private Task ConnectAsync() => _host.ConnectAsync(new() { ["Enabled"] = "true", ["QuickBooksDesctination"] = "Invoice", ["MaxUploadAttempts"] = "3" });

    private async Task<Order> UploadedAsync(Action<Order> change = null, params (string Sku, decimal Price, int Quantity)[] lines)
    {
        // CreateOrderAsync applies the optional change and lines before the upload runs.
        var order = await _host.CreateOrderAsync(change, lines);
        await BehindLicence.RunAsync(_host, (service, provider) => service.UploadAsync(provider, order));
        return order;
    }

    /// <summary>Searches through the sync list page's own search form.</summary>
    private async Task<JsonElement[]> SearchAsync(Dictionary<string, string> filter)
    {
        // Every search asks for a page of 10 rows; this changes the caller's dictionary in place.
        filter["Length"] = "10";
        var response = await _host.SubmitAsync("/Admin/QuickBooksOnlineOrderSync/List", "#qbo-sync-search", null, filter);
        // Rows come from the Data array of the JSON reply.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("Data").EnumerateArray().ToArray();
    }

    /// <summary>The plugin's panel on the host's order page: its table cells (spaces folded) and the actions its buttons post to.</summary>
    private async Task<(string Text, string[] Actions)> OrderPanelAsync(Order order)
    {
        var panel = new HtmlParser().ParseDocument(await _host.GetAsync($"/Admin/Order/Edit/{order.Id}")).QuerySelector("#qbo-order-block");
        // With no panel on the page, the result is no text and no actions. Splitting on null
        // separators breaks at any whitespace, so cell text is rejoined with single spaces. Each
        // action is the last path segment of a button's onclick with the trailing quote and
        // bracket removed, so an onclick ending in /UploadOrder') gives UploadOrder.
        return panel == null ? (null, []) : (string.Join(" ", panel.QuerySelectorAll("td").SelectMany(td => td.TextContent.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))),
            panel.QuerySelectorAll("button").Select(button => button.GetAttribute("onclick").Split('/').Last().TrimEnd('\'', ')')).ToArray());
    }

    [Fact]
    public async Task SyncList_FiltersByStatusOrderAndDocumentText()
    {
        await ConnectAsync();
        // Eight hex digits of a new GUID keep these custom order numbers apart from other orders
        // in the shared host.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var uploaded = await UploadedAsync(o => o.CustomOrderNumber = "SL-" + tag + "-1", ("SL-MUG", 10m, 1));
        await UploadedAsync(o => o.CustomOrderNumber = "SL-" + tag + "-2", ("SL-MUG", 10m, 1));
        var failed = await _host.CreateOrderAsync();
        // A line for product 999999, which the store does not have, makes this upload fail after
        // one attempt.
        await _host.InsertAsync(new OrderItem { OrderId = failed.Id, ProductId = 999999, Quantity = 1 });
        await BehindLicence.RunAsync(_host, (service, provider) => service.UploadAsync(provider, failed));

        // Status and document text together narrow the list to the one uploaded order whose number
        // ends in -1.
        var row = Assert.Single(await SearchAsync(new() { ["StatusId"] = ((int)QuickBooksSyncStatus.Uploaded).ToString(), ["DocumentText"] = tag + "-1" }));
        Assert.Equal(("SL-" + tag + "-1", "Your store name", "Uploaded", "Invoice", "Manual"), (row.GetProperty("CustomOrderNumber").GetString(),
            row.GetProperty("StoreName").GetString(), row.GetProperty("Status").GetString(), row.GetProperty("SalesDocumentType").GetString(), row.GetProperty("LastSource").GetString()));
        Assert.Equal(uploaded.Id, row.GetProperty("OrderId").GetInt32());
        // The open link is the sandbox invoice overview address followed by the row's document id.
        Assert.StartsWith("https://app.sandbox.qbo.intuit.com/app/invoice/overview?txnId=" + row.GetProperty("SalesDocumentId").GetString(), row.GetProperty("OpenInQuickBooksUrl").GetString());

        var failure = Assert.Single(await SearchAsync(new() { ["OrderId"] = failed.Id.ToString() }));
        Assert.Equal(1, failure.GetProperty("Attempts").GetInt32());
        Assert.Contains("no longer exists", failure.GetProperty("LastError").GetString());
        // Filters combine: the failed order under status Uploaded yields no rows.
        Assert.Empty(await SearchAsync(new() { ["OrderId"] = failed.Id.ToString(), ["StatusId"] = ((int)QuickBooksSyncStatus.Uploaded).ToString() }));
    }

    [Fact]
    public async Task OrderPanel_ShowsTheRowLogCountAndButtons_AndBackfillsARowFromTheMarkers()
    {
        await ConnectAsync();
        var fresh = await _host.CreateOrderAsync();
        var (text, actions) = await OrderPanelAsync(fresh);
        // An order without a row shows only the upload button.
        Assert.Contains("no QuickBooks sync record", text);
        Assert.Equal(["UploadOrder"], actions);

        var uploaded = await UploadedAsync(null, ("OP-MUG", 10m, 1)); // its payment is skipped: no payment method set
        var record = (await _host.AllAsync<QuickBooksOrderSync>()).Single(r => r.OrderId == uploaded.Id);
        var logs = (await _host.LogsAsync()).Count(log => log.OrderId == uploaded.Id);
        (text, actions) = await OrderPanelAsync(uploaded);
        // Folded cell text lists status, payment status, document type, document id and the link
        // label, in that order. With the payment skipped, only CreatePayment is offered.
        Assert.Contains($"Status Uploaded Payment status Skipped Document Invoice QuickBooks document ID {record.SalesDocumentId} Open in QuickBooks", text);
        Assert.Contains($"Log entries {logs}", text);
        Assert.Equal(["CreatePayment"], actions);

        // an order uploaded before the ledger existed: only its markers tell
        var legacy = await _host.CreateOrderAsync();
        // Only the invoice id marker is written; there is no connection key marker.
        await _host.InsertAsync(new GenericAttribute { KeyGroup = nameof(Order), EntityId = legacy.Id, Key = QuickBooksOnlineDefaults.OrderInvoiceIdAttribute, Value = "4711", StoreId = 1 });
        (text, actions) = await OrderPanelAsync(legacy);
        // The panel shows the document id taken from the marker.
        Assert.Contains("QuickBooks document ID 4711", text);
        Assert.Equal(["CreatePayment"], actions);
        // Opening the panel is the only step since the marker was inserted, and it left a row
        // built from the marker with source Backfill.
        var backfilled = (await _host.AllAsync<QuickBooksOrderSync>()).Single(r => r.OrderId == legacy.Id);
        Assert.Equal((QuickBooksSyncStatus.Uploaded, "4711", UploadSource.Backfill), (backfilled.Status, backfilled.SalesDocumentId, backfilled.LastSource));
    }
}
