/*
 * Creates the order-sync ledger and integration log tables with their lookup indexes, and drops
 * both tables on rollback. Each step first checks the live schema, so Up can run against a
 * database that already holds some of these tables or indexes and adds only what is absent. Table
 * names come from the name compatibility mapping, so they follow the registered table names rather
 * than the entity type names.
 */
using FluentMigrator;
using System;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Data;

[NopMigration("2026/10/13 09:21:07:1204061", "MelveVo.QuickBooksOnline order sync and integration log schema", MigrationProcessType.NoMatter)]
public class OrderSyncSchemaMigration : Migration
{
    /// <summary>
    /// The index names are fixed constants so that the existence checks in Up find indexes created
    /// by an earlier run under the same name.
    /// </summary>
    private const string OrderSyncIndex = "IX_ZENDATRA_QBO_OrderSync_OrderId";
    private const string StoreStatusIndex = "IX_ZENDATRA_QBO_OrderSync_StoreId_StatusId";
    private const string StorePaymentIndex = "IX_ZENDATRA_QBO_OrderSync_StoreId_PaymentStatusId";
    private const string SalesDocumentIndex = "IX_ZENDATRA_QBO_OrderSync_SalesDocumentId";
    private const string LogCreatedIndex = "IX_ZENDATRA_QBO_Log_CreatedOnUtc";
    private const string LogOrderIndex = "IX_ZENDATRA_QBO_Log_OrderId";

    /// <summary>
    /// Resolved on each access through NameCompatibilityManager, which returns the table name
    /// registered for the entity type.
    /// </summary>
    private static string OrderSyncTable => NameCompatibilityManager.GetTableName(typeof(QuickBooksOrderSync));
    private static string LogTable => NameCompatibilityManager.GetTableName(typeof(QuickBooksLog));

    public override void Up()
    {
        // Probing the Id column detects an existing table before TableFor builds the table from
        // the entity's mapping.
        if (!Schema.Table(OrderSyncTable).Column(nameof(QuickBooksOrderSync.Id)).Exists())
            Create.TableFor<QuickBooksOrderSync>();
        if (!Schema.Table(LogTable).Column(nameof(QuickBooksLog.Id)).Exists())
            Create.TableFor<QuickBooksLog>();

        // The unique option on OrderId allows at most one ledger row per order, so inserting a
        // second row for the same order fails at the database.
        if (!Schema.Table(OrderSyncTable).Index(OrderSyncIndex).Exists())
            Create.Index(OrderSyncIndex).OnTable(OrderSyncTable).OnColumn(nameof(QuickBooksOrderSync.OrderId)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();

        // Composite index with StoreId first, so it also serves lookups filtered by store alone.
        if (!Schema.Table(OrderSyncTable).Index(StoreStatusIndex).Exists())
            Create.Index(StoreStatusIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(QuickBooksOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(QuickBooksOrderSync.StatusId)).Ascending()
                .WithOptions().NonClustered();

        if (!Schema.Table(OrderSyncTable).Index(StorePaymentIndex).Exists())
            Create.Index(StorePaymentIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(QuickBooksOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(QuickBooksOrderSync.PaymentStatusId)).Ascending()
                .WithOptions().NonClustered();

        if (!Schema.Table(OrderSyncTable).Index(SalesDocumentIndex).Exists())
            Create.Index(SalesDocumentIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(QuickBooksOrderSync.SalesDocumentId)).Ascending()
                .WithOptions().NonClustered();

        // CreatedOnUtc is indexed in descending order, so the newest log entries come first in the
        // index.
        if (!Schema.Table(LogTable).Index(LogCreatedIndex).Exists())
            Create.Index(LogCreatedIndex).OnTable(LogTable)
                .OnColumn(nameof(QuickBooksLog.CreatedOnUtc)).Descending()
                .WithOptions().NonClustered();

        if (!Schema.Table(LogTable).Index(LogOrderIndex).Exists())
            Create.Index(LogOrderIndex).OnTable(LogTable)
                .OnColumn(nameof(QuickBooksLog.OrderId)).Ascending()
                .WithOptions().NonClustered();
    }

    /// <summary>
    /// Dropping a whole table also removes its indexes, so no separate index deletes are needed,
    /// and each drop is guarded so a table that is already gone is skipped.
    /// </summary>
    public override void Down()
    {
        if (Schema.Table(OrderSyncTable).Column(nameof(QuickBooksOrderSync.Id)).Exists())
            Delete.Table(OrderSyncTable);
        if (Schema.Table(LogTable).Column(nameof(QuickBooksLog.Id)).Exists())
            Delete.Table(LogTable);
    }
}
