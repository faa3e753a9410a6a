/*
 * Holds the filters an admin sets to search the synchronization log, as a record derived from the
 * nopCommerce search model, which carries paging. Each int filter pairs with a list of select
 * items for its dropdown, and the constructor starts those lists empty so they are not null after
 * construction. The date bounds and the order id are nullable and use nullable editor templates
 * through UIHint, so an empty field binds as null rather than zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Models
{
    /// <summary>
    /// Represents a quickbooks log search model
    /// </summary>
    public record QuickBooksLogSearchModel : BaseSearchModel
    {
        #region Ctor

        public QuickBooksLogSearchModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableLogTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        /// <summary>
        /// StoreId, LogTypeId and LogLevelId are plain ints, so a missing posted value binds as 0
        /// rather than null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.Search.Store")]
        public int StoreId { get; set; }
        public IList<SelectListItem> AvailableStores { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.Search.LogType")]
        public int LogTypeId { get; set; }
        public IList<SelectListItem> AvailableLogTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }
        public IList<SelectListItem> AvailableLogLevels { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.Search.SearchText")]
        public string SearchText { get; set; }

        #endregion
    }
}
