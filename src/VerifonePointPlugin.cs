/*
 * Turns each host call into an XML request for a Verifone Point terminal, signs it with the stored
 * pairing and sends it through the data access layer, returning the terminal's reply. PairAsync
 * has to run first, because it fills verifonePoint with the label, key and zeroed counter that
 * every later SendAsync reads and advances. Payments are wrapped between session START and FINISH
 * messages. Cancel and status go to the secondary port. When encryption is on, the same shared key
 * is also handed to the encrypted send path.
 */
using System.Threading.Tasks;
using System.Xml.Linq;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Plugin.Verifone.Point.Standard.COM;

namespace MelveDex.Plugin.Verifone.Point.Standard
{
    /// <summary>
    /// The class the host creates and calls. Each method builds its request with RequestHandler,
    /// signs it with the pairing's MAC label, counter and MAC, and returns the terminal's response.
    /// PAYMENT requests run inside a session on the main port.
    /// </summary>
    public class VerifonePointPlugin
    {
        private readonly IVerifonePoint verifonePoint;
        private readonly ICryptoService cryptoService = new CryptoService();
        private readonly IDal dal;
        private readonly StatusData statusData = new StatusData();
        /// <summary>
        /// Passed to the purchase, pre-auth and refund builders but not to the void builder.
        /// </summary>
        private readonly bool forceMKE;
        private readonly bool encryption;

        public VerifonePointPlugin(string id, string address, int mainPort, int secondaryPort, bool forceMKE, bool encryption)
        {
            verifonePoint = new VerifonePoint(id);
            dal = new Dal(address, mainPort, secondaryPort);
            this.forceMKE = forceMKE;
            this.encryption = encryption;
        }

        /// <summary>
        /// Registers with the terminal and stores the label and the shared key it returns; the
        /// terminal starts the new label's counter at 0.
        /// </summary>
        public async Task<XDocument> PairAsync(string entryCode)
        {
            verifonePoint.EntryCode = entryCode;
            // Goes straight to dal on the main port without the label, counter and MAC that
            // SendAsync adds, since none exist before pairing.
            XDocument response = await dal.ProcessRequestAsync(
                RequestHandler.CreateRegisterRequest(entryCode, cryptoService.GenerateKeysAndReturnPublicKey(), encryption), false);

            XElement macLabel = response.Root.Element(XDocumentElements.MAC_LABEL.ToString());
            // A reply without MAC_LABEL leaves the stored pairing untouched, and that reply is
            // still returned to the caller.
            if (macLabel != null)
            {
                verifonePoint.MacLabel = macLabel.Value;
                // The key element's name follows the encryption flag. The same cryptoService that
                // produced the public key above decrypts it, so that instance must not be replaced
                // between the two calls.
                verifonePoint.MAC = cryptoService.DecryptAsymmetric(response.Root.Element(encryption ? "TERMINAL_KEY" : "MAC_KEY").Value);
                verifonePoint.MacCounter = 0;
            }
            return response;
        }

        public Task<XDocument> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            return PaymentAsync(RequestHandler.CreatePurchaseRequest(purchaseRequest, forceMKE));
        }

        public Task<XDocument> PreAuthAsync(BaseRequest request)
        {
            return PaymentAsync(RequestHandler.CreatePreAuthRequest(request, forceMKE));
        }

        public Task<XDocument> RefundAsync(RefundRequest refundRequest)
        {
            return PaymentAsync(RequestHandler.CreateRefundRequest(refundRequest, forceMKE));
        }

        public Task<XDocument> VoidAsync(VoidRequest voidRequest)
        {
            return PaymentAsync(RequestHandler.CreateVoidRequest(voidRequest));
        }

        public Task<XDocument> CancelAsync()
        {
            // Sent on the secondary port and outside any session.
            return SendAsync(RequestHandler.CreateCancelRequest(), true);
        }

        /// <summary>
        /// Returns the text of the terminal's status code, or the code itself where StatusData has
        /// no entry for it.
        /// </summary>
        public async Task<string> StatusAsync()
        {
            XDocument response = await SendAsync(RequestHandler.CreateStatusRequest(), true);
            // The explicit string cast yields null instead of throwing when SECONDARY_DATA is
            // absent.
            string code = (string)response.Root.Element("SECONDARY_DATA");
            // Find returns a default pair when nothing matches; its Value is null, so ?? falls
            // back to the raw code.
            return statusData.SecondaryData.Find(entry => entry.Key.ToString() == code).Value ?? code;
        }

        public Task<XDocument> SignatureAsync(string displayText)
        {
            return SendAsync(RequestHandler.CreateSignatureRequest(displayText), false);
        }

        public Task<XDocument> LastTransactionAsync()
        {
            return SendAsync(RequestHandler.CreateLastTransactionRequest(), false);
        }

        public Task<XDocument> GetCardDataAsync(Notification notification)
        {
            return SendAsync(RequestHandler.CreateGetCardDataRequest(notification), false);
        }

        public Task<XDocument> ReportAsync(ReceiptType receiptType, int numberOfDays, string reportDetails)
        {
            return SendAsync(RequestHandler.CreateReportRequest(receiptType, numberOfDays, reportDetails), false);
        }

        public void Disconnect()
        {
            // Only the main port is forced closed.
            dal.ForceDisconnectMainPort();
        }

        /// <summary>
        /// The request is built before this is called, so a builder's exception sends nothing.
        /// </summary>
        private async Task<XDocument> PaymentAsync(XDocument request)
        {
            // START, the payment and FINISH each take their own counter value, so one payment uses
            // three successive counters. The START and FINISH replies are discarded.
            await SendAsync(RequestHandler.CreateSessionRequest(CommandTypes.START), false);
            XDocument response = await SendAsync(request, false);
            // Sent only if the payment request completed without throwing; otherwise the session
            // is left open.
            await SendAsync(RequestHandler.CreateSessionRequest(CommandTypes.FINISH), false);
            return response;
        }

        private Task<XDocument> SendAsync(XDocument request, bool useSecondaryPort)
        {
            // The counter is taken before sending and is never given back, so a failed send still
            // uses it up.
            string counter = verifonePoint.IncrAndReturnCounter().ToString();
            // Appended after the builder's content. The MAC is computed from the counter string,
            // not from the request body.
            request.Root.Add(
                new XElement(XDocumentElements.MAC_LABEL.ToString(), verifonePoint.MacLabel),
                new XElement(XDocumentElements.COUNTER.ToString(), counter),
                new XElement(XDocumentElements.MAC.ToString(), verifonePoint.CalculateMacOfCounterReturnBase64String(counter)));

            return encryption
                ? dal.ProcessRequestEncryptedAsync(request, useSecondaryPort, cryptoService, verifonePoint.MacLabel, verifonePoint.MAC)
                : dal.ProcessRequestAsync(request, useSecondaryPort);
        }
    }
}
