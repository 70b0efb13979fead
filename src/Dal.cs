/*
 * Sends XML requests to the terminal over TCP and returns the parsed reply. Plain requests go
 * straight to SendAsync. Encrypted ones are wrapped in a TRANSACTION envelope holding the MAC
 * label and the AES cipher text, then unwrapped if the reply carries ENCRYPTED_DATA. The main-port
 * client lives in a field across calls until ForceDisconnectMainPort clears it, and the next
 * main-port request then reconnects.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MelveDex.Plugin.Verifone.Point.Standard
{
    /// <summary>
    /// Talks to the terminal over TCP. The main port keeps one connection open between requests,
    /// so that a session's START and FINISH travel on the same socket; the secondary port takes a
    /// new connection for each request.
    /// </summary>
    internal class Dal : IDal
    {
        const string responseEnd = "</RESPONSE>";

        private readonly string address;
        private readonly int mainPort;
        private readonly int secondaryPort;
        /// <summary>
        /// Null before the first main-port request and after ForceDisconnectMainPort.
        /// </summary>
        private TcpClient mainClient;

        public Dal(string address, int mainPort, int secondaryPort)
        {
            this.address = address;
            this.mainPort = mainPort;
            this.secondaryPort = secondaryPort;
        }

        public void ForceDisconnectMainPort()
        {
            // Clearing the field makes the next main-port request open a fresh connection.
            mainClient?.Dispose();
            mainClient = null;
        }

        public async Task<XDocument> ProcessRequestAsync(XDocument request, bool useSecondaryPort)
        {
            if (useSecondaryPort)
            {
                // The secondary connection is disposed as soon as its single reply is read.
                using (TcpClient client = new TcpClient())
                {
                    await client.ConnectAsync(address, secondaryPort);
                    return await SendAsync(client.GetStream(), request);
                }
            }
            if (mainClient == null)
            {
                mainClient = new TcpClient();
                await mainClient.ConnectAsync(address, mainPort);
            }
            return await SendAsync(mainClient.GetStream(), request);
        }

        public async Task<XDocument> ProcessRequestEncryptedAsync(XDocument request, bool useSecondaryPort, ICryptoService cryptoService, string macLabel, string symmetricKey)
        {
            // The whole request is serialised without formatting and encrypted; only the MAC_LABEL
            // element travels in clear.
            XDocument envelope = new XDocument(
                new XElement("TRANSACTION",
                    new XElement("MAC_LABEL", macLabel),
                    new XElement("ENCRYPTED_DATA", cryptoService.EncryptSymmetric(symmetricKey, request.Root.ToString(SaveOptions.DisableFormatting)))));

            XDocument response = await ProcessRequestAsync(envelope, useSecondaryPort);
            XElement encryptedData = response.Root.Element("ENCRYPTED_DATA");
            // The terminal answers an unknown label in clear.
            return encryptedData == null ? response : XDocument.Parse(cryptoService.DecryptSymmetric(symmetricKey, encryptedData.Value));
        }

        /// <summary>
        /// The request is written once, then bytes are read until "&lt;/RESPONSE&gt;" appears.
        /// </summary>
        private static async Task<XDocument> SendAsync(NetworkStream stream, XDocument request)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(request.Root.ToString(SaveOptions.DisableFormatting));
            await stream.WriteAsync(bytes, 0, bytes.Length);

            MemoryStream received = new MemoryStream();
            byte[] buffer = new byte[4096];
            while (true)
            {
                int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    throw new IOException("The terminal closed the connection before the end of its response");
                }
                received.Write(buffer, 0, read);
                // Re-decodes every byte received so far on each read. A UTF-8 character split
                // between two reads is therefore decoded correctly once its second part arrives.
                string text = Encoding.UTF8.GetString(received.ToArray());
                int end = text.IndexOf(responseEnd);
                if (end >= 0)
                {
                    // Anything after the end tag is dropped. For example,
                    // "<RESPONSE>…</RESPONSE>x" parses as the text up to and including
                    // "</RESPONSE>".
                    return XDocument.Parse(text.Substring(0, end + responseEnd.Length));
                }
            }
        }
    }
}
