/*
 * Keeps the plugin's English locale texts in one dictionary and passes it to the platform's
 * localization service. Install adds or overwrites every key, uninstall deletes the same key list,
 * and update reruns the install only when the plugin reports an update. The class is static and
 * cannot take constructor injection, so each method resolves the localization service from the
 * engine container at call time. The engine must therefore be running before any of them is
 * called. Keys are partly built from the prefix constants and partly written out, and some texts
 * carry numbered placeholders that their callers fill.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.QuickBooksOnline;

/// <summary>
/// Installs, removes and updates the plugin's locale resources (English).
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Prefix for texts of the configure, order details, sync list and tax mapping pages; for
    /// example, Plugin + "Configure.Title" gives
    /// "Plugins.Misc.MelveVo.QuickBooksOnline.Configure.Title".
    /// </summary>
    private const string Plugin = "Plugins.Misc.MelveVo.QuickBooksOnline.";
    /// <summary>
    /// Prefix for settings field labels; for example, Settings + "ClientID" gives
    /// "Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.ClientID", and a label shows only where
    /// a view asks for exactly that key.
    /// </summary>
    private const string Settings = "Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.";
    /// <summary>
    /// Sync list column and search labels. This prefix starts with "Admin.", unlike the "Plugins."
    /// keys for the same list's buttons and titles, so the two groups must not be mixed up when
    /// renaming.
    /// </summary>
    private const string Sync = "Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.";
    /// <summary>
    /// Log list column and search labels, built the same way as the sync labels.
    /// </summary>
    private const string Log = "Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.";
    /// <summary>
    /// Enum texts follow the platform's pattern of "Enums.", the enum's full type name and the
    /// value name. A key such as Enums + "UploadMode.Automatic" therefore matches only while the
    /// enums stay in the Domain namespace and keep their names, including the
    /// QuickBooksDesctination spelling.
    /// </summary>
    private const string Enums = "Enums.MelveVo.Plugin.Misc.QuickBooksOnline.Domain.";

    /// <summary>
    /// The property is expression-bodied, so each read builds a fresh dictionary and install and
    /// uninstall always see the same keys. The indexer initializer does not reject a repeated key:
    /// a later text silently replaces an earlier one, so check new entries against the prefix-built
    /// keys. Texts with {0} to {4} are format strings whose argument count the calling code must
    /// match. For example, UploadComplete expects five values, in the order processed, succeeded,
    /// failed, skipped and payments created.
    /// </summary>
    private static Dictionary<string, string> Resources => new()
    {
        ["ZENDATRA.QBO.Common.SelectOne"] = "Select one",
        ["Plugins.ZENDATRA.QBO.Install.Success.LocaleResourcesInstalled"] = "The locale resources have been restored.",
        ["Plugins.ZENDATRA.QBO.Info.UploadAlreadyRunning"] = "An upload is already running.",
        ["Plugins.ZENDATRA.QBO.Info.UploadComplete"] = "Upload finished: {0} processed, {1} succeeded, {2} failed, {3} skipped, {4} payments created.",
        ["Plugins.ZENDATRA.QBO.Info.TokenRefreshed"] = "The access token has been refreshed.",
        ["Plugins.ZENDATRA.QBO.Info.ApiSuccess"] = "The connection to QuickBooks Online works.",
        ["Plugins.ZENDATRA.QBO.Info.TrialExtended"] = "The trial period has been extended.",
        ["Plugins.ZENDATRA.QBO.Error.CannotRefreshToken"] = "The access token could not be obtained. Connect to QuickBooks Online again.",
        ["Plugins.ZENDATRA.QBO.Error.CannotRecoverCompanyName"] = "The company could not be read from QuickBooks Online.",
        ["Plugins.Misc.MelveVo.QuickBooksOnline.Sync.Document"] = "Document",
        ["Plugins.Misc.MelveVo.QuickBooksOnline.Sync.UploadedManually"] = "The order has been uploaded to QuickBooks Online as {0} {1}.",
        ["Plugins.Misc.MelveVo.QuickBooksOnline.Sync.UploadFailed"] = "The upload to QuickBooks Online failed: {0}",
        ["Plugins.Misc.MelveVo.QuickBooksOnline.Sync.PaymentCreatedManually"] = "The QuickBooks Online payment {0} has been created.",
        ["Plugins.Misc.MelveVo.QuickBooksOnline.Sync.PaymentFailed"] = "The QuickBooks Online payment could not be created: {0}",
        ["Plugins.Misc.MelveVo.QuickBooksOnline.Sync.NoneSelected"] = "Nothing selected.",
        ["Plugins.Misc.MelveVo.QuickBooksOnline.Sync.Queued"] = "{0} order(s) queued for QuickBooks Online, {1} skipped.",
        ["Plugins.Misc.MelveVo.QuickBooksOnline.Sync.RetryQueued"] = "{0} order(s) queued again for QuickBooks Online, {1} skipped.",
        [MelveVoResourceKey.TaxMapping.Added] = "The tax mapping has been added.",
        [MelveVoResourceKey.TaxMapping.Updated] = "The tax mapping has been updated.",
        [MelveVoResourceKey.TaxMapping.Deleted] = "The tax mapping has been deleted.",
        ["Admin.MelveVo.Plugin.Misc.QuickBooksOnline.TaxMapping.Fields.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.QuickBooksOnline.TaxMapping.Fields.Country"] = "Country",
        ["Admin.MelveVo.Plugin.Misc.QuickBooksOnline.TaxMapping.Fields.StateProvince"] = "State / province",
        ["Admin.MelveVo.Plugin.Misc.QuickBooksOnline.TaxMapping.Fields.Tax"] = "QuickBooks tax code",
        [Settings + "Enabled"] = "Enabled",
        [Settings + "ClientID"] = "Client ID",
        [Settings + "ClientSecret"] = "Client secret",
        [Settings + "RedirectURIs"] = "Redirect URI",
        [Settings + "RefreshAccessToken"] = "Refresh token",
        [Settings + "RealmId"] = "Realm ID (company ID)",
        [Settings + "DefaultTaxId"] = "Default tax code",
        [Settings + "ShippingTaxId"] = "Shipping tax code",
        [Settings + "TaxExemptId"] = "Tax-exempt tax code",
        [Settings + "UseSandbox"] = "Use sandbox",
        [Settings + "CompanyType"] = "Company type",
        [Settings + "SupportMultiCurrency"] = "Support multiple currencies",
        [Settings + "OverwriteTaxes"] = "Overwrite taxes",
        [Settings + "SupportBundledProducts"] = "Support bundled products",
        [Settings + "ProductKey"] = "Product key",
        [Settings + "QuickBooksDesctination"] = "QuickBooks document",
        [Settings + "UploadMode"] = "Upload mode",
        [Settings + "MaxUploadAttempts"] = "Maximum upload attempts",
        [Settings + "LogMode"] = "Log mode",
        [Settings + "LogRetentionDays"] = "Log retention (days, 0 = keep all)",
        [Settings + "PriceMarkup"] = "Price markup",
        [Settings + "UploadPrice"] = "Update prices from QuickBooks",
        [Settings + "UploadStockQuantity"] = "Update stock quantities from QuickBooks",
        [Settings + "LastUpdated"] = "Last updated",
        [Settings + "SerialNumber"] = "Serial number",
        [Settings + "showDebugInfo"] = "Write debug log",
        [Settings + "StoreUrl"] = "Store URL",
        [Sync + "OrderId"] = "Order",
        [Sync + "Store"] = "Store",
        [Sync + "Status"] = "Status",
        [Sync + "PaymentStatus"] = "Payment status",
        [Sync + "Document"] = "Document",
        [Sync + "SalesDocumentId"] = "QuickBooks document ID",
        [Sync + "DocNumber"] = "Document number",
        [Sync + "PaymentId"] = "QuickBooks payment ID",
        [Sync + "ConnectionKey"] = "Connection",
        [Sync + "LastSource"] = "Last source",
        [Sync + "Attempts"] = "Attempts",
        [Sync + "LastError"] = "Last error",
        [Sync + "NextAttemptOn"] = "Next attempt on",
        [Sync + "UploadedOn"] = "Uploaded on",
        [Sync + "PaymentCreatedOn"] = "Payment created on",
        [Sync + "UpdatedOn"] = "Updated on",
        [Sync + "Search.Store"] = "Store",
        [Sync + "Search.Status"] = "Status",
        [Sync + "Search.PaymentStatus"] = "Payment status",
        [Sync + "Search.OrderId"] = "Order ID",
        [Sync + "Search.DocumentText"] = "Document ID or number",
        [Log + "Store"] = "Store",
        [Log + "LogType"] = "Type",
        [Log + "LogLevel"] = "Level",
        [Log + "OrderId"] = "Order",
        [Log + "Sku"] = "SKU",
        [Log + "Message"] = "Message",
        [Log + "Details"] = "Details",
        [Log + "CreatedOn"] = "Created on",
        [Log + "Search.CreatedFrom"] = "Created from",
        [Log + "Search.CreatedTo"] = "Created to",
        [Log + "Search.Store"] = "Store",
        [Log + "Search.LogType"] = "Type",
        [Log + "Search.LogLevel"] = "Level",
        [Log + "Search.OrderId"] = "Order ID",
        [Log + "Search.SearchText"] = "Text",
        [Enums + "ProductKey.Sku"] = "SKU",
        [Enums + "ProductKey.ManufacturerPartNumber"] = "Manufacturer part number",
        [Enums + "CompanyType.USA"] = "USA",
        [Enums + "CompanyType.India"] = "India",
        [Enums + "QuickBooksDesctination.SalesReceipt"] = "Sales receipt",
        [Enums + "QuickBooksDesctination.Invoice"] = "Invoice",
        [Enums + "UploadMode.Manual"] = "Manual",
        [Enums + "UploadMode.Automatic"] = "Automatic",
        [Enums + "IntegrationLogMode.All"] = "All",
        [Enums + "IntegrationLogMode.Errors"] = "Warnings and errors only",
        [Enums + "QuickBooksSyncStatus.Pending"] = "Pending",
        [Enums + "QuickBooksSyncStatus.Uploaded"] = "Uploaded",
        [Enums + "QuickBooksSyncStatus.Failed"] = "Failed",
        [Enums + "QuickBooksSyncStatus.Skipped"] = "Skipped",
        [Enums + "QuickBooksSyncStatus.Abandoned"] = "Abandoned",
        [Enums + "QuickBooksPaymentStatus.None"] = "None",
        [Enums + "QuickBooksPaymentStatus.Pending"] = "Pending",
        [Enums + "QuickBooksPaymentStatus.Created"] = "Created",
        [Enums + "QuickBooksPaymentStatus.Failed"] = "Failed",
        [Enums + "QuickBooksPaymentStatus.Skipped"] = "Skipped",
        [Enums + "QuickBooksPaymentStatus.Abandoned"] = "Abandoned",
        [Enums + "UploadSource.Scheduled"] = "Scheduled",
        [Enums + "UploadSource.Event"] = "Order paid",
        [Enums + "UploadSource.Manual"] = "Manual",
        [Enums + "UploadSource.Backfill"] = "Backfill",
        [Enums + "UploadSource.Bulk"] = "Bulk",
        [Plugin + "Configure.Title"] = "QuickBooks Online settings",
        [Plugin + "Configure.Licence"] = "Licence",
        [Plugin + "Configure.LicenseStatus"] = "Licence status",
        [Plugin + "Configure.TrialPeriodEnd"] = "Trial period ends",
        [Plugin + "Configure.ExtendTrial"] = "Extend trial",
        [Plugin + "Configure.StoreScopeHint"] = "Tick the box in front of a setting to override it for this store; unticked settings use the value of all stores.",
        [Plugin + "Configure.OverrideForStore"] = "Override for this store",
        [Plugin + "Configure.Connection"] = "Connection",
        [Plugin + "Configure.SaveFirst"] = "Save the client ID and client secret before you connect to QuickBooks, and enter the redirect URI in your Intuit app.",
        [Plugin + "Configure.Connect"] = "Connect to QuickBooks",
        [Plugin + "Configure.RefreshToken"] = "Refresh access token",
        [Plugin + "Configure.TestApi"] = "Test connection",
        [Plugin + "Configure.Taxes"] = "Taxes",
        [Plugin + "Configure.NoTaxIds"] = "Connect to QuickBooks to load the tax codes; a blank choice keeps the saved tax code.",
        [Plugin + "Configure.TaxMappings"] = "Advanced tax mappings",
        [Plugin + "Configure.Upload"] = "Order upload",
        [Plugin + "Configure.SyncList"] = "Order sync queue",
        [Plugin + "Configure.PriceAndStock"] = "Prices and stock",
        [Plugin + "Configure.Logging"] = "Logging",
        [Plugin + "Configure.GlobalOnlyHint"] = "Log retention, debug log and serial number apply to all stores.",
        [Plugin + "Configure.PaymentMethods"] = "Payment methods",
        [Plugin + "Configure.PaymentMethod"] = "nopCommerce payment method",
        [Plugin + "Configure.QuickBooksPaymentMethod"] = "QuickBooks payment method",
        [Plugin + "Configure.DepositAccount"] = "Deposit to account",
        [Plugin + "Configure.UploadUnpaid"] = "Upload unpaid orders",
        [Plugin + "Configure.RunNow"] = "Run now",
        [Plugin + "Configure.UploadNow"] = "Upload orders now",
        [Plugin + "Configure.RunTask"] = "Run scheduled task now",
        [Plugin + "Configure.Running"] = "Running...",
        [Plugin + "Configure.Maintenance"] = "Maintenance",
        [Plugin + "Configure.RestoreResources"] = "Restore locale resources",
        [Plugin + "Configure.DownloadLog"] = "Download debug log",
        [Plugin + "Configure.ClearLog"] = "Clear debug log",
        [Plugin + "OrderDetails.Title"] = "QuickBooks Online",
        [Plugin + "OrderDetails.NotEnabled"] = "QuickBooks Online is not enabled or not configured for this order's store.",
        [Plugin + "OrderDetails.NotSynced"] = "This order has no QuickBooks sync record yet.",
        [Plugin + "OrderDetails.LogCount"] = "Log entries",
        [Plugin + "Sync.List.Title"] = "QuickBooks order sync queue",
        [Plugin + "Sync.Upload"] = "Upload to QuickBooks",
        [Plugin + "Sync.CreatePayment"] = "Create payment",
        [Plugin + "Sync.OpenInQuickBooks"] = "Open in QuickBooks",
        [Plugin + "Sync.NoRecords"] = "No records",
        [Plugin + "Sync.RetrySelected"] = "Retry selected",
        [Plugin + "Sync.QueueSelected"] = "Queue selected for QuickBooks",
        [Plugin + "TaxMapping.List.Title"] = "Advanced tax mappings",
        [Plugin + "TaxMapping.Create.Title"] = "Add a tax mapping",
        [Plugin + "TaxMapping.Edit.Title"] = "Edit tax mapping",
        [Plugin + "TaxMapping.StateHint"] = "States are listed for the country the page was loaded with; choose \"Save and continue\" to pick a state of the new country.",
        [Plugin + "TaxMapping.NoTaxIds"] = "No QuickBooks tax codes loaded: connect to QuickBooks on the settings page, or type the tax code id.",
        ["Enums.MelveVo.Plugin.Misc.QuickBooksOnline.LicenseStatus.Expired"] = "Expired",
        ["Enums.MelveVo.Plugin.Misc.QuickBooksOnline.LicenseStatus.TrialExpired"] = "Trial expired"
    };

    /// <summary>Adds or overwrites every resource.</summary>
    public static async Task InstallAsync()
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // All keys go to the service in one call. Existing keys get their text replaced, so any
        // admin edits to these texts are lost on each install or update.
        await localizationService.AddOrUpdateLocaleResourceAsync(Resources);
    }

    /// <summary>Removes every resource <see cref="InstallAsync"/> adds (the prefix is not needed).</summary>
    public static async Task UnInstallAsync(string prefix)
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // Deletion goes by key name only, so a key that is no longer in the dictionary stays in
        // the database.
        await localizationService.DeleteLocaleResourcesAsync(Resources.Keys.ToList());
    }

    /// <summary>Reinstalls the resources when the plugin was updated.</summary>
    public static async Task UpdateAsync(bool isUpdated)
    {
        // With false nothing happens; with true every text is rewritten, not only the changed
        // ones.
        if (isUpdated)
            await InstallAsync();
    }
}
