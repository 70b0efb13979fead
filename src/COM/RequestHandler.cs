/*
 * Builds the XML request documents for the payment device. Each public static method returns an
 * XDocument whose TRANSACTION root holds a FUNCTION_TYPE and COMMAND pair, followed by elements
 * specific to that command. The payment builders share one amount format and two private mappings,
 * one for tender type and one for card entry method; static methods reach these mappings through a
 * single shared instance. The pre-auth builder reuses the purchase builder and then edits its
 * output, so it depends on the order of elements the purchase builder appends. Report requests
 * turn a free-form detail string into extra search elements.
 */
namespace MelveDex.Plugin.Verifone.Point.Standard.COM
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Xml.Linq;
	using Domain;
	using Domain.EFT;
	using Plugin;

	/// <summary>
	/// Holds only static builders plus two private instance helpers; it has no fields that carry
	/// state between calls.
	/// </summary>
	class RequestHandler
	{
		/// <summary>
		/// The one instance that the static builders use to call GetTenderString, GetInputMethod
		/// and GetReportResponseFieldList.
		/// </summary>
		static readonly RequestHandler requestHandler = new RequestHandler();

		/// <summary>
		/// Renders amounts with at least one integer digit and exactly two decimals, for example 5
		/// becomes "5.00" and 0.5 becomes "0.50"; callers pair it with InvariantCulture so the
		/// separator is always a period.
		/// </summary>
		const string decimalFormatSpecifier = "#0.00";

		/// <summary>
		/// Appends children in a fixed order and always puts PAYMENT_TYPE last, which
		/// CreatePreAuthRequest relies on when it removes and re-adds that element.
		/// </summary>
		public static XDocument CreatePurchaseRequest(PurchaseRequest purchaseRequest, bool forceMKE)
		{
			XDocument purchase = new XDocument(
				new XElement("TRANSACTION",
					new XElement("FUNCTION_TYPE", FunctionTypes.PAYMENT.ToString()),
					new XElement("COMMAND", CommandTypes.CAPTURE.ToString())));

			purchase.Element("TRANSACTION").Add(
				new XElement("TRANS_AMOUNT", purchaseRequest.AmountBreakdown.TotalAmount
					.ToString(decimalFormatSpecifier, System.Globalization.CultureInfo.InvariantCulture)));

			// Cashback and tip elements appear only for amounts above zero, so a zero or negative
			// value leaves them out entirely.
			if (purchaseRequest.AmountBreakdown.CashbackAmount > 0)
			{
				purchase.Element("TRANSACTION").Add(
					new XElement("CASHBACK_AMNT", purchaseRequest.AmountBreakdown.CashbackAmount
						.ToString(decimalFormatSpecifier, System.Globalization.CultureInfo.InvariantCulture)));
			}

			if (purchaseRequest.AmountBreakdown.TipAmount > 0)
			{
				purchase.Element("TRANSACTION").Add(
					new XElement("TIP_AMOUNT", purchaseRequest.AmountBreakdown.TipAmount
						.ToString(decimalFormatSpecifier, System.Globalization.CultureInfo.InvariantCulture)));
			}

			// forceMKE turns on manual entry even when the request itself does not ask for it.
			if (purchaseRequest.ManualEntry || forceMKE)
			{
				purchase.Element("TRANSACTION").Add(new XElement("MANUAL_ENTRY", "TRUE"));
			}

			if (purchaseRequest.ForceFlag)
			{
				purchase.Element("TRANSACTION").Add(new XElement("FORCE_FLAG", "TRUE"));
			}

			// For EBT, EBT cash and FSA, the eligible or healthcare amount is the whole total; for
			// example, a 12.30 EBT purchase sends both TRANS_AMOUNT and EBTSNAP_ELIGIBLE as
			// "12.30".
			if (purchaseRequest.TenderType.Equals(TenderType.EBT))
			{
				purchase.Element("TRANSACTION").Add(new XElement("EBTSNAP_ELIGIBLE", purchaseRequest.AmountBreakdown.TotalAmount
					.ToString(decimalFormatSpecifier, System.Globalization.CultureInfo.InvariantCulture)));

				purchase.Element("TRANSACTION").Add(new XElement("EBT_TYPE", "FOOD_STAMP"));
			}
			else if (purchaseRequest.TenderType.Equals(TenderType.EBTCash))
			{
				purchase.Element("TRANSACTION").Add(new XElement("EBTCASH_ELIGIBLE", purchaseRequest.AmountBreakdown.TotalAmount
					.ToString(decimalFormatSpecifier, System.Globalization.CultureInfo.InvariantCulture)));

				purchase.Element("TRANSACTION").Add(new XElement("EBT_TYPE", "CASH_BENEFITS"));
			}
			else if (purchaseRequest.TenderType.Equals(TenderType.FSA))
			{
				purchase.Element("TRANSACTION").Add(new XElement("AMOUNT_HEALTHCARE", purchaseRequest.AmountBreakdown.TotalAmount
					.ToString(decimalFormatSpecifier, System.Globalization.CultureInfo.InvariantCulture)));
			}
			// A null or empty token adds no CARD_TOKEN element.
			if (!String.IsNullOrEmpty(purchaseRequest.Token))
			{
				purchase.Element("TRANSACTION").Add(new XElement("CARD_TOKEN", purchaseRequest.Token));
			}
			purchase.Element("TRANSACTION").Add(new XElement("PAYMENT_TYPE", requestHandler.GetTenderString(purchaseRequest.TenderType)));

			return purchase;
		}

		/// <summary>
		/// Sent in clear; with encryption on, REGISTER_ENCRYPTION carries the key alone.
		/// </summary>
		public static XDocument CreateRegisterRequest(string entryCode, string publicKey, bool encryption)
		{
			XDocument register = new XDocument(
				new XElement("TRANSACTION",
					new XElement("FUNCTION_TYPE", FunctionTypes.SECURITY.ToString()),
					new XElement("COMMAND", (encryption ? CommandTypes.REGISTER_ENCRYPTION : CommandTypes.REGISTER).ToString())));

			// When encryption is off, ENTRY_CODE comes before KEY.
			if (!encryption)
			{
				register.Element("TRANSACTION").Add(new XElement("ENTRY_CODE", entryCode));
			}
			register.Element("TRANSACTION").Add(new XElement("KEY", publicKey));

			return register;
		}

		/// <summary>
		/// START or FINISH of the session that PAYMENT requests run in.
		/// </summary>
		public static XDocument CreateSessionRequest(CommandTypes command)
		{
			return new XDocument(
				new XElement("TRANSACTION",
					new XElement("FUNCTION_TYPE", FunctionTypes.SESSION.ToString()),
					new XElement("COMMAND", command.ToString())));
		}

		/// <summary>
		/// Goes to the secondary port function rather than PAYMENT, as CreateCancelRequest also
		/// does.
		/// </summary>
		public static XDocument CreateStatusRequest()
		{
			return new XDocument(
				new XElement("TRANSACTION",
					new XElement("FUNCTION_TYPE", FunctionTypes.SECONDARYPORT.ToString()),
					new XElement("COMMAND", CommandTypes.STATUS.ToString())));
		}

		/// <summary>
		/// Handles two request kinds and returns null if the request is neither a PurchaseRequest
		/// nor a FinalizePreAuthRequest.
		/// </summary>
		public static XDocument CreatePreAuthRequest(BaseRequest request, bool forceMKE)
		{
			XDocument preAuthRequest = null;

			PurchaseRequest purchase = request as PurchaseRequest;
			if (purchase != null)
			{
				preAuthRequest = CreatePurchaseRequest(purchase, forceMKE);
				// The purchase document is reused as-is, and only CAPTURE is swapped for AUTH.
				preAuthRequest.Element("TRANSACTION").Element("COMMAND").Value = CommandTypes.AUTH.ToString();
			}
			else
			{
				FinalizePreAuthRequest finalizePreAuth = request as FinalizePreAuthRequest;
				if (finalizePreAuth != null)
				{
					// The temporary purchase copies just the amounts and the manual-entry flag, so
					// it builds the amount elements without needing a real purchase.
					PurchaseRequest mockPurchase = new PurchaseRequest();
					mockPurchase.AmountBreakdown = finalizePreAuth.AmountBreakdown;
					mockPurchase.ManualEntry = finalizePreAuth.ManualEntry;

					preAuthRequest = CreatePurchaseRequest(mockPurchase, forceMKE);
					// The request's own PAYMENT_TYPE is added after CTROUTD, so the mock's goes.
					preAuthRequest.Element("TRANSACTION").Element("PAYMENT_TYPE").Remove();

					// A missing OriginalIds object and an empty ID are both rejected, and the
					// error is logged before the exception is thrown.
					if (String.IsNullOrEmpty(finalizePreAuth.OriginalIds?.EFTTransactionId))
					{
						PluginLogger.Log(LoggingLevel.Error, "FinalizePreAuth is missing OriginalEFTTransactionId");
						throw new EFTArgumentException(EFTException.EFTErrorCode.FileIO, ParamName.TransactionId, "Request parameter invalid");
					}
					else
					{
						preAuthRequest.Element("TRANSACTION").Add(new XElement("CTROUTD", finalizePreAuth.OriginalIds.EFTTransactionId));
					}

					// Adding PAYMENT_TYPE again from the original request puts it after CTROUTD,
					// with the tender of the request rather than the mock's.
					preAuthRequest.Element("TRANSACTION").Add(new XElement("PAYMENT_TYPE", requestHandler.GetTenderString(request.TenderType)));
				}
			}

			return preAuthRequest;
		}

		/// <summary>
		/// Mirrors the purchase builder but uses CREDIT and sends no cashback or tip; only EBT and
		/// FSA add eligibility elements.
		/// </summary>
		public static XDocument CreateRefundRequest(RefundRequest refundRequest, bool forceMKE)
		{
			XDocument refund = new XDocument(
				new XElement("TRANSACTION",
					new XElement("FUNCTION_TYPE", FunctionTypes.PAYMENT.ToString()),
					new XElement("COMMAND", CommandTypes.CREDIT.ToString()),
					new XElement("TRANS_AMOUNT", refundRequest.AmountBreakdown.TotalAmount
						.ToString(decimalFormatSpecifier, System.Globalization.CultureInfo.InvariantCulture))));

			if (refundRequest.ManualEntry || forceMKE)
			{
				refund.Element("TRANSACTION").Add(new XElement("MANUAL_ENTRY", "TRUE"));
			}

			if (refundRequest.ForceFlag)
			{
				refund.Element("TRANSACTION").Add(new XElement("FORCE_FLAG", "TRUE"));
			}

			if (refundRequest.TenderType.Equals(TenderType.EBT))
			{
				refund.Element("TRANSACTION").Add(new XElement("EBTSNAP_ELIGIBLE", refundRequest.AmountBreakdown.TotalAmount
					.ToString(decimalFormatSpecifier, System.Globalization.CultureInfo.InvariantCulture))); 
				refund.Element("TRANSACTION").Add(new XElement("EBT_TYPE", "FOOD_STAMP"));
			}
			else if (refundRequest.TenderType.Equals(TenderType.FSA))
			{
				refund.Element("TRANSACTION").Add(new XElement("AMOUNT_HEALTHCARE", refundRequest.AmountBreakdown.TotalAmount
						.ToString(decimalFormatSpecifier, System.Globalization.CultureInfo.InvariantCulture)));
			}
			// CTROUTD is sent on a refund only for an FSA tender that has a non-empty original ID.
			if (!String.IsNullOrEmpty(refundRequest.OriginalIds?.EFTTransactionId))
			{
				if (refundRequest.TenderType.Equals(TenderType.FSA))
				{
					refund.Element("TRANSACTION").Add(new XElement("CTROUTD", refundRequest.OriginalIds?.EFTTransactionId));
				}
			}
			if (!String.IsNullOrEmpty(refundRequest.Token))
			{
				// A gift refund leaves out the token even when one is supplied.
				if (!refundRequest.TenderType.Equals(TenderType.Gift))
				{
					refund.Element("TRANSACTION").Add(new XElement("CARD_TOKEN", refundRequest.Token));
				}
			}
			refund.Element("TRANSACTION").Add(new XElement("PAYMENT_TYPE", requestHandler.GetTenderString(refundRequest.TenderType)));

			return refund;
		}

		/// <summary>
		/// If OriginalIds is null, the null-conditional yields null content, so CTROUTD is sent as
		/// an empty element.
		/// </summary>
		public static XDocument CreateVoidRequest(VoidRequest voidRequest)
		{
			return new XDocument(
				new XElement("TRANSACTION",
					new XElement("FUNCTION_TYPE", FunctionTypes.PAYMENT.ToString()),
					new XElement("COMMAND", CommandTypes.VOID.ToString()),
					new XElement("CTROUTD", voidRequest.OriginalIds?.EFTTransactionId),
					new XElement("PAYMENT_TYPE", requestHandler.GetTenderString(voidRequest.TenderType))));
		}

		public static XDocument CreateCancelRequest()
		{
			return new XDocument(
				new XElement("TRANSACTION",
					new XElement("FUNCTION_TYPE", FunctionTypes.SECONDARYPORT.ToString()),
					new XElement("COMMAND", CommandTypes.CANCEL.ToString())));
		}

		public static XDocument CreateSignatureRequest(string displayText)
		{
			return new XDocument(
				new XElement("TRANSACTION",
					new XElement("FUNCTION_TYPE", FunctionTypes.DEVICE.ToString()),
					new XElement("COMMAND", CommandTypes.SIGNATURE.ToString()),
					new XElement("DISPLAY_TEXT", displayText)));
		}

		/// <summary>
		/// Builds the same TRANSACTION, FUNCTION_TYPE and COMMAND shape with an XmlWriter instead
		/// of XElement constructors.
		/// </summary>
		public static XDocument CreateLastTransactionRequest()
		{
			XDocument lastTransaction = new XDocument();

			// The writer has to be disposed before the document is returned so that what it wrote
			// is committed into lastTransaction.
			using (XmlWriter writer = lastTransaction.CreateWriter())
			{
				writer.WriteStartDocument();

				writer.WriteStartElement("TRANSACTION");
				writer.WriteElementString("FUNCTION_TYPE", FunctionTypes.REPORT.ToString());
				writer.WriteElementString("COMMAND", CommandTypes.LAST_TRAN.ToString());
				writer.WriteEndElement();

				writer.WriteEndDocument();
			}
			return lastTransaction;
		}

		/// <summary>
		/// The three display lines map in order to the notification's text and its two detail
		/// texts.
		/// </summary>
		public static XDocument CreateGetCardDataRequest(Notification notification)
		{
			return new XDocument(
				new XElement("TRANSACTION",
					new XElement("FUNCTION_TYPE", FunctionTypes.DEVICE.ToString()),
					new XElement("COMMAND", CommandTypes.GET_CARD_DATA.ToString()),
					new XElement("DISPLAY_TEXT1", notification.DisplayText),
					new XElement("DISPLAY_TEXT2", notification.DisplayTextDetails1),
					new XElement("DISPLAY_TEXT3", notification.DisplayTextDetails2),
					new XElement("CARD_INPUT_METHOD", requestHandler.GetInputMethod(notification.EntryMethod))));
		}

		/// <summary>
		/// The search window runs from numberOfDays before now to one day after now, so today's
		/// transactions are included; with numberOfDays 0, the window spans today through tomorrow.
		/// </summary>
		public static XDocument CreateReportRequest(Domain.EFT.ReceiptType receiptType, int numberOfDays, string reportDetails)
		{
			XDocument report = new XDocument(
				new XElement("TRANSACTION",
					new XElement("FUNCTION_TYPE", FunctionTypes.REPORT.ToString()),
					new XElement("COMMAND",
					receiptType.Equals(ReceiptType.DaySummary) ? CommandTypes.DAYSUMMARY.ToString() : CommandTypes.PRESETTLEMENT.ToString()),
					new XElement("MAX_NUM_RECORDS_RETURNED", "8000"),
					new XElement("SEARCHFIELDS",
						new XElement("START_TRANS_DATE", DateTime.Now.AddDays(-numberOfDays).ToString("yyyy.MM.dd")),
						new XElement("END_TRANS_DATE", DateTime.Now.AddDays(1).ToString("yyyy.MM.dd"))),
					new XElement("RESPONSEFIELDS",
					new XElement("COMMAND"),
					new XElement("TRANS_AMOUNT"),
					new XElement("TROUTD"),
					new XElement("PAYMENT_TYPE"),
					new XElement("CTROUTD"),
					new XElement("CASHBACK_AMNT"),
					new XElement("TIP_AMOUNT"))));

			// Fields parsed from reportDetails are appended under SEARCHFIELDS, after the two date
			// elements.
			foreach (XElement e in requestHandler.GetReportResponseFieldList(reportDetails))
			{
				report.Element("TRANSACTION").Element("SEARCHFIELDS").Add(e);
			}
			return report;
		}

		/// <summary>
		/// Turns a free-form string into name/value elements, for example "A:1,B=2" becomes an
		/// element A with value 1 and an element B with value 2.
		/// </summary>
		List<XElement> GetReportResponseFieldList(string reportDetails)
		{
			List<string> FieldList = new List<string>();
			if (!String.IsNullOrEmpty(reportDetails))
			{
				// Only one separator kind is used, chosen by the first one present in this order:
				// space, comma, semicolon, pipe. For "A:1 B,C", the space wins and "B,C" stays a
				// single field.
				if (reportDetails.IndexOf(' ') >= 0)
				{
					FieldList.AddRange(reportDetails.Split(' '));
				}
				else if (reportDetails.IndexOf(',') >= 0)
				{
					FieldList.AddRange(reportDetails.Split(','));
				}
				else if (reportDetails.IndexOf(';') >= 0)
				{
					FieldList.AddRange(reportDetails.Split(';'));
				}
				else if (reportDetails.IndexOf('|') >= 0)
				{
					FieldList.AddRange(reportDetails.Split('|'));
				}
				else
				{
					FieldList.Add(reportDetails);
				}
			}
			List<XElement> ResponseFields = new List<XElement>();
			foreach (string field in FieldList)
			{
				// Empty pieces, such as those produced by two separators in a row, are skipped.
				if (!String.IsNullOrEmpty(field))
				{
					string[] fieldValue = new string[2];
					// The separator must follow at least one character; in "A:1:2" only "1"
					// becomes the value and the rest is dropped.
					if (field.IndexOf(':') > 0)
					{
						fieldValue = field.Split(':');
					}
					else if (field.IndexOf('=') > 0)
					{
						fieldValue = field.Split('=');
					}
					else
					{
						// A bare field name becomes an empty element.
						fieldValue = new string[] { field, string.Empty };
					}
					ResponseFields.Add(new XElement(fieldValue[0], fieldValue[1]));
				}
			}
			return ResponseFields;
		}

		string GetTenderString(TenderType tenderType)
		{
			switch (tenderType)
			{
				case TenderType.Debit:
					return "DEBIT";
				case TenderType.Gift:
					return "GIFT";
				// EBT and EBT cash share one PAYMENT_TYPE, and callers tell them apart through
				// EBT_TYPE.
				case TenderType.EBT:
				case TenderType.EBTCash:
					return "EBT";
				case TenderType.FSA:
					return "FSA";
				// Any tender not listed here, credit included, is sent as CREDIT.
				default:
					return "CREDIT";
			}
		}

		string GetInputMethod(EntryMethod entryMethod)
		{
			switch (entryMethod)
			{
				case EntryMethod.Insert:
					return "INSERT";
				case EntryMethod.Swipe:
					return "SWIPE";
				case EntryMethod.Tap:
					return "TAP";
				default:
					// With no specific entry method, all three are offered, joined by pipes.
					return "SWIPE|INSERT|TAP";
			}
		}
	}
}
