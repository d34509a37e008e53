/*
 * Turns a string into a hexadecimal digest: SHA-256 over its UTF-8 bytes in uppercase, or MD5 over
 * its ASCII bytes in lowercase.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LLib
{
    public static class Cryptography
    {
        /// <summary>
        /// SHA256ハッシュを生成する
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public static string Sha256Hash(string text)
        {
            // ハッシュを計算する
            if (!string.IsNullOrEmpty(text))
            {
                SHA256Managed cryptoService = new SHA256Managed();
                // バイト配列に変換する
                byte[] textBytes = Encoding.UTF8.GetBytes(text);
                // ハッシュを計算する
                byte[] hashBytes = cryptoService.ComputeHash(textBytes);

                // BitConverter yields pairs joined by dashes; removing them leaves 64 uppercase
                // hex characters for the 32-byte digest.
                return BitConverter.ToString(hashBytes).Replace("-", string.Empty);
            }
            // Null or empty input gives an empty string rather than the digest of zero bytes.
            return string.Empty;
        }

        public static string MD5Hash(string input)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hash = md5.ComputeHash(inputBytes);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    // The x2 format pads each byte to two lowercase digits, so byte 10 becomes 0a
                    // and the 16-byte digest gives 32 characters.
                    sb.Append(hash[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }
    }
}
