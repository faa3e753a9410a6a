/*
 * Creates the tax mapping table from its entity mapping when it is absent and drops it on
 * rollback. Here presence is checked on the table itself rather than on a column.
 */
using FluentMigrator;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Data;

/// <summary>
/// Represents a setup migration.
/// </summary>
[NopMigration("2026/06/15 10:51:14:5876701", "MelveVo.QuickBooksOnline AdvancedTaxMapping schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    private static string Table => NameCompatibilityManager.GetTableName(typeof(AdvancedTaxMapping));

    public override void Up()
    {
        // Returning early lets a rerun pass over an existing table instead of failing on a
        // duplicate create.
        if (this.Schema.Table(Table).Exists())
            return;

        this.Create.TableFor<AdvancedTaxMapping>();
    }

    public override void Down()
    {
        if (this.Schema.Table(Table).Exists())
            this.Delete.Table(Table);
    }
}
