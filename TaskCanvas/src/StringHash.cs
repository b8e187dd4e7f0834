/*
 * Hashes text for line matching with SHA-256 over the string's UTF-16 little-endian bytes. Hash
 * returns the result as Base64 and HashHex as uppercase hex without separators, and both use one
 * shared hasher.
 */
using System;
using System.Text;

namespace TaskCanvas
{
    class StringHash
    {
        static System.Security.Cryptography.SHA256 sha = new System.Security.Cryptography.SHA256CryptoServiceProvider();

        public static string Hash(string s)
        {
            return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.Unicode.GetBytes(s)));
        }

        public static string HashHex(string s)
        {
            return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.Unicode.GetBytes(s))).Replace("-","");
        }
    }
}
