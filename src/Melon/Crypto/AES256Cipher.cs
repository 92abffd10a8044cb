/*
 * Encrypts and decrypts UTF-8 text with a Rijndael cipher in CBC mode with PKCS7 padding. The
 * 32-byte key comes from a pass phrase and a salt through Rfc2898DeriveBytes with 1000 iterations.
 * Encrypt either hex-decodes a salt and IV given by the caller or generates random ones, and keeps
 * both in instance fields so HexEncodedSalt and HexEncodedIV can return them after the call.
 * Decrypt needs the same pass phrase and those two hex strings, so a caller must read both
 * properties after Encrypt and store them with the cipher bytes.
 */
using System.Linq;
using System.Text;

using System.Security.Cryptography;
using System.IO;


namespace Melon.Crypto
{
    public class AES256Cipher
    {

        //This constant is used to determine the keysize of the encryption algorithm in bits.
        //We divide this by 8 within the code below to get the equivalent number of bytes.
        private const int Keysize = 256;

        //This constant determines the number of iterations for the password bytes generation function.
        private const int DerivationIterations = 1000;


        /// <summary>
        /// Salt and IV from the last Encrypt call. Both stay null until Encrypt runs, so reading
        /// the hex properties before then passes null to the hex converter, which fails on
        /// data.Length.
        /// </summary>
        private byte[] _salt;
        private byte[] _iv;
        //public method
        public byte[] Encrypt(string plainText,
                              string passPhrase,
                              string hexEncodedSalt = "",
                              string hexEncodedIV = ""
                              )
        {

            // An empty string, not null, selects a fresh random value. Any other string is
            // hex-decoded, and a null argument reaches the decoder and fails there.
            if (hexEncodedSalt == "")
            {
                _salt = Generate256BitsOfRandomEntropy();
            }
            else
            {
                _salt = Melon.Crypto.CryptoHelpers.ConvertFromHexEncodedString(hexEncodedSalt);
            }

            if (hexEncodedIV == "")
            {
                _iv = Generate256BitsOfRandomEntropy();
            }
            else
            {
                _iv = Melon.Crypto.CryptoHelpers.ConvertFromHexEncodedString(hexEncodedIV);
            }

            byte[] plainBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

            using (var password = new Rfc2898DeriveBytes(passPhrase, _salt, DerivationIterations))
            {
                // Keysize / 8 = 256 / 8 = 32 bytes of key. Decrypt repeats the same derivation, so
                // the same pass phrase and salt give the same key.
                byte[] keyBytes = password.GetBytes(Keysize / 8);

                using (RijndaelManaged symmetricKey = new RijndaelManaged())
                {
                    // The block size is set to 256 bits, so the IV handed to CreateEncryptor must
                    // be 32 bytes. A generated IV always is; a supplied hex IV must be 64 hex
                    // digits to match.
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;

                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, _iv))
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream,
                                                                         encryptor,
                                                                         CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                                // FlushFinalBlock writes the padded last block; without it the
                                // memory stream would lack that block when ToArray reads it.
                                cryptoStream.FlushFinalBlock();
                                var cypherBytes = memoryStream.ToArray();

                                memoryStream.Close();
                                cryptoStream.Close();

                                return cypherBytes;
                            }
                        }
                    }
                }
            }

        }

        public string HexEncodedSalt
        {
            get
            {
                return CryptoHelpers.ConvertToHexEncodedString(_salt);
            }
        }

        public string HexEncodedIV
        {
            get
            {
                return Melon.Crypto.CryptoHelpers.ConvertToHexEncodedString(_iv);
            }
        }
        //public Decrypt method
        public string Decrypt(byte[] cipherText, string passPhrase, string hexEncodedSalt, string hexEncodedIV)
        {

            using (Rfc2898DeriveBytes password = new Rfc2898DeriveBytes(passPhrase, Melon.Crypto.CryptoHelpers.ConvertFromHexEncodedString(hexEncodedSalt), DerivationIterations))
            {
                byte[] keyBytes = password.GetBytes(Keysize / 8);

                using (RijndaelManaged symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;

                    using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, Melon.Crypto.CryptoHelpers.ConvertFromHexEncodedString(hexEncodedIV)))
                    {
                        using (MemoryStream memoryStream = new MemoryStream(cipherText))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream,
                                                                         decryptor,
                                                                         CryptoStreamMode.Read))
                            {
                                // PKCS7 ciphertext is never shorter than its plaintext, so a
                                // buffer of cipherText.Length bytes can hold the result, and
                                // decryptedByteCount trims the unused tail before UTF-8 decoding.
                                byte[] plainTextBytes = new byte[cipherText.Length];
                                int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills a 32-byte array from the cryptographic random generator. It serves for both the
        /// salt and the IV, and its length matches the 256-bit block size.
        /// </summary>
        private static byte[] Generate256BitsOfRandomEntropy()
        {
            byte[] randomBytes = new byte[32]; //General rule: x*8 = y, where x is bytes and y is bits. This generates a 256 bit cryptographically secure byte array.
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(randomBytes);
            }

            return randomBytes;
        }
    }
}
