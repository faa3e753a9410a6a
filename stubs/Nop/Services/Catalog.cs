// Stand-in for nopCommerce's Nop.Services catalog, attribute, price, tax, shipping and order services, written from the plugin's calls.
using System.Globalization;
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Attributes;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Attributes
{
    /// <summary>Reads nop's attributes XML: &lt;Attributes&gt;&lt;{Attribute} ID="n"&gt;&lt;{Value}&gt;&lt;Value&gt;v&lt;/Value&gt;...</summary>
    internal static class AttributesXml
    {
        public static IList<(int Id, IList<string> Values)> Parse(string attributesXml, string attributeElement, string valueElement)
        {
            var result = new List<(int, IList<string>)>();
            if (string.IsNullOrWhiteSpace(attributesXml))
                return result;

            foreach (var element in XDocument.Parse(attributesXml).Root?.Elements(attributeElement) ?? [])
            {
                if (int.TryParse((string)element.Attribute("ID"), out var id))
                    result.Add((id, element.Elements(valueElement).Select(value => ((string)value.Element("Value"))?.Trim()).Where(value => value != null).ToList()));
            }

            return result;
        }
    }

    public interface IAttributeParser<TAttribute, TAttributeValue>
        where TAttribute : BaseAttribute
        where TAttributeValue : BaseAttributeValue
    {
        IAsyncEnumerable<(TAttribute attribute, IAsyncEnumerable<TAttributeValue> values)> ParseAttributeValues(string attributesXml);
    }

    public class AttributeParser<TAttribute, TAttributeValue> : IAttributeParser<TAttribute, TAttributeValue>
        where TAttribute : BaseAttribute
        where TAttributeValue : BaseAttributeValue
    {
        private readonly IRepository<TAttribute> _attributeRepository;
        private readonly IRepository<TAttributeValue> _attributeValueRepository;

        public AttributeParser(IRepository<TAttribute> attributeRepository, IRepository<TAttributeValue> attributeValueRepository)
        {
            _attributeRepository = attributeRepository;
            _attributeValueRepository = attributeValueRepository;
        }

        /// <summary>Each attribute in the XML (null when it no longer exists) with its selected values.</summary>
        public async IAsyncEnumerable<(TAttribute attribute, IAsyncEnumerable<TAttributeValue> values)> ParseAttributeValues(string attributesXml)
        {
            foreach (var (id, values) in AttributesXml.Parse(attributesXml, typeof(TAttribute).Name, typeof(TAttributeValue).Name))
            {
                var attribute = await _attributeRepository.GetByIdAsync(id);
                yield return (attribute, GetValuesAsync(attribute, values));
            }
        }

        private async IAsyncEnumerable<TAttributeValue> GetValuesAsync(TAttribute attribute, IList<string> values)
        {
            if (attribute == null)
                yield break;

            foreach (var value in values)
            {
                if (int.TryParse(value, out var valueId) && await _attributeValueRepository.GetByIdAsync(valueId) is { } attributeValue
                    && attributeValue.AttributeId == attribute.Id)
                    yield return attributeValue;
            }
        }
    }
}

namespace Nop.Services.Catalog
{
    using Nop.Services.Attributes;

    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<Product> GetProductBySkuAsync(string sku);
        Task<string> FormatSkuAsync(Product product, string attributesXml = null);
        Task UpdateProductAsync(Product product);
        Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId);
        Task InsertProductWarehouseInventoryAsync(ProductWarehouseInventory pwi);
        Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory pwi);
    }

    public class ProductService : IProductService
    {
        #region Fields

        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<ProductWarehouseInventory> _productWarehouseInventoryRepository;
        private readonly IProductAttributeParser _productAttributeParser;

        #endregion

        #region Ctor

        public ProductService(IRepository<Product> productRepository,
            IRepository<ProductWarehouseInventory> productWarehouseInventoryRepository,
            IProductAttributeParser productAttributeParser)
        {
            _productRepository = productRepository;
            _productWarehouseInventoryRepository = productWarehouseInventoryRepository;
            _productAttributeParser = productAttributeParser;
        }

        #endregion

        #region Methods

        public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

        public async Task<Product> GetProductBySkuAsync(string sku)
        {
            if (string.IsNullOrEmpty(sku))
                return null;

            sku = sku.Trim();
            return await _productRepository.Table.OrderBy(product => product.Id)
                .FirstOrDefaultAsync(product => !product.Deleted && product.Sku == sku);
        }

        /// <summary>The SKU of the attribute combination the XML selects, else the product's SKU.</summary>
        public async Task<string> FormatSkuAsync(Product product, string attributesXml = null)
        {
            ArgumentNullException.ThrowIfNull(product);

            if (!string.IsNullOrEmpty(attributesXml)
                && await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml) is { } combination
                && !string.IsNullOrEmpty(combination.Sku))
                return combination.Sku;

            return product.Sku;
        }

        public Task UpdateProductAsync(Product product) => _productRepository.UpdateAsync(product);

        public async Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId) =>
            await _productWarehouseInventoryRepository.Table.Where(pwi => pwi.ProductId == productId).ToListAsync();

        public Task InsertProductWarehouseInventoryAsync(ProductWarehouseInventory pwi) => _productWarehouseInventoryRepository.InsertAsync(pwi);

        public Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory pwi) => _productWarehouseInventoryRepository.UpdateAsync(pwi);

        #endregion
    }

    public interface IProductAttributeService
    {
        Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);
        Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId);
        Task<ProductAttributeValue> GetProductAttributeValueByIdAsync(int productAttributeValueId);
        Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
        Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
        Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
    }

    public class ProductAttributeService : IProductAttributeService
    {
        #region Fields

        private readonly IRepository<ProductAttribute> _productAttributeRepository;
        private readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;
        private readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;
        private readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;

        #endregion

        #region Ctor

        public ProductAttributeService(IRepository<ProductAttribute> productAttributeRepository,
            IRepository<ProductAttributeMapping> productAttributeMappingRepository,
            IRepository<ProductAttributeValue> productAttributeValueRepository,
            IRepository<ProductAttributeCombination> productAttributeCombinationRepository)
        {
            _productAttributeRepository = productAttributeRepository;
            _productAttributeMappingRepository = productAttributeMappingRepository;
            _productAttributeValueRepository = productAttributeValueRepository;
            _productAttributeCombinationRepository = productAttributeCombinationRepository;
        }

        #endregion

        #region Methods

        public Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) => _productAttributeRepository.GetByIdAsync(productAttributeId);

        public Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId) =>
            _productAttributeMappingRepository.GetByIdAsync(productAttributeMappingId);

        public Task<ProductAttributeValue> GetProductAttributeValueByIdAsync(int productAttributeValueId) =>
            _productAttributeValueRepository.GetByIdAsync(productAttributeValueId);

        public async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
            await _productAttributeCombinationRepository.Table.Where(combination => combination.ProductId == productId)
                .OrderBy(combination => combination.Id).ToListAsync();

        public async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
        {
            if (string.IsNullOrEmpty(sku))
                return null;

            sku = sku.Trim();
            return await _productAttributeCombinationRepository.Table.OrderBy(combination => combination.Id)
                .FirstOrDefaultAsync(combination => combination.Sku == sku);
        }

        public Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination) =>
            _productAttributeCombinationRepository.UpdateAsync(combination);

        #endregion
    }

    public interface IProductAttributeParser
    {
        Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0);
        Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);
    }

    /// <summary>Reads the product attributes XML of an order item or combination.</summary>
    public class ProductAttributeParser(IProductAttributeService productAttributeService) : IProductAttributeParser
    {
        private static HashSet<string> Selection(string attributesXml) =>
            AttributesXml.Parse(attributesXml, nameof(ProductAttribute), nameof(ProductAttributeValue))
                .SelectMany(attribute => attribute.Values.Select(value => $"{attribute.Id}:{value}")).ToHashSet();

        /// <summary>The selected values (by id) that belong to their mapping.</summary>
        public async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0)
        {
            var result = new List<ProductAttributeValue>();
            foreach (var (mappingId, values) in AttributesXml.Parse(attributesXml, nameof(ProductAttribute), nameof(ProductAttributeValue)))
            {
                if (productAttributeMappingId != 0 && mappingId != productAttributeMappingId)
                    continue;

                foreach (var value in values)
                {
                    if (int.TryParse(value, out var valueId) && await productAttributeService.GetProductAttributeValueByIdAsync(valueId) is { } attributeValue
                        && attributeValue.ProductAttributeMappingId == mappingId)
                        result.Add(attributeValue);
                }
            }

            return result;
        }

        /// <summary>The product's combination whose XML selects the same attribute values.</summary>
        public async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
        {
            ArgumentNullException.ThrowIfNull(product);

            var selection = Selection(attributesXml);
            // The match counts every selected value as an "id:value" pair, and set equality means
            // the order in the XML does not matter. nopCommerce's lookup by default skips
            // attributes that are not combinable, but this stub compares every attribute in both
            // XMLs. An extra text or non-combinable selection therefore makes no combination
            // match, and null is returned.
            return (await productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
                .FirstOrDefault(combination => Selection(combination.AttributesXml).SetEquals(selection));
        }
    }

    public interface IPriceCalculationService
    {
        Task<(decimal priceWithoutDiscounts, decimal finalPrice, decimal appliedDiscountAmount, List<Discount> appliedDiscounts)> GetFinalPriceAsync(Product product,
            Customer customer, Store store, decimal additionalCharge = 0, bool includeDiscounts = true, int quantity = 1);
    }

    /// <summary>The product's stored price plus the additional charge; there are no discounts.</summary>
    public class PriceCalculationService : IPriceCalculationService
    {
        public Task<(decimal priceWithoutDiscounts, decimal finalPrice, decimal appliedDiscountAmount, List<Discount> appliedDiscounts)> GetFinalPriceAsync(Product product,
            Customer customer, Store store, decimal additionalCharge = 0, bool includeDiscounts = true, int quantity = 1)
        {
            ArgumentNullException.ThrowIfNull(product);

            var price = product.Price + additionalCharge;
            // Unlike nopCommerce, which applies tier prices and any applicable discounts for the
            // customer, store and quantity, this stub ignores the customer, store,
            // includeDiscounts and quantity arguments. The result is always the stored price plus
            // the charge, for example 10 + 2.50 gives 12.50 as both the price without discounts
            // and the final price, with a zero discount amount and an empty discount list.
            return Task.FromResult((price, price, decimal.Zero, new List<Discount>()));
        }
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price);
        Task<(decimal price, decimal taxRate)> GetCheckoutAttributePriceAsync(CheckoutAttribute ca, CheckoutAttributeValue cav, bool includingTax, Customer customer);
    }

    /// <summary>No tax provider: prices are returned as stored, with a tax rate of 0.</summary>
    public class TaxService : ITaxService
    {
        /// <summary>
        /// nopCommerce works out the price with or without tax from the tax provider, the
        /// customer's tax settings and the product's tax category. This stub ignores the product
        /// and hands back the given price with a rate of 0.
        /// </summary>
        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price) =>
            Task.FromResult((price, decimal.Zero));

        public Task<(decimal price, decimal taxRate)> GetCheckoutAttributePriceAsync(CheckoutAttribute ca, CheckoutAttributeValue cav, bool includingTax, Customer customer)
        {
            ArgumentNullException.ThrowIfNull(cav);

            // nopCommerce handles a tax-exempt attribute and otherwise adds or removes tax
            // depending on includingTax and the customer. This stub ignores ca, includingTax and
            // customer, and returns the value's stored price adjustment with a rate of 0.
            return Task.FromResult((cav.PriceAdjustment, decimal.Zero));
        }
    }
}

namespace Nop.Services.Shipping
{
    public interface IWarehouseService
    {
        Task<IList<Warehouse>> GetAllWarehousesAsync(string name = null);
    }

    public class WarehouseService(IRepository<Warehouse> warehouseRepository) : IWarehouseService
    {
        public async Task<IList<Warehouse>> GetAllWarehousesAsync(string name = null) =>
            await warehouseRepository.Table.Where(warehouse => string.IsNullOrEmpty(name) || warehouse.Name.Contains(name))
                .OrderBy(warehouse => warehouse.Name).ToListAsync();
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);
        Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            List<int> osIds = null, List<int> psIds = null, int pageIndex = 0, int pageSize = int.MaxValue);
        Task UpdateOrderAsync(Order order);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr);
    }

    public class OrderService : IOrderService
    {
        #region Fields

        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        #endregion

        #region Ctor

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        #endregion

        #region Methods

        /// <summary>The order, deleted or not.</summary>
        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public async Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds)
        {
            if (orderIds == null || orderIds.Length == 0)
                return new List<Order>();

            return await _orderRepository.Table.Where(order => orderIds.Contains(order.Id)).ToListAsync();
        }

        /// <summary>Non-deleted orders of the store (0 = all), newest first, one page.</summary>
        public async Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            List<int> osIds = null, List<int> psIds = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = _orderRepository.Table.Where(order => !order.Deleted);
            if (storeId > 0)
                query = query.Where(order => order.StoreId == storeId);
            if (createdFromUtc.HasValue)
                query = query.Where(order => createdFromUtc.Value <= order.CreatedOnUtc);
            if (createdToUtc.HasValue)
                query = query.Where(order => createdToUtc.Value >= order.CreatedOnUtc);
            if (osIds?.Any() == true)
                query = query.Where(order => osIds.Contains(order.OrderStatusId));
            if (psIds?.Any() == true)
                query = query.Where(order => psIds.Contains(order.PaymentStatusId));

            return await query.OrderByDescending(order => order.CreatedOnUtc).ThenByDescending(order => order.Id)
                .ToPagedListAsync(pageIndex, pageSize);
        }

        public Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

        public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            await _orderItemRepository.Table.Where(item => item.OrderId == orderId).OrderBy(item => item.Id).ToListAsync();

        public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);

        /// <summary>Parses nop's "rate:amount;" list (invariant numbers) into rate → amount.</summary>
        public SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr)
        {
            var taxRates = new SortedDictionary<decimal, decimal>();
            foreach (var line in (taxRatesStr ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = line.Split(':');
                if (parts.Length == 2
                    && decimal.TryParse(parts[0].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate)
                    && decimal.TryParse(parts[1].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                    taxRates.TryAdd(rate, amount);
            }

            return taxRates;
        }

        #endregion
    }

    public interface IGiftCardService
    {
        Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
    }

    public class GiftCardService(IRepository<GiftCardUsageHistory> giftCardUsageHistoryRepository) : IGiftCardService
    {
        public async Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            return await giftCardUsageHistoryRepository.Table.Where(history => history.UsedWithOrderId == order.Id)
                .OrderByDescending(history => history.CreatedOnUtc).ToListAsync();
        }
    }
}
