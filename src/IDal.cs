/*
 * Declares an asynchronous XDocument request-and-response contract with plain and encrypted
 * variants, each picking the secondary port by a flag.
 */
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MelveDex.Plugin.Verifone.Point.Standard
{
    internal interface IDal
    {
        void ForceDisconnectMainPort();

        Task<XDocument> ProcessRequestAsync(XDocument request, bool useSecondaryPort);
        Task<XDocument> ProcessRequestEncryptedAsync(XDocument request, bool useSecondaryPort, ICryptoService cryptoService, string macLabel, string symmetricKey);
    }
}
