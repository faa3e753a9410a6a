/*
 * Exercises the payment step that follows an uploaded QuickBooks invoice, driving it through the
 * host's admin pages, through BehindLicence.RunAsync and through the scheduled task. Each test
 * first calls ConfigureAsync to map the check payment method, or leave it unmapped. It then
 * creates orders with the fixture and, where an earlier run's state is needed, seeds ledger rows
 * with InsertRecordAsync. Outcomes are read back from the ledger row, the plugin log and the
 * connected company through CompanyAsync and InvoiceAsync. The host and company belong to the
 * class fixture and outlive each test, so assertions look up their own orders and documents by id,
 * or compare counts taken before and after.
 */
using Intuit.Ipp.Data;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Tests;

/// <summary>Payments of uploaded invoices, queueing (selected orders, retry, paid event) and the scheduled task.</summary>
public class PaymentQueueTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// Check is the payment method system name that ConfigureAsync appends to every per-method form
    /// key. SyncUrl is the prefix of the order sync controller actions that are posted to and
    /// searched for in the order page's HTML.
    /// </summary>
    private const string Check = "Payments.CheckMoneyOrder", SyncUrl = "/Admin/QuickBooksOnlineOrderSync/";
    /// <summary>
    /// The store handed to RunStoreAsync in every scheduled run below; only Id and Name are filled
    /// in.
    /// </summary>
    private static readonly Store Store1 = new() { Id = 1, Name = "Your store name" };
    /// <summary>
    /// Order change for CreateOrderAsync that makes an unpaid order: status Pending and no paid
    /// date. Payments for such orders are refused, or wait until the order is marked as paid.
    /// </summary>
    private static readonly Action<Order> Unpaid = order => { order.PaymentStatus = PaymentStatus.Pending; order.PaidDateUtc = null; };
    /// <summary>
    /// Shared host of the class fixture; its database and QuickBooks company keep the rows and
    /// documents of earlier tests.
    /// </summary>
    private readonly HostFixture _host;

    public PaymentQueueTests(HostFixture host) => _host = host;

    [Fact]
    public async Task CreatePayment_RefusedThroughTheHost_BehindLicencePaysTheInvoice()
    {
        // An empty payment method id leaves check payments unmapped. The upload still makes the
        // invoice, but its payment is skipped and the invoice keeps its full balance of 40.
        await ConfigureAsync(paymentMethodId: "");
        var order = await _host.CreateOrderAsync(null, ("PAY-A", 40m, 1));
        await BehindLicence.RunAsync(_host, (service, provider) => service.UploadAsync(provider, order));
        var record = await _host.RecordAsync(order);
        Assert.Equal(QuickBooksPaymentStatus.Skipped, record.PaymentStatus);
        Assert.Contains("Unsupported Payment method", record.LastError);
        Assert.Equal(40m, (await InvoiceAsync(record)).Balance);

        // While the payment is missing, the host's order page offers the CreatePayment action.
        Assert.Contains(SyncUrl + "CreatePayment", await _host.GetAsync($"/Admin/Order/Edit/{order.Id}"));
        // Posting CreatePayment through the host returns false and leaves the record Skipped,
        // unlike the same call made through BehindLicence.RunAsync a few lines down.
        Assert.Contains("false", await _host.PostAsync(SyncUrl + "CreatePayment", ("orderId", order.Id.ToString())));
        Assert.Equal(QuickBooksPaymentStatus.Skipped, (await _host.RecordAsync(order)).PaymentStatus);

        // Mapping the method to id 2 with deposit account 6 lets the second attempt succeed. The
        // created payment carries both ids and the 40 total, and the invoice balance drops to 0.
        await ConfigureAsync(paymentMethodId: "2");
        var result = await BehindLicence.RunAsync(_host, (service, provider) => service.CreatePaymentAsync(provider, order));
        record = await _host.RecordAsync(order);
        Assert.Equal((QuickBooksPaymentStatus.Created, result.PaymentId), (record.PaymentStatus, record.PaymentId));
        var payment = (await CompanyAsync<Payment>()).Single(p => p.Id == record.PaymentId);
        Assert.Equal(("2", "6", 40m), (payment.PaymentMethodRef.Value, payment.DepositToAccountRef.Value, payment.TotalAmt));
        Assert.Equal(0m, (await InvoiceAsync(record)).Balance);
        // Once a payment exists, the order page no longer offers CreatePayment.
        Assert.DoesNotContain(SyncUrl + "CreatePayment", await _host.GetAsync($"/Admin/Order/Edit/{order.Id}"));
    }

    [Fact]
    public async Task CreatePayment_OnlyForAnUploadedInvoiceOfAPaidOrderWithoutPayment()
    {
        // uploadUnpaid lets the unpaid order be uploaded as an invoice, so all three refusals
        // below come from the payment rules rather than from the upload.
        await ConfigureAsync(paymentMethodId: "2", uploadUnpaid: true);
        var unpaid = await _host.CreateOrderAsync(Unpaid, ("PAY-B", 10m, 1));
        var paid = await _host.CreateOrderAsync(null, ("PAY-B", 10m, 1));
        // receipt is never uploaded; InsertRecordAsync gives it a sales receipt ledger row
        // instead.
        var receipt = await _host.CreateOrderAsync(null, ("PAY-B", 10m, 1));
        await BehindLicence.RunAsync(_host, (service, provider) => service.UploadAsync(provider, unpaid));
        await BehindLicence.RunAsync(_host, (service, provider) => service.UploadAsync(provider, paid));
        // A sales receipt row with PaymentId "0", so the document type is the only reason left to
        // refuse it.
        await InsertRecordAsync(receipt, QuickBooksSyncStatus.Uploaded, r => (r.SalesDocumentType, r.SalesDocumentId, r.PaymentId) = (QuickBooksDesctination.SalesReceipt, "950", "0"));
        // Company payment count before the three calls. The final assertion compares against it to
        // show that no refused call created a payment.
        var payments = (await CompanyAsync<Payment>()).Count;

        // Results keep the order of the loop: index 0 is the unpaid order, 1 the paid order whose
        // upload already paid it, and 2 the sales receipt.
        var results = new List<QuickBooksUploadResult>();
        foreach (var order in new[] { unpaid, paid, receipt })
            results.Add(await BehindLicence.RunAsync(_host, (service, provider) => service.CreatePaymentAsync(provider, order)));

        Assert.Equal(QuickBooksPaymentStatus.Skipped, (await _host.RecordAsync(unpaid)).PaymentStatus);
        Assert.Contains("not marked as paid", results[0].ErrorMessage);
        Assert.Contains("Payment already exists", results[1].ErrorMessage);
        Assert.Contains("must be uploaded as an invoice", results[2].ErrorMessage);
        Assert.Equal(payments, (await CompanyAsync<Payment>()).Count);
    }

    [Fact]
    public async Task Payment_FailedInQuickBooks_WaitsForItsRetryUnlessRetrySelected()
    {
        await ConfigureAsync(paymentMethodId: "2");
        var order = await _host.CreateOrderAsync(null, ("PAY-C", 15m, 1));
        //the ledger names an invoice the company does not hold
        await InsertRecordAsync(order, QuickBooksSyncStatus.Uploaded, r => (r.SalesDocumentType, r.SalesDocumentId, r.PaymentStatus) = (QuickBooksDesctination.Invoice, "999", QuickBooksPaymentStatus.Pending));

        // The payment fails because the company has no invoice 999. The failure counts one
        // attempt, is reported as retryable, and schedules the next try about five minutes ahead,
        // which the 4 to 6 minute window checks.
        var result = await BehindLicence.RunAsync(_host, (service, provider) => service.CreatePaymentAsync(provider, order));
        var record = await _host.RecordAsync(order);
        Assert.Equal((QuickBooksPaymentStatus.Failed, 1, true), (record.PaymentStatus, record.Attempts, result.Retryable));
        Assert.Contains("Invoice 999 does not exist", record.LastError);
        Assert.InRange(record.NextAttemptOnUtc.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
        // The failure also goes to the plugin log as a payment error tied to the order.
        Assert.Contains(await _host.LogsAsync(), log => log.OrderId == order.Id && log.LogLevel == QuickBooksLogLevel.Error && log.LogType == QuickBooksLogType.Payment);

        // A scheduled run before NextAttemptOnUtc does not try again, so Attempts stays 1.
        await BehindLicence.RunAsync(_host, (service, _) => service.RunStoreAsync(Store1));
        Assert.Equal(1, (await _host.RecordAsync(order)).Attempts);

        // RetrySelected takes ledger row ids, not order ids. It puts the payment back to Pending
        // with no attempts, no error and no waiting time.
        Assert.Contains("1 order(s) queued again", await _host.PostAsync(SyncUrl + "RetrySelected", ("selectedIds", record.Id.ToString())));
        record = await _host.RecordAsync(order);
        Assert.Equal((QuickBooksPaymentStatus.Pending, 0, null, null), (record.PaymentStatus, record.Attempts, record.LastError, record.NextAttemptOnUtc));
    }

    [Fact]
    public async Task RetrySelected_FailedUploadIsUploadedWithItsPaymentOnTheNextRun()
    {
        await ConfigureAsync(paymentMethodId: "2");
        // Two units at 12 give the 24 invoice total checked at the end.
        var order = await _host.CreateOrderAsync(null, ("PAY-D", 12m, 2));
        // A failed upload with three attempts and its next try an hour away. RetrySelected is what
        // lets the run below pick it up now.
        var failed = await InsertRecordAsync(order, QuickBooksSyncStatus.Failed, r => (r.Attempts, r.LastError, r.NextAttemptOnUtc) = (3, "timeout", DateTime.UtcNow.AddHours(1)));

        Assert.Contains("1 order(s) queued again", await _host.PostAsync(SyncUrl + "RetrySelected", ("selectedIds", failed.Id.ToString())));
        // One run uploads the invoice and, because check payments are mapped, pays it in the same
        // pass; LastSource becomes Scheduled.
        await BehindLicence.RunAsync(_host, (service, _) => service.RunStoreAsync(Store1));

        var record = await _host.RecordAsync(order);
        Assert.Equal((QuickBooksSyncStatus.Uploaded, QuickBooksPaymentStatus.Created, UploadSource.Scheduled), (record.Status, record.PaymentStatus, record.LastSource));
        // The pattern match pulls total and balance from the single invoice: 2 × 12 = 24 billed
        // and 0 left.
        Assert.Equal((24m, 0m), await InvoiceAsync(record) is var invoice ? (invoice.TotalAmt, invoice.Balance) : default);
    }

    [Fact]
    public async Task QueueSelected_CountsQueuedAndSkippedAndRequeuesMissingPayments()
    {
        // skippedPayment is uploaded while payments are unmapped, leaving its payment Skipped.
        // paidInvoice is uploaded after mapping, so its payment already exists.
        await ConfigureAsync(paymentMethodId: "");
        var skippedPayment = await _host.CreateOrderAsync(null, ("PAY-E", 20m, 1));
        await BehindLicence.RunAsync(_host, (service, provider) => service.UploadAsync(provider, skippedPayment));
        await ConfigureAsync(paymentMethodId: "2");
        var paidInvoice = await _host.CreateOrderAsync(null, ("PAY-E", 20m, 1));
        await BehindLicence.RunAsync(_host, (service, provider) => service.UploadAsync(provider, paidInvoice));
        var fresh = await _host.CreateOrderAsync(null, ("PAY-E", 20m, 1));
        var cancelled = await _host.CreateOrderAsync(o => o.OrderStatus = OrderStatus.Cancelled, ("PAY-E", 20m, 1));
        var unpaid = await _host.CreateOrderAsync(Unpaid, ("PAY-E", 20m, 1));

        // Five order ids, plus 99999, which matches no order.
        var ids = string.Join(",", new[] { skippedPayment, paidInvoice, fresh, cancelled, unpaid }.Select(o => o.Id).Append(99999));
        // Worked count: skippedPayment (payment requeued) and fresh (new row, source Bulk) are
        // queued. paidInvoice (nothing missing), cancelled, unpaid (unpaid uploads not allowed
        // here) and 99999 are skipped, which gives 2 queued and 4 skipped.
        Assert.Contains("2 order(s) queued for QuickBooks Online, 4 skipped", await _host.PostAsync(SyncUrl + "QueueSelected", ("selectedIds", ids)));
        Assert.Equal(QuickBooksPaymentStatus.Pending, (await _host.RecordAsync(skippedPayment)).PaymentStatus);
        Assert.Equal((QuickBooksSyncStatus.Pending, UploadSource.Bulk), await _host.RecordAsync(fresh) is var row ? (row.Status, row.LastSource) : default);
        // Skipped orders get no ledger row at all.
        Assert.DoesNotContain(await _host.AllAsync<QuickBooksOrderSync>(), r => r.OrderId == cancelled.Id || r.OrderId == unpaid.Id);

        // The single run uploads fresh and creates both missing payments, so both invoices end at
        // balance 0.
        await BehindLicence.RunAsync(_host, (service, _) => service.RunStoreAsync(Store1));
        foreach (var order in new[] { skippedPayment, fresh })
        {
            var record = await _host.RecordAsync(order);
            Assert.Equal((QuickBooksSyncStatus.Uploaded, QuickBooksPaymentStatus.Created), (record.Status, record.PaymentStatus));
            Assert.Equal(0m, (await InvoiceAsync(record)).Balance);
        }
    }

    [Fact]
    public async Task MarkAsPaid_QueuesTheOrderInAutomaticModeAndRequeuesTheMissingPayment()
    {
        // Automatic mode with unpaid uploads allowed. The unpaid order uploaded first gets an
        // invoice whose PaymentStatus is None, since it is not paid yet.
        await ConfigureAsync(paymentMethodId: "2", uploadUnpaid: true, mode: "Automatic");
        // Three unpaid orders in three states: never uploaded, uploaded without a payment, and a
        // row Skipped while waiting for paid status.
        var notUploaded = await _host.CreateOrderAsync(Unpaid, ("PAY-F", 30m, 1));
        var uploaded = await _host.CreateOrderAsync(Unpaid, ("PAY-F", 30m, 1));
        var skipped = await _host.CreateOrderAsync(Unpaid, ("PAY-F", 30m, 1));
        await BehindLicence.RunAsync(_host, (service, provider) => service.UploadAsync(provider, uploaded));
        Assert.Equal(QuickBooksPaymentStatus.None, (await _host.RecordAsync(uploaded)).PaymentStatus);
        await InsertRecordAsync(skipped, QuickBooksSyncStatus.Skipped, r => r.LastError = "waiting for paid status");

        // Submits the order page's MarkAsPaid form for each order, so the host marks it paid.
        foreach (var order in new[] { notUploaded, uploaded, skipped })
            (await _host.SubmitAsync($"/Admin/Order/Edit/{order.Id}", "form[action*=MarkAsPaid]", null)).EnsureSuccessStatusCode();

        // The orders without an invoice are queued for upload with source Event. The uploaded
        // order keeps its row, and only its payment turns Pending.
        foreach (var order in new[] { notUploaded, skipped })
            Assert.Equal((QuickBooksSyncStatus.Pending, UploadSource.Event), await _host.RecordAsync(order) is var row ? (row.Status, row.LastSource) : default);
        Assert.Equal((QuickBooksPaymentStatus.Pending, UploadSource.Event), await _host.RecordAsync(uploaded) is var up ? (up.PaymentStatus, up.LastSource) : default);

        // One run clears every balance: two orders are uploaded with their payments, and one gets
        // its payment alone.
        await BehindLicence.RunAsync(_host, (service, _) => service.RunStoreAsync(Store1));
        foreach (var order in new[] { notUploaded, uploaded, skipped })
            Assert.Equal(0m, (await InvoiceAsync(await _host.RecordAsync(order))).Balance);

        //Manual mode: a paid order that was never uploaded waits to be queued by hand
        await ConfigureAsync(paymentMethodId: "2", uploadUnpaid: true);
        // Back in Manual mode, marking an order paid creates no ledger row.
        var manual = await _host.CreateOrderAsync(Unpaid, ("PAY-F", 30m, 1));
        (await _host.SubmitAsync($"/Admin/Order/Edit/{manual.Id}", "form[action*=MarkAsPaid]", null)).EnsureSuccessStatusCode();
        Assert.DoesNotContain(await _host.AllAsync<QuickBooksOrderSync>(), r => r.OrderId == manual.Id);
    }

    [Fact]
    public async Task Task_RunByTheHostRunner_BackfillsStopsAtTheLicenceAndDeletesOldLogs_BehindLicenceUploadsNewOrders()
    {
        // With LogRetentionDays at 5, the cutoff falls between the 6-day-old and 4-day-old log
        // entries inserted below.
        await ConfigureAsync(paymentMethodId: "2", mode: "Automatic", extra: ("LogRetentionDays", "5"));
        // A legacy order that carries only generic attribute markers, both with the value 900.
        var legacy = await _host.CreateOrderAsync(null, ("PAY-G", 8m, 1));
        foreach (var key in new[] { "NopCommerceWebOrderNumber", "Invoice" })
            await _host.InsertAsync(new GenericAttribute { EntityId = legacy.Id, KeyGroup = nameof(Order), Key = key, Value = "900", StoreId = 1 });
        // Clearing the backfill-completed state makes the task run its backfill again.
        await _host.InScopeAsync(provider => provider.GetRequiredService<IQuickBooksOnlineStateService>().SetValueAsync(QuickBooksOnlineDefaults.StateOrderSyncBackfillCompleted, false));
        var old = await _host.InsertAsync(new QuickBooksLog { Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-6) });
        var recent = await _host.InsertAsync(new QuickBooksLog { Message = "recent", CreatedOnUtc = DateTime.UtcNow.AddDays(-4) });
        var order = await _host.CreateOrderAsync(null, ("PAY-G", 8m, 1));

        await _host.InScopeAsync(async provider =>
        {
            // Runs the registered task type through IScheduleTaskRunner, instead of calling the
            // service directly.
            var task = await provider.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(QuickBooksOnlineDefaults.TaskType);
            await provider.GetRequiredService<IScheduleTaskRunner>().ExecuteAsync(task);
        });

        // Through the host, the licence is refused and a warning is logged. The backfill, its
        // completed flag and the log cleanup still happen, but the new order gets no row.
        Assert.Contains(await _host.AllAsync<Log>(), log => log.LogLevel == LogLevel.Warning && log.ShortMessage.Contains("refused"));
        var backfilled = await _host.RecordAsync(legacy);
        Assert.Equal((QuickBooksSyncStatus.Uploaded, "900", UploadSource.Backfill), (backfilled.Status, backfilled.SalesDocumentId, backfilled.LastSource));
        Assert.True(await _host.InScopeAsync(provider => provider.GetRequiredService<IQuickBooksOnlineStateService>().GetValueAsync<bool>(QuickBooksOnlineDefaults.StateOrderSyncBackfillCompleted)));
        var logs = await _host.LogsAsync();
        Assert.DoesNotContain(logs, log => log.Id == old.Id);
        Assert.Contains(logs, log => log.Id == recent.Id);
        Assert.DoesNotContain(await _host.AllAsync<QuickBooksOrderSync>(), r => r.OrderId == order.Id);

        // The same store run behind the licence then uploads and pays the new order with source
        // Scheduled. It finishes not busy and leaves the backfilled row's source untouched.
        var run = await BehindLicence.RunAsync(_host, (service, _) => service.RunStoreAsync(Store1));
        var record = await _host.RecordAsync(order);
        Assert.Equal((QuickBooksSyncStatus.Uploaded, UploadSource.Scheduled, QuickBooksPaymentStatus.Created), (record.Status, record.LastSource, record.PaymentStatus));
        Assert.Equal(0m, (await InvoiceAsync(record)).Balance);
        Assert.False(run.IsBusy);
        Assert.Equal(UploadSource.Backfill, (await _host.RecordAsync(legacy)).LastSource);
    }

    #region Utilities

    /// <summary>Connects with invoices as documents and maps the check payment method (empty id: unmapped) on the configure page.</summary>
    private Task ConfigureAsync(string paymentMethodId, bool uploadUnpaid = false, string mode = "Manual", params (string Name, string Value)[] extra)
    {
        // Configure page form values; per-method keys end in the Check system name. The deposit
        // account is blank for an unmapped method and 6 otherwise. A false uploadUnpaid sends null
        // instead of "on".
        var values = new Dictionary<string, string>
        {
            ["QuickBooksDesctination"] = "Invoice", ["UploadMode"] = mode, ["pmId_" + Check] = paymentMethodId,
            ["depositAccount_" + Check] = paymentMethodId == "" ? "" : "6", ["uploadUnpaid_" + Check] = uploadUnpaid ? "on" : null
        };
        // Extra pairs are applied last, so they add settings or replace the defaults above.
        foreach (var (name, value) in extra)
            values[name] = value;
        return _host.ConnectAsync(values);
    }

    /// <summary>A ledger row as an earlier run left it.</summary>
    private Task<QuickBooksOrderSync> InsertRecordAsync(Order order, QuickBooksSyncStatus status, Action<QuickBooksOrderSync> change)
    {
        // Created and updated times are set to now. change runs after these defaults and before
        // the insert, so it can override any of them, Status included.
        var record = new QuickBooksOrderSync { OrderId = order.Id, StoreId = order.StoreId, Status = status, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow };
        change(record);
        return _host.InsertAsync(record);
    }

    /// <summary>
    /// Single fails the test if the record's SalesDocumentId matches no invoice in the company, or
    /// more than one.
    /// </summary>
    private async Task<Invoice> InvoiceAsync(QuickBooksOrderSync record) =>
        (await CompanyAsync<Invoice>()).Single(invoice => invoice.Id == record.SalesDocumentId);

    /// <summary>The entities of one type in the connected QuickBooks company.</summary>
    private Task<List<T>> CompanyAsync<T>() where T : IEntity => _host.QueryCompanyAsync<T>("SELECT * FROM " + typeof(T).Name);

    #endregion
}
