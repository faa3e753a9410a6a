/*
 * Records an order's payment in QuickBooks Online against an invoice that already exists, using
 * the payment method and deposit account mapped to the order. The result object carries the
 * status, the request and response JSON and any error instead of throwing. The ID of a created
 * payment is also saved on the order as a generic attribute. The billing country decides whether
 * the order's tax total is sent with the payment.
 */
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using Intuit.Ipp.Exception;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

/// <summary>
/// Represents the QuickBooks Online service
/// </summary>
public partial class QuickBooksOnlineService : IQuickBooksOnlineService {
	#region Fields

	/// <summary>
	/// Transaction type put in LinkedTxn so the payment line is applied to an invoice.
	/// </summary>
	private const string TRANSACTION_TYPE_INVOICE = "Invoice";

	/// <summary>
	/// Country code used when the order's billing address yields none.
	/// </summary>
	private string _defaultQuickBooksCountryCode;

	#endregion

	#region Utilities

	private async System.Threading.Tasks.Task<QuickBooksUploadResult> CreateInvoicePaymentAsync(Nop.Core.Domain.Orders.Order order, string invoiceId, string customerId, ServiceContext serviceContext) {
		var result = new QuickBooksUploadResult();

		// 1) Get the QuickBooks payment method and deposit account mapped to the order's payment method
		var paymentMethodId = await GetPaymentMethodIdAsync(order);
		var depositToAccountId = await GetDepositToAccountIdAsync(order);

		// A blank mapped ID, or one equal to the fixed value, marks the payment Skipped and
		// returns before any API call is made.
		if (string.IsNullOrWhiteSpace(paymentMethodId) || paymentMethodId == global::b.a("", 62994)) {
			result.PaymentStatus = QuickBooksPaymentStatus.Skipped;
			result.ErrorMessage = $"Unsupported Payment method (System name: {order.PaymentMethodSystemName})";
			return result;
		}

		// 2) Link the payment to the invoice
		var linkedTxn = new LinkedTxn {
			TxnId = invoiceId,
			TxnType = TRANSACTION_TYPE_INVOICE
		};

		// One line applies the full order total to the invoice; TotalAmt below carries the same
		// amount.
		var paymentLine = new Line {
			Amount = order.OrderTotal,
			AmountSpecified = true,
			LinkedTxn = new System.Collections.Generic.List<LinkedTxn> { linkedTxn }.ToArray()
		};

		// The paid date is used when set, otherwise the order's creation date; ProcessPayment is
		// false, so QuickBooks is not asked to process the payment.
		var payment = new Payment {
			TxnDate = order.PaidDateUtc ?? order.CreatedOnUtc,
			TxnDateSpecified = true,
			CustomerRef = new ReferenceType { Value = customerId },
			TotalAmt = order.OrderTotal,
			TotalAmtSpecified = true,
			ProcessPayment = false,
			Line = new System.Collections.Generic.List<Line> { paymentLine }.ToArray(),
			PaymentMethodRef = new ReferenceType { Value = paymentMethodId }
		};

		// The deposit account is optional: when it is blank or the fixed value, no
		// DepositToAccountRef is sent.
		if (!string.IsNullOrWhiteSpace(depositToAccountId) && depositToAccountId != global::b.a("", 62994)) {
			payment.DepositToAccountRef = new ReferenceType { Value = depositToAccountId };
		}

		var quickBooksCountryCode = await GetQuickBooksCountryCodeAsync(order);

		if (string.IsNullOrWhiteSpace(quickBooksCountryCode))
			quickBooksCountryCode = _defaultQuickBooksCountryCode;

		// Tax detail holding the order's tax total is attached unless the country equals the fixed
		// code, compared ignoring case.
		if (!string.Equals(quickBooksCountryCode, global::b.a("", 61539), StringComparison.OrdinalIgnoreCase)) {
			payment.TxnTaxDetail = new TxnTaxDetail {
				TotalTax = order.OrderTax,
				TotalTaxSpecified = true
			};
		}

		if (_showDebugInfo)
			await LogMessageAsync($"Prepared payment payload (preview): {ObjectToJson(payment, false)}");

		// Captured before the call, so failed attempts still carry the request.
		result.RequestJson = ObjectToJson(payment, true);

		// 3) Create in QBO and save the payment id on the order
		try {
			var dataService = new DataService(serviceContext);
			var createdPayment = dataService.Add(payment);

			if (_showDebugInfo)
				await LogMessageAsync($"QuickBooks response payment payload: {ObjectToJson(createdPayment, false)}");

			result.Id = createdPayment.Id;
			result.PaymentStatus = QuickBooksPaymentStatus.Created;
			result.ResponseJson = ObjectToJson(createdPayment, true);

			// The attribute is saved under the order's store only after the create call succeeded.
			await _genericAttributeService.SaveAttributeAsync(order, QuickBooksOnlineDefaults.OrderPaymentIdAttribute, result.Id, order.StoreId);
		} catch (IdsException ex) {
			if (_showDebugInfo)
				await LogMessageAsync($"QuickBooks error: {FormatIdsException(ex)}");

			// SDK errors keep their formatted details; any other exception keeps its full ToString
			// text.
			SetPaymentFailure(result, ex.Message, FormatIdsException(ex));
		} catch (Exception ex) {
			if (_showDebugInfo)
				await LogMessageAsync($"Unexpected error: {ex.Message}");

			SetPaymentFailure(result, ex.Message, ex.ToString());
		}

		return result;
	}

	/// <summary>
	/// Gets the two-letter country code of the order's billing address
	/// </summary>
	private async System.Threading.Tasks.Task<string> GetQuickBooksCountryCodeAsync(Nop.Core.Domain.Orders.Order order) {
		var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
		// A missing address gives country ID 0; when no country is found the method returns null,
		// and the caller falls back to the default code.
		var country = await _countryService.GetCountryByIdAsync(address?.CountryId ?? 0);

		return country?.TwoLetterIsoCode;
	}

	#endregion

}
