using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

/// <summary>
/// Manages QuickBooks sync tracking records stored in the sync table.
/// </summary>
public class QuickBooksOrderSyncService : IQuickBooksOrderSyncService
{
    #region Constants

    /// <summary>
    /// Upper bound on the scan batches run by a single <see cref="BackfillFromGenericAttributesAsync" /> call,
    /// so the backfill loop always ends.
    /// </summary>
    private const int MaxBackfillScan = 10000;

    #endregion

    #region Fields

    private readonly IRepository<QuickBooksOrderSync> _orderSyncRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<GenericAttribute> _genericAttributeRepository;

    #endregion

    #region Ctor

    public QuickBooksOrderSyncService(IRepository<QuickBooksOrderSync> orderSyncRepository,
        IRepository<Order> orderRepository,
        IRepository<GenericAttribute> genericAttributeRepository)
    {
        _orderSyncRepository = orderSyncRepository;
        _orderRepository = orderRepository;
        _genericAttributeRepository = genericAttributeRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Seeds a tracking row's payment fields from the generic-attribute marker, the single contract
    /// used by every path that creates a row outright (backfill, and the export/setwebdone
    /// create-if-missing path).
    /// </summary>
    /// <remarks>
    /// A sales receipt has no separate payment to track, so it is seeded <c>None</c>. Any other row is
    /// <c>Created</c> only when a payment id marker is present, otherwise <c>None</c>.
    /// </remarks>
    /// <param name="documentType">The seeded document type, derived from the marker semantics.</param>
    /// <param name="paymentId">The payment id marker value, if present.</param>
    /// <returns>The payment status to seed.</returns>
    public static QuickBooksPaymentStatus GetPaymentStatusFromMarker(QuickBooksDesctination? documentType,
        string paymentId)
    {
        if (documentType == QuickBooksDesctination.SalesReceipt)
            return QuickBooksPaymentStatus.None;

        return string.IsNullOrWhiteSpace(paymentId) || paymentId.Trim().Equals(QuickBooksOnlineDefaults.SalesOrderId, StringComparison.OrdinalIgnoreCase)
            ? QuickBooksPaymentStatus.None
            : QuickBooksPaymentStatus.Created;
    }

    /// <summary>
    /// Gets the tracking record for an order.
    /// </summary>
    /// <param name="orderId">Order id.</param>
    /// <returns>The record, or null when the order has never been tracked.</returns>
    public virtual async Task<QuickBooksOrderSync> GetByOrderIdAsync(int orderId)
    {
        if (orderId == 0)
            return null;

        return await _orderSyncRepository.Table.FirstOrDefaultAsync(record => record.OrderId == orderId);
    }

    /// <summary>
    /// Gets the tracking record by id.
    /// </summary>
    /// <param name="id">Record id.</param>
    /// <returns>The record, or null when not found.</returns>
    public virtual async Task<QuickBooksOrderSync> GetByIdAsync(int id)
    {
        if (id == 0)
            return null;

        return await _orderSyncRepository.GetByIdAsync(id);
    }

    /// <summary>
    /// Inserts a tracking record.
    /// </summary>
    /// <param name="record">Record to insert.</param>
    public virtual async Task InsertAsync(QuickBooksOrderSync record)
    {
        ArgumentNullException.ThrowIfNull(record);

        await _orderSyncRepository.InsertAsync(record, false);
    }

    /// <summary>
    /// Updates a tracking record.
    /// </summary>
    /// <param name="record">Record to update.</param>
    public virtual async Task UpdateAsync(QuickBooksOrderSync record)
    {
        ArgumentNullException.ThrowIfNull(record);

        record.UpdatedOnUtc = DateTime.UtcNow;
        await _orderSyncRepository.UpdateAsync(record, false);
    }

    /// <summary>
    /// Searches tracking records for the back-office grid (paginated).
    /// </summary>
    /// <param name="storeId">Optional store filter.</param>
    /// <param name="statusId">Optional status filter (<see cref="QuickBooksSyncStatus" /> id).</param>
    /// <param name="paymentStatusId">Optional payment status filter (<see cref="QuickBooksPaymentStatus" /> id).</param>
    /// <param name="orderId">Optional order filter.</param>
    /// <param name="documentText">
    /// Optional free text, exact-matched on the sales document id and substring-matched on the
    /// document number.
    /// </param>
    /// <param name="pageIndex">Page index (0-based).</param>
    /// <param name="pageSize">Page size.</param>
    /// <returns>Page of tracking records.</returns>
    public virtual async Task<IPagedList<QuickBooksOrderSync>> SearchAsync(int? storeId = null, int? statusId = null,
        int? paymentStatusId = null, int? orderId = null, string documentText = null, int pageIndex = 0,
        int pageSize = int.MaxValue)
    {
        var query = _orderSyncRepository.Table;

        if (storeId.HasValue)
            query = query.Where(record => record.StoreId == storeId.Value);

        if (statusId.HasValue)
            query = query.Where(record => record.StatusId == statusId.Value);

        if (paymentStatusId.HasValue)
            query = query.Where(record => record.PaymentStatusId == paymentStatusId.Value);

        if (orderId.HasValue)
            query = query.Where(record => record.OrderId == orderId.Value);

        if (!string.IsNullOrWhiteSpace(documentText))
        {
            var text = documentText.Trim();

            query = query.Where(record =>
                record.SalesDocumentId == text
                || record.DocNumber.Contains(text));
        }

        var ordered = query.OrderByDescending(record => record.UpdatedOnUtc)
            .ThenByDescending(record => record.Id);

        return await ordered.ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Gets tracked orders that are due for export, honoring the retry eligibility window.
    /// </summary>
    /// <param name="storeId">Assigned store.</param>
    /// <param name="utcNow">Current UTC time.</param>
    /// <param name="batchSize">Maximum records to return.</param>
    /// <returns>Due tracking records, oldest order first.</returns>
    public virtual async Task<IList<QuickBooksOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // A Failed record stays eligible: its next attempt is the throttled retry.
        var pendingId = (int)QuickBooksSyncStatus.Pending;
        var failedId = (int)QuickBooksSyncStatus.Failed;

        var query = _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId)
            .Where(record => record.StatusId == pendingId || record.StatusId == failedId)
            .Where(record => !record.NextAttemptOnUtc.HasValue || record.NextAttemptOnUtc <= utcNow);

        return await query.OrderBy(record => record.OrderId).Take(batchSize).ToListAsync();
    }

    /// <summary>
    /// Gets uploaded AR records that have not yet been checked for a QuickBooks payment.
    /// </summary>
    /// <param name="storeId">Assigned store.</param>
    /// <param name="utcNow">Current UTC time.</param>
    /// <param name="batchSize">Maximum records to return.</param>
    /// <returns>Due AR tracking records, oldest order first.</returns>
    public virtual async Task<IList<QuickBooksOrderSync>> GetDuePaymentsAsync(int storeId, DateTime utcNow,
        int batchSize)
    {
        // Only uploaded invoices are queried in QuickBooks for a payment, so the payment cycle never
        // walks the sales receipt rows.
        var uploadedId = (int)QuickBooksSyncStatus.Uploaded;
        var invoiceTypeId = (int)QuickBooksDesctination.Invoice;
        var pendingId = (int)QuickBooksPaymentStatus.Pending;
        var failedId = (int)QuickBooksPaymentStatus.Failed;

        var query = _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId)
            .Where(record => record.StatusId == uploadedId && record.SalesDocumentTypeId == invoiceTypeId)
            .Where(record => record.PaymentStatusId == pendingId || record.PaymentStatusId == failedId)
            .Where(record => !record.NextAttemptOnUtc.HasValue || record.NextAttemptOnUtc <= utcNow);

        return await query.OrderBy(record => record.OrderId).Take(batchSize).ToListAsync();
    }

    /// <summary>
    /// Counts tracking records grouped by sync status, optionally filtered by store.
    /// </summary>
    /// <param name="storeId">Optional store filter.</param>
    /// <returns>Counts keyed by status.</returns>
    public virtual async Task<IReadOnlyDictionary<QuickBooksSyncStatus, int>> CountByStatusAsync(int? storeId = null)
    {
        var query = _orderSyncRepository.Table;

        if (storeId.HasValue)
            query = query.Where(record => record.StoreId == storeId.Value);

        var counts = await query.GroupBy(record => record.StatusId)
            .Select(group => new { StatusId = group.Key, Count = group.Count() })
            .ToListAsync();

        return counts.ToDictionary(item => (QuickBooksSyncStatus)item.StatusId, item => item.Count);
    }

    /// <summary>
    /// Gets the tracking record for an order, inserting one in the given status if it does not exist.
    /// The single create-if-missing gate, shared by the export and setwebdone paths.
    /// </summary>
    /// <remarks>
    /// The uniqueness index on <c>OrderId</c> guards the race: a concurrent insert throws, and the
    /// loser re-reads, which reaches the same record both paths would have created.
    /// </remarks>
    /// <param name="order">Order.</param>
    /// <param name="initialStatus">Status for a newly created record.</param>
    /// <param name="source">Source of this discovery row.</param>
    /// <param name="prepareNew">Optional initializer applied on the new record before insert.</param>
    /// <returns>The existing or newly created record.</returns>
    public virtual async Task<QuickBooksOrderSync> GetOrCreateAsync(Order order,
        QuickBooksSyncStatus initialStatus, UploadSource source, Action<QuickBooksOrderSync> prepareNew = null)
    {
        ArgumentNullException.ThrowIfNull(order);

        var record = await GetByOrderIdAsync(order.Id);
        if (record is not null)
            return record;

        var now = DateTime.UtcNow;
        record = new QuickBooksOrderSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            Status = initialStatus,
            PaymentStatus = QuickBooksPaymentStatus.None,
            LastSource = source,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
        prepareNew?.Invoke(record);

        try
        {
            await _orderSyncRepository.InsertAsync(record, false);
        }
        catch
        {
            record = await GetByOrderIdAsync(order.Id)
                     ?? throw new NopException($"Unable to create the sync record for order {order.Id}.");
        }

        return record;
    }

    /// <summary>
    /// Backfills tracking rows for orders that stored QuickBooks markers before this table existed.
    /// Legacy deployments tracked uploads through <c>NopCommerceWebOrderNumber</c> generic attributes.
    /// </summary>
    /// <param name="pageSize">Number of orders scanned per batch.</param>
    /// <returns>Number of rows created.</returns>
    public virtual async Task<int> BackfillFromGenericAttributesAsync(int pageSize = QuickBooksOnlineDefaults.BackfillPageSize)
    {
        if (pageSize <= 0)
            pageSize = QuickBooksOnlineDefaults.BackfillPageSize;

        const string keyGroup = nameof(Order);
        const string canonicalKey = QuickBooksOnlineDefaults.OrderSalesOrderIdAttribute;
        const string markerPrefix = $"{canonicalKey}-";

        var created = 0;
        var fromOrderId = 0;
        for (var i = 0; i < MaxBackfillScan; i++)
        {
            var orderIds = await _genericAttributeRepository.Table
                .Where(attribute => attribute.KeyGroup == keyGroup && attribute.Key == canonicalKey
                                                                   && attribute.Value != null
                                                                   && attribute.Value != ""
                                                                   && attribute.EntityId > fromOrderId)
                .Where(attribute => !_orderSyncRepository.Table.Any(record => record.OrderId == attribute.EntityId))
                .Select(attribute => attribute.EntityId)
                .Distinct()
                .OrderBy(orderId => orderId)
                .Take(pageSize)
                .ToListAsync();

            if (!orderIds.Any())
                break;

            fromOrderId = orderIds.Max();

            var orders = await _orderRepository.Table
                .Where(order => orderIds.Contains(order.Id))
                .ToListAsync();

            var markers = (await _genericAttributeRepository.Table
                .Where(attribute => attribute.KeyGroup == keyGroup && orderIds.Contains(attribute.EntityId)
                                    && (attribute.Key == canonicalKey || attribute.Key == QuickBooksOnlineDefaults.OrderInvoiceIdAttribute
                                        || attribute.Key == QuickBooksOnlineDefaults.OrderSalesReceiptIdAttribute
                                        || attribute.Key == QuickBooksOnlineDefaults.OrderPaymentIdAttribute
                                        || attribute.Key == QuickBooksOnlineDefaults.OrderConnectionKeyAttribute
                                        || attribute.Key.StartsWith(markerPrefix)))
                .ToListAsync())
                .ToLookup(attribute => attribute.EntityId);

            var now = DateTime.UtcNow;
            var records = new List<QuickBooksOrderSync>();
            foreach (var order in orders)
            {
                var orderMarkers = markers[order.Id].ToList();

                string Marker(string key)
                {
                    var attribute = orderMarkers.Where(item => (item.Key == key || item.Key == markerPrefix + key) && !string.IsNullOrWhiteSpace(item.Value))
                        .FirstOrDefault(item => item.StoreId == order.StoreId)
                                    ?? orderMarkers.Where(item => (item.Key == key || item.Key == markerPrefix + key) && !string.IsNullOrWhiteSpace(item.Value))
                                        .FirstOrDefault();
                    return attribute?.Value?.Trim();
                }

                var invoiceId = Marker(QuickBooksOnlineDefaults.OrderInvoiceIdAttribute);
                var receiptId = Marker(QuickBooksOnlineDefaults.OrderSalesReceiptIdAttribute);
                QuickBooksDesctination? documentType;
                string documentId;
                if (!string.IsNullOrWhiteSpace(invoiceId))
                {
                    documentType = QuickBooksDesctination.Invoice;
                    documentId = invoiceId;
                }
                else if (!string.IsNullOrWhiteSpace(receiptId))
                {
                    documentType = QuickBooksDesctination.SalesReceipt;
                    documentId = receiptId;
                }
                else
                {
                    documentType = null;
                    documentId = Marker(canonicalKey);
                }

                if (string.IsNullOrWhiteSpace(documentId))
                    continue;

                var paymentId = Marker(QuickBooksOnlineDefaults.OrderPaymentIdAttribute);
                records.Add(new QuickBooksOrderSync
                {
                    OrderId = order.Id,
                    StoreId = order.StoreId,
                    Status = QuickBooksSyncStatus.Uploaded,
                    SalesDocumentType = documentType,
                    SalesDocumentId = CommonHelper.EnsureMaximumLength(documentId, QuickBooksOnlineDefaults.MaxSalesDocumentIdLength),
                    DocNumber = order.CustomOrderNumber,
                    PaymentId = paymentId,
                    PaymentStatus = GetPaymentStatusFromMarker(documentType, paymentId),
                    ConnectionKey = Marker(QuickBooksOnlineDefaults.OrderConnectionKeyAttribute),
                    LastSource = UploadSource.Backfill,
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                });
            }

            if (!records.Any())
                continue;

            try
            {
                await _orderSyncRepository.InsertAsync(records, false);
                created += records.Count;
            }
            catch
            {
                // The batch collided with rows inserted by a concurrent upload. Fall back to
                // per-record inserts and skip the duplicates.
                foreach (var record in records)
                {
                    try
                    {
                        if (await GetByOrderIdAsync(record.OrderId) is not null)
                            continue;

                        await _orderSyncRepository.InsertAsync(record, false);
                        created++;
                    }
                    catch
                    {
                        // Another concurrent upload won the race or a transient failure occurred.
                    }
                }
            }
        }

        return created;
    }

    #endregion
}
