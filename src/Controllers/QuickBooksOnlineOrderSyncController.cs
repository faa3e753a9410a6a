/*
 * Serves the admin screens for QuickBooks order sync records: a list page with filter dropdowns, a
 * JSON grid endpoint, and POST actions that upload one order, create its payment, or queue several
 * orders for upload. Filter values of 0 or -1 mean "no filter" and are passed on as null. Each
 * grid page is joined with orders and store names loaded in bulk. Single-order actions hand off to
 * the QuickBooks service, turn its result into an admin notification and return a JSON success
 * flag, while the bulk actions reply with a localized message holding queued and skipped counts.
 */
#nullable disable
using System.Linq;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Models;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Security;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Controllers;

/// <summary>
/// Admin controller whose actions are guarded per action by CheckPermission, either settings
/// management or order editing.
/// </summary>
public class QuickBooksOnlineOrderSyncController : BaseAdminController
{
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderService _orderService;
    private readonly IQuickBooksOnlineService _quickBooksOnlineService;
    private readonly IQuickBooksOrderSyncService _orderSyncService;
    private readonly IStoreService _storeService;

    #region Ctor

    public QuickBooksOnlineOrderSyncController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        IStoreService storeService,
        IQuickBooksOnlineService quickBooksOnlineService,
        IQuickBooksOrderSyncService orderSyncService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _storeService = storeService;
        _quickBooksOnlineService = quickBooksOnlineService;
        _orderSyncService = orderSyncService;
    }
    #endregion

    #region Utilities

    /// <summary>
    /// Builds the Razor path inside the plugin's OrderSync folder, so "List" resolves to
    /// ".../Views/OrderSync/List.cshtml".
    /// </summary>
    private string GetViewPath(string viewName)
    {
        return "~/Plugins/Misc.MelveVo.QuickBooksOnline/Areas/Admin/Views/OrderSync/" + viewName + ".cshtml";
    }

    /// <summary>
    /// Turns a comma-separated id string into distinct positive ints; null gives an empty list. For
    /// example " 3, x,3,,-2" splits to "3","x","3","-2", parses to 3,0,3,-2, keeps 3,3 and returns
    /// [3].
    /// </summary>
    private static IList<int> ParseIds(string selectedIds)
    {
        return (selectedIds ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => int.TryParse(id, out var parsed) ? parsed : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Fills the filter dropdowns, each headed by an "All" entry whose value is chosen to match the
    /// null-filter checks in SyncList.
    /// </summary>
    private async Task PrepareSearchModelAsync(QuickBooksOrderSyncSearchModel searchModel)
    {
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");

        searchModel.SetGridPageSize();

        searchModel.AvailableStores.Add(new SelectListItem { Text = allText, Value = "0" });
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new SelectListItem { Text = store.Name, Value = store.Id.ToString() });

        // Copying only Text and Value into new items means no entry keeps a selected flag from the
        // enum value used to build the list.
        searchModel.AvailableStatuses = (await QuickBooksSyncStatus.Pending.ToSelectListAsync(useLocalization: true))
            .Select(item => new SelectListItem { Text = item.Text, Value = item.Value })
            .ToList();
        searchModel.AvailableStatuses.Insert(0, new SelectListItem { Text = allText, Value = "0" });

        searchModel.AvailablePaymentStatuses = (await QuickBooksPaymentStatus.None.ToSelectListAsync(useLocalization: true))
            .Select(item => new SelectListItem { Text = item.Text, Value = item.Value })
            .ToList();
        // "All" for payment status is -1 rather than 0 because SyncList treats any value >= 0 as a
        // real filter, so 0 must remain selectable as a status.
        searchModel.AvailablePaymentStatuses.Insert(0, new SelectListItem { Text = allText, Value = "-1" });
        // Starts the search on "All" so the first grid load is unfiltered by payment status.
        searchModel.PaymentStatusId = -1;
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List()
    {
        var model = new QuickBooksOrderSyncSearchModel();
        await PrepareSearchModelAsync(model);

        return View(GetViewPath("List"), model);
    }

    [HttpPost,
    CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> SyncList(QuickBooksOrderSyncSearchModel searchModel)
    {
        // Store, status and order filters of 0 or less become null (no filter), as does a payment
        // status below 0. The grid's 1-based Page becomes a 0-based index, so page 1 requests
        // index 0.
        var records = await _orderSyncService.SearchAsync(
            storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
            statusId: searchModel.StatusId > 0 ? searchModel.StatusId : null,
            paymentStatusId: searchModel.PaymentStatusId >= 0 ? searchModel.PaymentStatusId : null,
            orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
            documentText: searchModel.DocumentText,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Loads the orders for this page's records in one call and keys them by id. Rows whose
        // order is not found show the raw order id in place of the custom order number.
        var orders = (await _orderService.GetOrdersByIdsAsync(records.Select(record => record.OrderId).Distinct().ToArray())).ToDictionary(order => order.Id);
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        // The row factory awaits enum localization and UTC-to-user-time conversion per record.
        // Nullable dates and a missing document type stay null. The QuickBooks link is built from
        // the document type and id and from whether the record's connection key marks a sandbox
        // connection.
        var model = await new QuickBooksOrderSyncListModel().PrepareToGridAsync(searchModel, records, () => records.SelectAwait(async record => new QuickBooksOrderSyncModel
        {
            Id = record.Id,
            OrderId = record.OrderId,
            CustomOrderNumber = orders.GetValueOrDefault(record.OrderId)?.CustomOrderNumber ?? record.OrderId.ToString(),
            StoreName = stores.GetValueOrDefault(record.StoreId),
            StatusId = record.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(record.Status),
            PaymentStatusId = record.PaymentStatusId,
            PaymentStatus = await _localizationService.GetLocalizedEnumAsync(record.PaymentStatus),
            SalesDocumentTypeId = record.SalesDocumentTypeId,
            SalesDocumentType = record.SalesDocumentType.HasValue ? await _localizationService.GetLocalizedEnumAsync(record.SalesDocumentType.Value) : null,
            SalesDocumentId = record.SalesDocumentId,
            DocNumber = record.DocNumber,
            PaymentId = record.PaymentId,
            ConnectionKey = record.ConnectionKey,
            LastSource = await _localizationService.GetLocalizedEnumAsync(record.LastSource),
            Attempts = record.Attempts,
            LastError = record.LastError,
            NextAttemptOn = record.NextAttemptOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(record.NextAttemptOnUtc.Value, DateTimeKind.Utc) : null,
            UploadedOn = record.UploadedOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(record.UploadedOnUtc.Value, DateTimeKind.Utc) : null,
            PaymentCreatedOn = record.PaymentCreatedOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(record.PaymentCreatedOnUtc.Value, DateTimeKind.Utc) : null,
            UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(record.UpdatedOnUtc, DateTimeKind.Utc),
            OpenInQuickBooksUrl = QuickBooksOnlineDefaults.GetDocumentUrl(
                record.SalesDocumentType,
                record.SalesDocumentId,
                QuickBooksOnlineDefaults.IsSandboxConnection(record.ConnectionKey))
        }));

        return Json(model);
    }

    [HttpPost,
    CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> UploadOrder(int orderId)
    {
        // Counts as success only when there is no error message and the outcome is Uploaded or
        // AlreadyUploaded, so an order already in QuickBooks still reports success.
        var (_, result) = await _quickBooksOnlineService.UploadOrderManuallyAsync(orderId);
        var succeeded = string.IsNullOrEmpty(result.ErrorMessage)
            && (result.Outcome == QuickBooksUploadResult.UploadOutcome.Uploaded || result.Outcome == QuickBooksUploadResult.UploadOutcome.AlreadyUploaded);

        if (succeeded)
        {
            // Falls back to the generic "Document" resource when the result carries no document
            // type.
            var typeName = result.DocumentType.HasValue
                ? await _localizationService.GetLocalizedEnumAsync(result.DocumentType.Value)
                : await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.QuickBooksOnline.Sync.Document");

            _notificationService.SuccessNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.QuickBooksOnline.Sync.UploadedManually"),
                typeName,
                result.Id));
        }
        else
        {
            // Shows the error message if there is one, otherwise the outcome's enum name.
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.QuickBooksOnline.Sync.UploadFailed"),
                string.IsNullOrEmpty(result.ErrorMessage) ? result.Outcome.ToString() : result.ErrorMessage));
        }

        // The JSON flag tells the calling page whether the upload succeeded; the message itself
        // travels through the notification service.
        return Json(new { Result = succeeded });
    }

    [HttpPost,
    CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> CreatePayment(int orderId)
    {
        var (_, result) = await _quickBooksOnlineService.CreatePaymentManuallyAsync(orderId);
        // Success needs both the Created status and a non-empty payment id; a Created status
        // without an id is shown as a failure.
        var succeeded = result.PaymentStatus == QuickBooksPaymentStatus.Created && !string.IsNullOrEmpty(result.PaymentId);

        if (succeeded)
        {
            _notificationService.SuccessNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.QuickBooksOnline.Sync.PaymentCreatedManually"),
                result.PaymentId));
        }
        else
        {
            // Uses the general error message first and otherwise the payment-specific error text.
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.QuickBooksOnline.Sync.PaymentFailed"),
                string.IsNullOrEmpty(result.ErrorMessage) ? result.PaymentError : result.ErrorMessage));
        }

        return Json(new { Result = succeeded });
    }

    [HttpPost,
    CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> QueueSelected(string selectedIds)
    {
        var orderIds = ParseIds(selectedIds);
        if (!orderIds.Any())
            return Json(new { Message = await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.QuickBooksOnline.Sync.NoneSelected") });

        // Orders are queued with the Bulk source, and the reply formats the returned queued and
        // skipped counts into the localized message.
        var (queued, skipped) = await _quickBooksOnlineService.QueueOrdersAsync(orderIds, UploadSource.Bulk);

        return Json(new
        {
            Message = string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.QuickBooksOnline.Sync.Queued"), queued, skipped)
        });
    }

    [HttpPost,
    CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RetrySelected(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return Json(new { Message = await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.QuickBooksOnline.Sync.NoneSelected") });

        var orderIds = new List<int>();
        // Each distinct record id is looked up and mapped to its order id. Ids with no record are
        // dropped without notice, so the list passed on can be shorter than the selection or even
        // empty.
        foreach (var id in selectedIds.Distinct())
        {
            var record = await _orderSyncService.GetByIdAsync(id);
            if (record != null)
                orderIds.Add(record.OrderId);
        }

        // Retried orders go through the same Bulk queueing path as QueueSelected, and the reply
        // reports queued and skipped counts in the retry message.
        var (queued, skipped) = await _quickBooksOnlineService.QueueOrdersAsync(orderIds, UploadSource.Bulk);

        return Json(new
        {
            Message = string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.QuickBooksOnline.Sync.RetryQueued"), queued, skipped)
        });
    }

    #endregion
}
