/*
 * Decrypts byte arrays with an RC4-style stream cipher and returns the result as a string.
 * createEncryptionKey builds a 256-entry permutation from the key's characters. Encrypt walks that
 * permutation to produce one keystream byte per input byte and XORs the two. XORing twice with the
 * same keystream restores the input, so Decrypt simply calls Encrypt. Each call builds a fresh
 * permutation, so calls share no state beyond the constant size.
 */
using System;
using System.Text;

using Pridavex.Utility.Encryption;

namespace Pridavex.Utility.Encryption
{
    public class CryptoRC4
    {
        private long cipherArraySize = 256;



        /// <summary>
        /// Decrypt store inc encrypted string from agent provision
        /// </summary>
        /// <param name="encryptedBytes">bytes of the string to decrypti</param>
        /// <param name="encryptionKey">encryption key</param>
        /// <returns>the decrypted string</returns>
        public string DecryptStoreInc(byte[] encryptedBytes, string encryptionKey)
        {
            return Decrypt(encryptedBytes, encryptionKey);
        }


        #region Private/Protected Methods

        /// <summary>
        /// Returns an empty string when the key is empty. Any exception, such as a null key or null
        /// input, also yields an empty string, because the catch below discards it.
        /// </summary>
        protected string Encrypt(byte[] byteArray, string encryptionKey)
        {
            string result = "";
            long X = 0;
            long Y = 0;

            try
            {
                Encoding e = Encoding.Default;
                //convert the string encryptionKey to an array of indexed byte values
                if (encryptionKey.Length > 0)
                {
                    int byteArrayLength = byteArray.Length;
                    byte[] bytesTemp = new byte[byteArrayLength];

                    // The permutation is rebuilt on every call, so the same key always starts the
                    // same keystream; that is what lets the same method both encrypt and decrypt.
                    byte[] cipherArray = createEncryptionKey(encryptionKey);

                    //Perform the XOR encryption
                    for (long i = 0; i < byteArrayLength; i++)
                    {
                        // Each step advances X by one, moves Y by the permuted value at X, and
                        // swaps the two entries. On the first byte, X is 1 and Y becomes S[1].
                        X = (X + 1) % cipherArraySize;
                        Y = (Y + cipherArray[X]) % cipherArraySize;
                        byte temp = cipherArray[X];
                        cipherArray[X] = cipherArray[Y];
                        cipherArray[Y] = temp;

                        byte ByteToEncryptOrDecrypt;
                        byte ByteToXOR;

                        ByteToEncryptOrDecrypt = byteArray[i];
                        // S[X] + S[Y] can reach 510, so the modulus keeps the index inside 0..255.
                        ByteToXOR = cipherArray[(cipherArray[X] + cipherArray[Y]) % cipherArraySize];
                        bytesTemp[i] = (byte)(ByteToEncryptOrDecrypt ^ ByteToXOR);
                    }

                    // Format result for agent to decrypt
                    char[] resultChars = new char[e.GetCharCount(bytesTemp, 0, bytesTemp.Length)];
                    // The XOR output is decoded with the platform default encoding, so the
                    // returned text depends on that encoding and not only on the raw bytes.
                    e.GetChars(bytesTemp, 0, bytesTemp.Length, resultChars, 0);

                    result = new string(resultChars);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Decrypt encrypted string
        /// </summary>
        /// <param name="encryptedBytes">bytes of the string to decrypti</param>
        /// <param name="encryptionKey">encryption key</param>
        /// <returns>the decrypted string</returns>
        protected string Decrypt(byte[] encryptedBytes, string encryptionKey)
        {
            string result = "";

            try
            {
                // The call is symmetric: the same key yields the same keystream, and XOR with it
                // undoes the earlier XOR.
                result = Encrypt(encryptedBytes, encryptionKey);
            }
            catch
            {
            }
            return result;
        }
        private byte[] createEncryptionKey(string encryptionKey)
        {
            byte[] cipherArray = new byte[cipherArraySize];
            long keyIndex = 0;
            long Y = 0;
            int encryptionKeyLength = encryptionKey.Length;
            char[] encryptionCharKeyArray = encryptionKey.ToCharArray();
            int encryptionCharKeyArrayLength = encryptionKeyLength;
            for (long i = 0; i < cipherArraySize; i++)
            {
                cipherArray[i] = (byte)i;
            }
            for (long i = 0; i < cipherArraySize; i++)
            {
                // The byte cast reduces the sum modulo 256. For key "A" (65), the first pass sets
                // Y = 65 + 0 + 0 = 65 and swaps S[0] with S[65].
                Y = (byte)(encryptionCharKeyArray[keyIndex] + cipherArray[i] + Y);
                byte swapBuf = cipherArray[i];
                cipherArray[i] = cipherArray[Y];
                cipherArray[Y] = swapBuf;
                // Cycles through the key's positions. For a three-character key, keyIndex runs 0,
                // 1, 2, 0, and so on.
                keyIndex = (byte)(keyIndex + 1) % encryptionCharKeyArrayLength;
            }
            return cipherArray;
        }

        #endregion
    }
}
