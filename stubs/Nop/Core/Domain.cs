// Stand-in for nopCommerce's Nop.Core.Domain entities (only the properties the plugin and the host use), written from the plugin's calls.
using Nop.Core;
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Attributes
{
    public abstract class BaseAttribute : BaseEntity
    {
        public string Name { get; set; }
    }

    public abstract class BaseAttributeValue : BaseEntity
    {
        public int AttributeId { get; set; }
        public string Name { get; set; }
        public decimal PriceAdjustment { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public enum ProductType
    {
        SimpleProduct = 5,
        GroupedProduct = 10
    }

    public enum ManageInventoryMethod
    {
        DontManageStock = 0,
        ManageStock = 1,
        ManageStockByAttributes = 2
    }

    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string Sku { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public string Gtin { get; set; }
        public decimal Price { get; set; }
        public bool IsTaxExempt { get; set; }
        public int ProductTypeId { get; set; }
        public bool CustomerEntersPrice { get; set; }
        public bool CallForPrice { get; set; }
        public int ManageInventoryMethodId { get; set; }
        public bool UseMultipleWarehouses { get; set; }
        public int WarehouseId { get; set; }
        public int StockQuantity { get; set; }
        /// <summary>
        /// Deleted is only a plain column here, because this Product implements no soft-delete
        /// interface. nopCommerce's Product is an ISoftDeletedEntity, so its repository deletes one
        /// by setting this flag and keeping the row.
        /// </summary>
        public bool Deleted { get; set; }

        public ProductType ProductType
        {
            get => (ProductType)ProductTypeId;
            set => ProductTypeId = (int)value;
        }

        public ManageInventoryMethod ManageInventoryMethod
        {
            get => (ManageInventoryMethod)ManageInventoryMethodId;
            set => ManageInventoryMethodId = (int)value;
        }
    }

    public class ProductAttribute : BaseEntity
    {
        public string Name { get; set; }
    }

    public class ProductAttributeMapping : BaseEntity
    {
        public int ProductId { get; set; }
        public int ProductAttributeId { get; set; }
    }

    public class ProductAttributeValue : BaseEntity
    {
        public int ProductAttributeMappingId { get; set; }
        public string Name { get; set; }
    }

    public class ProductAttributeCombination : BaseEntity
    {
        public int ProductId { get; set; }
        public string AttributesXml { get; set; }
        public string Sku { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public string Gtin { get; set; }
        public int StockQuantity { get; set; }
        public decimal? OverriddenPrice { get; set; }
    }

    public class ProductWarehouseInventory : BaseEntity
    {
        public int ProductId { get; set; }
        public int WarehouseId { get; set; }
        public int StockQuantity { get; set; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Username { get; set; }
        public string Email { get; set; }
        public bool Active { get; set; }
    }

    public class CustomerRole : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public bool Active { get; set; }
    }

    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    public class Discount : BaseEntity
    {
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel
    {
        Debug = 10,
        Information = 20,
        Warning = 30,
        Error = 40,
        Fatal = 50
    }

    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }

        public LogLevel LogLevel
        {
            get => (LogLevel)LogLevelId;
            set => LogLevelId = (int)value;
        }
    }
}

namespace Nop.Core.Domain.Media
{
    /// <summary>Present because the plugin imports this namespace.</summary>
    public class MediaSettings : ISettings
    {
    }
}

namespace Nop.Core.Domain.Messages
{
    /// <summary>Present because the plugin imports this namespace.</summary>
    public class MessagesSettings : ISettings
    {
    }
}

namespace Nop.Core.Domain.Orders
{
    using Nop.Core.Domain.Attributes;
    using Nop.Core.Domain.Payments;

    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public class Order : BaseEntity
    {
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int OrderStatusId { get; set; }
        public int PaymentStatusId { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CardType { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderSubTotalDiscountExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public string TaxRates { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal OrderTotal { get; set; }
        public string CheckoutAttributesXml { get; set; }
        public string ShippingMethod { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        /// <summary>
        /// As with Product, Deleted is only a column here. nopCommerce's Order is an
        /// ISoftDeletedEntity, so deleting it there sets this flag and leaves the row in place.
        /// </summary>
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }

        public OrderStatus OrderStatus
        {
            get => (OrderStatus)OrderStatusId;
            set => OrderStatusId = (int)value;
        }

        public PaymentStatus PaymentStatus
        {
            get => (PaymentStatus)PaymentStatusId;
            set => PaymentStatusId = (int)value;
        }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal PriceExclTax { get; set; }
        public string AttributeDescription { get; set; }
        public string AttributesXml { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class CheckoutAttribute : BaseAttribute
    {
    }

    public class CheckoutAttributeValue : BaseAttributeValue
    {
    }

    public class GiftCardUsageHistory : BaseEntity
    {
        public int GiftCardId { get; set; }
        public int UsedWithOrderId { get; set; }
        public decimal UsedValue { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderPaidEvent(Order order)
    {
        public Order Order { get; } = order;
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Security
{
    /// <summary>Present because the plugin imports this namespace.</summary>
    public class SecuritySettings : ISettings
    {
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class Warehouse : BaseEntity
    {
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }

        /// <summary>Store URL, ending with '/'.</summary>
        public string Url { get; set; }

        public int DisplayOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    /// <summary>Present because the plugin imports this namespace.</summary>
    public class TaxSettings : ISettings
    {
    }
}
