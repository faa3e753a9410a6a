namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

/// <summary>
/// One locally executed QuickBooks request and its classified response details.
/// </summary>
public class QuickBooksUploadResult : QuickBooksResponce
{
    /// <summary>Final state of one order-upload job.</summary>
    public enum UploadOutcome
    {
        Uploaded,
        AlreadyUploaded,
        Skipped,
        Failed
    }

    /// <summary>Gets or sets the job-level outcome used for sync-ledger updates.</summary>
    public UploadOutcome Outcome { get; set; } = UploadOutcome.Failed;
    /// <summary>Gets or sets the SKU on which an order/catalog upload failed.</summary>
    public string Sku { get; set; }
    /// <summary>Gets or sets bounded, display-ready failure details.</summary>
    public string ErrorDetails { get; set; }
    /// <summary>Gets or sets a bounded QuickBooks request preview for administration.</summary>
    public string RequestJson { get; set; }
    /// <summary>Gets or sets a bounded QuickBooks response preview for administration.</summary>
    public string ResponseJson { get; set; }
    /// <summary>Gets or sets the uploaded document type.</summary>
    public QuickBooksDesctination? DocumentType { get; set; }
    /// <summary>Gets or sets the QuickBooks document number.</summary>
    public string DocNumber { get; set; }
    /// <summary>Gets or sets the QuickBooks payment identifier when the document was marked paid.</summary>
    public string PaymentId { get; set; }
    /// <summary>Gets or sets the result of the optional QuickBooks payment request.</summary>
    public QuickBooksPaymentStatus PaymentStatus { get; set; }
    /// <summary>Gets or sets a bounded payment failure message for the main ledger.</summary>
    public string PaymentError { get; set; }
    /// <summary>Gets or sets bounded payment failure details.</summary>
    public string PaymentErrorDetails { get; set; }
    /// <summary>Gets or sets a bounded QuickBooks payment request preview.</summary>
    public string PaymentRequestJson { get; set; }
    /// <summary>Gets or sets a bounded QuickBooks payment response preview.</summary>
    public string PaymentResponseJson { get; set; }
    /// <summary>Gets or sets the scoped workflow step that produced a failure entry.</summary>
    public QuickBooksLogType FailedStep { get; set; } = QuickBooksLogType.OrderUpload;
    /// <summary>Gets or sets whether the operation can be retried after fixing its prerequisites.</summary>
    public bool Retryable { get; set; } = true;
}
