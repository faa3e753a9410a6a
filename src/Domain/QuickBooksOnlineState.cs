using Nop.Core;
using System;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

/// <summary>
/// Represents a QuickBooks Online state value
/// </summary>
public class QuickBooksOnlineState : BaseEntity
{
    /// <summary>
    /// Gets or sets the store Id
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the system name for a setting
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the value of a setting
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// Gets or sets the date and time of entity modification
    /// </summary>
    public DateTime UpdatedOnUtc { get; set; }
}
