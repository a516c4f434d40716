using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    public class Hasher
    {
        public static string GetMD5(byte[] inputBytes)
        {
            // A null input returns null instead of a hash.
            if (inputBytes == null)
            {
                return null; 
            }

            using (MD5 md5 = MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                return hashBytes.Aggregate(string.Empty, 
                    (r,x) => r+=x.ToString("X2"));
            }
        }

        /// <summary>
        /// Get md5 hash for a string in HEX format
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string GetMD5(string input)
        {
            // An empty string also returns null, so callers cannot tell "" from null.
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            return GetMD5(Encoding.UTF8.GetBytes(input));
        }
    }
}
