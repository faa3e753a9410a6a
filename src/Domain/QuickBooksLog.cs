using Nop.Core;
using System;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

/// <summary>
/// Represents a QuickBooks Online log record
/// </summary>
public class QuickBooksLog : BaseEntity
{
    /// <summary>
    /// Gets or sets the Id of the Store associated with this log entry
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the type ID of the log entry
    /// </summary>
    public int LogTypeId { get; set; }

    /// <summary>
    /// Gets or sets the log level ID of the log entry
    /// </summary>
    public int LogLevelId { get; set; }

    /// <summary>
    /// Gets or sets the Id of Order associated with this log entry
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the SKU of Product associated with this log entry
    /// </summary>
    public string Sku { get; set; }

    /// <summary>
    /// Gets or sets a short message
    /// </summary>

    public string Message { get; set; }

    /// <summary>
    /// Gets or sets the full exception
    /// </summary>
    public string Details { get; set; }

    /// <summary>
    /// Gets or sets the date and time of message creation
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the log type
    /// </summary>
    public QuickBooksLogType LogType
    {
        get => (QuickBooksLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    /// <summary>
    /// Gets or sets the log level
    /// </summary>
    public QuickBooksLogLevel LogLevel
    {
        get => (QuickBooksLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
