using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using System;

namespace MelveVo.Plugin.Misc.QuickBooksOnline
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public static class QuickBooksOnlineDefaults
    {
        #region Constants

        /// <summary>
        /// Defines scheduled task type
        /// </summary>
        public const string TaskType = "MelveVo.Plugin.Misc.QuickBooksOnline.QuickBooksOnlineTask";

        /// <summary>
        /// Defines the default scheduled task name in the admin UI.
        /// </summary>
        public const string TaskName = "QuickBooks Online (upload orders)";

        /// <summary>
        /// Defines price and stock quantity task type
        /// </summary>
        public const string PriceQuantityTaskType = "MelveVo.Plugin.Misc.QuickBooksOnline.QuickBooksOnlinePriceQuantityTask";

        /// <summary>
        /// Defines the default price and stock quantity task name in the admin UI.
        /// </summary>
        public const string PriceQuantityTaskName = "QuickBooks Online (load prices and stock quantities)";

        /// <summary>
        /// Defines generic attribute name
        /// </summary>
        public const string GenericAttribute = "QuickBooksOnline";

        /// <summary>
        /// Defines the generic attribute prefix for live invoice uploads.
        /// </summary>
        public const string GenericAttributeInvoice = "QuickBooksOnline.Invoice.";

        /// <summary>
        /// Defines the generic attribute prefix for live sales receipt uploads.
        /// </summary>
        public const string GenericAttributeSalesReceipt = "QuickBooksOnline.SalesReceipt.";

        /// <summary>
        /// Defines the generic attribute prefix for live payment uploads.
        /// </summary>
        public const string GenericAttributePayment = "QuickBooksOnline.Payment.";

        /// <summary>
        /// Defines the generic attribute prefix for OAuth tokens.
        /// </summary>
        public const string GenericAttributeConnection = "QuickBooksOnline.Connection.";

        /// <summary>
        /// Defines the value stored after a valid payment method mapping resolves to no QBO Payment.
        /// </summary>
        public const string PaymentNotRequired = "n/a";

        /// <summary>
        /// Defines how long generated QuickBooks document numbers are reused for recovery.
        /// </summary>
        public const int UploadRecoveryDays = 30;

        /// <summary>
        /// Defines the maximum number of orders processed in one upload batch.
        /// </summary>
        public const int UploadBatchSize = 200;

        /// <summary>
        /// Defines the page size used when querying QuickBooks entities.
        /// </summary>
        public const int QueryPageSize = 1000;

        /// <summary>
        /// Defines the number of paid orders queued by one immediate finalize request.
        /// </summary>
        public const int QueueBatchSize = 100;

        /// <summary>
        /// Defines how many paid applicable orders are inspected per queue backfill request.
        /// </summary>
        public const int BackfillPageSize = 500;

        /// <summary>
        /// Defines the maximum stored length of a QuickBooks document number or Payment ID.
        /// </summary>
        public const int MaxSalesDocumentIdLength = 100;

        /// <summary>
        /// Defines the maximum length stored for detailed validation and upload logs.
        /// </summary>
        public const int MaxLoggedDetailsLength = 100000;

        /// <summary>
        /// Defines the common prefix for successful order sync notes.
        /// </summary>
        public const string OrderNotePrefix = "QuickBooks Online.";

        /// <summary>
        /// Defines the supported maximum length for one plugin state value.
        /// </summary>
        public const int MaxStateNameLength = 200;

        /// <summary>
        /// Defines the plugin state name for the latest access token.
        /// </summary>
        public const string StateRefreshAccessToken = "RefreshAccessToken";

        /// <summary>
        /// Defines the plugin state name for the last queue/upload activity.
        /// </summary>
        public const string StateLastUpdated = "LastUpdated";

        /// <summary>
        /// Provides the one-time historical queue seeding marker.
        /// </summary>
        public const string StateOrderSyncBackfillCompleted = "OrderSyncBackfillCompleted";

        /// <summary>
        /// Stores the collapsed state for the QuickBooks order block.
        /// </summary>
        public const string HideOrderBlockAttribute = "ZENDATRAQuickBooksOnlinePage.HideOrderBlock";

        /// <summary>
        /// Stores the collapsed state for the queue search block.
        /// </summary>
        public const string HideSyncSearchBlockAttribute = "ZENDATRAQuickBooksOnlinePage.HideSyncSearchBlock";

        /// <summary>
        /// Stores the collapsed state for the diagnostic log search block.
        /// </summary>
        public const string HideLogSearchBlockAttribute = "ZENDATRAQuickBooksOnlinePage.HideLogSearchBlock";

        /// <summary>
        /// Stores the prefix used by persisted browser-facing admin collapse preferences.
        /// </summary>
        public const string AdminPageAttributePrefix = "ZENDATRAQuickBooksOnlinePage";

        /// <summary>
        /// Gets the time to wait after manually queueing an immediate task before running it directly.
        /// </summary>
        public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

        /// <summary>Plugin tables.</summary>
        public const string MappingTableName = "ZENDATRA_QBO_AdvancedTaxMapping";
        public const string OrderSyncTableName = "ZENDATRA_QBO_OrderSync";
        public const string LogTableName = "ZENDATRA_QBO_Log";
        public const string StateTableName = "ZENDATRA_QBO_State";

        /// <summary>State names.</summary>
        public const string InstallDateStateKey = "InstallDate";

        /// <summary>Per-admin generic attribute (under the prefix removed at uninstall).</summary>
        public const string ShowOrderSyncForAllDocuments_CustomerAttributeName = AdminPageAttributePrefix + ".ShowOrderSyncForAllDocuments";

        /// <summary>Configuration page path (relative to the store location).</summary>
        public const string ConfigurationRouteName = "Admin/QuickBooksOnlineSettings/Configure";

        /// <summary>QuickBooks Online API.</summary>
        public const string SandboxUrl = "https://sandbox-quickbooks.api.intuit.com/";
        public const string ProductionUrl = "https://quickbooks.api.intuit.com/";
        public const string QboMinorApiVersion = "75";

        /// <summary>Setting-key prefixes per payment method system name.</summary>
        public const string PAYMENT_METHODS = "QuickBooksOnline.PaymentMethod.";
        public const string PAYMENT_METHODS_DEPOSIT_TO_ACCOUNT = "QuickBooksOnline.DepositToAccount.";
        public const string PAYMENT_METHODS_UPLOAD_UNPAID = "QuickBooksOnline.UploadUnpaid.";

        /// <summary>Common prefix of the plugin's cache keys.</summary>
        public const string CacheKeyPrefix = "MelveVo.QuickBooksOnline.";

        /// <summary>Order generic attributes (markers) of uploaded documents and payments.</summary>
        public const string OrderInvoiceIdAttribute = "Invoice";
        public const string OrderSalesReceiptIdAttribute = "SalesReceipt";
        public const string OrderSalesOrderIdAttribute = "NopCommerceWebOrderNumber";
        public const string OrderPaymentIdAttribute = "QuickBooksPaymentId";
        public const string OrderConnectionKeyAttribute = "QuickBooksConnectionKey";

        /// <summary>Payment marker of a sales receipt (payment included).</summary>
        public const string SalesOrderId = "0";

        #endregion

        /// <summary>
        /// Gets the retry delays used by the queue worker.
        /// </summary>
        public static TimeSpan[] RetryDelays { get; } = new[]
        {
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15),
            TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1),
            TimeSpan.FromHours(2),
            TimeSpan.FromHours(4),
            TimeSpan.FromHours(8),
            TimeSpan.FromHours(12),
            TimeSpan.FromHours(24)
        };

        /// <summary>
        /// Builds the authenticated QuickBooks UI link for a synced document.
        /// </summary>
        /// <param name="documentType">The synced QuickBooks document type.</param>
        /// <param name="documentId">The QuickBooks document number.</param>
        /// <param name="sandbox">A value indicating whether the plugin uses the sandbox server.</param>
        /// <returns>The document URL, or null when it cannot be built.</returns>
        public static string GetDocumentUrl(QuickBooksDesctination? documentType, string documentId, bool sandbox)
        {
            if (!documentType.HasValue || string.IsNullOrWhiteSpace(documentId))
            {
                return null;
            }

            var resourcePath = documentType.Value == QuickBooksDesctination.SalesReceipt
                ? "salesreceipt"
                : "invoice/overview";

            return $"https://app{(sandbox ? ".sandbox" : "")}.qbo.intuit.com/app/{resourcePath}?txnId={Uri.EscapeDataString(documentId.Trim())}";
        }

        /// <summary>
        /// Gets a value indicating whether a stored connection key identifies the sandbox server.
        /// </summary>
        /// <param name="connectionKey">The stored QuickBooks realm and environment key.</param>
        /// <returns>True for the sandbox environment; otherwise, false.</returns>
        public static bool IsSandboxConnection(string connectionKey)
        {
            return !string.IsNullOrWhiteSpace(connectionKey) && connectionKey.Trim().EndsWith("|sandbox", StringComparison.OrdinalIgnoreCase);
        }
    }
}
