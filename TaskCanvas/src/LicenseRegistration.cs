/*
 * Checks a registration key against a fixed public key, and converts registration details between
 * plain and per-user protected form. Protect encrypts the name and key with Windows data
 * protection in the current user's scope and stores each as Base64 text. Unprotect reverses both
 * steps, so it can only read back values that Protect produced under the same user account.
 */
using System;
using System.Text;
using KeyProcessor;
using System.Security.Cryptography;

namespace TaskCanvas
{
    class LicenseRegistration
    {
        public static void Verify(string registrationKey)
        {
            PublicKey publicKey = new PublicKey("97427624852191376537846304416201553575401345079966004734359602120376223937805 61290540308607462956048489264391169007418040279332776998034695611773579038683");

            // This method returns nothing, so any result of the check comes from
            // RegistrationKey.Verify itself.
            RegistrationKey.Verify(registrationKey, publicKey);
        }

        public static ProtectedRegistrationInformation Protect(RegistrationInformation info)
        {
            var result = new ProtectedRegistrationInformation();

            result.name = ProtectString(info.name);
            result.key = ProtectString(info.key);

            return result;
        }

        public static RegistrationInformation Unprotect(ProtectedRegistrationInformation info)
        {
            return new RegistrationInformation(
                UnprotectString(info.name),
                UnprotectString(info.key)
                );
        }

        static string ProtectString(string s)
        {
            // if we add additional entropy, it also has to be stored somewhere

            var byteStr = Encoding.Unicode.GetBytes(s);
            // The text is encrypted as UTF-16 bytes in the current user scope; UnprotectString
            // must use the same null entropy, scope and encoding to get the text back.
            var protectedByteStr = ProtectedData.Protect(byteStr, null, DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(protectedByteStr);
        }

        static string UnprotectString(string s)
        {
            // FromBase64String throws on text that is not valid Base64, and
            // ProtectedData.Unprotect throws a CryptographicException on data it cannot decrypt
            // for this user.
            var byteStr = Convert.FromBase64String(s);
            var unprotectedByteStr = ProtectedData.Unprotect(byteStr, null, DataProtectionScope.CurrentUser);

            return Encoding.Unicode.GetString(unprotectedByteStr);
        }
    }

    public class ProtectedRegistrationInformation
    {
        public string name;
        public string key;
    }

    public class RegistrationInformation
    {
        public string name;
        public string key;
    
        public RegistrationInformation(string name_, string key_)
        {
            name = name_;
            key = key_;
        }
    }
}
