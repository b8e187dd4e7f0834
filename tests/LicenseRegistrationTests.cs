/*
 * Checks that LicenseRegistration.Verify refuses keys from fresh pairs, and that Protect and
 * Unprotect round-trip the name and key.
 */
using System;
using KeyProcessor;
using Xunit;

namespace TaskCanvas.Tests
{
    public class LicenseRegistrationTests
    {
        [Fact]
        public void KeyFromAnyOtherPrivateKeyIsRefused()
        {
            var key = RegistrationKey.Generate(KeyPairGenerator.Generate().privateKey);
            // Verify takes no public key, so it checks against its own; a fresh pair's key fails
            // with "Invalid key.".
            var e = Assert.Throws<ApplicationException>(() => LicenseRegistration.Verify(key));
            Assert.Equal("Invalid key.", e.Message);
        }

        [Fact]
        public void ProtectedInformationReadsBack()
        {
            var info = LicenseRegistration.Unprotect(LicenseRegistration.Protect(new RegistrationInformation("Ada Lovelace", "TC1-key")));
            Assert.Equal("Ada Lovelace", info.name);
            Assert.Equal("TC1-key", info.key);
        }

        [Fact]
        public void UnprotectRefusesTextThatIsNotBase64()
        {
            var info = new ProtectedRegistrationInformation { name = "not base64!", key = "not base64!" };
            // Fields that are not base64 make Unprotect throw FormatException.
            Assert.Throws<FormatException>(() => LicenseRegistration.Unprotect(info));
        }
    }
}
