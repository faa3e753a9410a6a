using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Models
{
    /// <summary>
    /// Represents a quickbooks log list model
    /// </summary>
    public record QuickBooksLogListModel : BasePagedListModel<QuickBooksLogModel>
    {
    }
}
