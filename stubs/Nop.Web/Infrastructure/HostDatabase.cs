// Stand-in for nopCommerce's installation: creates the database with one store, one administrator and English, and imports seed files.
using LinqToDB;
using LinqToDB.Data;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Customers;

namespace Nop.Web.Host;

public static class HostDatabase
{
    /// <summary>nop's own resources that the plugin and its views read.</summary>
    private static readonly Dictionary<string, string> _nopResources = new()
    {
        ["Admin.Common.AddNew"] = "Add new",
        ["Admin.Common.All"] = "All",
        ["Admin.Common.AreYouSure"] = "Are you sure?",
        ["Admin.Common.BackToList"] = "Back to list",
        ["Admin.Common.Delete"] = "Delete",
        ["Admin.Common.Edit"] = "Edit",
        ["Admin.Common.Save"] = "Save",
        ["Admin.Common.SaveContinue"] = "Save and continue",
        ["Admin.Common.Search"] = "Search",
        ["Admin.Plugins.Saved"] = "The plugin has been saved successfully."
    };

    /// <summary>Creates the nop tables, and on the first start one store, one administrator and English.</summary>
    public static async Task EnsureCreatedAsync(IServiceProvider services, string storeUrl)
    {
        services.GetRequiredService<IMigrationManager>().ApplyUpMigrations(typeof(BaseEntity).Assembly);

        var storeRepository = services.GetRequiredService<IRepository<Store>>();
        if (await LinqToDB.Async.AsyncExtensions.AnyAsync(storeRepository.Table))
            return;

        await storeRepository.InsertAsync(new Store { Name = "Your store name", Url = storeUrl.TrimEnd('/') + "/", DisplayOrder = 1 }, false);
        // The administrator gets no password and only the Administrators role; nop's installation
        // also saves a password and maps the administrator to further roles such as Registered.
        var administrator = new Customer { Username = "admin", Email = "admin@yourstore.com", Active = true };
        await services.GetRequiredService<IRepository<Customer>>().InsertAsync(administrator, false);
        var administrators = new CustomerRole { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName, Active = true };
        await services.GetRequiredService<IRepository<CustomerRole>>().InsertAsync(administrators, false);
        await services.GetRequiredService<IRepository<CustomerCustomerRoleMapping>>().InsertAsync(
            new CustomerCustomerRoleMapping { CustomerId = administrator.Id, CustomerRoleId = administrators.Id }, false);

        var language = new Language { Name = "English", LanguageCulture = "en-US", Published = true, DisplayOrder = 1 };
        await services.GetRequiredService<IRepository<Language>>().InsertAsync(language, false);
        // Only the ten resources above are inserted; nop's installation imports its full English
        // resource pack.
        await services.GetRequiredService<IRepository<LocaleStringResource>>().InsertAsync(_nopResources
            .Select(resource => new LocaleStringResource { LanguageId = language.Id, ResourceName = resource.Key, ResourceValue = resource.Value })
            .ToList(), false);
    }

    /// <summary>Inserts the entities of a seed file: one array per kind, entities as plain JSON; an Id that exists updates that row.</summary>
    public static async Task SeedAsync(IServiceProvider services, string path)
    {
        var seed = JObject.Parse(await File.ReadAllTextAsync(path));
        using var db = services.GetRequiredService<NopDataProvider>().CreateDataConnection();

        await SeedKindAsync<Store>(db, seed, "Stores");
        await SeedKindAsync<Customer>(db, seed, "Customers");
        await SeedKindAsync<Country>(db, seed, "Countries");
        await SeedKindAsync<StateProvince>(db, seed, "StateProvinces");
        await SeedKindAsync<Address>(db, seed, "Addresses");
        await SeedKindAsync<Product>(db, seed, "Products");
        await SeedKindAsync<Order>(db, seed, "Orders");
        await SeedKindAsync<OrderItem>(db, seed, "OrderItems");
        await SeedKindAsync<GenericAttribute>(db, seed, "GenericAttributes");
    }

    private static async Task SeedKindAsync<TEntity>(DataConnection db, JObject seed, string kind) where TEntity : BaseEntity
    {
        if (seed[kind] is not JArray items)
            return;

        foreach (var entity in items.ToObject<List<TEntity>>())
        {
            if (entity.Id == 0)
                entity.Id = await db.InsertWithInt32IdentityAsync(entity);
            else if (await LinqToDB.Async.AsyncExtensions.AnyAsync(db.GetTable<TEntity>(), row => row.Id == entity.Id))
                await db.UpdateAsync(entity);
            else
                await db.BulkCopyAsync(new BulkCopyOptions { KeepIdentity = true }, [entity]);
        }
    }
}
