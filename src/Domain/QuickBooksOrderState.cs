namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

/// <summary>
/// Represents QuickBooks upload state of an order.
/// </summary>
public class QuickBooksOrderState
{
	#region Properties

	/// <summary>
	/// QuickBooks sales document local id if it was already created.
	/// </summary>
	public string SalesDocumentId { get; set; }

	/// <summary>
	/// QuickBooks sales document type if it was already created.
	/// </summary>
	public QuickBooksDesctination? SalesDocumentType { get; set; }

	/// <summary>
	/// QuickBooks payment local id if it was already created.
	/// </summary>
	public string PaymentId { get; set; }

	/// <summary>
	/// Sales document owner connection identifier.
	/// </summary>
	public string ConnectionKey { get; set; }

	/// <summary>
	/// QuickBooks document number if it can be detected.
	/// </summary>
	public string DocNumber { get; set; }

	/// <summary>
	/// QuickBooks sync record if it can be detected.
	/// </summary>
	public QuickBooksOrderSync SyncRecord { get; set; }

	/// <summary>
	/// Gets a value indicating whether QuickBooks sales document exists.
	/// </summary>
	public bool HasSalesDocument => !string.IsNullOrWhiteSpace(SalesDocumentId);

	/// <summary>
	/// Gets a value indicating whether QuickBooks payment exists.
	/// </summary>
	public bool HasPayment => !string.IsNullOrWhiteSpace(PaymentId);
	#endregion

	#region Methods

	/// <summary>
	/// Returns a value indicating whether sales document belongs to another connection.
	/// </summary>
    /// <param name="currentConnectionKey">Current QuickBooks connection key.</param>
    public bool BelongsToOtherConnection(string currentConnectionKey)
    {
        return HasSalesDocument && !string.IsNullOrWhiteSpace(ConnectionKey) && ConnectionKey != currentConnectionKey;
    }

	#endregion
}
