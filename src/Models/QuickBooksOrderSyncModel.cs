/*
 * Carries one order's sync record to the admin list: the order and store, its status and payment
 * status each as a numeric id plus display text, the sales document and payment identifiers, retry
 * state, timestamps, and per-row flags. Labels come from NopResourceDisplayName resource keys, and
 * the properties without one, such as the ids, flags, link and log count, get no label.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Models;

/// <summary>
/// QuickBooks sync item model for admin list
/// </summary>
public record QuickBooksOrderSyncModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Numeric key of the order, while CustomOrderNumber below is the number shown under the
    /// OrderId label.
    /// </summary>
    public int OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.OrderId")]
    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// Numeric form of Status below; only the text form carries a display label.
    /// </summary>
    public int StatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.Status")]
    public string Status { get; set; }

    public int PaymentStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.PaymentStatus")]
    public string PaymentStatus { get; set; }

    /// <summary>
    /// Nullable, so a row can have no sales document type; SalesDocumentType carries its display
    /// text.
    /// </summary>
    public int? SalesDocumentTypeId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.Document")]
    public string SalesDocumentType { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.SalesDocumentId")]
    public string SalesDocumentId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.DocNumber")]
    public string DocNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.PaymentId")]
    public string PaymentId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.ConnectionKey")]
    public string ConnectionKey { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.LastSource")]
    public string LastSource { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.Attempts")]
    public int Attempts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// Nullable, so each of these three dates can be absent for a row, unlike UpdatedOn, which is
    /// non-nullable and always holds a value.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.NextAttemptOn")]
    public DateTime? NextAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.UploadedOn")]
    public DateTime? UploadedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.PaymentCreatedOn")]
    public DateTime? PaymentCreatedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }

    public string OpenInQuickBooksUrl { get; set; }

    /// <summary>
    /// Gets or sets a value our plugin enabled now
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Unlabelled per-row flags that a view can use to show or hide the edit, log and payment
    /// actions for this record.
    /// </summary>
    public bool CanEdit { get; set; }

    public bool CanViewLog { get; set; }

    public bool CanCreatePayment { get; set; }

    /// <summary>
    /// Sync log count
    /// </summary>
    public int LogCount { get; set; }

    #endregion
}
