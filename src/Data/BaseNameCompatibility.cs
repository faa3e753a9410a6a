using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Data;
using Nop.Data.Mapping;
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Data;

/// <summary>
/// Represents name compatibility
/// </summary>
public class BaseNameCompatibility : INameCompatibility
{
    #region Properties

    /// <summary>
    /// Gets table name
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(AdvancedTaxMapping), QuickBooksOnlineDefaults.MappingTableName },
        { typeof(QuickBooksOrderSync), QuickBooksOnlineDefaults.OrderSyncTableName },
        { typeof(QuickBooksLog), QuickBooksOnlineDefaults.LogTableName },
        { typeof(QuickBooksOnlineState), QuickBooksOnlineDefaults.StateTableName }
    };

    /// <summary>
    /// Gets column name
    /// </summary>
    public Dictionary<(Type, string), string> ColumnName => new();

    #endregion
}
