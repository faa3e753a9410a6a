/*
 * Queues each paid order for QuickBooks Online upload when the plugin is enabled for that order's
 * store. On a paid event it skips a null order, loads that store's settings through the state
 * service, stops if they are disabled, optionally writes a debug message, and then hands the order
 * and the loaded settings to the queue service.
 */
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;

namespace MelveVo.Plugin.Misc.QuickBooksOnline
{
    public class OrderStatusEventConsumer : IConsumer<OrderPaidEvent>
    {
        #region Fields

        private readonly Services.IQuickBooksOnlineStateService _stateService;
        private readonly Services.IQuickBooksOnlineService _quickBooksOnlineService;
        private readonly bool _showDebugInfo;
        private readonly Logger.ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        public OrderStatusEventConsumer(
            Services.IQuickBooksOnlineStateService stateService,
            Services.IQuickBooksOnlineService quickBooksOnlineService,
            Logger.ZENDATRALogger zendatraLogger,
            MelveVo.Plugin.Misc.QuickBooksOnline.QuickBooksOnlineSettings quickBooksOnlineSettings)
        {
            _stateService = stateService;
            _quickBooksOnlineService = quickBooksOnlineService;
            // The flag is copied once here, so this instance keeps that value even if the setting
            // changes later.
            _showDebugInfo = quickBooksOnlineSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Writes only when debug output is on; otherwise nothing is logged.
        /// </summary>
        private async Task LogAsync(string message)
        {
            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        #endregion

        #region Methods

        public async Task HandleEventAsync(OrderPaidEvent eventMessage)
        {
            var order = eventMessage.Order;
            if (order == null)
            {
                return;
            }

            // Settings are loaded per store, so each store's own Enabled flag decides whether its
            // orders are queued.
            var settings = await _stateService.LoadSettingsAsync(order.StoreId);
            if (!settings.Enabled)
            {
                return;
            }

            // Checking first skips building the interpolated message when debug output is off.
            if (_showDebugInfo)
            {
                await LogAsync($"Queueing QuickBooks Online order {order.Id} for store {order.StoreId}.");
            }

            // The settings loaded above are passed on, so queueing uses the same values that
            // passed the Enabled check.
            await _quickBooksOnlineService.QueueOnOrderPaidAsync(order, settings);
        }

        #endregion
    }
}
