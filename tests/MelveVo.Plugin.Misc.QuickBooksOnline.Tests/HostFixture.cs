/*
 * Runs the application with WebApplicationFactory on a database file in a temporary folder of its
 * own, and gives tests two ways in. One is HTTP through one shared client that parses pages and
 * posts forms as a browser would; the other is direct service calls inside a DI scope. The data
 * helpers (AllAsync, InsertAsync, LogsAsync, RecordAsync) are built on InScopeAsync. GetAsync,
 * SubmitAsync and PostAsync go through Browser, so its cookies and store scope carry from call to
 * call. ConnectAsync combines a save with a connect, CreateOrderAsync seeds orders, and
 * CompanyAsync/QueryCompanyAsync call the connected QuickBooks company with the plugin's own
 * token. Dispose removes the temporary folder after the host shuts down.
 */
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Intuit.Ipp.Core;
using Intuit.Ipp.QueryFilter;
using Intuit.Ipp.Security;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Stores;
using Xunit;

//one host at a time: the nop stand-in's engine and the Intuit company are process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Tests;

/// <summary>
/// The real host with a temporary database; a browser-like client (cookies, forms with their antiforgery token).
/// </summary>
public class HostFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// Path of the plugin's settings page. It is also the source of the antiforgery token PostAsync
    /// sends.
    /// </summary>
    public const string ConfigureUrl = "/Admin/QuickBooksOnlineSettings/Configure";

    /// <summary>
    /// A new GUID per fixture instance, so no two hosts share a database file.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "qbo-tests-" + Guid.NewGuid().ToString("N"));
    private HttpClient _browser;

    //a fresh QuickBooks company per host
    public string ClientId { get; } = "client-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Created on first use and then reused, so every HTTP helper sends the same cookies.
    /// </summary>
    public HttpClient Browser => _browser ??= CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://localhost/") });

    /// <summary>
    /// Points the host at the fixture's database file and store URL, and sets the scheduler setting
    /// to false.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Host:DatabasePath", Path.Combine(_folder, "nop.db"));
        builder.UseSetting("Host:StoreUrl", "http://localhost/");
        builder.UseSetting("Host:SchedulerEnabled", "false");
    }

    /// <summary>
    /// Creates a DI scope and runs the action inside EngineContext.Current.UseScope for that
    /// scope's provider. The UseScope block ends before the scope itself is disposed.
    /// </summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        using (EngineContext.Current.UseScope(scope.ServiceProvider))
            return await action(scope.ServiceProvider);
    }

    /// <summary>
    /// Non-generic overload. It reuses the generic one by returning a throwaway true.
    /// </summary>
    public Task InScopeAsync(Func<IServiceProvider, Task> action) => InScopeAsync(async provider => { await action(provider); return true; });

    /// <summary>
    /// ToList runs the query inside the scope, before its services are disposed.
    /// </summary>
    public Task<List<T>> AllAsync<T>() where T : Nop.Core.BaseEntity =>
        InScopeAsync(provider => Task.FromResult(provider.GetRequiredService<IRepository<T>>().Table.ToList()));

    /// <summary>
    /// Returns the same instance it was given, so callers can read its Id after the insert.
    /// </summary>
    public async Task<T> InsertAsync<T>(T entity) where T : Nop.Core.BaseEntity
    {
        await InScopeAsync(provider => provider.GetRequiredService<IRepository<T>>().InsertAsync(entity));
        return entity;
    }

    /// <summary>
    /// Throws on a non-success status and returns the body of a successful answer.
    /// </summary>
    public async Task<string> GetAsync(string url)
    {
        var response = await Browser.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Submits the form <paramref name="formSelector"/> of the page at <paramref name="pageUrl"/> as a browser does,
    /// with <paramref name="values"/> changed (a null value leaves the field out, e.g. an unticked checkbox).</summary>
    public async Task<HttpResponseMessage> SubmitAsync(string pageUrl, string formSelector, string button, Dictionary<string, string> values = null)
    {
        // Fetches the page fresh on each call, so the posted fields reflect the values currently
        // stored.
        var document = new HtmlParser().ParseDocument(await GetAsync(pageUrl));
        var form = (IHtmlFormElement)document.QuerySelector(formSelector);
        var fields = new List<KeyValuePair<string, string>>();
        foreach (var element in form.Elements)
        {
            // Mirrors what a browser posts: unticked checkboxes and radios and all buttons are
            // left out; every other input, select and textarea sends its name and current value.
            var (name, value) = element switch
            {
                IHtmlInputElement { Type: "checkbox" or "radio", IsChecked: false } => (null, null),
                IHtmlInputElement { Type: "submit" or "button" } => (null, null),
                IHtmlInputElement { Type: "checkbox" } input => (input.Name, input.Value),
                IHtmlInputElement input => (input.Name, input.Value),
                IHtmlSelectElement select => (select.Name, select.Value),
                IHtmlTextAreaElement area => (area.Name, area.Value),
                _ => (null, null)
            };
            // A field named in values is skipped here. This lets values replace it, or drop it
            // entirely when its value is null.
            if (!string.IsNullOrEmpty(name) && values?.ContainsKey(name) != true)
                fields.Add(new(name, value ?? string.Empty));
        }
        // Added after the form's own fields; a null value removes the field, e.g. unticking a
        // checkbox.
        foreach (var (name, value) in values ?? new())
            if (value != null)
                fields.Add(new(name, value));
        // Adds the pressed button as a field with its own name as the value. A null button posts
        // without one, as the store-scope and plugin-list forms do.
        if (button != null)
            fields.Add(new(button, button));
        // Posts to the form's own action attribute, with Browser's cookies.
        return await Browser.PostAsync(form.GetAttribute("action"), new FormUrlEncodedContent(fields));
    }

    /// <summary>Posts form fields to an action with the antiforgery token of the configure page (the AJAX calls of the views).</summary>
    public async Task<string> PostAsync(string url, params (string Name, string Value)[] fields)
    {
        // The token comes from the configure page even when another action is posted, the way the
        // views' AJAX calls send it.
        var document = new HtmlParser().ParseDocument(await GetAsync(ConfigureUrl));
        var token = ((IHtmlInputElement)document.QuerySelector("input[name=__RequestVerificationToken]")).Value;
        var content = fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value)).Append(new("__RequestVerificationToken", token));
        var response = await Browser.PostAsync(url, new FormUrlEncodedContent(content));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Saves the client id and secret, then connects: Intuit's sign-in comes back through CallbackAuth.</summary>
    public async Task<HttpResponseMessage> ConnectAsync(Dictionary<string, string> settings = null)
    {
        // The fixture's client id, a fixed secret and the sandbox flag. Entries in settings
        // replace these, and a null entry drops that field.
        var values = new Dictionary<string, string> { ["ClientID"] = ClientId, ["ClientSecret"] = "secret", ["UseSandbox"] = "true" };
        foreach (var (name, value) in settings ?? new())
            values[name] = value;
        (await SubmitAsync(ConfigureUrl, "#qbo-configure-form", "save", values)).EnsureSuccessStatusCode();
        // Presses the connect button. Redirects are followed, so the returned response is the page
        // reached after the callback.
        return await SubmitAsync(ConfigureUrl, "#qbo-configure-form", "createtoken");
    }

    /// <summary>A paid order of store 1 by John Smith (New York, US), one line per product (made once per SKU).</summary>
    public async Task<Order> CreateOrderAsync(Action<Order> change = null, params (string Sku, decimal Price, int Quantity)[] lines)
    {
        // Reuses the first country and state and the customer with this email when they exist. A
        // new address is always inserted.
        var country = (await AllAsync<Country>()).FirstOrDefault() ?? await InsertAsync(new Country { Name = "United States", TwoLetterIsoCode = "US", Published = true });
        var state = (await AllAsync<StateProvince>()).FirstOrDefault() ?? await InsertAsync(new StateProvince { CountryId = country.Id, Name = "New York", Abbreviation = "NY", Published = true });
        var customer = (await AllAsync<Customer>()).FirstOrDefault(c => c.Email == "john.smith@example.com") ?? await InsertAsync(new Customer { Email = "john.smith@example.com", Active = true });
        var address = await InsertAsync(new Address { FirstName = "John", LastName = "Smith", Email = customer.Email, CountryId = country.Id, StateProvinceId = state.Id, City = "New York", Address1 = "1 Main St", ZipPostalCode = "10001" });
        // For lines ("LC-1", 10m, 1) the subtotal is 10 × 1 = 10. The same figure is used for the
        // subtotals and the order total.
        var subtotal = lines.Sum(line => line.Price * line.Quantity);
        var order = new Order
        {
            StoreId = 1, CustomerId = customer.Id, BillingAddressId = address.Id, ShippingAddressId = address.Id,
            OrderStatus = OrderStatus.Processing, PaymentStatus = PaymentStatus.Paid, PaidDateUtc = DateTime.UtcNow,
            PaymentMethodSystemName = "Payments.CheckMoneyOrder", OrderSubtotalExclTax = subtotal, OrderSubtotalInclTax = subtotal,
            TaxRates = "0:0;", OrderTotal = subtotal, CreatedOnUtc = DateTime.UtcNow
        };
        // Lets callers change the order before it is inserted.
        change?.Invoke(order);
        await InsertAsync(order);
        // The order's Id exists only after the insert, so a missing custom number is filled from
        // it and written back with an update.
        order.CustomOrderNumber ??= order.Id.ToString();
        await InScopeAsync(provider => provider.GetRequiredService<IRepository<Order>>().UpdateAsync(order));
        var products = await AllAsync<Product>();
        foreach (var (sku, price, quantity) in lines)
        {
            // Reuses a product whose SKU matches one that existed when the list was read;
            // otherwise it inserts a new simple product.
            var product = products.FirstOrDefault(p => p.Sku == sku) ?? await InsertAsync(new Product { Name = "Product " + sku, Sku = sku, Price = price, ProductType = ProductType.SimpleProduct });
            await InsertAsync(new OrderItem { OrderId = order.Id, ProductId = product.Id, Quantity = quantity, UnitPriceExclTax = price, PriceExclTax = price * quantity });
        }
        return order;
    }

    /// <summary>Runs <paramref name="call"/> on the connected QuickBooks company (store 1) with a service context built as the plugin builds it.</summary>
    public Task<T> CompanyAsync<T>(Func<ServiceContext, T> call) => BehindLicence.RunAsync(this, async (service, provider) =>
    {
        // Works only for store 1. It loads that store's settings through the state service and
        // gets an access token from the plugin's service.
        var settings = await provider.GetRequiredService<IQuickBooksOnlineStateService>().LoadSettingsAsync(1);
        var token = await service.GetAccessTokenAsync(settings, await provider.GetRequiredService<IStoreService>().GetStoreByIdAsync(1));
        // Builds the QBO service context from the stored realm id and the access token, so calls
        // hit the same company the plugin uses.
        return call(new ServiceContext(settings.RealmId, IntuitServicesType.QBO, new OAuth2RequestValidator(token.AccessToken)));
    });

    /// <summary>
    /// Runs an Intuit query through the QueryService and collects the results into a list.
    /// </summary>
    public Task<List<T>> QueryCompanyAsync<T>(string query) where T : Intuit.Ipp.Data.IEntity =>
        CompanyAsync(context => new QueryService<T>(context).ExecuteIdsQuery(query).ToList());

    /// <summary>
    /// Single throws when the order has no sync record, or more than one.
    /// </summary>
    public async Task<QuickBooksOrderSync> RecordAsync(Order order) =>
        (await AllAsync<QuickBooksOrderSync>()).Single(record => record.OrderId == order.Id);

    public Task<List<QuickBooksLog>> LogsAsync() => AllAsync<QuickBooksLog>();

    protected override void Dispose(bool disposing)
    {
        // The host is disposed first, so its database file is no longer held when the folder is
        // deleted. An IOException here is ignored.
        base.Dispose(disposing);
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
