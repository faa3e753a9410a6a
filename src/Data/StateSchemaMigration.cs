/*
 * Creates the runtime state table and a unique index on name plus store, and drops the table on
 * rollback. Each step is guarded by a schema check, so a rerun adds only what is missing.
 */
using FluentMigrator;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Data;

[NopMigration("2026/11/12 20:33:46:3847126", "MelveVo.QuickBooksOnline runtime state schema", MigrationProcessType.NoMatter)]
public class StateSchemaMigration : Migration
{
    private const string NameStoreIndex = "IX_ZENDATRA_QBO_State_Name_StoreId";

    private static string Table => NameCompatibilityManager.GetTableName(typeof(QuickBooksOnlineState));

    public override void Up()
    {
        if (!Schema.Table(Table).Column(nameof(QuickBooksOnlineState.Id)).Exists())
            Create.TableFor<QuickBooksOnlineState>();

        // The unique pair means each state name appears at most once per store, so inserting a
        // duplicate name and store pair fails at the database.
        if (!Schema.Table(Table).Index(NameStoreIndex).Exists())
            Create.Index(NameStoreIndex).OnTable(Table)
                .OnColumn(nameof(QuickBooksOnlineState.Name)).Ascending()
                .OnColumn(nameof(QuickBooksOnlineState.StoreId)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();
    }

    public override void Down()
    {
        // Deleting the table also removes its index.
        if (Schema.Table(Table).Column(nameof(QuickBooksOnlineState.Id)).Exists())
            Delete.Table(Table);
    }
}
