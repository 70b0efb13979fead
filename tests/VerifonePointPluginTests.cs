using System.Xml.Linq;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using StandInTerminal;
using Xunit;

namespace MelveDex.Plugin.Verifone.Point.Standard.Tests
{
    public class TerminalFixture
    {
        /// <summary>
        /// Port 0 lets the operating system choose free ports; MainPort and SecondaryPort read the
        /// real ones back after Start.
        /// </summary>
        public Terminal Terminal { get; } = new Terminal(0, 0);

        public TerminalFixture()
        {
            Terminal.Start();
        }
    }

    public class VerifonePointPluginTests : IClassFixture<TerminalFixture>
    {
        readonly Terminal terminal;

        public VerifonePointPluginTests(TerminalFixture fixture)
        {
            terminal = fixture.Terminal;
        }

        VerifonePointPlugin Plugin(string id, bool encryption = false)
        {
            return new VerifonePointPlugin(id, "127.0.0.1", terminal.MainPort, terminal.SecondaryPort, false, encryption);
        }

        async Task<VerifonePointPlugin> PairedAsync(bool encryption = false)
        {
            VerifonePointPlugin plugin = Plugin(Guid.NewGuid().ToString("N"), encryption);
            XDocument response = await plugin.PairAsync("1234");
            Assert.Equal("Registered", (string)response.Root.Element("RESPONSE_TEXT"));
            return plugin;
        }

        static void Succeeded(XDocument response, string result = "OK")
        {
            Assert.Equal(("SUCCESS", result), ((string)response.Root.Element("TERMINATION_STATUS"), (string)response.Root.Element("RESULT")));
        }

        static AmountBreakdown Amount(decimal total)
        {
            return new AmountBreakdown { TotalAmount = total };
        }

        [Fact]
        public async Task PairingStoresTheLabelAndTheKey()
        {
            string id = Guid.NewGuid().ToString("N");
            XDocument response = await Plugin(id).PairAsync("1234");

            var point = new VerifonePoint(id);
            Assert.Equal(((string)response.Root.Element("MAC_LABEL"), "1234", 0), (point.MacLabel, point.EntryCode, point.MacCounter));
            Assert.Equal(16, Convert.FromBase64String(point.MAC).Length);
        }

        [Fact]
        public async Task PurchaseIsApprovedInsideASession()
        {
            XDocument response = await (await PairedAsync()).PurchaseAsync(new PurchaseRequest { TenderType = TenderType.Debit, AmountBreakdown = Amount(12.5m) });
            Succeeded(response, "APPROVED");
            Assert.Equal(("CAPTURE", "12.50", "DEBIT"), ((string)response.Root.Element("COMMAND"), (string)response.Root.Element("TRANS_AMOUNT"), (string)response.Root.Element("PAYMENT_TYPE")));
        }

        [Fact]
        public async Task PreAuthAndItsFinalisationAreApproved()
        {
            VerifonePointPlugin plugin = await PairedAsync();
            XDocument auth = await plugin.PreAuthAsync(new PurchaseRequest { AmountBreakdown = Amount(20) });
            Succeeded(auth, "APPROVED");
            Assert.Equal("AUTH", (string)auth.Root.Element("COMMAND"));

            Succeeded(await plugin.PreAuthAsync(new FinalizePreAuthRequest { AmountBreakdown = Amount(18), OriginalIds = new OriginalIds { EFTTransactionId = (string)auth.Root.Element("CTROUTD") } }), "APPROVED");
        }

        [Fact]
        public async Task RefundIsApproved()
        {
            Succeeded(await (await PairedAsync()).RefundAsync(new RefundRequest { AmountBreakdown = Amount(5) }), "APPROVED");
        }

        [Fact]
        public async Task VoidIsApproved()
        {
            Succeeded(await (await PairedAsync()).VoidAsync(new VoidRequest { OriginalIds = new OriginalIds { EFTTransactionId = "1001" } }), "APPROVED");
        }

        [Fact]
        public async Task CancelIsAnsweredOnTheSecondaryPort()
        {
            XDocument response = await (await PairedAsync()).CancelAsync();
            Succeeded(response);
            Assert.Equal("SUCCESS", (string)response.Root.Element("RESPONSE_TEXT"));
        }

        [Fact]
        public async Task StatusReturnsTheTextOfTheCode()
        {
            // StatusAsync returns text rather than the XML reply.
            Assert.Equal("TRANSACTION COMPLETED", await (await PairedAsync()).StatusAsync());
        }

        [Fact]
        public async Task SignatureIsAnswered()
        {
            Succeeded(await (await PairedAsync()).SignatureAsync("Sign here"));
        }

        [Fact]
        public async Task LastTransactionIsAnswered()
        {
            Succeeded(await (await PairedAsync()).LastTransactionAsync());
        }

        [Fact]
        public async Task CardDataIsAnswered()
        {
            Succeeded(await (await PairedAsync()).GetCardDataAsync(new Notification { DisplayText = "Insert card", EntryMethod = EntryMethod.Insert }));
        }

        [Fact]
        public async Task ReportIsAnsweredAndABuilderExceptionSendsNothing()
        {
            string id = Guid.NewGuid().ToString("N");
            VerifonePointPlugin plugin = Plugin(id);
            await plugin.PairAsync("1234");
            Succeeded(await plugin.ReportAsync(ReceiptType.DaySummary, 7, "A:1,B=2"));

            await Assert.ThrowsAsync<System.Xml.XmlException>(() => plugin.ReportAsync(ReceiptType.DaySummary, 7, "1A"));
            await Assert.ThrowsAsync<EFTArgumentException>(() => plugin.PreAuthAsync(new FinalizePreAuthRequest { AmountBreakdown = Amount(1), OriginalIds = new OriginalIds() }));
            // One report used counter 1. The two calls whose builders throw must leave it at 1, so
            // they fail before a counter is spent or anything is sent.
            Assert.Equal(1, new VerifonePoint(id).MacCounter);
        }

        [Fact]
        public async Task ARequestAfterDisconnectReconnects()
        {
            VerifonePointPlugin plugin = await PairedAsync();
            plugin.Disconnect();
            Succeeded(await plugin.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(1) }), "APPROVED");
        }

        [Fact]
        public async Task PairingAndPurchaseWorkWithEncryption()
        {
            VerifonePointPlugin plugin = await PairedAsync(true);
            Succeeded(await plugin.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(2) }), "APPROVED");
        }

        [Fact]
        public async Task ARequestFromAnUnpairedPluginIsRefused()
        {
            XDocument response = await Plugin(Guid.NewGuid().ToString("N")).SignatureAsync("Sign here");
            Assert.Equal(("40007", "FAILURE"), ((string)response.Root.Element("RESULT_CODE"), (string)response.Root.Element("TERMINATION_STATUS")));
        }
    }
}
