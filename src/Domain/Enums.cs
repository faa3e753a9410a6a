namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

/// <summary>QuickBooks document created for an order (spelling as used by the plugin).</summary>
public enum QuickBooksDesctination
{
    SalesReceipt,
    Invoice
}

/// <summary>Kind of QuickBooks Online company.</summary>
public enum CompanyType
{
    USA,
    India
}

/// <summary>Product field matched with the QuickBooks item name.</summary>
public enum ProductKey
{
    Sku,
    ManufacturerPartNumber
}

/// <summary>How paid orders reach the upload queue.</summary>
public enum UploadMode
{
    Manual = 0,
    Automatic
}

/// <summary>Which integration log entries are written (Errors: only warnings and errors).</summary>
public enum IntegrationLogMode
{
    All,
    Errors
}

/// <summary>Workflow step of an integration log entry.</summary>
public enum QuickBooksLogType
{
    AutoUpload = 1,
    Connection,
    Customer,
    Item,
    OrderUpload,
    Payment,
    StockDownloadConfig,
    StockPrice,
    Sync,
    SyncOrder,
    Tax
}

/// <summary>Severity of an integration log entry.</summary>
public enum QuickBooksLogLevel
{
    Information = 1,
    Warning,
    Error
}

/// <summary>Sales-document state of an order sync record.</summary>
public enum QuickBooksSyncStatus
{
    Pending = 1,
    Uploaded,
    Failed,
    Skipped,
    Abandoned
}

/// <summary>Payment state of an order sync record.</summary>
public enum QuickBooksPaymentStatus
{
    None = 0,
    Pending,
    Created,
    Failed,
    Skipped,
    Abandoned
}

/// <summary>What queued or uploaded an order.</summary>
public enum UploadSource
{
    Scheduled,
    Event,
    Manual,
    Backfill,
    Bulk
}
