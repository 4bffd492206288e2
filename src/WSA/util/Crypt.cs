/*
 * Encrypts a string with AES and returns it as Base64, and reverses that. Both directions derive
 * the key from the passphrase with Rfc2898DeriveBytes and a fixed salt, and use the same fixed IV,
 * so a value decrypts only with the passphrase that encrypted it.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace WSA.util {
    public class Crypt {
        
        static public string encrypt(string s, string pass) {
            return StringCipher.Encrypt(s, pass);
        }
        
        static public string decrypt(string s, string pass) {
            return StringCipher.Decrypt(s, pass);
        }        
    }
    
    class StringCipher
    {
        // This constant is used to determine the keysize of the encryption algorithm.
        private const int keysize = 256;
        private static readonly byte[] initVectorBytes = Encoding.UTF8.GetBytes("ohPAswQ3436@#%AF");

        private static readonly byte[] SALT = new byte[] { 0x01,0x02,0x03,0x04,0x05,0x06,0x07,0x08 };
        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // keysize / 8 gives 32 bytes, an AES-256 key; AesManaged defaults to CBC mode with
            // PKCS7 padding.
            byte[] keyBytes = new Rfc2898DeriveBytes(passPhrase, SALT).GetBytes(keysize / 8);

            using (var symmetricKey = new AesManaged())
            {
                using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        //Define cryptographic stream (always use Write mode for encryption.

                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            //start encrypting
                            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                            // Writes the padded final block before the buffer is read. For
                            // example, 5 bytes of UTF-8 become one 16-byte block, which is 24
                            // Base64 characters.
                            cryptoStream.FlushFinalBlock();
                            //we need to convert our encrypted memory stream byte aray into a base64-encoded string
                            //then we can return this.
                            return Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                }
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            // Throws FormatException when the input is not valid Base64; a wrong passphrase
            // typically fails padding removal with a CryptographicException.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            byte[] keyBytes = new Rfc2898DeriveBytes(passPhrase, SALT).GetBytes(keysize / 8);
            using (var symmetricKey = new AesManaged())
            {
                using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes))
                {
                    using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            // Padded plaintext is never longer than its ciphertext, so this buffer
                            // is large enough; only the count actually read is decoded.
                            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                            // Read can return part of the text; read on to the end of the stream.
                            int decryptedByteCount = cryptoStream.ReadAtLeast(plainTextBytes, plainTextBytes.Length, false);
                            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                        }
                    }
                }
            }
        }
    }  
    

}
