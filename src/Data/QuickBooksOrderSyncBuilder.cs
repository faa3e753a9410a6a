using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Data;

/// <summary>
/// Represents a QuickBooksOrderSync sync-ledger entity builder
/// </summary>
public class QuickBooksOrderSyncBuilder : NopEntityBuilder<QuickBooksOrderSync>
{
    #region Methods

    /// <summary>
    /// Populates entity table
    /// </summary>
    /// <param name="table">Create table expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        _ = table.WithColumn(nameof(QuickBooksOrderSync.SalesDocumentId)).AsString(QuickBooksOnlineDefaults.MaxSalesDocumentIdLength).Nullable();
    }

    #endregion
}
