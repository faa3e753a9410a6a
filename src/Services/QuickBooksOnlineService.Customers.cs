/*
 * Finds or creates the QuickBooks Online customer for an order's buyer and returns that customer's
 * QuickBooks ID. The buyer is looked up by primary email first. Only when no customer has that
 * email is a new one built: the data comes from the billing address, or from the shipping address
 * if billing is null, and the display name is probed until an unused one is found. Failures are
 * not thrown. They are recorded on the passed response's ErrorMessage and an empty string is
 * returned, so callers must check for an empty ID. EscapeQueryValue is applied to every value
 * placed inside a query string literal.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using Intuit.Ipp.QueryFilter;
using Address = Nop.Core.Domain.Common.Address;
using Order = Nop.Core.Domain.Orders.Order;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

/// <summary>
/// Represents a service to work with the QuickBooks Online API
/// </summary>
public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
    #region Methods

    /// <summary>
    /// Create customer account
    /// </summary>
    /// <param name="quickBooksOnlineSettings">QuickBooksOnline settings</param>
    /// <param name="quickBooksResponce">QuickBooksOnline responce</param>
    /// <param name="email"></param>
    /// <param name="billingAddress">Bill address; pass null to get automatically</param>
    /// <param name="shippingAddress">Shipp address; pass null to get automatically</param>
    /// <param name="serviceContext"></param>
    /// <param name="order"></param>
    /// <returns>QuickBooksOnline ID</returns>
    private async Task<string> CreateCustomerAsync(
        QuickBooksOnlineSettings quickBooksOnlineSettings,
        QuickBooksResponce quickBooksResponce,
        string email,
        Order order,
        Address billingAddress,
        Address shippingAddress,
        ServiceContext serviceContext)
    {
        // Any exception from the queries, the create call or the logging lands in the catch below,
        // which turns it into an empty ID plus an error message.
        try
        {
            var customerQueryService = new QueryService<Customer>(serviceContext);

            var currentCustomer = customerQueryService.ExecuteIdsQuery($"SELECT * FROM Customer WHERE PrimaryEmailAddr = '{EscapeQueryValue(email)}'")
                .FirstOrDefault();

            if (_showDebugInfo)
                await LogMessageAsync("QuickBooksOnline. Customer: " + ObjectToJson(currentCustomer, false));

            // A customer with the same email is reused as it stands; its names and addresses are
            // not updated from this order.
            if (currentCustomer is not null)
            {
                return currentCustomer.Id;
            }

            // Billing takes precedence; the shipping address supplies the names, company, phone
            // and BillAddr only when there is no billing address.
            var address = billingAddress ?? shippingAddress;

            if (address is null)
            {
                quickBooksResponce.ErrorMessage = $"Can`t get address to sync QuickBooks customer for order #{order.Id}. The address is missing.";

                // An empty string, not null, signals this failure to the caller, together with the
                // ErrorMessage set above.
                return string.Empty;
            }

            var customer = new Customer
            {
                GivenName = address.FirstName,
                FamilyName = address.LastName,
                CompanyName = address.Company,
                PrimaryEmailAddr = new EmailAddress { Address = email },
                BillAddr = await GetPhysicalAddressAsync(address),
                Notes = $"Customer email='{email}'"
            };

            //Build a display name that is not used yet
            var nextNumber = 0;
            var customerDisplayName = string.Empty;
            // A company of "N/A", or one that is blank or whitespace, counts as no company, so the
            // person's first and last name are used instead.
            if (!string.IsNullOrWhiteSpace(address.Company) && address.Company != "N/A")
                customerDisplayName = address.Company ?? string.Empty;
            else
                customerDisplayName = address.FirstName + " " + address.LastName;

            // Probes candidate names in sequence: with base "Acme" it tries "Acme", then "Acme 1",
            // "Acme 2", and keeps the first one no customer uses. Each try is one query, so many
            // existing duplicates mean many round trips.
            while (true)
            {
                var displayName = customerDisplayName + (nextNumber > 0 ? $" {nextNumber}" : string.Empty);
                var displayNameQuery = $"SELECT * FROM Customer WHERE DisplayName = '{EscapeQueryValue(displayName)}'";

                if (_showDebugInfo)
                    await LogMessageAsync($"QuickBooksOnline. Check customer display name: {customerDisplayName}, value: {displayName}, query: {displayNameQuery}");

                var existingCustomer = customerQueryService.ExecuteIdsQuery(displayNameQuery).FirstOrDefault();

                if (_showDebugInfo)
                    await LogMessageAsync("QuickBooksOnline. Display name " + displayName + ", found customer: " + ObjectToJson(existingCustomer, false));

                if (existingCustomer is null)
                {
                    customerDisplayName = displayName;
                    break;
                }

                nextNumber++;
            }

            customer.DisplayName = customerDisplayName;

            if (!string.IsNullOrWhiteSpace(address.PhoneNumber))
            {
                var phoneNumber = address.PhoneNumber.Trim();
                // Trimmed phone text is cut to its first 30 characters; a 35-character value keeps
                // characters 0 to 29.
                if (phoneNumber.Length > 30)
                    phoneNumber = phoneNumber.Substring(0, 30);

                customer.PrimaryPhone = new TelephoneNumber { FreeFormNumber = phoneNumber };
            }

            //'Shipping Address' is available through the DataService
            if (shippingAddress is not null)
            {
                // The shipping address is sent as ShipAddr whenever it is given, even when it was
                // also the source of BillAddr above.
                customer.ShipAddr = await GetPhysicalAddressAsync(shippingAddress);
            }

            if (_showDebugInfo)
                await LogMessageAsync("QuickBooksOnline. Create customer: " + ObjectToJson(customer, false));

            var dataService = new DataService(serviceContext);

            //The exception is handled into DataServiceExceptionHandling
            currentCustomer = dataService.Add(customer);

            if (_showDebugInfo)
                await LogMessageAsync("QuickBooksOnline. Customer: " + ObjectToJson(currentCustomer, false));

            await _logService.LogAsync(quickBooksOnlineSettings, order.StoreId, QuickBooksLogType.Sync, QuickBooksLogLevel.Information, $"Customer successfully created or updated.  Display Name: {currentCustomer?.DisplayName} - ID: {currentCustomer?.Id} - Order ID: {order.CustomOrderNumber}", BuildLog(ObjectToJson(customer, true), ObjectToJson(currentCustomer, true), null), order.Id, null);

            //Return customer ID
            return currentCustomer?.Id;
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
                await LogMessageAsync("QuickBooksOnline. Customer sync error: " + ex.Message);

            await _logger.ErrorAsync($"QuickBooksOnlinePlugin: Can`t sync a customer during export the order {order.Id}", ex);

            // The exception text becomes the response error, so the caller can report why the
            // order's customer could not be synced.
            quickBooksResponce.ErrorMessage = ex.Message;

            return string.Empty;
        }
    }

    /// <summary>
    /// Escapes single quotes of a value put into a QuickBooks query literal
    /// </summary>
    private static string EscapeQueryValue(string value)
    {
        // Backslash-escapes each single quote, so O'Brien becomes O\'Brien inside the quoted
        // literal; a null value stays null.
        return value?.Replace("'", "\\'");
    }

    #endregion
}
