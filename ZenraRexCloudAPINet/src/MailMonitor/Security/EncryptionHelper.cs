/*
 * Encrypts and decrypts strings with the Windows data protection API at current-user scope. The
 * UTF-16 bytes of a private key string serve as extra entropy, and the ciphertext is carried as
 * lowercase hex text. The key bytes are computed on first use and cached until the PrivateKey
 * setter clears them. A separate static method hashes text with MD5, puts that digest in front of
 * the text's bytes, and returns the SHA-512 of the combination as hex.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace MailMonitor.Security
{
    class EncryptionHelper
    {

        byte[] privateBytes;

        private string privateKey;
        private string PrivateKey
        {
            get
            {
                return privateKey;
            }
            set
            {
                this.privateKey = value;
                // Drops the cached bytes so the next getPrivateBytes call recomputes them from the
                // new key.
                this.clearPrivateBytes();
            }
        }

        public EncryptionHelper(string privateKey)
        {
            this.privateKey = privateKey;
        }


        private void clearPrivateBytes()
        {
            privateBytes = null;
        }

        /// <summary>
        /// A null or empty key yields a new empty array on each call and is not cached. Any other
        /// key is encoded as UTF-16 once and then reused.
        /// </summary>
        private byte[] getPrivateBytes()
        {
            if (privateBytes == null)
            {                
                if ( String.IsNullOrEmpty(this.privateKey))
                {
                    return new Byte[0];
                }

                privateBytes = Encoding.Unicode.GetBytes(this.privateKey);
            }

            return privateBytes;
        }

        public static string getHash(string textData)
        {
            // Create a MD5 hash
            MD5 md5Hash = MD5.Create();
            byte[] plain = Encoding.Unicode.GetBytes( textData );
            byte[] md5Res = md5Hash.ComputeHash( plain );

            // For "ab" the plain bytes are 4 (UTF-16) and the MD5 is 16, so comb is 20 bytes with
            // the digest first. The SHA-512 result is always 64 bytes, which is 128 hex
            // characters.
            byte[] comb = new byte[ plain.Length + md5Res.Length ];
            md5Res.CopyTo(comb, 0);
            plain.CopyTo(comb, md5Res.Length);

            SHA512 shaM = SHA512.Create();
            byte[] sha = shaM.ComputeHash(comb);
            return ByteToHexString(sha);
        }

        public string Encrypt(string textData)
        {
            byte[] priv = this.getPrivateBytes();

            byte[] data = Encoding.Unicode.GetBytes(textData);
            byte[] encryptedData = ProtectedData.Protect(data, priv, DataProtectionScope.CurrentUser);

            return ByteToHexString(encryptedData);
        }

        public string Decrypt(string hash)
        {
            byte[] priv = this.getPrivateBytes();

            // The hex conversion runs outside the try, so malformed hex still throws. Only
            // failures inside Unprotect (for example a different key, another user or altered
            // data) become an empty string.
            byte[] encryptedDataFromFile = HexStringToByte(hash);
            try
            {
                byte[] data = ProtectedData.Unprotect(encryptedDataFromFile, priv, DataProtectionScope.CurrentUser);

                return Encoding.Unicode.GetString(data);
            }
            catch (Exception)
            {

                return "";
            }

        }


        /// <summary>
        /// Each byte becomes two lowercase hex digits, with a zero added in front of single digits,
        /// so 10 becomes "0a" and 255 becomes "ff".
        /// </summary>
        private static string ByteToHexString(byte[] bytes)
        {
            string str = "";
            foreach (byte b in bytes)
            {
                string HexBlock = Convert.ToString(b, 16);
                HexBlock = (HexBlock.Length < 2 ? "0" : "") + HexBlock;
                str += HexBlock;
            }
            return str;
        }

        /// <summary>
        /// Two characters are read per byte. The length is halved with integer division, so an odd
        /// trailing character is ignored, and a pair that is not hex makes Convert.ToByte throw.
        /// </summary>
        private static byte[] HexStringToByte(string hexString)
        {
            byte[] bytes = new byte[hexString.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                string HexBlock = hexString.Substring(i * 2, 2);
                bytes[i] = Convert.ToByte(HexBlock, 16);
            }
            return bytes;
        }

    }
}
