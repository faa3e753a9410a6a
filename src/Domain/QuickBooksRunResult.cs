using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

/// <summary>
/// Counts and error details for one manual order-upload batch.
/// </summary>
public class QuickBooksRunResult
{
    /// <summary>Gets or sets whether another run is still active.</summary>
    public bool IsBusy { get; set; }
    /// <summary>Gets or sets the number of candidate orders inspected.</summary>
    public int Processed { get; set; }
    /// <summary>Gets or sets the number of newly uploaded documents.</summary>
    public int Succeeded { get; set; }
    /// <summary>Gets or sets the number of failed uploads.</summary>
    public int Failed { get; set; }
    /// <summary>Gets or sets the number of skipped or already-uploaded orders.</summary>
    public int Skipped { get; set; }
    /// <summary>Gets or sets the number of payment requests sent with this batch.</summary>
    public int PaymentsCreated { get; set; }
    /// <summary>Gets or sets the number of failed payment requests.</summary>
    public int PaymentsFailed { get; set; }
    /// <summary>Gets bounded display-ready error messages.</summary>
    public IList<string> Errors { get; } = new List<string>();
}
