/*
 * Makes and checks registration keys signed with ECDSA on the NIST P-256 curve. KeyPairGenerator
 * makes a key pair, and PrivateKey and PublicKey turn keys into decimal text and back so they can
 * be stored. RegistrationKey.Generate signs a fixed plain text with the private key, puts an ASCII
 * prefix in front and Base64-encodes the result. Verify undoes those steps in reverse order and
 * checks the signature with the public key. It throws ApplicationException when a check fails and
 * returns normally when the key is valid.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;

namespace KeyProcessor
{
    /// <summary>
    /// Holds the curve, public-key label and signer name that the key classes share, so key
    /// generation, parsing and signing use matching settings.
    /// </summary>
    class CustomParameters
    {
        /// <summary>
        /// This is the bit size given to the EC key generator, and the generator chooses its curve
        /// from it, so it must stay in step with the P-256 curve that ECP returns.
        /// </summary>
        public static int Strength = 256;

        public static X9ECParameters ECP()
        {
            return Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-256");
        }

        public static ECPublicKeyParameters CreatePublicKey(Org.BouncyCastle.Math.EC.ECPoint q)
        {
            // Tags the point with the secp256r1 identifier, which is the SEC name for the same
            // curve as NIST P-256.
            return new ECPublicKeyParameters("ECDH", q, SecObjectIdentifiers.SecP256r1);
        }

        public static ISigner GetSigner()
        {
            return SignerUtilities.GetSigner("ECDSA");
        }
    }

    public class KeyPair
    {
        public PublicKey publicKey;
        public PrivateKey privateKey;

        public KeyPair(PublicKey publicKey_, PrivateKey privateKey_)
        {
            publicKey = publicKey_;
            privateKey = privateKey_;
        }
    }

    public class KeyPairGenerator
    {
        public static KeyPair Generate()
        {
            ECKeyPairGenerator gen = new ECKeyPairGenerator();
            KeyGenerationParameters keyGenParams = new KeyGenerationParameters(new SecureRandom(), CustomParameters.Strength);
            gen.Init(keyGenParams);
            AsymmetricCipherKeyPair pair = gen.GenerateKeyPair();

            return new KeyPair(new PublicKey((ECPublicKeyParameters)pair.Public)
                , new PrivateKey((ECPrivateKeyParameters)pair.Private));
        }
    }

    public class PrivateKey
    {
        private ECPrivateKeyParameters key;

        public PrivateKey(ECPrivateKeyParameters key_)
        {
            key = key_;
        }

        public PrivateKey(string s)
        {
            X9ECParameters ecParameters = CustomParameters.ECP();
            var ecDomainParameters = new ECDomainParameters(ecParameters.Curve, ecParameters.G, ecParameters.N, ecParameters.H, ecParameters.GetSeed());
            // Reads the scalar as decimal text, the same format that ToString writes, so a key
            // survives a save and reload.
            BigInteger p = new BigInteger(s);
            key = new ECPrivateKeyParameters(p, ecDomainParameters);
        }

        public override string ToString()
        {
            return key.D.ToString();
        }

        public ECPrivateKeyParameters GetKey()
        {
            return key;
        }
    }

    public class PublicKey
    {
        private ECPublicKeyParameters key;

        public PublicKey(ECPublicKeyParameters key_)
        {
            key = key_;
        }

        public PublicKey(string s)
        {
            // Expects the "X Y" text from ToString with exactly one space. Extra spaces make empty
            // tokens, and those fail to parse as numbers.
            var tokens = s.Split(new Char[] {' '});
            // Both coordinates are built as field elements modulo the curve's prime Q.
            var curve = (Org.BouncyCastle.Math.EC.FpCurve)CustomParameters.ECP().Curve;
            var x = new Org.BouncyCastle.Math.EC.FpFieldElement(curve.Q, new BigInteger(tokens[0]));
            var y = new Org.BouncyCastle.Math.EC.FpFieldElement(curve.Q, new BigInteger(tokens[1]));

            var point = new Org.BouncyCastle.Math.EC.FpPoint(curve, x, y);
            key = CustomParameters.CreatePublicKey(point);
        }

        public ECPublicKeyParameters GetKey()
        {
            return key;
        }

        public override string ToString()
        {
            return key.Q.X.ToBigInteger().ToString() + " " + key.Q.Y.ToBigInteger().ToString();
        }
    }

    public class RegistrationKey
    {
        private static string plainText = "TaskCanvas";
        private static string keyPrefix = "TC1";

        public static string Generate(PrivateKey privateKey)
        {
            // Makes the 3 ASCII bytes of the prefix. The signature bytes go after them.
            var byteList = new ASCIIEncoding().GetBytes(keyPrefix);
            int byteStart = byteList.Length;
            Signature signature = new Signature(plainText, privateKey);
            var signatureData = signature.GetData();
            // Grows the array to hold the signature. For example, a 70-byte signature gives 73
            // bytes, which Base64-encode to 100 characters.
            Array.Resize(ref byteList, byteList.Length + signatureData.Length);

            Array.Copy(signatureData, 0, byteList, byteStart, signatureData.Length);

            return Convert.ToBase64String(byteList);
        }

        public static void Verify(string registrationKey, PublicKey publicKey)
        {
            // Invalid Base64 throws FormatException here, before any of the checks below.
            var bytes = Convert.FromBase64String(registrationKey);

            // A length of 3 or less means there are no signature bytes after the prefix.
            if (bytes.Length <= keyPrefix.Length)
            {
                throw new ApplicationException("The key is too short.");
            }

            var prefix = new ASCIIEncoding().GetString(bytes, 0, keyPrefix.Length);

            if (prefix != keyPrefix)
            {
                throw new ApplicationException("Unrecognized key format.");
            }

            var signatureData = new byte[0];
            // Everything after the prefix is treated as the signature.
            int count = bytes.Length - keyPrefix.Length;
            Array.Resize(ref signatureData, count);
            Array.Copy(bytes, keyPrefix.Length, signatureData, 0, count);
            Signature signature = new Signature(signatureData);

            if (!signature.Verify(plainText, publicKey))
            {
                throw new ApplicationException("Invalid key.");
            }
        }
    }

    public class Signature
    {
        /// <summary>
        /// Keeps the caller's array itself, not a copy, and GetData returns that same array.
        /// </summary>
        private byte[] data;

        public Signature(string plainText, PrivateKey key)
        {
            data = CreateSigner(plainText, key.GetKey(), true).GenerateSignature();
        }

        public Signature(byte[] data_)
        {
            data = data_;
        }

        public bool Verify(string plainText, PublicKey key)
        {
            return CreateSigner(plainText, key.GetKey(), false).VerifySignature(data);
        }

        public byte[] GetData()
        {
            return data;
        }

        /// <summary>
        /// Init must come before BlockUpdate. The caller finishes the returned signer with
        /// GenerateSignature or VerifySignature, and the text must be encoded the same way on both
        /// sides.
        /// </summary>
        private ISigner CreateSigner(string plainText, ICipherParameters key, bool forSigning)
        {
            var plainTextBytes = new ASCIIEncoding().GetBytes(plainText);
            ISigner signer = CustomParameters.GetSigner();
            signer.Init(forSigning, key);
            signer.BlockUpdate(plainTextBytes, 0, plainTextBytes.Length);
            return signer;
        }
    }
}
