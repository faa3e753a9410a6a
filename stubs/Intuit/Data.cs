// Stand-in for Intuit's SDK and the QuickBooks company: the Intuit.Ipp.Data entity types the plugin uses.
namespace Intuit.Ipp.Data;

public interface IEntity
{
}

public abstract class IntuitEntity : IEntity
{
    public string Id { get; set; }
    public string SyncToken { get; set; }
}

public class CompanyInfo : IntuitEntity
{
    public string CompanyName { get; set; }
    public string Country { get; set; }
}

public class TaxCode : IntuitEntity
{
    public string Name { get; set; }
    public TaxRateList SalesTaxRateList { get; set; }
}

public class TaxRateList
{
    public TaxRateDetail[] TaxRateDetail { get; set; }
}

public class TaxRateDetail
{
    public ReferenceType TaxRateRef { get; set; }
}

public class TaxRate : IntuitEntity
{
    public string Name { get; set; }
    public decimal RateValue { get; set; }
    public bool RateValueSpecified { get; set; }
}

public class Account : IntuitEntity
{
    public string Name { get; set; }
    public string FullyQualifiedName { get; set; }
    public bool Active { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public string AccountSubType { get; set; }
}

public class PaymentMethod : IntuitEntity
{
    public string Name { get; set; }
    public bool Active { get; set; }
}

public class Customer : IntuitEntity
{
    public string GivenName { get; set; }
    public string FamilyName { get; set; }
    public string CompanyName { get; set; }
    public string DisplayName { get; set; }
    public EmailAddress PrimaryEmailAddr { get; set; }
    public TelephoneNumber PrimaryPhone { get; set; }
    public PhysicalAddress BillAddr { get; set; }
    public PhysicalAddress ShipAddr { get; set; }
    public string Notes { get; set; }
}

public class EmailAddress
{
    public string Address { get; set; }
}

public class TelephoneNumber
{
    public string FreeFormNumber { get; set; }
}

public class PhysicalAddress
{
    public string Line1 { get; set; }
    public string Line2 { get; set; }
    public string City { get; set; }
    public string Country { get; set; }
    public string CountryCode { get; set; }
    public string CountrySubDivisionCode { get; set; }
    public string PostalCode { get; set; }
}

public class Item : IntuitEntity
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string Sku { get; set; }
    public string ManPartNum { get; set; }
    public ItemTypeEnum Type { get; set; }
    public bool TypeSpecified { get; set; }
    public bool Active { get; set; }
    public bool ActiveSpecified { get; set; }
    public bool Taxable { get; set; }
    public bool TaxableSpecified { get; set; }
    public decimal UnitPrice { get; set; }
    public bool UnitPriceSpecified { get; set; }
    public bool TrackQtyOnHand { get; set; }
    public bool TrackQtyOnHandSpecified { get; set; }
    public decimal QtyOnHand { get; set; }
    public bool QtyOnHandSpecified { get; set; }
    public DateTime InvStartDate { get; set; }
    public bool InvStartDateSpecified { get; set; }
    public ReferenceType IncomeAccountRef { get; set; }
    public ReferenceType ExpenseAccountRef { get; set; }
    public ReferenceType AssetAccountRef { get; set; }
    /// <summary>Bundle components (the plugin iterates this directly).</summary>
    public ItemComponentLine[] ItemGroupDetail { get; set; }
}

public class ItemComponentLine
{
    public ReferenceType ItemRef { get; set; }
    public decimal Qty { get; set; }
}

public class ReferenceType
{
    public string Value { get; set; }
    public string name { get; set; }
    public string type { get; set; }
}

public class Line
{
    public string Description { get; set; }
    public decimal Amount { get; set; }
    public bool AmountSpecified { get; set; }
    public LineDetailTypeEnum DetailType { get; set; }
    public bool DetailTypeSpecified { get; set; }
    public object AnyIntuitObject { get; set; }
    public LinkedTxn[] LinkedTxn { get; set; }
}

public class LinkedTxn
{
    public string TxnId { get; set; }
    public string TxnType { get; set; }
}

public class SalesItemLineDetail
{
    public ReferenceType ItemRef { get; set; }
    public decimal Qty { get; set; }
    public bool QtySpecified { get; set; }
    /// <summary>Holds the value named by ItemElementName (the unit price).</summary>
    public object AnyIntuitObject { get; set; }
    public ItemChoiceType ItemElementName { get; set; }
    public ReferenceType TaxCodeRef { get; set; }
}

public class GroupLineDetail
{
    public ReferenceType GroupItemRef { get; set; }
    public decimal Quantity { get; set; }
    public bool QuantitySpecified { get; set; }
    public Line[] Line { get; set; }
}

public class DiscountLineDetail
{
    public bool PercentBased { get; set; }
    public bool PercentBasedSpecified { get; set; }
}

public class TaxLineDetail
{
    public ReferenceType TaxRateRef { get; set; }
    public bool PercentBased { get; set; }
    public bool PercentBasedSpecified { get; set; }
    public decimal TaxPercent { get; set; }
    public bool TaxPercentSpecified { get; set; }
    public decimal NetAmountTaxable { get; set; }
    public bool NetAmountTaxableSpecified { get; set; }
}

public class TxnTaxDetail
{
    public ReferenceType TxnTaxCodeRef { get; set; }
    public decimal TotalTax { get; set; }
    public bool TotalTaxSpecified { get; set; }
    public Line[] TaxLine { get; set; }
}

public abstract class Transaction : IntuitEntity
{
    public string DocNumber { get; set; }
    public DateTime TxnDate { get; set; }
    public bool TxnDateSpecified { get; set; }
    public ReferenceType CustomerRef { get; set; }
    public Line[] Line { get; set; }
    public TxnTaxDetail TxnTaxDetail { get; set; }
    public decimal TotalAmt { get; set; }
    public bool TotalAmtSpecified { get; set; }
}

public abstract class SalesTransaction : Transaction
{
    public PaymentTypeEnum PaymentType { get; set; }
    public EmailStatusEnum EmailStatus { get; set; }
    public bool EmailStatusSpecified { get; set; }
    public PhysicalAddress BillAddr { get; set; }
    public PhysicalAddress ShipAddr { get; set; }
    public bool ApplyTaxAfterDiscount { get; set; }
    public bool ApplyTaxAfterDiscountSpecified { get; set; }
    public GlobalTaxCalculationEnum GlobalTaxCalculation { get; set; }
    public bool GlobalTaxCalculationSpecified { get; set; }
}

public class Invoice : SalesTransaction
{
    public decimal Balance { get; set; }
    public bool BalanceSpecified { get; set; }
}

public class SalesReceipt : SalesTransaction
{
    public DateTime DueDate { get; set; }
    public bool DueDateSpecified { get; set; }
    public ReferenceType PaymentMethodRef { get; set; }
    public ReferenceType DepositToAccountRef { get; set; }
}

public class Payment : Transaction
{
    public bool ProcessPayment { get; set; }
    public ReferenceType PaymentMethodRef { get; set; }
    public ReferenceType DepositToAccountRef { get; set; }
}

/// <summary>
/// This enum has only four members, while the SDK's AccountTypeEnum covers many more account types,
/// such as fixed assets and liabilities.
/// </summary>
public enum AccountTypeEnum { Bank, OtherCurrentAsset, Income, CostofGoodsSold }

/// <summary>
/// The SDK's ItemTypeEnum has more item kinds than these three, such as NonInventory.
/// </summary>
public enum ItemTypeEnum { Inventory, Service, Group }

public enum LineDetailTypeEnum { SalesItemLineDetail, GroupLineDetail, DiscountLineDetail, TaxLineDetail }

public enum ItemChoiceType { UnitPrice }

public enum PaymentTypeEnum { CreditCard }

/// <summary>
/// The SDK's EmailStatusEnum also has NeedToSend and EmailSent, which this stub lacks.
/// </summary>
public enum EmailStatusEnum { NotSet }

/// <summary>
/// The SDK's GlobalTaxCalculationEnum also has NotApplicable, which this stub lacks.
/// </summary>
public enum GlobalTaxCalculationEnum { TaxInclusive, TaxExcluded }
