using System;
using System.Text;
using System.Security.Cryptography;

namespace Melon {
    /// <summary>
    /// Produce a hash  
    /// </summary>
    public class KeyGenerator
    {
        private string
            _alg = "",
            _salt = "",
            _hash = "";
        private bool
            _isValid;
        private KeyCompareFailures
            _why;


        /// <summary>
        /// Generate password hash and salt using a supplied salt
        /// </summary>
        /// <param name="algorithm">SHA256 recommended</param>
        /// <param name="password"></param>
        /// <param name="salt"></param>
        private void _gen(string algorithm, string password, byte[] salt)
        {
            // Upper-casing makes the name case-insensitive. Algorithm and ToString report the
            // upper-cased form.
            _alg = algorithm.ToUpper();

            // On an empty password _salt and _hash stay empty and IsValid stays false.
            if (String.IsNullOrEmpty(password))
            {
                _why = KeyCompareFailures.NoPasswordSupplied;
                return;
            }

            byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);

            _salt = toHexString(salt);

            // The hashed input is the UTF-8 password bytes followed directly by the raw salt
            // bytes.
            byte[] pwAndSalt = new byte[passwordBytes.Length + salt.Length];
            Buffer.BlockCopy(passwordBytes, 0, pwAndSalt, 0, passwordBytes.Length);
            Buffer.BlockCopy(salt, 0, pwAndSalt, passwordBytes.Length, salt.Length);

            _why = KeyCompareFailures.NoFailure;

            byte[] ph1, ph2;
            switch (_alg)
            {
                case "SHA256":
                    // The digest is hashed a second time. Changing the number of rounds or the
                    // input order stops every stored hash from matching.
                    ph1 = SHA256.Create()
                                .ComputeHash(pwAndSalt);
                    ph2 = SHA256.Create()
                                .ComputeHash(ph1);
                    _hash = toHexString(ph2);
                    _isValid = true;
                    return;

                case "SHA512":
                    ph1 = SHA512.Create()
                                .ComputeHash(pwAndSalt);
                    ph2 = SHA512.Create()
                                .ComputeHash(ph1);
                    _hash = toHexString(ph2);
                    _isValid = true;
                    return;

                case "MD5":
                    ph1 = MD5.Create()
                             .ComputeHash(pwAndSalt);
                    ph2 = MD5.Create()
                             .ComputeHash(ph1);
                    _hash = toHexString(ph2);
                    _isValid = true;
                    return;

                default:
                    // IsValid stays false here, but Salt already holds the hex salt.
                    _why = KeyCompareFailures.UnsupportedHashing;
                    return;
            }

        }


        /// <summary>
        /// Create instance and generate hash
        /// </summary>
        /// <param name="algorithm">Hash algorithm to use</param>
        /// <param name="password">Password</param>
        /// <param name="salt">Salt to use</param>
        public KeyGenerator(string algorithm, string password, byte[] salt)
        {
            _gen(algorithm, password, salt);
        }


        /// <summary>
        /// Create instance and generate a random salt
        /// </summary>
        /// <param name="algorithm">Hashing algorithm</param>
        /// <param name="password">Password to hash</param>
        /// <param name="saltLength">Length of salt (optional - default is 32)</param>
        public KeyGenerator(string algorithm, string password, int saltLength = 32)
        {
            // The salt is exactly saltLength bytes, so ToString carries 2 × saltLength hex
            // characters; the default 32 gives 64.
            _gen(algorithm, password, generateSalt(saltLength));
        }


        /// <summary>
        /// Algorithm used
        /// </summary>
        public string Algorithm
        {
            get { return _alg; }
        }


        /// <summary>
        /// Salt used
        /// </summary>
        public string Salt
        {
            get { return _salt; }
        }

        /// <summary>
        /// Hash generated
        /// </summary>
        public string Hash
        {
            get { return _hash; }
        }


        public bool IsValid
        {
            get { return _isValid; }
        }


        public KeyCompareFailures Why
        {
            get { return _why; }
        }


        /// <summary>
        /// Standard ToString
        /// </summary>
        /// <returns>Hash type, key and salt as a single string of the form type:key.salt-as-hex</returns>
        public override string ToString()
        {
            // KeyComparator parses this form. For SHA256 with the default salt it is "SHA256:" +
            // 64 hex + "." + 64 hex.
            return _alg + ":" + _hash + "." + _salt;
        }


        /// <summary>
        /// Generate salt
        /// </summary>
        /// <param name="maxLength">Maximum salt length (optional - default is 32)</param>
        /// <returns>Salt byte[] of maximum given length</returns>
        private byte[] generateSalt(int maxLength = 32)
        {
            RNGCryptoServiceProvider prov = new RNGCryptoServiceProvider();

            byte[] salt = new byte[maxLength];
            // Every salt byte is non-zero.
            prov.GetNonZeroBytes(salt);

            return salt;
        }


        /// <summary>
        /// Convert a byte[] to a hex string
        /// </summary>
        /// <param name="data">byte[] array to be converted to a string</param>
        /// <returns>String equivalent of the array (uppercase)</returns>
        private string toHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
                sb.Append(data[i].ToString("X2"));
            return sb.ToString();
        }
    }
}
