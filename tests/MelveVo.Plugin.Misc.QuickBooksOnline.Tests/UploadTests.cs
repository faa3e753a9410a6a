/*
 * Exercises order upload end to end against the connected QuickBooks company. It covers the
 * documents, customers, items and lines an order becomes, which orders are skipped, how failures
 * are retried and then abandoned, how an order already in QuickBooks is linked instead of resent,
 * and how tax codes are filled. Uploads go through BehindLicence.RunAsync, except in the first
 * test, which posts to the host. After each upload the tests read the ledger row, the generic
 * attribute markers, order notes and plugin logs, and query the company by DocNumber, which
 * uploads set to the order's custom number.
 */
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;
using NopCustomer = Nop.Core.Domain.Customers.Customer;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Tests;

public class UploadTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public UploadTests(HostFixture host) => _host = host;

    /// <summary>
    /// Defaults come first and the caller's pairs after. Grouping by name and keeping the last
    /// value lets a caller override a default; for example, ("OverwriteTaxes", "true") replaces
    /// "false".
    /// </summary>
    private Task ConnectAsync(string destination = "Invoice", params (string Name, string Value)[] settings) =>
        _host.ConnectAsync(new[] { ("Enabled", "true"), ("QuickBooksDesctination", destination), ("MaxUploadAttempts", "3"), ("CompanyType", "USA"), ("OverwriteTaxes", "false") }
            .Concat(settings).GroupBy(s => s.Item1).ToDictionary(s => s.Key, s => s.Last().Item2));

    private Task<QuickBooksUploadResult> UploadAsync(Order order) =>
        BehindLicence.RunAsync(_host, (service, provider) => service.UploadAsync(provider, order));

    /// <summary>
    /// Null when the order has no such marker; more than one match fails the test.
    /// </summary>
    private async Task<string> MarkerAsync(Order order, string key) =>
        (await _host.AllAsync<GenericAttribute>()).SingleOrDefault(a => a.KeyGroup == nameof(Order) && a.EntityId == order.Id && a.Key == key)?.Value;

    /// <summary>
    /// Documents of type T whose DocNumber equals the order's custom number. The query takes the
    /// table name from T, so the class name must match the QuickBooks entity name.
    /// </summary>
    private Task<List<T>> DocumentsAsync<T>(Order order) where T : IEntity =>
        _host.QueryCompanyAsync<T>($"SELECT * FROM {typeof(T).Name} WHERE DocNumber = '{order.CustomOrderNumber}'");

    private async Task<Customer> CustomerAsync(string id) => (await _host.QueryCompanyAsync<Customer>($"SELECT * FROM Customer WHERE Id = '{id}'")).Single();

    /// <summary>
    /// The connection key recorded in ledger rows and markers: store 1's realm id followed by
    /// |sandbox.
    /// </summary>
    private async Task<string> ConnectionKeyAsync() =>
        (await _host.InScopeAsync(p => p.GetRequiredService<IQuickBooksOnlineStateService>().LoadSettingsAsync(1))).RealmId + "|sandbox";

    private async Task<Product> ProductAsync(string name, string sku, decimal price, bool taxExempt = false) =>
        await _host.InsertAsync(new Product { Name = name, Sku = sku, Price = price, IsTaxExempt = taxExempt, ProductType = ProductType.SimpleProduct });

    /// <summary>
    /// Unit and line prices come from the product price, so the expected line amount is price ×
    /// quantity.
    /// </summary>
    private Task<OrderItem> ItemAsync(Order order, Product product, int quantity, string attributesXml = null) =>
        _host.InsertAsync(new OrderItem { OrderId = order.Id, ProductId = product.Id, Quantity = quantity, UnitPriceExclTax = product.Price, PriceExclTax = product.Price * quantity, AttributesXml = attributesXml });

    private static void Unpaid(Order order) => (order.PaymentStatus, order.PaidDateUtc) = (PaymentStatus.Pending, null);

    /// <summary>
    /// Builds the host's attribute XML. For kind ProductAttribute, id 5 and value 7 it gives
    /// &lt;Attributes&gt;&lt;ProductAttribute
    /// ID="5"&gt;&lt;ProductAttributeValueValue&gt;7&lt;/Value&gt;&lt;/ProductAttributeValue&gt;&lt;/ProductAttribute&gt;&lt;/Attributes&gt;.
    /// </summary>
    private static string AttributesXml(string kind, int id, int valueId) =>
        $"<Attributes><{kind} ID=\"{id}\"><{kind}Value><Value>{valueId}</Value></{kind}Value></{kind}></Attributes>";

    /// <summary>
    /// Returns null for lines of other detail types, such as group or discount lines.
    /// </summary>
    private static SalesItemLineDetail Detail(Line line) => line.AnyIntuitObject as SalesItemLineDetail;

    [Fact]
    public async Task ManualUpload_IsRefusedByTheLicenceCheck()
    {
        await ConnectAsync();
        var order = await _host.CreateOrderAsync(null, ("LIC-1", 10m, 1));

        // This upload goes through the host's controller rather than BehindLicence, and it reports
        // false.
        var json = await _host.PostAsync("/Admin/QuickBooksOnlineOrderSync/UploadOrder", ("orderId", order.Id.ToString()));

        Assert.Contains("false", json);
        // The refusal is shown on the configure page, and nothing reaches the ledger or the
        // company.
        Assert.Contains("The upload to QuickBooks Online failed: The licence server refused the licence for this plugin.", await _host.GetAsync(HostFixture.ConfigureUrl));
        Assert.DoesNotContain(await _host.AllAsync<QuickBooksOrderSync>(), record => record.OrderId == order.Id);
        Assert.Empty(await DocumentsAsync<Invoice>(order));
    }

    [Fact]
    public async Task Upload_MakesInvoiceOrSalesReceiptWithCustomerItemsLinesAndLedgerRow()
    {
        // Sales receipts as the document type, with bundled products sent as group lines.
        await ConnectAsync("SalesReceipt", ("SupportBundledProducts", "true"));
        // Lets unpaid check orders be uploaded; without this setting the unpaid order below would
        // be skipped, as the skip test shows for another method.
        await _host.InScopeAsync(provider => provider.GetRequiredService<ISettingService>().SetSettingAsync(QuickBooksOnlineDefaults.PAYMENT_METHODS_UPLOAD_UNPAID + "Payments.CheckMoneyOrder", true));
        // Adds a group item with SKU SET-01 to the company, made of item 2 once and item 3 twice.
        await _host.CompanyAsync(context => new DataService(context).Add(new Item
        {
            Name = "Garden Set", Sku = "SET-01", Type = ItemTypeEnum.Group,
            ItemGroupDetail = [new() { ItemRef = new() { Value = "2", name = "HOSE-25" }, Qty = 1 }, new() { ItemRef = new() { Value = "3", name = "PUMP-01" }, Qty = 2 }]
        }));
        var wrap = await _host.InsertAsync(new CheckoutAttribute { Name = "Gift wrap" });
        // The Yes value carries a price adjustment of 2, which uploads as a fee line of its own.
        var wrapYes = await _host.InsertAsync(new CheckoutAttributeValue { AttributeId = wrap.Id, Name = "Yes", PriceAdjustment = 2m });

        // an unpaid order its payment method may upload: an invoice even though sales receipts are set
        var order = await _host.CreateOrderAsync(o =>
        {
            Unpaid(o);
            // Shipping of 5, a payment fee of 1.5 and a discount of 3 each become a line of their
            // own.
            o.OrderShippingExclTax = 5m; o.ShippingMethod = "Ground"; o.PaymentMethodAdditionalFeeExclTax = 1.5m; o.OrderDiscount = 3m;
            o.CheckoutAttributesXml = AttributesXml(nameof(CheckoutAttribute), wrap.Id, wrapYes.Id);
        }, ("UP-MUG", 10m, 2));
        await ItemAsync(order, await ProductAsync("Hose", "HOSE-25", 30m), 1);
        // A product with no SKU; the item made for it gets the product id as its SKU.
        var noSku = await ProductAsync("Sticker", null, 1m);
        await ItemAsync(order, noSku, 3);
        var tee = await ProductAsync("T-shirt", "UP-TEE", 12m);
        var color = await _host.InsertAsync(new ProductAttribute { Name = "Color" });
        var mapping = await _host.InsertAsync(new ProductAttributeMapping { ProductId = tee.Id, ProductAttributeId = color.Id });
        var red = await _host.InsertAsync(new ProductAttributeValue { ProductAttributeMappingId = mapping.Id, Name = "Red" });
        var redXml = AttributesXml(nameof(ProductAttribute), mapping.Id, red.Id);
        // The red variant's combination SKU is the one the item is looked up and created with.
        await _host.InsertAsync(new ProductAttributeCombination { ProductId = tee.Id, AttributesXml = redXml, Sku = "UP-TEE-RED" });
        await ItemAsync(order, tee, 1, redXml);
        await ProductAsync("Pump", "PUMP-01", 15m);
        // Garden set matches the company's group item by SKU and uploads as a bundle. Pump is in
        // the store but not on the order, so it appears only inside the bundle.
        await ItemAsync(order, await ProductAsync("Garden set", "SET-01", 60m), 1);

        var result = await UploadAsync(order);

        Assert.Equal(QuickBooksUploadResult.UploadOutcome.Uploaded, result.Outcome);
        var invoice = (await DocumentsAsync<Invoice>(order)).Single();
        var customer = await CustomerAsync(invoice.CustomerRef.Value);
        Assert.Equal(("John Smith", "john.smith@example.com"), (customer.DisplayName, customer.PrimaryEmailAddr.Address));
        var items = await _host.QueryCompanyAsync<Item>("SELECT * FROM Item");
        // Plain item lines in document order, without the shipping line.
        var lines = invoice.Line.Where(l => Detail(l) != null && Detail(l).ItemRef.Value != "SHIPPING_ITEM_ID").ToList();
        // Expected SKUs: the mug, the existing hose, the product id fallback, the variant, the
        // payment fee item, and FEE- followed by the checkout attribute id.
        Assert.Equal(new[] { "UP-MUG", "HOSE-25", noSku.Id.ToString(), "UP-TEE-RED", "PaymentMethodAdditionalFee", "FEE-" + wrap.Id },
            lines.Select(l => items.Single(i => i.Id == Detail(l).ItemRef.Value).Sku));
        // Amounts: 10 × 2 = 20, then 30, then 1 × 3 = 3, then 12, the 1.5 fee and the 2 gift wrap.
        Assert.Equal(new[] { 20m, 30m, 3m, 12m, 1.5m, 2m }, lines.Select(l => l.Amount));
        Assert.Equal("2", Detail(lines[1]).ItemRef.Value); // found by SKU, not created
        // A new variant item is named after the product, followed by the attribute and its value.
        Assert.Equal("T-shirt- Color - Red", items.Single(i => i.Sku == "UP-TEE-RED").Name);
        var bundle = (GroupLineDetail)invoice.Line.Single(l => l.AnyIntuitObject is GroupLineDetail).AnyIntuitObject;
        // Component lines: one hose at 30 and two pumps at 15, which is 30; together they make the
        // 60 set price.
        Assert.Equal(new[] { ("2", 30m), ("3", 30m) }, bundle.Line.Select(l => (Detail(l).ItemRef.Value, l.Amount)));
        var shipping = invoice.Line.Single(l => Detail(l)?.ItemRef.Value == "SHIPPING_ITEM_ID");
        Assert.Equal((5m, "Ground", 3m), (shipping.Amount, shipping.Description, invoice.Line.Single(l => l.AnyIntuitObject is DiscountLineDetail).Amount));

        var record = await _host.RecordAsync(order);
        var connectionKey = await ConnectionKeyAsync();
        // The ledger row names the invoice, keeps the custom number and this connection's key, and
        // records no payment status for the unpaid order.
        Assert.Equal((QuickBooksSyncStatus.Uploaded, QuickBooksDesctination.Invoice, invoice.Id, order.CustomOrderNumber, connectionKey, QuickBooksPaymentStatus.None, true),
            (record.Status, record.SalesDocumentType, record.SalesDocumentId, record.DocNumber, record.ConnectionKey, record.PaymentStatus, record.UploadedOnUtc.HasValue));
        // Markers on the order repeat the document id and the connection key.
        Assert.Equal((invoice.Id, connectionKey), (await MarkerAsync(order, QuickBooksOnlineDefaults.OrderInvoiceIdAttribute), await MarkerAsync(order, QuickBooksOnlineDefaults.OrderConnectionKeyAttribute)));
        // An order note and an upload log entry record the upload as well.
        Assert.Contains(await _host.AllAsync<OrderNote>(), n => n.OrderId == order.Id && n.Note.Contains($"QuickBooks invoice: {invoice.Id}"));
        Assert.Contains(await _host.LogsAsync(), l => l.OrderId == order.Id && l.LogTypeId == (int)QuickBooksLogType.OrderUpload && l.Message.StartsWith("Uploaded QuickBooks"));

        // a paid order: a sales receipt; another shopper with the same email is the same QuickBooks customer
        var guest = await _host.InsertAsync(new NopCustomer { Email = "john.smith@example.com", Active = true });
        // A paid order from another host customer with the first customer's email lands on the
        // same QuickBooks customer, this time as a sales receipt.
        var paid = await _host.CreateOrderAsync(o => o.CustomerId = guest.Id, ("UP-MUG", 10m, 1));
        await UploadAsync(paid);
        var receipt = (await DocumentsAsync<SalesReceipt>(paid)).Single();
        record = await _host.RecordAsync(paid);
        Assert.Equal((customer.Id, QuickBooksDesctination.SalesReceipt, receipt.Id), (receipt.CustomerRef.Value, record.SalesDocumentType, record.SalesDocumentId));
        // Paid sales receipts get a payment marker too.
        Assert.Equal(QuickBooksOnlineDefaults.SalesOrderId, await MarkerAsync(paid, QuickBooksOnlineDefaults.OrderPaymentIdAttribute));

        // namesakes with other emails on their accounts only: display names not used yet, quotes kept as typed, the email looked up
        var names = new List<(string, string)>();
        // Each shopper has a different email but the same billing name, so the second cannot reuse
        // the first shopper's display name.
        foreach (var email in new[] { "pat@example.org", "pat@example.net" })
        {
            var shopper = await _host.InsertAsync(new NopCustomer { Email = email, Active = true });
            var address = await _host.InsertAsync(new Address { FirstName = "Pat", LastName = "O'Brien", CountryId = 1, StateProvinceId = 1 });
            var other = await _host.CreateOrderAsync(o => (o.CustomerId, o.BillingAddressId, o.ShippingAddressId) = (shopper.Id, address.Id, address.Id), ("UP-MUG", 10m, 1));
            await UploadAsync(other);
            var named = await CustomerAsync((await DocumentsAsync<SalesReceipt>(other)).Single().CustomerRef.Value);
            names.Add((named.DisplayName, named.PrimaryEmailAddr.Address));
        }
        // The second namesake gets the same name with " 1" appended, and the apostrophe is kept as
        // typed.
        Assert.Equal(new[] { ("Pat O'Brien", "pat@example.org"), ("Pat O'Brien 1", "pat@example.net") }, names);
    }

    /// <summary>An order whose new item takes a name the company already uses ("Garden Hose"): QuickBooks refuses it.</summary>
    private async Task<Order> ClashingOrderAsync(string sku)
    {
        var order = await _host.CreateOrderAsync();
        await ItemAsync(order, await ProductAsync("Garden Hose", sku, 30m), 1);
        return order;
    }

    [Fact]
    public async Task Failure_IsRetriedAfterTheDelays_ThenAbandoned()
    {
        await ConnectAsync();
        var order = await ClashingOrderAsync("RETRY-HOSE");

        // Three attempts match the MaxUploadAttempts of 3 set by ConnectAsync.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            // started bounds the retry time from below, since the record is written during the
            // upload.
            var started = DateTime.UtcNow;
            var result = await UploadAsync(order);
            var record = await _host.RecordAsync(order);

            Assert.Equal((QuickBooksUploadResult.UploadOutcome.Failed, attempt), (result.Outcome, record.Attempts));
            Assert.Contains("The name provided already exists", record.LastError);
            // Attempts 1 and 2 leave the row Failed; the third leaves it Abandoned.
            Assert.Equal(attempt < 3 ? QuickBooksSyncStatus.Failed : QuickBooksSyncStatus.Abandoned, record.Status);
            if (attempt < 3)
                Assert.InRange(record.NextAttemptOnUtc.Value, started + QuickBooksOnlineDefaults.RetryDelays[attempt - 1], DateTime.UtcNow + QuickBooksOnlineDefaults.RetryDelays[attempt - 1]);
            else
                Assert.Null(record.NextAttemptOnUtc);
        }
        // The abandoning attempt leaves a note with its count and outcome, and the error log
        // carries the failing SKU.
        Assert.Contains(await _host.AllAsync<OrderNote>(), n => n.OrderId == order.Id && n.Note.Contains("Attempt 3/3 failed") && n.Note.EndsWith("Abandoned."));
        Assert.Contains(await _host.LogsAsync(), l => l.OrderId == order.Id && l.LogLevelId == (int)QuickBooksLogLevel.Error && l.Sku == "RETRY-HOSE");
        Assert.Empty(await DocumentsAsync<Invoice>(order));
    }

    [Fact]
    public async Task OrdersThatMayNotBeSent_AreSkippedWithTheReason()
    {
        await ConnectAsync();
        // Cancelled, deleted, unpaid on a method not allowed unpaid uploads, and paid.
        var cancelled = await _host.CreateOrderAsync(o => o.OrderStatus = OrderStatus.Cancelled, ("SKIP-1", 5m, 1));
        var deleted = await _host.CreateOrderAsync(o => o.Deleted = true, ("SKIP-1", 5m, 1));
        var unpaid = await _host.CreateOrderAsync(o => { Unpaid(o); o.PaymentMethodSystemName = "Payments.Manual"; }, ("SKIP-1", 5m, 1));
        var paid = await _host.CreateOrderAsync(null, ("SKIP-1", 5m, 1));
        (await _host.SubmitAsync(HostFixture.ConfigureUrl, "#qbo-configure-form", "save", new() { ["Enabled"] = "false" })).EnsureSuccessStatusCode();

        // All four are uploaded after the plugin is disabled, yet only the paid order reports
        // that. The other three are refused for their own reasons before the disabled setting
        // matters.
        foreach (var (order, reason) in new[]
        {
            (cancelled, $"Skipping cancelled order {cancelled.CustomOrderNumber}."),
            (deleted, "Order was not found or was deleted."),
            (unpaid, $"Skipping order {unpaid.CustomOrderNumber} with payment status Pending. It is waiting for paid or refunded status."),
            (paid, "Plugin is disabled or not configured.")
        })
        {
            Assert.Equal(QuickBooksUploadResult.UploadOutcome.Skipped, (await UploadAsync(order)).Outcome);
            var record = await _host.RecordAsync(order);
            Assert.Equal((QuickBooksSyncStatus.Skipped, reason), (record.Status, record.LastError));
        }
        // No item was created for SKIP-1, so skipping happens before any item is sent.
        Assert.Empty(await _host.QueryCompanyAsync<Item>("SELECT * FROM Item WHERE Sku = 'SKIP-1'"));
    }

    [Fact]
    public async Task AnOrderAlreadyInQuickBooks_IsLinkedNotSentTwice()
    {
        await ConnectAsync();
        var connectionKey = await ConnectionKeyAsync();

        // uploaded before: a second upload sends nothing
        var uploaded = await _host.CreateOrderAsync(null, ("DUP-1", 5m, 1));
        await UploadAsync(uploaded);
        // The second upload returns the ledger's document id and sends nothing.
        var again = await UploadAsync(uploaded);
        Assert.Equal((QuickBooksUploadResult.UploadOutcome.AlreadyUploaded, (await _host.RecordAsync(uploaded)).SalesDocumentId), (again.Outcome, again.Id));
        Assert.Single(await DocumentsAsync<Invoice>(uploaded));

        // a failed attempt whose invoice reached QuickBooks anyway: the retry finds it by its doc number
        var retried = await ClashingOrderAsync("DUP-HOSE");
        // The first upload fails on the name clash and leaves a failed row.
        await UploadAsync(retried);
        var customer = (await _host.QueryCompanyAsync<Customer>("SELECT * FROM Customer WHERE PrimaryEmailAddr = 'john.smith@example.com'")).Single();
        // Adds an invoice with the order's DocNumber and customer straight into the company.
        var invoice = await _host.CompanyAsync(context => new DataService(context).Add(new Invoice { DocNumber = retried.CustomOrderNumber, CustomerRef = new() { Value = customer.Id }, TotalAmt = 30m }));
        // The next upload links that invoice: AlreadyUploaded, attempts reset to 0, error cleared
        // and marker set.
        var linked = await UploadAsync(retried);
        var record = await _host.RecordAsync(retried);
        Assert.Equal((QuickBooksUploadResult.UploadOutcome.AlreadyUploaded, invoice.Id), (linked.Outcome, linked.Id));
        Assert.Equal((QuickBooksSyncStatus.Uploaded, invoice.Id, connectionKey, 0, null), (record.Status, record.SalesDocumentId, record.ConnectionKey, record.Attempts, record.LastError));
        Assert.Single(await DocumentsAsync<Invoice>(retried));
        Assert.Equal(invoice.Id, await MarkerAsync(retried, QuickBooksOnlineDefaults.OrderInvoiceIdAttribute));

        // another customer's invoice with the same doc number is not this order's: the retry sends its own
        var namesake = await ClashingOrderAsync("DUP-REEL");
        await UploadAsync(namesake);
        // Same DocNumber but a different customer ref, so it does not count as this order's
        // document.
        var foreignInvoice = await _host.CompanyAsync(context => new DataService(context).Add(new Invoice { DocNumber = namesake.CustomOrderNumber, CustomerRef = new() { Value = "58", name = "Amy's Bird Sanctuary" }, TotalAmt = 30m }));
        var reel = (await _host.AllAsync<Product>()).Single(p => p.Sku == "DUP-REEL");
        // Renaming the product removes the name clash, so the next upload can succeed.
        reel.Name = "Hose reel";
        await _host.InScopeAsync(p => p.GetRequiredService<IRepository<Product>>().UpdateAsync(reel));
        Assert.Equal(QuickBooksUploadResult.UploadOutcome.Uploaded, (await UploadAsync(namesake)).Outcome);
        Assert.NotEqual(foreignInvoice.Id, (await _host.RecordAsync(namesake)).SalesDocumentId);

        // markers of a document another connection made: linked and reported
        var foreign = await _host.CreateOrderAsync(null, ("DUP-1", 5m, 1));
        // Markers that name invoice 901 under a connection key different from this one.
        foreach (var (key, value) in new[] { (QuickBooksOnlineDefaults.OrderInvoiceIdAttribute, "901"), (QuickBooksOnlineDefaults.OrderConnectionKeyAttribute, "4620816365|production") })
            await _host.InsertAsync(new GenericAttribute { KeyGroup = nameof(Order), EntityId = foreign.Id, StoreId = 1, Key = key, Value = value });
        // The upload copies the markers into the ledger, reports the other connection, and sends
        // no invoice.
        var reported = await UploadAsync(foreign);
        record = await _host.RecordAsync(foreign);
        Assert.Equal((QuickBooksUploadResult.UploadOutcome.AlreadyUploaded, "901", "4620816365|production"), (reported.Outcome, record.SalesDocumentId, record.ConnectionKey));
        Assert.Contains("already linked to another QuickBooks connection (4620816365|production) as invoice 901", reported.ErrorMessage);
        Assert.Empty(await DocumentsAsync<Invoice>(foreign));
    }

    [Fact]
    public async Task TaxDetail_FollowsCompanyTypeOverwriteTaxesAndTheAdvancedMapping()
    {
        // US company overwriting taxes: the billing state's mapped code for the document, TAX/NON per line
        await ConnectAsync("Invoice", ("OverwriteTaxes", "true"), ("DefaultTaxId", "2"), ("TaxExemptId", "NON"));
        // A mapping for state 1 of country 1, the billing state of this order, as the code 3 on
        // the invoice shows.
        var mapping = new AdvancedTaxMapping { StoreId = 0, CountryId = 1, StateProvinceId = 1, TaxId = "3", TaxName = "New York" };
        await _host.InScopeAsync(p => p.GetRequiredService<IAdvancedTaxMappingService>().InsertAsync(mapping));
        var order = await _host.CreateOrderAsync(null, ("TAX-A", 10m, 1));
        // A tax-exempt product, whose line gets the tax-exempt code.
        var exempt = await ProductAsync("Gift card", "TAX-FREE", 20m, taxExempt: true);
        await ItemAsync(order, exempt, 1);
        await UploadAsync(order);
        // Deleted after the upload so later uploads in the shared host no longer resolve to it.
        await _host.InScopeAsync(p => p.GetRequiredService<IAdvancedTaxMappingService>().DeleteAsync(mapping));

        var invoice = (await DocumentsAsync<Invoice>(order)).Single();
        Assert.Equal(("3", GlobalTaxCalculationEnum.TaxExcluded), (invoice.TxnTaxDetail.TxnTaxCodeRef.Value, invoice.GlobalTaxCalculation));
        // The taxable line gets TAX and the exempt line NON.
        Assert.Equal(new[] { "TAX", "NON" }, invoice.Line.Select(l => Detail(l).TaxCodeRef.Value));

        // other companies: the default and tax-exempt codes per line, a tax line per order rate with its QuickBooks rate
        await ConnectAsync("SalesReceipt", ("CompanyType", "India"), ("OverwriteTaxes", "true"), ("DefaultTaxId", "3"), ("TaxExemptId", "2"));
        // TaxRates "4:0.4;" holds one rate of 4 percent with 0.4 of tax, matching OrderTax.
        var india = await _host.CreateOrderAsync(o => (o.TaxRates, o.OrderTax) = ("4:0.4;", 0.4m), ("TAX-A", 10m, 1));
        await ItemAsync(india, exempt, 1);
        await UploadAsync(india);

        var receipt = (await DocumentsAsync<SalesReceipt>(india)).Single();
        // Lines take DefaultTaxId 3 and TaxExemptId 2, and the document code is the default.
        Assert.Equal(new[] { "3", "2" }, receipt.Line.Select(l => Detail(l).TaxCodeRef.Value));
        Assert.Equal(("3", GlobalTaxCalculationEnum.TaxExcluded), (receipt.TxnTaxDetail.TxnTaxCodeRef.Value, receipt.GlobalTaxCalculation));
        var taxLine = receipt.TxnTaxDetail.TaxLine.Single();
        // The single tax line carries the company's rate ref, the 4 percent and the 0.4 amount
        // from the order's rate.
        Assert.Equal(("2", 4m, 0.4m), (((TaxLineDetail)taxLine.AnyIntuitObject).TaxRateRef.Value, ((TaxLineDetail)taxLine.AnyIntuitObject).TaxPercent, taxLine.Amount));
    }
}
