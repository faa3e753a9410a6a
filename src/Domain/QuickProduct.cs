using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain
{
    /// <summary>
    /// Product or adjustment row used when constructing QuickBooks documents.
    /// </summary>
    public class QuickProduct
    {
        public QuickProduct()
        {
            Product = null;
        }

        /// <summary>
        /// Gets or sets the remote QuickBooks item identifier.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Gets or sets the nopCommerce SKU or synthetic adjustment prefix.
        /// </summary>
        public string Sku { get; set; }
        /// <summary>
        /// Gets or sets the display name used on the QuickBooks document.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets a display-ready summary of selected product attributes.
        /// </summary>
        public string AttributeDescription { get; set; }
        /// <summary>
        /// Gets or sets the active channel-specific unit price.
        /// </summary>
        public decimal Price { get; set; }
        /// <summary>
        /// Gets or sets the order-time unit price used for line amount and as a
        /// fallback price displayed for a product missing from QuickBooks
        /// (<see cref="Price"/> holds the live catalog price there instead).
        /// </summary>
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Gets or sets the signed QuickBooks line amount.
        /// </summary>
        public decimal Amount { get; set; }
        /// <summary>
        /// Gets or sets the unit discount represented by the line.
        /// </summary>
        public decimal Discount { get; set; }
        /// <summary>
        /// Gets or sets the signed quantity.
        /// </summary>
        public int Quantity { get; set; }
        /// <summary>
        /// Gets or sets the runtime product, which is intentionally not persisted.
        /// </summary>
        public Product Product { get; set; }
        /// <summary>
        /// Gets or sets whether detached product taxation marks this product as tax exempt.
        /// </summary>
        public bool IsTaxExempt { get; set; }
    }
}
