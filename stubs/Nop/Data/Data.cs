// Stand-in for nopCommerce's Nop.Data (SQLite through linq2db, FluentMigrator schema), written from the plugin's calls.
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data
{
    /// <summary>
    /// Declares only part of nopCommerce's IRepository. The library's interface also has members
    /// such as GetByIdsAsync and GetAllPagedAsync, and its reads take an includeDeleted argument,
    /// which this stub does not.
    /// </summary>
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id, Func<ICacheKeyService, CacheKey> getCacheKey = null);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, Func<ICacheKeyService, CacheKey> getCacheKey = null);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    /// <summary>The database: a SQLite connection string and the linq2db options built on it (a singleton).</summary>
    public class NopDataProvider
    {
        /// <summary>
        /// A concrete SQLite class that the repository and migration runner use directly.
        /// nopCommerce reaches its database through the INopDataProvider interface, with one
        /// provider per supported server.
        /// </summary>
        public NopDataProvider(string connectionString)
        {
            ConnectionString = connectionString;
            var schema = new MappingSchema();
            schema.AddMetadataReader(new NopMetadataReader());
            Options = new DataOptions().UseSQLite(connectionString, SQLiteProvider.Microsoft).UseMappingSchema(schema);
        }

        public string ConnectionString { get; }
        public DataOptions Options { get; }

        public DataConnection CreateDataConnection() => new(Options);

        public ITable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity => new DataContext(Options).GetTable<TEntity>();
    }

    /// <summary>Maps entities by the one column rule: table names from NameCompatibilityManager, Id the identity key.</summary>
    public class NopMetadataReader : IMetadataReader
    {
        public MappingAttribute[] GetAttributes(Type type) =>
            typeof(BaseEntity).IsAssignableFrom(type) && !type.IsAbstract
                ? [new TableAttribute(NameCompatibilityManager.GetTableName(type))]
                : [];

        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
        {
            if (!typeof(BaseEntity).IsAssignableFrom(type) || memberInfo is not PropertyInfo property)
                return [];
            if (property.Name == nameof(BaseEntity.Id))
                return [new ColumnAttribute(nameof(BaseEntity.Id)) { IsPrimaryKey = true, IsIdentity = true }];

            return NopColumnRule.IsColumn(property)
                ? [new ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name))]
                : [new NotColumnAttribute()];
        }

        public MemberInfo[] GetDynamicColumns(Type type) => [];

        public string GetObjectID() => "." + nameof(NopMetadataReader) + ".";
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        #region Fields

        private readonly NopDataProvider _dataProvider;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IEventPublisher _eventPublisher;

        #endregion

        #region Ctor

        public EntityRepository(NopDataProvider dataProvider, IStaticCacheManager staticCacheManager, IEventPublisher eventPublisher)
        {
            _dataProvider = dataProvider;
            _staticCacheManager = staticCacheManager;
            _eventPublisher = eventPublisher;
        }

        #endregion

        #region Methods

        public IQueryable<TEntity> Table => _dataProvider.GetTable<TEntity>();

        public async Task<TEntity> GetByIdAsync(int? id, Func<ICacheKeyService, CacheKey> getCacheKey = null)
        {
            if (!id.HasValue || id == 0)
                return null;

            async Task<TEntity> get() => await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value);

            return getCacheKey == null ? await get() : await _staticCacheManager.GetAsync(getCacheKey(_staticCacheManager), get);
        }

        public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, Func<ICacheKeyService, CacheKey> getCacheKey = null)
        {
            async Task<IList<TEntity>> getAll() => await (func != null ? func(Table) : Table).ToListAsync();

            return getCacheKey == null ? await getAll() : await _staticCacheManager.GetAsync(getCacheKey(_staticCacheManager), getAll);
        }

        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);

            using (var db = _dataProvider.CreateDataConnection())
                entity.Id = await db.InsertWithInt32IdentityAsync(entity);

            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
        }

        /// <summary>Inserts all or nothing (one transaction).</summary>
        public async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entities);

            using (var db = _dataProvider.CreateDataConnection())
            {
                await using var transaction = await db.BeginTransactionAsync();
                var ids = new List<int>();
                foreach (var entity in entities)
                    ids.Add(await db.InsertWithInt32IdentityAsync(entity));
                await transaction.CommitAsync();
                for (var i = 0; i < entities.Count; i++)
                    entities[i].Id = ids[i];
            }

            if (publishEvent)
                foreach (var entity in entities)
                    await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);

            using (var db = _dataProvider.CreateDataConnection())
                await db.UpdateAsync(entity);

            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
        }

        /// <summary>
        /// Always deletes the row, even for entities that carry a Deleted flag. nopCommerce's
        /// repository sets Deleted and updates an ISoftDeletedEntity instead of removing it.
        /// </summary>
        public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);

            using (var db = _dataProvider.CreateDataConnection())
                await db.DeleteAsync(entity);

            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
        }

        public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            using var db = _dataProvider.CreateDataConnection();
            return await db.GetTable<TEntity>().Where(predicate).DeleteAsync();
        }

        #endregion
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }

    /// <summary>Table and column names from every INameCompatibility (and the entity builders), found in the loaded assemblies.</summary>
    public static class NameCompatibilityManager
    {
        private static readonly HashSet<Assembly> _scanned = new();
        private static readonly Dictionary<Type, string> _tableNames = new();
        private static readonly Dictionary<(Type, string), string> _columnNames = new();
        private static readonly Dictionary<Type, Type> _builders = new();

        private static void Scan(Type type)
        {
            lock (_scanned)
            {
                var nopName = typeof(BaseEntity).Assembly.GetName().Name;
                var assemblies = AppDomain.CurrentDomain.GetAssemblies().Append(type.Assembly)
                    .Where(assembly => !assembly.IsDynamic && (assembly == typeof(BaseEntity).Assembly
                        || assembly.GetReferencedAssemblies().Any(name => name.Name == nopName)))
                    .Where(_scanned.Add).ToList();

                foreach (var candidate in assemblies.SelectMany(assembly => assembly.GetTypes()).Where(t => t.IsClass && !t.IsAbstract))
                {
                    if (typeof(INameCompatibility).IsAssignableFrom(candidate))
                    {
                        var names = (INameCompatibility)Activator.CreateInstance(candidate);
                        foreach (var (key, value) in names.TableNames)
                            _tableNames[key] = value;
                        foreach (var (key, value) in names.ColumnName)
                            _columnNames[key] = value;
                    }

                    if (candidate.BaseType is { IsGenericType: true } baseType && baseType.GetGenericTypeDefinition() == typeof(NopEntityBuilder<>))
                        _builders[baseType.GetGenericArguments()[0]] = candidate;
                }
            }
        }

        public static string GetTableName(Type type)
        {
            Scan(type);
            lock (_scanned)
                return _tableNames.TryGetValue(type, out var name) ? name : type.Name;
        }

        public static string GetColumnName(Type type, string propertyName)
        {
            Scan(type);
            lock (_scanned)
                return _columnNames.TryGetValue((type, propertyName), out var name) ? name : propertyName;
        }

        /// <summary>The NopEntityBuilder&lt;T&gt; class for <paramref name="type"/>, or null.</summary>
        public static Type GetEntityBuilderType(Type type)
        {
            Scan(type);
            lock (_scanned)
                return _builders.GetValueOrDefault(type);
        }
    }

    /// <summary>The one column rule: public read/write properties of the simple types below are columns; Id is the key.</summary>
    public static class NopColumnRule
    {
        private static readonly Type[] _columnTypes =
        [
            typeof(string), typeof(bool), typeof(int), typeof(long), typeof(decimal), typeof(double),
            typeof(DateTime), typeof(Guid), typeof(byte[])
        ];

        public static bool IsColumn(PropertyInfo property) =>
            property.GetMethod?.IsPublic == true && property.SetMethod?.IsPublic == true && property.GetIndexParameters().Length == 0
            && _columnTypes.Contains(Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);

        public static IEnumerable<PropertyInfo> GetColumns(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(IsColumn);
    }
}

namespace Nop.Data.Mapping.Builders
{
    public interface IEntityBuilder
    {
        void MapEntity(CreateTableExpressionBuilder table);
    }

    /// <summary>Defines columns that need more than the column rule (sizes, nullability); the rest are added by TableFor.</summary>
    public abstract class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>Creates the entity's table: Id identity key, the entity builder's columns, then every other column of the rule.</summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var table = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(type));
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

            if (NameCompatibilityManager.GetEntityBuilderType(type) is { } builderType)
                ((IEntityBuilder)Activator.CreateInstance(builderType)).MapEntity(table);

            foreach (var property in NopColumnRule.GetColumns(type).Where(property => property.Name != nameof(BaseEntity.Id)))
            {
                var name = NameCompatibilityManager.GetColumnName(type, property.Name);
                if (table.Expression.Columns.Any(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(name);
                var typed = propertyType == typeof(string) ? column.AsString(int.MaxValue)
                    : propertyType == typeof(bool) ? column.AsBoolean()
                    : propertyType == typeof(int) ? column.AsInt32()
                    : propertyType == typeof(long) ? column.AsInt64()
                    : propertyType == typeof(decimal) ? column.AsDecimal(18, 4)
                    : propertyType == typeof(double) ? column.AsDouble()
                    : propertyType == typeof(DateTime) ? column.AsDateTime()
                    : propertyType == typeof(Guid) ? column.AsGuid()
                    : column.AsBinary(int.MaxValue);

                if (!property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }
    }
}

namespace Nop.Data.Migrations
{
    using Nop.Data.Extensions;

    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>A FluentMigrator migration whose version is the ticks of its date (yyyy/MM/dd HH:mm:ss:fffffff).</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", System.Globalization.CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    public interface IMigrationManager
    {
        /// <summary>Applies the assembly's migrations not yet applied, in version order.</summary>
        void ApplyUpMigrations(Assembly assembly);

        /// <summary>Reverts the assembly's applied migrations (Down), newest first.</summary>
        void ApplyDownMigrations(Assembly assembly);
    }

    /// <summary>Runs an assembly's migrations with FluentMigrator's SQLite runner.</summary>
    public class MigrationManager : IMigrationManager
    {
        private readonly NopDataProvider _dataProvider;

        public MigrationManager(NopDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        private void Run(Assembly assembly, Action<IMigrationRunner> action)
        {
            using var provider = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite()
                    .WithGlobalConnectionString(_dataProvider.ConnectionString)
                    .ScanIn(assembly).For.Migrations())
                .BuildServiceProvider(false);
            using var scope = provider.CreateScope();
            action(scope.ServiceProvider.GetRequiredService<IMigrationRunner>());
        }

        /// <summary>
        /// Runs every migration in the assembly that has not yet been applied and never reads
        /// TargetMigrationProcess. nopCommerce's ApplyUpMigrations takes a MigrationProcessType and
        /// skips migrations marked for the other process.
        /// </summary>
        public void ApplyUpMigrations(Assembly assembly) => Run(assembly, runner => runner.MigrateUp());

        public void ApplyDownMigrations(Assembly assembly) => Run(assembly, runner => runner.MigrateDown(0));
    }

    /// <summary>Creates the tables of the nop entities the stand-in services use.</summary>
    [NopMigration("2020/01/01 00:00:00:0000000", "Nop stand-in base schema")]
    public class NopBaseSchemaMigration : Migration
    {
        public override void Up()
        {
            Create.TableFor<Core.Domain.Stores.Store>();
            Create.TableFor<Core.Domain.Customers.Customer>();
            Create.TableFor<Core.Domain.Customers.CustomerRole>();
            Create.TableFor<Core.Domain.Customers.CustomerCustomerRoleMapping>();
            Create.TableFor<Core.Domain.Common.Address>();
            Create.TableFor<Core.Domain.Common.GenericAttribute>();
            Create.TableFor<Core.Domain.Directory.Country>();
            Create.TableFor<Core.Domain.Directory.StateProvince>();
            Create.TableFor<Core.Domain.Catalog.Product>();
            Create.TableFor<Core.Domain.Catalog.ProductAttribute>();
            Create.TableFor<Core.Domain.Catalog.ProductAttributeMapping>();
            Create.TableFor<Core.Domain.Catalog.ProductAttributeValue>();
            Create.TableFor<Core.Domain.Catalog.ProductAttributeCombination>();
            Create.TableFor<Core.Domain.Catalog.ProductWarehouseInventory>();
            Create.TableFor<Core.Domain.Shipping.Warehouse>();
            Create.TableFor<Core.Domain.Orders.Order>();
            Create.TableFor<Core.Domain.Orders.OrderItem>();
            Create.TableFor<Core.Domain.Orders.OrderNote>();
            Create.TableFor<Core.Domain.Orders.CheckoutAttribute>();
            Create.TableFor<Core.Domain.Orders.CheckoutAttributeValue>();
            Create.TableFor<Core.Domain.Orders.GiftCardUsageHistory>();
            Create.TableFor<Core.Domain.Configuration.Setting>();
            Create.TableFor<Core.Domain.Localization.Language>();
            Create.TableFor<Core.Domain.Localization.LocaleStringResource>();
            Create.TableFor<Core.Domain.Logging.Log>();
            Create.TableFor<Core.Domain.ScheduleTasks.ScheduleTask>();
        }

        public override void Down()
        {
        }
    }
}

namespace System.Linq
{
    using LinqToDB.Async;

    /// <summary>nop's async helpers on queries (executed by linq2db).</summary>
    public static class AsyncIQueryableExtensions
    {
        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) =>
            AsyncExtensions.ToListAsync(source);

        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? AsyncExtensions.FirstOrDefaultAsync(source) : AsyncExtensions.FirstOrDefaultAsync(source, predicate);

        public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? AsyncExtensions.CountAsync(source) : AsyncExtensions.CountAsync(source, predicate);

        /// <summary>
        /// Has no null check on source, so a null query throws at CountAsync. nopCommerce's version
        /// returns an empty page instead.
        /// </summary>
        public static async Task<IPagedList<TSource>> ToPagedListAsync<TSource>(this IQueryable<TSource> source, int pageIndex, int pageSize, bool getOnlyTotalCount = false)
        {
            pageSize = Math.Max(pageSize, 1);
            var count = await source.CountAsync();
            var data = getOnlyTotalCount
                ? new List<TSource>()
                : await source.Skip((int)Math.Min((long)pageIndex * pageSize, int.MaxValue)).Take(pageSize).ToListAsync();

            return new PagedList<TSource>(data, pageIndex, pageSize, count);
        }
    }

    public static class AsyncIEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}
