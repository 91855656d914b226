/*
 * Encrypts and decrypts UTF-8 text with AES through AesCryptoServiceProvider, using the key and
 * vector buffers held by the instance. Encrypt and Decrypt pass data through a CryptoStream into a
 * MemoryStream. The string methods wrap them with a decimal text encoding of exactly three digits
 * per byte. ByteArrToString and StrToByteArray are inverses of each other. Static helpers generate
 * a fresh random key or vector.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Core
{
    public class SimpleAES : IDisposable
    {
        #region Private Methods
        private readonly AesCryptoServiceProvider _provider;
        private readonly UTF8Encoding _utfEncoder;
        private readonly byte[] _key = new byte[32];
        private readonly byte[] _vector = new byte[16];

        public SimpleAES()
		{
			//A 32 byte key and a 16 byte vector are being used (256 AES encryption)

			//This is our encryption method
			_provider = new AesCryptoServiceProvider();

			_utfEncoder = new System.Text.UTF8Encoding();
		}

        public void Dispose()
        {
            // nothing to dispose
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Generates a new random AES key.
        /// </summary>
        /// <returns>A new key</returns>
        public static byte[] GenerateEncryptionKey()
        {
            // The provider creates a random key of its default size, which is 256 bits (32 bytes)
            // for AES. The provider is disposed after the key is returned.
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                aes.GenerateKey();
                return aes.Key;
            }
        }

        /// <summary>
        /// Returns a random initialization vector of one AES block, which is 16 bytes.
        /// </summary>
        public static byte[] GenerateEncryptionVector()
        {
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                aes.GenerateIV();
                return aes.IV;
            }
        }

        public string EncryptToString(string textValue)
        {
            // Produces three decimal digits per ciphertext byte. A 16-byte ciphertext becomes a
            // 48-character string.
            return ByteArrToString(Encrypt(textValue));
        }

        /// <summary>
        /// Uses the provider's default mode and padding, which are CBC with PKCS7. The output is
        /// always a whole number of 16-byte blocks: 5 input bytes become 16, and 16 input bytes
        /// become 32, because a full block of padding is added.
        /// </summary>
        public byte[] Encrypt(string textValue)
        {
            //Translates our text value into a byte array.
            using (ICryptoTransform encryptor = _provider.CreateEncryptor(_key, _vector))
            {
                byte[] bytes = _utfEncoder.GetBytes(textValue);

                //Used to stream the data in and out of the CryptoStream.
                MemoryStream memoryStream = new MemoryStream();

                /*
                 * We will have to write the unencrypted bytes to the stream,
                 * then read the encrypted result back from the stream.
                 */
                using (CryptoStream cs = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cs.Write(bytes, 0, bytes.Length);
                    // FlushFinalBlock writes the padded last block into memoryStream, so ToArray
                    // must be called after it to get the complete ciphertext.
                    cs.FlushFinalBlock();

                    return (memoryStream.ToArray());
                }
            }

        }

        public string DecryptString(string encryptedString)
        {
            return Decrypt(StrToByteArray(encryptedString));
        }

        /// <summary>
        /// Reverses Encrypt with the same key and vector and strips the padding. Input that is not
        /// a whole number of blocks, or that has invalid padding, makes FlushFinalBlock throw a
        /// CryptographicException.
        /// </summary>
        public string Decrypt(byte[] encryptedValue)
        {
            using (ICryptoTransform decryptor = _provider.CreateDecryptor(_key, _vector))
            {
                //Used to stream the data in and out of the CryptoStream.
                MemoryStream memoryStream = new MemoryStream();

                /*
                 * We will have to write the encrypted bytes to the stream,
                 * then read the decrypted result back from the stream.
                 */
                using (CryptoStream cs = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                {
                    cs.Write(encryptedValue, 0, encryptedValue.Length);
                    cs.FlushFinalBlock();

                    return _utfEncoder.GetString(memoryStream.ToArray());
                }
            }
        }

        // Converts a string of 3-character numbers to a byte array
        public byte[] StrToByteArray(string str)
        {
            if (str.Length == 0)
                throw new Exception("Invalid string value in StrToByteArray");

            // Each byte takes three characters, so "065000255" becomes {65, 0, 255}. If the length
            // is not a multiple of 3, Substring throws on the short last chunk.
            byte[] byteArr = new byte[str.Length / 3];
            int i = 0;
            int j = 0;

            // Parse
            do
            {
                // byte.Parse throws on non-digit text or on a triple above 255, such as "300".
                byteArr[j++] = byte.Parse(str.Substring(i, 3));
                i += 3;
            } while (i < str.Length);
            return byteArr;
        }
        /// <summary>
        /// Converts an array of bytes to a string of 3 digit numbers that look like:
        /// 129068165213255053214156050024104204049224191245114253146175049012
        /// 062147059
        /// 
        /// The size of this string will always be three times longer then the byte array
        /// used as input.
        /// 
        /// We could alternatively use encoding methods, but you are going to have trouble
        /// with the char of value zero.
        /// </summary>
        /// <param name="byteArr">The array of bytes to convert</param>
        /// <returns>The string result</returns>
        public string ByteArrToString(byte[] byteArr)
        {
            int UpperBound = byteArr.GetUpperBound(0);
            StringBuilder builder = new StringBuilder();

            for (int i = 0; i <= UpperBound; i++)
            {
                byte value = byteArr[i];
                // Pads every byte to three digits: 7 becomes "007", 42 becomes "042", and 200
                // stays "200". This fixed width lets StrToByteArray split the string without
                // separators.
                if (value < 10)
                    builder.Append("00" + value.ToString());
                else if (value < 100)
                    builder.Append("0" + value.ToString());
                else
                    builder.Append(value.ToString());
            }
            return builder.ToString();
        }
        #endregion
    }
}
