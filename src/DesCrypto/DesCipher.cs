/*
 * Runs single DES in CBC mode with no padding over a byte array, skipping its first two bytes.
 * Both methods point a CryptoStream at a MemoryStream laid over data[2..], so the output is
 * written back into the same array. Any exception becomes return value 1, and success returns 0.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DesCrypto
{
    class DesCipher
    {
        public static Int64 EncryptCbc(byte[] data, byte[] key, byte[] iv)
        {
            try
            {
                MemoryStream stream = new MemoryStream(data, 2, data.Length - 2);
                DES des = new DESCryptoServiceProvider();
                des.Padding = PaddingMode.None;
                des.Mode = CipherMode.CBC;
                CryptoStream cryptoStream = new CryptoStream(stream, des.CreateEncryptor(key, iv), CryptoStreamMode.Write);
                cryptoStream.Write(data, 2, data.Length - 2);
                // With PaddingMode.None, data.Length - 2 must be a multiple of 8 and the key must
                // be 8 bytes. For example, a 530-byte reply leaves 528 bytes, which is 66 blocks.
                // A length that breaks the rule throws, and the catch turns that into 1.
                cryptoStream.FlushFinalBlock();
                cryptoStream.Close();
            }
            catch (Exception)
            {

                return 1;
            }

            return 0;
        }

        public static Int64 DecryptCbc(byte[] data, byte[] key, byte[] iv)
        {
            try
            {
                MemoryStream stream = new MemoryStream(data, 2, data.Length - 2);
                DES des = new DESCryptoServiceProvider();
                des.Padding = PaddingMode.None;
                des.Mode = CipherMode.CBC;
                CryptoStream cryptoStream = new CryptoStream(stream, des.CreateDecryptor(key, iv), CryptoStreamMode.Write);
                cryptoStream.Write(data, 2, data.Length - 2);
                cryptoStream.FlushFinalBlock();
                cryptoStream.Close();
            }
            catch (Exception)
            {
                return 1;
            }

            return 0;
        }

    }
}
