using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using Intuit.Ipp.Exception;
using Intuit.Ipp.OAuth2PlatformClient;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Models;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

/// <summary>
/// Represents service for QuickBooks Online integration
/// </summary>
public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
    #region Methods for stock

    /// <summary>
    /// Download products quantities from QuickBooks Online
    /// </summary>
    public virtual async System.Threading.Tasks.Task DownloadStockQuantitiesAsync()
    {
        var stores = await _storeService.GetAllStoresAsync();

        // ── collect enabled stores with their connection fingerprint ──
        var connectionGroups = new List<(string ConnectionKey, Store Store)>();

        foreach (var store in stores)
        {
            var settings = await _stateService.LoadSettingsAsync(store.Id);
            if (IsEnabledAndConfigured(settings))
            {
                var key = BuildConnectionKey(settings);
                connectionGroups.Add((key, store));
            }
        }

        // ── cross-store stock overwrite detection ──
        foreach (var sharedConnection in connectionGroups.GroupBy(g => g.ConnectionKey).Where(g => g.Count() > 1).ToList())
        {
            var winner = sharedConnection.First();
            var allStoresSettings = await _stateService.LoadSettingsAsync(0);
            await _logService.LogAsync(
                allStoresSettings, 0,
                QuickBooksLogType.StockDownloadConfig,
                QuickBooksLogLevel.Warning,
                $"⚠ {sharedConnection.Count()} stores share the same QuickBooks connection — " +
                         $"stock quantities will overwrite across stores. " +
                         $"Only store ID {winner.Store.Id} ({winner.Store.Name}) will download stock." +
                         " The other stores are skipped.",
                null,
                0,
                null);
            connectionGroups.RemoveAll(g => g.ConnectionKey == sharedConnection.Key && g.Store != winner.Store);
        }

        foreach (var group in connectionGroups)
        {
            var store = group.Store;
            var resultPerStore = false;
            try
            {
                resultPerStore = await UploadStockPriceAsync(store);
            }
            catch (System.Exception exc)
            {
                resultPerStore = false;
                await _logger.ErrorAsync(
                    $"Failed to download QuickBooks stock for store {store.Id} ({store.Name}).",
                    exc, null);
            }

            if (_showDebugInfo)
                await this.LogMessageAsync($"Store '{store.Name}' download result: {resultPerStore}");
        }
    }

    #endregion

    #region Upload locks and change-report helpers

    /// <summary>
    /// Upload locks keyed by store id.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _uploadLocks = new();

    /// <summary>
    /// Configured tax code ids matched by the predicates below (not set by the current code).
    /// </summary>
    private string _taxCode_AK, _taxCode_GST, _taxCode_HST;

    /// <summary>
    /// Debug and change report state used while comparing prices and stock quantities.
    /// </summary>
    private struct ChangeReport
    {
        public System.Text.StringBuilder Debug;
        public System.Text.StringBuilder Changes;
        public string ChangeHeader;
        public int ChangedItems;
    }

    /// <summary>
    /// Appends a titled, trimmed text block to a StringBuilder, inserting a blank separator
    /// line between blocks.  Silently skips empty/whitespace text.
    /// </summary>
    private static void AppendTaxDebugBlock(string title, string text, ref System.Text.StringBuilder sb)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (sb.Length > 0) sb.AppendLine();
        sb.AppendLine(title);
        sb.AppendLine(text.Trim());
    }

    /// <summary>
    /// Predicate: tax code query result matches the configured AK tax code.
    /// </summary>
    private bool IsTaxCodeAKMatch(Intuit.Ipp.Data.TaxCode t) => t.Id == _taxCode_AK;
    /// <summary>
    /// Predicate: tax code query result matches the configured GST tax code.
    /// </summary>
    private bool IsTaxCodeGSTMatch(Intuit.Ipp.Data.TaxCode t) => t.Id == _taxCode_GST;
    /// <summary>
    /// Predicate: tax code query result matches the configured HST tax code.
    /// </summary>
    private bool IsTaxCodeHSTMatch(Intuit.Ipp.Data.TaxCode t) => t.Id == _taxCode_HST;

    /// <summary>
    /// Appends a single line to the price/stock debug and change reports.
    /// A pending item header is written to the change report first and the item is counted.
    /// </summary>
    private static void AppendChange(string line, ref ChangeReport report)
    {
        report.Debug.AppendLine(line);
        if (report.ChangeHeader != null)
        {
            report.Changes.AppendLine(report.ChangeHeader);
            report.ChangeHeader = null;
            report.ChangedItems++;
        }
        report.Changes.AppendLine(line);
    }

    #endregion
}
