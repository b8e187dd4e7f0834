/*
 * Tests that a registration key from RegistrationKey.Generate verifies only with the public key of
 * the same pair. Verify reports a bad key with an ApplicationException carrying a fixed message,
 * and reports text that is not base64 with a FormatException. Keys rebuilt from their ToString
 * text still sign and verify.
 */
using System;
using System.Text;
using KeyProcessor;
using Xunit;

namespace TaskCanvas.Tests
{
    public class KeyProcessorTests
    {
        [Fact]
        public void IssuedKeyVerifiesWithItsPublicKey()
        {
            var pair = KeyPairGenerator.Generate();
            // Verify passes by returning; any exception fails the test.
            RegistrationKey.Verify(RegistrationKey.Generate(pair.privateKey), pair.publicKey);
        }

        [Fact]
        public void KeySignedByAnotherPairIsInvalid()
        {
            var key = RegistrationKey.Generate(KeyPairGenerator.Generate().privateKey);
            // Each Generate call makes a new pair, so this public key does not match the signing
            // key.
            var e = Assert.Throws<ApplicationException>(() => RegistrationKey.Verify(key, KeyPairGenerator.Generate().publicKey));
            Assert.Equal("Invalid key.", e.Message);
        }

        [Fact]
        public void MalformedKeysAreRefused()
        {
            var publicKey = KeyPairGenerator.Generate().publicKey;
            var signed = Convert.FromBase64String(RegistrationKey.Generate(KeyPairGenerator.Generate().privateKey));

            // These three bytes decode as base64 but are refused for length.
            var tooShort = Convert.ToBase64String(Encoding.ASCII.GetBytes("TC1"));
            Assert.Equal("The key is too short.", Assert.Throws<ApplicationException>(() => RegistrationKey.Verify(tooShort, publicKey)).Message);

            // Changing the third decoded byte of a valid key gives the format message, not
            // "Invalid key.", so the format check wins here.
            signed[2] = (byte)'2';
            var wrongPrefix = Convert.ToBase64String(signed);
            Assert.Equal("Unrecognized key format.", Assert.Throws<ApplicationException>(() => RegistrationKey.Verify(wrongPrefix, publicKey)).Message);

            // Text that is not base64 throws FormatException while decoding.
            Assert.Throws<FormatException>(() => RegistrationKey.Verify("not a key!", publicKey));
        }

        [Fact]
        public void KeysRebuiltFromTheirTextStillSignAndVerify()
        {
            var pair = KeyPairGenerator.Generate();
            var privateKey = new PrivateKey(pair.privateKey.ToString());
            var publicKey = new PublicKey(pair.publicKey.ToString());

            RegistrationKey.Verify(RegistrationKey.Generate(privateKey), publicKey);
            // Mixing the original private key with the rebuilt public key shows that the rebuilt
            // key matches the original.
            RegistrationKey.Verify(RegistrationKey.Generate(pair.privateKey), publicKey);
        }
    }
}
