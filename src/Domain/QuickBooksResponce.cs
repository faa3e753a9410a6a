namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

/// <summary>
/// Represents a QuickBooks Online Responce
/// </summary>
public class QuickBooksResponce
{
	/// <summary>
	/// Gets or sets the Id
	/// </summary>
	public string Id { get; set; }

	/// <summary>
	/// Gets or sets the ErrorMessage
	/// </summary>
	public string ErrorMessage { get; set; }
}
