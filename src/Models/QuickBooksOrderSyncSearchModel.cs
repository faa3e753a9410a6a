/*
 * Holds the admin sync list's filter values along with the option lists for the store, status and
 * payment status dropdowns. The constructor starts each list empty, so the lists exist as soon as
 * the model is built and are ready to be filled.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Models;

/// <summary>
/// QuickBooks sync search model
/// </summary>
public record QuickBooksOrderSyncSearchModel : BaseSearchModel
{
    public QuickBooksOrderSyncSearchModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
        AvailablePaymentStatuses = new List<SelectListItem>();
    }

    #region Properties

    /// <summary>
    /// Each int filter pairs with the Available list below it, and its value is the one picked from
    /// those options.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.Search.Store")]
    public int StoreId { get; set; }

    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.Search.Status")]
    public int StatusId { get; set; }

    public IList<SelectListItem> AvailableStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.Search.PaymentStatus")]
    public int PaymentStatusId { get; set; }

    public IList<SelectListItem> AvailablePaymentStatuses { get; set; }

    /// <summary>
    /// Nullable and shown through the Int32Nullable editor, so an empty box leaves the order filter
    /// unset.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Sync.Search.DocumentText")]
    public string DocumentText { get; set; }

    #endregion
}
