using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Data;

/// <summary>
/// Represents the QBO state entity builder.
/// </summary>
public class QuickBooksOnlineStateBuilder : NopEntityBuilder<QuickBooksOnlineState>
{
    #region Methods

    /// <summary>
    /// Maps the entity to the table.
    /// </summary>
    /// <param name="table">Create table builder.</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(QuickBooksOnlineState.Name)).AsString(QuickBooksOnlineDefaults.MaxStateNameLength).NotNullable()
            .WithColumn(nameof(QuickBooksOnlineState.Value)).AsString(int.MaxValue).Nullable();
    }

    #endregion
}
