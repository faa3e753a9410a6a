using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Models
{
    /// <summary>
    /// Represents a quickbooks order sync list model
    /// </summary>
    public record QuickBooksOrderSyncListModel : BasePagedListModel<QuickBooksOrderSyncModel>
    {
    }
}
