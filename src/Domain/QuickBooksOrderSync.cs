using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

/// <summary>
/// QuickBooks Online order sync record.
/// </summary>
public class QuickBooksOrderSync : BaseEntity
{
    /// <summary>
    /// Gets or sets the order ID.
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the store ID.
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the sync status ID.
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the payment status ID at the time of the last successful sales-document upload.
    /// </summary>
    public int PaymentStatusId { get; set; }

    /// <summary>
    /// Gets or sets the sales document type ID.
    /// </summary>
    public int? SalesDocumentTypeId { get; set; }

    /// <summary>
    /// Gets or sets the created QuickBooks local sales document ID.
    /// </summary>
    public string SalesDocumentId { get; set; }

    /// <summary>
    /// Gets or sets the QuickBooks document number when it can be detected.
    /// </summary>
    public string DocNumber { get; set; }

    /// <summary>
    /// Gets or sets the created QuickBooks local payment ID.
    /// </summary>
    public string PaymentId { get; set; }

    /// <summary>
    /// Gets or sets the uploader connection identifier that owns this sync record.
    /// </summary>
    public string ConnectionKey { get; set; }

    /// <summary>
    /// Gets or sets the last upload source ID.
    /// </summary>
    public int LastSourceId { get; set; }

    /// <summary>
    /// Gets or sets the number of processing attempts.
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>
    /// Gets or sets the last processing error.
    /// </summary>
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets the next pending-state check time in UTC.
    /// </summary>
    public DateTime? NextAttemptOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the creation time in UTC.
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the update time in UTC.
    /// </summary>
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the successful sales-document upload time in UTC.
    /// </summary>
    public DateTime? UploadedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the payment creation time in UTC.
    /// </summary>
    public DateTime? PaymentCreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the status.
    /// </summary>
    public QuickBooksSyncStatus Status
    {
        get => (QuickBooksSyncStatus)StatusId;
        set => StatusId = (int)value;
    }

    /// <summary>
    /// Gets or sets the payment status.
    /// </summary>
    public QuickBooksPaymentStatus PaymentStatus
    {
        get => (QuickBooksPaymentStatus)PaymentStatusId;
        set => PaymentStatusId = (int)value;
    }

    /// <summary>
    /// Gets or sets the sales document type.
    /// </summary>
    public QuickBooksDesctination? SalesDocumentType
    {
        get => SalesDocumentTypeId.HasValue ? (QuickBooksDesctination)SalesDocumentTypeId.Value : null;
        set => SalesDocumentTypeId = value.HasValue ? (int)value.Value : null;
    }

    /// <summary>
    /// Gets or sets the last upload source.
    /// </summary>
    public UploadSource LastSource
    {
        get => (UploadSource)LastSourceId;
        set => LastSourceId = (int)value;
    }
}
