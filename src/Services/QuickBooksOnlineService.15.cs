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

	#region Vars

	private const string TRANSACTION_TYPE_INVOICE = "Invoice";

	#endregion

	#endregion

	#region GPT5_JSON_Request_Response

	private async System.Threading.Tasks.Task<QuickBooksUploadResult> ApiRequestJsonAsync(Nop.Core.Domain.Orders.Order order, string invoiceId, string customerId, ServiceContext serviceContext) {
		var result = new QuickBooksUploadResult();

		// 1) Get the bank and deposit accounts for the order's payment method
		var bankAccountId = await GetBankAccountIdAsync(order);
		var depositToAccountId = await GetDepositToAccountIdAsync(order);

		if (string.IsNullOrWhiteSpace(bankAccountId) || bankAccountId == global::b.a("", 62994)) {
			result.PaymentStatus = QuickBooksPaymentStatus.Skipped;
			result.ErrorMessage = $"Unsupported Payment method (System name: {order.PaymentMethodSystemName})";
			return result;
		}

		// 2) Link the payment to the invoice
		var linkedTxn = new LinkedTxn {
			TxnId = invoiceId,
			TxnType = TRANSACTION_TYPE_INVOICE
		};

		var paymentLine = new Line {
			Amount = order.OrderTotal,
			AmountSpecified = true,
			LinkedTxn = new System.Collections.Generic.List<LinkedTxn> { linkedTxn }.ToArray()
		};

		var payment = new Payment {
			TxnDate = order.PaidDateUtc ?? order.CreatedOnUtc,
			TxnDateSpecified = true,
			CustomerRef = new ReferenceType { Value = customerId },
			TotalAmt = order.OrderTotal,
			TotalAmtSpecified = true,
			ProcessPayment = false,
			Line = new System.Collections.Generic.List<Line> { paymentLine }.ToArray(),
			PaymentMethodRef = new ReferenceType { Value = bankAccountId }
		};

		if (!string.IsNullOrWhiteSpace(depositToAccountId) && depositToAccountId != global::b.a("", 62994)) {
			payment.DepositToAccountRef = new ReferenceType { Value = depositToAccountId };
		}

		var quickBooksCountryCode = await GetQuickBooksCountryCodeAsync(order);

		if (string.IsNullOrWhiteSpace(quickBooksCountryCode))
			quickBooksCountryCode = _defaultQuickBooksCountryCode;

		if (!string.Equals(quickBooksCountryCode, global::b.a("", 61539), StringComparison.OrdinalIgnoreCase)) {
			payment.TxnTaxDetail = new TxnTaxDetail {
				TotalTax = order.OrderTax,
				TotalTaxSpecified = true
			};
		}

		if (_debugMode)
			await LogAsync($"Prepared payment payload (preview): {ToJson(payment, false)}");

		result.RequestJson = ToJson(payment, true);

		// 3) Create in QBO and save the payment id on the order
		try {
			var dataService = new DataService(serviceContext);
			var createdPayment = dataService.Add(payment);

			if (_debugMode)
				await LogAsync($"QuickBooks response payment payload: {ToJson(createdPayment, false)}");

			result.Id = createdPayment.Id;
			result.PaymentStatus = QuickBooksPaymentStatus.Created;
			result.ResponseJson = ToJson(createdPayment, true);

			await _genericAttributeService.SaveAttributeAsync(order, QuickBooksOnlineDefaults.InvoicePaymentIdAttribute, result.Id, order.StoreId);
		} catch (IdsException ex) {
			if (_debugMode)
				await LogAsync($"QuickBooks error: {ExceptionDetails(ex)}");

			SetErrorInfo(result, ex.Message, ExceptionDetails(ex));
		} catch (Exception ex) {
			if (_debugMode)
				await LogAsync($"Unexpected error: {ex.Message}");

			SetErrorInfo(result, ex.Message, ex.ToString());
		}

		return result;
	}

	#endregion

}
