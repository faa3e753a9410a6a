/*
 * Renders a sync widget in two admin zones. On the order list it shows toolbar buttons to users
 * with the settings permission. On the order details page it builds a QuickBooksOrderSyncModel
 * from three sources: the order, its store's plugin settings and the order's sync record. Every
 * check before that (wrong zone, bad model, zero id, no read permission, unknown order, failed
 * state lookup, plugin off with no record) returns empty content, so the page shows nothing.
 * Record fields are localized and UTC times converted to the current user's zone before the view
 * is returned.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Logger;
using MelveVo.Plugin.Misc.QuickBooksOnline.Models;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Components
{
    /// <summary>
    /// The Name set here replaces the one derived from the class name, so widget zones must invoke
    /// this component as QuickBooksOnline.
    /// </summary>
    [ViewComponent(Name = "QuickBooksOnline")]
    public class QuickBooksOnlineViewComponent : NopViewComponent
    {
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderService _orderService;
        private readonly IPermissionService _permissionService;
        private readonly IQuickBooksOnlineStateService _quickBooksStateService;
        private readonly IWorkContext _workContext;
        private readonly IQuickBooksLogService _quickBooksLogService;
        private readonly IQuickBooksOnlineService _quickBooksService;
        private readonly ZENDATRALogger _zendatraLogger;

        public QuickBooksOnlineViewComponent(
            IDateTimeHelper dateTimeHelper,
            IGenericAttributeService genericAttributeService,
            ILocalizationService localizationService,
            IOrderService orderService,
            IPermissionService permissionService,
            IQuickBooksOnlineStateService stateService,
            IWorkContext workContext,
            IQuickBooksLogService logService,
            IQuickBooksOnlineService quickBooksOnlineService,
            ZENDATRALogger zendatraLogger)
        {
            _dateTimeHelper = dateTimeHelper;
            _genericAttributeService = genericAttributeService;
            _localizationService = localizationService;
            _orderService = orderService;
            _permissionService = permissionService;
            _quickBooksStateService = stateService;
            _workContext = workContext;
            _quickBooksLogService = logService;
            _quickBooksService = quickBooksOnlineService;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// widgetZone must not be null because Equals is called on it. additionalData is only read
        /// in the order details zone, where it must be an OrderModel.
        /// </summary>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
        {
            // The button zone needs only the settings permission and returns before any order
            // lookup, so the list page never touches sync state.
            if (widgetZone.Equals(AdminWidgetZones.OrderListButtons))
                return (await _permissionService.AuthorizeAsync(QuickBooksOnlinePermissionProvider.SettingsPermissionRecord) ? View("~/Plugins/Misc.MelveVo.QuickBooksOnline/Views/OrderListButtons.cshtml") : Content(string.Empty));

            // The cheap zone, type and id checks run before the permission call. The pattern match
            // also binds model for the lines below, and a model with Id 0 is treated as having no
            // order.
            if (
                !widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock) ||
                !(additionalData is OrderModel model) ||
                model.Id == 0 ||
                !(await _permissionService.AuthorizeAsync(QuickBooksOnlinePermissionProvider.ReadPermissionRecord))
            )
                return Content(string.Empty);

            var order = await _orderService.GetOrderByIdAsync(model.Id);
            if (order == null)
                return Content(string.Empty);

            // Settings come from the order's own store rather than the admin's current store, so
            // each order is judged by its store's configuration.
            var settings = await _quickBooksStateService.LoadSettingsAsync(order.StoreId);
            var isEnabledAndConfigured = _quickBooksService.IsEnabledAndConfigured(settings);
            // This stays null when the order has no sync record, and the visibility check and the
            // field copying below both key on that.
            QuickBooksOrderSync syncRecord = null;
            try
            {
                var state = await _quickBooksService.GetOrderStateAsync(order);
                syncRecord = state.SyncRecord;
            }
            catch (Exception ex)
            {
                // A failed state lookup hides the widget instead of breaking the details page. The
                // exception message is written only when that store's debug flag is set.
                if (settings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"QBOOrder {order.Id} {ex.Message}");

                return Content(string.Empty);
            }

            // The widget is hidden only when both conditions hold. A store that is disabled but
            // already has a record for this order still shows that record, in read-only form
            // because IsEnabled is false.
            if (!isEnabledAndConfigured && syncRecord == null)
                return Content(string.Empty);

            var canEdit = await _permissionService.AuthorizeAsync(QuickBooksOnlinePermissionProvider.SettingsPermissionRecord);
            var canViewLog = await _permissionService.AuthorizeAsync(QuickBooksOnlinePermissionProvider.LogViewPermissionRecord);
            // The count query is skipped without log permission, so LogCount stays 0 rather than
            // revealing how many entries exist.
            var logCount = (canViewLog ? await _quickBooksLogService.CountByOrderAsync(order.Id) : 0);

            var viewModel = new QuickBooksOrderSyncModel
            {
                OrderId = order.Id,
                CustomOrderNumber = order.CustomOrderNumber,
                IsEnabled = isEnabledAndConfigured,
                CanEdit = canEdit,
                CanViewLog = canViewLog,
                LogCount = logCount
            };

            // Without a record, the model carries only the order-level fields set above and leaves
            // the sync fields at their defaults.
            if (syncRecord != null)
            {
                viewModel.Id = syncRecord.Id;
                viewModel.StatusId = syncRecord.StatusId;
                viewModel.Status = await _localizationService.GetLocalizedEnumAsync(syncRecord.Status);
                viewModel.PaymentStatusId = syncRecord.PaymentStatusId;
                viewModel.PaymentStatus = await _localizationService.GetLocalizedEnumAsync(syncRecord.PaymentStatus);
                viewModel.SalesDocumentTypeId = syncRecord.SalesDocumentTypeId;
                // A record without a chosen document type gets a null label instead of a localized
                // enum value.
                viewModel.SalesDocumentType = (
                    syncRecord.SalesDocumentType.HasValue
                        ? await _localizationService.GetLocalizedEnumAsync(
                            syncRecord.SalesDocumentType.Value
                        )
                        : null
                );
                viewModel.SalesDocumentId = syncRecord.SalesDocumentId;
                viewModel.DocNumber = syncRecord.DocNumber;
                viewModel.PaymentId = syncRecord.PaymentId;
                viewModel.ConnectionKey = syncRecord.ConnectionKey;
                viewModel.LastSource = await _localizationService.GetLocalizedEnumAsync(syncRecord.LastSource);
                viewModel.Attempts = syncRecord.Attempts;
                viewModel.LastError = syncRecord.LastError;
                // A retry time is shown only while a retry is relevant. For example, a record with
                // Status Uploaded and PaymentStatus Pending gets null even when NextAttemptOnUtc
                // is set, because neither status is Failed.
                viewModel.NextAttemptOn = (
                    syncRecord.NextAttemptOnUtc.HasValue &&
                    (syncRecord.Status == QuickBooksSyncStatus.Failed ||
                        syncRecord.PaymentStatus == QuickBooksPaymentStatus.Failed
                    )
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(
                            syncRecord.NextAttemptOnUtc.Value,
                            DateTimeKind.Utc
                        )
                        : null
                );
                viewModel.UploadedOn = (
                    syncRecord.UploadedOnUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(
                            syncRecord.UploadedOnUtc.Value,
                            DateTimeKind.Utc
                        )
                        : null
                );
                viewModel.PaymentCreatedOn = (
                    syncRecord.PaymentCreatedOnUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(
                            syncRecord.PaymentCreatedOnUtc.Value,
                            DateTimeKind.Utc
                        )
                        : null
                );
                // UpdatedOnUtc is not nullable, so it is always converted, unlike the optional
                // timestamps above.
                viewModel.UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(
                    syncRecord.UpdatedOnUtc,
                    DateTimeKind.Utc
                );
                // The connection key decides whether the link targets the sandbox or the live
                // environment, and the document type and id fill in the path.
                viewModel.OpenInQuickBooksUrl = QuickBooksOnlineDefaults.GetDocumentUrl(
                    syncRecord.SalesDocumentType,
                    syncRecord.SalesDocumentId,
                    QuickBooksOnlineDefaults.IsSandboxConnection(syncRecord.ConnectionKey)
                );
                // Every condition must hold for this to be true. For example, a Paid order
                // uploaded as an Invoice, with no PaymentId and a payment status other than
                // Pending, qualifies if the user can edit and the plugin is enabled. The same
                // order uploaded as any other document type does not qualify.
                viewModel.CanCreatePayment = (
                    canEdit &&
                    isEnabledAndConfigured &&
                    order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Paid &&
                    syncRecord.Status == QuickBooksSyncStatus.Uploaded &&
                    syncRecord.SalesDocumentType == QuickBooksDesctination.Invoice &&
                    String.IsNullOrWhiteSpace(syncRecord.PaymentId) &&
                    syncRecord.PaymentStatus != QuickBooksPaymentStatus.Pending
                );
            }

            // This is a per-customer preference read for the signed-in admin. It is set outside
            // the record branch, so it also applies to orders that have no sync record.
            ViewBag.ShowSyncButton = await _genericAttributeService.GetAttributeAsync<bool>(
                await _workContext.GetCurrentCustomerAsync(),
                QuickBooksOnlineDefaults.ShowOrderSyncForAllDocuments_CustomerAttributeName
            );
            return View("~/Plugins/Misc.MelveVo.QuickBooksOnline/Views/OrderDetails.cshtml", viewModel);
        }
    }
}
