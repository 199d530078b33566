/*
 * Decrypts a byte buffer with AES in ECB mode with PKCS7 padding. The key is set in the
 * constructor. The caller then assigns encrypted, calls Decrypt and reads decrypted, and can call
 * Clear to zero both buffers.
 */
using System;
using System.Security.Cryptography;

namespace Evdavan.Encryption
{
    public class KeeperAES
    {
        public void Clear()
        {
            if (this.encrypted != null)
            {
                Array.Clear(this.encrypted, 0, this.encrypted.Length);
            }
            if (this.decrypted != null)
            {
                Array.Clear(this.decrypted, 0, this.decrypted.Length);
            }
        }

        public KeeperAES(byte[] key)
        {
            this.byteKey = key;
        }

        /// <summary>
        /// Returns false instead of throwing on any error, such as a key of invalid length, bad
        /// padding or a null encrypted buffer. On failure, decrypted keeps its previous value.
        /// </summary>
        public bool Decrypt()
        {
            bool result;
            AesManaged aesManaged = new AesManaged();
            try
            {
                aesManaged.Key = this.byteKey;
                aesManaged.Mode = CipherMode.ECB;
                aesManaged.Padding = PaddingMode.PKCS7;
                ICryptoTransform transform = aesManaged.CreateDecryptor();
                this.decrypted = transform.TransformFinalBlock(this.encrypted, 0, this.encrypted.Length);
                result = true;
            }
            catch
            {
                result = false;
            }
            finally
            {
                aesManaged.Dispose();
            }
            return result;
        }

        private readonly byte[] byteKey;

        public byte[] encrypted;

        public byte[] decrypted;
    }
}
