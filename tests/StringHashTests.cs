/*
 * Pins HashHex to one known digest, so any change of encoding, hash or letter case fails.
 */
using Xunit;

namespace TaskCanvas.Tests
{
    public class StringHashTests
    {
        [Fact]
        public void HashHexIsUppercaseSha256OfUtf16LittleEndianBytes()
        {
            // sha256sum over "TaskCanvas" encoded as UTF-16LE.
            Assert.Equal("398A054B281E6D772538FBA0A53FB2BD08B2C0F9C073235646A2CB325AEE6AC2", StringHash.HashHex("TaskCanvas"));
        }
    }
}
