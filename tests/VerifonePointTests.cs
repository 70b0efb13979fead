/*
 * Checks that VerifonePoint instances sharing an id see the same pairing values and counter, and
 * that a counter's MAC is the Base64 HMAC-SHA256 of its text, keyed by the decoded MAC property.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace MelveDex.Plugin.Verifone.Point.Standard.Tests
{
    public class VerifonePointTests
    {
        [Fact]
        public void PairingValuesAndTheCounterPersistAcrossInstancesWithTheSameId()
        {
            // A fresh random id gives an unused state, so the first increment is expected to
            // return 1.
            string id = Guid.NewGuid().ToString("N");
            var first = new VerifonePoint(id);
            first.EntryCode = "1234";
            first.MacLabel = "P_AB";
            first.MAC = Convert.ToBase64String(new byte[16]);

            Assert.Equal(1, first.IncrAndReturnCounter());
            Assert.Equal(2, first.IncrAndReturnCounter());

            // A second instance with the same id sees the stored values and continues the count at
            // 3.
            var second = new VerifonePoint(id);
            Assert.Equal(("1234", "P_AB", first.MAC), (second.EntryCode, second.MacLabel, second.MAC));
            Assert.Equal(3, second.IncrAndReturnCounter());
            // An id never paired yields an empty MacLabel.
            Assert.Equal("", new VerifonePoint(Guid.NewGuid().ToString("N")).MacLabel);
        }

        [Fact]
        public void MacOfACounterIsTheBase64HmacSha256OfItsText()
        {
            byte[] key = Encoding.UTF8.GetBytes("0123456789abcdef");
            // The MAC property holds the HMAC key Base64-encoded.
            var point = new VerifonePoint(Guid.NewGuid().ToString("N")) { MAC = Convert.ToBase64String(key) };

            Assert.Equal(Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes("5"))), point.CalculateMacOfCounterReturnBase64String("5"));
            // The counter text is hashed as given, so "05" and "5" give different MACs.
            Assert.NotEqual(point.CalculateMacOfCounterReturnBase64String("5"), point.CalculateMacOfCounterReturnBase64String("05"));
        }
    }
}
