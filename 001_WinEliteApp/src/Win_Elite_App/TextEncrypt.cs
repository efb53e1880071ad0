/*
 * Turns strings into Base64 DES ciphertext and back, and into hex MD5 digests. Both DES methods
 * build the same key and IV from fixed ASCII text, so desDecryptBase64 reverses desEncryptBase64.
 * Each call creates its own provider, so the methods share no state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Win_Elite_App
{
    public class TextEncrypt
    {
        public static string desEncryptBase64(string source)
        {

            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] key = Encoding.ASCII.GetBytes("CHANGEME");
            byte[] iv = Encoding.ASCII.GetBytes("CHANGEIV");
            // Text is encoded as UTF-8 here and decoded as UTF-8 in desDecryptBase64, so strings
            // round-trip.
            byte[] data = Encoding.UTF8.GetBytes(source);

            des.Key = key;
            des.IV = iv;

            string result = "";

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, des.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                    // FlushFinalBlock writes the padded last block; reading memoryStream before it
                    // would lose up to 8 bytes of ciphertext.
                    cryptoStream.FlushFinalBlock();
                    result = Convert.ToBase64String(memoryStream.ToArray());
                }
            }
            return result;
        }

        public static string desDecryptBase64(string encrypt)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] key = Encoding.ASCII.GetBytes("CHANGEME");
            byte[] iv = Encoding.ASCII.GetBytes("CHANGEIV");

            des.Key = key;
            des.IV = iv;

            // Text that is not Base64 throws FormatException here; a different key or altered
            // ciphertext usually throws CryptographicException at FlushFinalBlock.
            byte[] buffer = Convert.FromBase64String(encrypt);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, des.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(buffer, 0, buffer.Length);
                    cryptoStream.FlushFinalBlock();
                    return Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }
        }

        public static string MD5Hasher(string input, int count = 1)
        {
            string result = string.Empty;
            result = input;

            // Each round hashes the uppercase 32-character hex of the previous round; a count of 0
            // or less returns input unchanged.
            for(int i=0;i < count;i++)
            {
                MD5 hasher = MD5.Create();
                byte[] inputBytes = Encoding.Default.GetBytes(result);
                byte[] hash = hasher.ComputeHash(inputBytes);
                result = BitConverter.ToString(hash).Replace("-", "");
            }

            return result;        
        }


    }


}
