using System;
using KeyProcessor;

namespace KeyProcessorExample
{
    /// <summary>
    /// Generates a key pair, issues a registration key with its private key, verifies the key with
    /// its public key and shows that a changed key is refused.
    /// </summary>
    class Program
    {
        static void Main()
        {
            KeyPair pair = KeyPairGenerator.Generate();
            Console.WriteLine("Public key: " + pair.publicKey);

            string key = RegistrationKey.Generate(pair.privateKey);
            Console.WriteLine("Registration key: " + key);
            RegistrationKey.Verify(key, pair.publicKey);
            Console.WriteLine("Verified.");

            byte[] bytes = Convert.FromBase64String(key);
            bytes[bytes.Length - 1] ^= 1;
            try
            {
                RegistrationKey.Verify(Convert.ToBase64String(bytes), pair.publicKey);
                Console.WriteLine("The changed key was accepted.");
            }
            catch (ApplicationException e)
            {
                Console.WriteLine("Changed key refused: " + e.Message);
            }
        }
    }
}
