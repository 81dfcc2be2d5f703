/*
 * Encrypts and decrypts byte arrays with Triple DES, using the caller's key and IV. Both
 * directions push the input through a CryptoStream in write mode into a MemoryStream and return
 * the buffered result.
 */
using System.Linq;
using System.IO;
using System.Security.Cryptography;

namespace Fennotor.Common.Utils
{
    public static class CryptoUtils
    {
        public static byte[] Encrypt3DES(byte[] data, byte[] key, byte[] iv)
        {
            var alg = new TripleDESCryptoServiceProvider();                

            using (var ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(key, iv), CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                    // Flushes the last partial block, including padding, before the buffer is
                    // read; without it the output would be cut short.
                    cs.FlushFinalBlock();
                }
                // Runs after the CryptoStream is disposed but while the MemoryStream is still
                // open, so all output is present.
                return ms.ToArray();
            }
        }

        public static byte[] Decrypt3DES(byte[] data, byte[] key, byte[] iv)
        {
            var alg = new TripleDESCryptoServiceProvider();

            using (var ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(key, iv), CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                    cs.FlushFinalBlock();
                }
                return ms.ToArray();
            }

        }
    }
}
