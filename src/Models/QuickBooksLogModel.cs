/*
 * Carries one synchronization log row to the admin grid. It is a record derived from the
 * nopCommerce entity model, so it inherits the entity Id. Each shown column takes its label from a
 * localized resource key through NopResourceDisplayName; properties without that attribute carry
 * values but no label.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Models
{
    /// <summary>
    /// Represents a quickbooks log model
    /// </summary>
    public record QuickBooksLogModel : BaseNopEntityModel
    {
        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.Store")]
        public string StoreName { get; set; }

        /// <summary>
        /// Type and level each come as a numeric id plus a text form, and only the text properties
        /// carry a display label.
        /// </summary>
        public int LogTypeId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.LogType")]
        public string LogType { get; set; }
        public int LogLevelId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.LogLevel")]
        public string LogLevel { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.OrderId")]
        public int OrderId { get; set; }
        /// <summary>
        /// Has no display-name key, unlike OrderId above it.
        /// </summary>
        public string CustomOrderNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.Sku")]
        public string Sku { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.Message")]
        public string Message { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.Details")]
        public string Details { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        #endregion
    }
}
