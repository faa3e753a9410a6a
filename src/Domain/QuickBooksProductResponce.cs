using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

/// <summary>
/// Represents a QuickBooks Online Product Responce
/// </summary>
public class QuickBooksProductResponce
{
	/// <summary>
	/// Creates a new instance of the QuickBooksProductResponce class.
	/// </summary>
	public QuickBooksProductResponce()
	{
		ItemGroupDetails = new List<ItemGroupDetail>();
	}

	/// <summary>
	/// Gets or sets the Id
	/// </summary>
	public string Id { get; set; }

	/// <summary>
	/// Gets or sets the Bundle flag
	/// </summary>
	public bool IsBundle { get; set; }

	/// <summary>
	/// Gets or sets the Item Group Details
	/// </summary>
	public IList<ItemGroupDetail> ItemGroupDetails { get; set; }

	/// <summary>
	/// Gets or sets the ErrorMessage
	/// </summary>
	public string ErrorMessage { get; set; }

    /// <summary>
    /// QuickBooks Online Product Responce
    /// </summary>
    public class ItemGroupDetail
	{
		/// <summary>
		/// Gets or sets the Value
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// Gets or sets the Sku
		/// </summary>
		public string Sku { get; set; }

		/// <summary>
		/// Gets or sets the Type
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// Gets or sets the Qty
		/// </summary>
		public decimal Qty { get; set; }
	}
}
