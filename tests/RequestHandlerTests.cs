/*
 * Tests the static request builders of RequestHandler directly, with no terminal, by checking the
 * element names and values of the XML they return. Names flattens a root's child names into one
 * comma list, so a single assertion checks both presence and order. The tests expect MANUAL_ENTRY
 * whenever either the request's ManualEntry or the builder's second argument is true.
 */
using System.Xml;
using System.Xml.Linq;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Plugin.Verifone.Point.Standard.COM;
using Xunit;

namespace MelveDex.Plugin.Verifone.Point.Standard.Tests
{
    public class RequestHandlerTests
    {
        /// <summary>
        /// The total is fixed at 12.5, which is why expected amounts read "12.50". Cashback and tip
        /// default to zero.
        /// </summary>
        static PurchaseRequest Purchase(TenderType tender, decimal cashback = 0, decimal tip = 0, string token = null, bool manual = false, bool force = false)
        {
            return new PurchaseRequest
            {
                TenderType = tender,
                AmountBreakdown = new AmountBreakdown { TotalAmount = 12.5m, CashbackAmount = cashback, TipAmount = tip },
                Token = token,
                ManualEntry = manual,
                ForceFlag = force
            };
        }

        static string Names(XDocument document)
        {
            return string.Join(",", document.Root.Elements().Select(e => e.Name.LocalName));
        }

        [Fact]
        public void PurchaseAddsOptionalElementsOnlyWhenAskedAndPaymentTypeLast()
        {
            // Cashback -1, tip 0 and the empty token must all leave their elements out, so only
            // positive amounts and non-empty tokens are expected on the wire.
            Assert.Equal("FUNCTION_TYPE,COMMAND,TRANS_AMOUNT,PAYMENT_TYPE",
                Names(RequestHandler.CreatePurchaseRequest(Purchase(TenderType.Credit, -1, 0, ""), false)));

            XDocument full = RequestHandler.CreatePurchaseRequest(Purchase(TenderType.Debit, 2, 0.5m, "T1", force: true), true);
            // Expected order: amounts, then MANUAL_ENTRY, FORCE_FLAG and CARD_TOKEN, with
            // PAYMENT_TYPE always last.
            Assert.Equal("FUNCTION_TYPE,COMMAND,TRANS_AMOUNT,CASHBACK_AMNT,TIP_AMOUNT,MANUAL_ENTRY,FORCE_FLAG,CARD_TOKEN,PAYMENT_TYPE", Names(full));
            // Amounts use two decimals: 2 becomes "2.00" and 0.5 becomes "0.50".
            Assert.Equal("2.00", full.Root.Element("CASHBACK_AMNT").Value);
            Assert.Equal("0.50", full.Root.Element("TIP_AMOUNT").Value);
            Assert.Equal("DEBIT", full.Root.Element("PAYMENT_TYPE").Value);
            Assert.NotNull(RequestHandler.CreatePurchaseRequest(Purchase(TenderType.Credit, manual: true), false).Root.Element("MANUAL_ENTRY"));

            XElement ebt = RequestHandler.CreatePurchaseRequest(Purchase(TenderType.EBT), false).Root;
            // Both EBT tenders send PAYMENT_TYPE EBT and are told apart by EBT_TYPE. Each copies
            // the total into its own eligible-amount element, and FSA copies it into
            // AMOUNT_HEALTHCARE.
            Assert.Equal(("12.50", "FOOD_STAMP", "EBT"), (ebt.Element("EBTSNAP_ELIGIBLE").Value, ebt.Element("EBT_TYPE").Value, ebt.Element("PAYMENT_TYPE").Value));
            XElement cash = RequestHandler.CreatePurchaseRequest(Purchase(TenderType.EBTCash), false).Root;
            Assert.Equal(("12.50", "CASH_BENEFITS", "EBT"), (cash.Element("EBTCASH_ELIGIBLE").Value, cash.Element("EBT_TYPE").Value, cash.Element("PAYMENT_TYPE").Value));
            XElement fsa = RequestHandler.CreatePurchaseRequest(Purchase(TenderType.FSA), false).Root;
            Assert.Equal(("12.50", "FSA"), (fsa.Element("AMOUNT_HEALTHCARE").Value, fsa.Element("PAYMENT_TYPE").Value));
        }

        [Fact]
        public void PreAuthAuthorisesPurchasesAndFinalisesWithTheOriginalId()
        {
            // A PurchaseRequest given to CreatePreAuthRequest becomes AUTH and keeps the card
            // token.
            XDocument auth = RequestHandler.CreatePreAuthRequest(Purchase(TenderType.Gift, token: "T1"), false);
            Assert.Equal("AUTH", auth.Root.Element("COMMAND").Value);
            Assert.Equal("T1", auth.Root.Element("CARD_TOKEN").Value);

            var finalize = new FinalizePreAuthRequest
            {
                TenderType = TenderType.Debit,
                AmountBreakdown = new AmountBreakdown { TotalAmount = 12.5m },
                OriginalIds = new OriginalIds { EFTTransactionId = "77" }
            };
            // A FinalizePreAuthRequest becomes CAPTURE with the original id as CTROUTD. The exact
            // serialised XML is compared, so element order matters.
            Assert.Equal("<TRANSACTION><FUNCTION_TYPE>PAYMENT</FUNCTION_TYPE><COMMAND>CAPTURE</COMMAND><TRANS_AMOUNT>12.50</TRANS_AMOUNT><CTROUTD>77</CTROUTD><PAYMENT_TYPE>DEBIT</PAYMENT_TYPE></TRANSACTION>",
                RequestHandler.CreatePreAuthRequest(finalize, false).ToString(SaveOptions.DisableFormatting));

            // An empty original id must throw EFTArgumentException naming TransactionId.
            finalize.OriginalIds.EFTTransactionId = "";
            Assert.Equal(ParamName.TransactionId, Assert.Throws<EFTArgumentException>(() => RequestHandler.CreatePreAuthRequest(finalize, false)).ParamName);
        }

        [Fact]
        public void RefundSendsTheOriginalIdOnlyForFsaAndNoTokenForGift()
        {
            RefundRequest Refund(TenderType tender) => new RefundRequest
            {
                TenderType = tender,
                AmountBreakdown = new AmountBreakdown { TotalAmount = 3 },
                Token = "T1",
                OriginalIds = new OriginalIds { EFTTransactionId = "9" }
            };

            // Only FSA refunds carry CTROUTD (after AMOUNT_HEALTHCARE); credit drops it although
            // an id is set. Gift drops CARD_TOKEN even with a token set.
            Assert.Equal("FUNCTION_TYPE,COMMAND,TRANS_AMOUNT,AMOUNT_HEALTHCARE,CTROUTD,CARD_TOKEN,PAYMENT_TYPE", Names(RequestHandler.CreateRefundRequest(Refund(TenderType.FSA), false)));
            Assert.Equal("FUNCTION_TYPE,COMMAND,TRANS_AMOUNT,CARD_TOKEN,PAYMENT_TYPE", Names(RequestHandler.CreateRefundRequest(Refund(TenderType.Credit), false)));
            Assert.Equal("FUNCTION_TYPE,COMMAND,TRANS_AMOUNT,MANUAL_ENTRY,PAYMENT_TYPE", Names(RequestHandler.CreateRefundRequest(Refund(TenderType.Gift), true)));
        }

        [Fact]
        public void VoidWithoutIdsSendsAnEmptyCtroutd()
        {
            // With OriginalIds null, CTROUTD is still sent, empty.
            XElement request = RequestHandler.CreateVoidRequest(new VoidRequest { TenderType = TenderType.Gift }).Root;
            Assert.Equal("", request.Element("CTROUTD").Value);
            Assert.Equal("GIFT", request.Element("PAYMENT_TYPE").Value);
        }

        [Fact]
        public void ReportChoosesItsCommandAndSplitsDetailFields()
        {
            // In "A:1,B=2,,C", a pair splits on ':' or '=', the empty entry is skipped, and C,
            // having no value, gets an empty element.
            XElement summary = RequestHandler.CreateReportRequest(ReceiptType.DaySummary, 7, "A:1,B=2,,C").Root;
            Assert.Equal("DAYSUMMARY", summary.Element("COMMAND").Value);
            Assert.Equal("PRESETTLEMENT", RequestHandler.CreateReportRequest(ReceiptType.Transaction, 1, null).Root.Element("COMMAND").Value);

            XElement search = summary.Element("SEARCHFIELDS");
            // The search runs from the given number of days back (7 here) to tomorrow, both
            // formatted yyyy.MM.dd.
            Assert.Equal(DateTime.Now.AddDays(-7).ToString("yyyy.MM.dd"), search.Element("START_TRANS_DATE").Value);
            Assert.Equal(DateTime.Now.AddDays(1).ToString("yyyy.MM.dd"), search.Element("END_TRANS_DATE").Value);
            Assert.Equal("START_TRANS_DATE,END_TRANS_DATE,A,B,C", string.Join(",", search.Elements().Select(e => e.Name.LocalName)));
            Assert.Equal(("1", "2", ""), (search.Element("A").Value, search.Element("B").Value, search.Element("C").Value));

            foreach (string details in new[] { "A B", "A,B", "A;B", "A|B" })
            {
                // Space, comma, semicolon and pipe each separate entries. Skip(2) passes over the
                // two date elements.
                Assert.Equal("A,B", string.Join(",", RequestHandler.CreateReportRequest(ReceiptType.DaySummary, 1, details).Root.Element("SEARCHFIELDS").Elements().Skip(2).Select(e => e.Name.LocalName)));
            }
            XElement spaceFirst = RequestHandler.CreateReportRequest(ReceiptType.DaySummary, 1, "A:1,B C").Root.Element("SEARCHFIELDS");
            // When a space occurs it alone separates entries, even with commas present: "A:1,B C"
            // splits into "A:1,B" and "C", so A's value is "1,B".
            Assert.Equal(("1,B", ""), (spaceFirst.Element("A").Value, spaceFirst.Element("C").Value));
            // Field names become XML element names, so a name starting with a digit, "1A", must
            // throw XmlException.
            Assert.Throws<XmlException>(() => RequestHandler.CreateReportRequest(ReceiptType.DaySummary, 1, "1A"));
        }
    }
}
