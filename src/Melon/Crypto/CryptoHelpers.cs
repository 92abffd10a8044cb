/*
 * Provides salted password hashing and checking, Windows DPAPI string protection, random passwords
 * and salts, and hex conversion. A stored hash has the form ALGORITHM:HASH.SALT, with hash and
 * salt as hex. CalculateHashAlgorithmKeyAndSalt builds it with a fresh 16-byte salt. Authenticate
 * parses it, recomputes the hash with the stored salt through calculateKeyHashAndSalt, and
 * compares the whole string. ProtectString and UnprotectString pair the same way around a
 * CIPHER.ENTROPY hex string, and the hex written here is always two uppercase digits per byte.
 */
using System;
using System.Linq;
using System.Text;

using System.Security.Cryptography;
using System.IO;
using System.Web.Security;
using syvodex.libSnarl;

namespace Melon.Crypto
{
    public static class CryptoHelpers
    {
        public enum HashAlgorithms
        {
            MD5,
            SHA256,
            SHA512
        }

        public static byte[] GetSalt()
        {
            return GetSalt(32);
        }

        /// <summary>
        /// Returns exactly maximumSaltLength random bytes, none of them zero, because
        /// GetNonZeroBytes is used.
        /// </summary>
        public static byte[] GetSalt(int maximumSaltLength)
        {
            var salt = new byte[maximumSaltLength];

            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetNonZeroBytes(salt);
            }

            return salt;
        }

        /// <summary>
        /// Calculates a salted hash and prefixes it with the name of the algorithm used.
        /// </summary>
        /// <param name="password"></param>
        /// <param name="algorithm"></param>
        /// <returns></returns>
        public static string CalculateHashAlgorithmKeyAndSalt(string password, HashAlgorithms algorithm)
        {
            // The prefix is added only when a hash was produced. Each HashAlgorithms value has a
            // case in CalculateKeyHashAndSalt, so SHA256, for example, yields "SHA256:" + 64 hex
            // digits + "." + 32 hex digits.
            string result = CalculateKeyHashAndSalt(password, algorithm.ToString());
            if (result != "")
            {
                result = algorithm.ToString() + ":" + result;
            }

            return result;
        }

        public static string CalculateKeyHashAndSalt(string password, string algorithm)
        {
            byte[] unsaltedPasswordAsBytes = System.Text.Encoding.UTF8.GetBytes(password);

            // A new 16-byte salt on each call means hashing the same password twice gives
            // different strings. Only Authenticate, which reuses the stored salt, can match them.
            byte[] salt = GetSalt(16);

            // Salt bytes follow the password bytes; calculateKeyHashAndSalt must join them in the
            // same order for a stored hash to match.
            byte[] saltedPasswordAsBytes = unsaltedPasswordAsBytes.Concat(salt).ToArray();
            byte[] data;
            byte[] hash;
            switch (algorithm)
            {
                case "MD5":
                    MD5 md5 = MD5.Create();
                    data = md5.ComputeHash(saltedPasswordAsBytes);
                    // The digest is hashed a second time and that second digest is stored; the
                    // check path repeats both rounds.
                    hash = md5.ComputeHash(data);
                    return ConvertToHexEncodedString(hash) + "." + ConvertToHexEncodedString(salt);
                case "SHA256":
                    SHA256 sha256 = SHA256.Create();
                    data = sha256.ComputeHash(saltedPasswordAsBytes);
                    hash = sha256.ComputeHash(data);
                    return ConvertToHexEncodedString(hash) + "." + ConvertToHexEncodedString(salt);
                case "SHA512":
                    SHA512 sha512 = SHA512.Create();
                    data = sha512.ComputeHash(saltedPasswordAsBytes);
                    hash = sha512.ComputeHash(data);
                    return ConvertToHexEncodedString(hash) + "." + ConvertToHexEncodedString(salt);
            }

            // Any algorithm name other than the three handled gives an empty string.
            return "";
        }

        public static string CalculateMD5Hash(string str)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(str);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }

            return sb.ToString();
        }
        /// <summary>
        /// Calculate the MD5 hash of the data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string CalculateMD5Hash(byte[] data)
        {
            // Same uppercase hex output as the string overload, but over raw bytes with no UTF-8
            // step; the 16-byte digest gives 32 characters.
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(data);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }

            return sb.ToString();
        }
        /// <summary>
        /// Generate a cryptographically random password.
        /// See: https://msdn.microsoft.com/en-us/library/system.web.security.membership.generatepassword.aspx
        /// </summary>
        /// <param name="length">The length of the password, defaults to 32.</param>
        /// <returns></returns>
        public static string GetRandomPassword(int length = 32)
        {
            // GeneratePassword is asked for a minimum of zero non-alphanumeric characters. The two
            // replacements below then leave no '&' or '=' in the result and keep its length
            // unchanged.
            string password = Membership.GeneratePassword(length, 0);
            password = password.Replace('&', '^');
            password = password.Replace('=', '%');
            return password;
        }

        /// <summary>
        /// Check-path twin of CalculateKeyHashAndSalt: it uses the salt decoded from stored hex
        /// instead of a fresh one and returns the same HASH.SALT layout. Because the salt is
        /// re-encoded in uppercase, a stored string whose salt is lowercase hex will not match in
        /// Authenticate, even with the right password.
        /// </summary>
        private static string calculateKeyHashAndSalt(string password, string algorithm, string hexEncodedSalt)
        {
            byte[] unsaltedPasswordAsBytes = System.Text.Encoding.UTF8.GetBytes(password);

            byte[] salt = convertFromHexEncodedString(hexEncodedSalt);

            byte[] saltedPasswordAsBytes = unsaltedPasswordAsBytes.Concat(salt).ToArray();
            byte[] data;
            byte[] hash;

            switch (algorithm)
            {
                case "MD5":
                    MD5 md5 = MD5.Create();
                    data = md5.ComputeHash(saltedPasswordAsBytes);
                    hash = md5.ComputeHash(data);
                    break;
                case "SHA256":
                    SHA256 sha256 = SHA256.Create();
                    data = sha256.ComputeHash(saltedPasswordAsBytes);
                    hash = sha256.ComputeHash(data);
                    break;
                case "SHA512":
                    SHA512 sha512 = SHA512.Create();
                    data = sha512.ComputeHash(saltedPasswordAsBytes);
                    hash = sha512.ComputeHash(data);
                    break;
                default:
                    // An unhandled name returns empty, and Authenticate then reports a mismatch.
                    return "";
            }

            return convertToHexEncodedString(hash) + "." + convertToHexEncodedString(salt);
        }

        public static string ProtectString(string plainText)
        {
            // Create byte array of plainText
            byte[] plainBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            // Create Entropy and calculate create protected data
            byte[] entropy = new byte[20];

            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(entropy);
            }

            // CurrentUser scope means only the same Windows user account can unprotect the result.
            byte[] cipherBytes = ProtectedData.Protect(plainBytes, entropy, DataProtectionScope.CurrentUser);

            // The layout is cipher hex, a dot, then entropy hex. Hex digits contain no dot, so the
            // first dot is always the separator.
            return ConvertToHexEncodedString(cipherBytes) + "." + ConvertToHexEncodedString(entropy);
        }

        public static string UnprotectString(string hexEncodedCipherTextAndEntropy)
        {
            string result = "";

            // Any failure, such as bad hex, another user's data or changed entropy, is swallowed
            // and yields an empty string.
            try
            {
                int dotPosition = hexEncodedCipherTextAndEntropy.IndexOf('.');
                // A string with no dot, or with an empty half on either side, returns "" without
                // calling DPAPI.
                if (dotPosition > -1)
                {
                    string hexEncodedCipherText = hexEncodedCipherTextAndEntropy.Substring(0, dotPosition);
                    string hexEncodedEntropy = hexEncodedCipherTextAndEntropy.Substring(dotPosition + 1);

                    if ((hexEncodedCipherText != string.Empty) && (hexEncodedEntropy != string.Empty))
                    {
                        result = UnprotectString(hexEncodedCipherText, hexEncodedEntropy);
                    }
                }

            }
            catch (Exception)
            {
                // ignore exceptions
            }

            return result;
        }

        /// <summary>
        /// Decrypts cipher text with supplied hex encoded entropy and returns plain text string.
        /// </summary>
        /// <param name="hexEncodedCipherText"></param>
        /// <param name="hexEncodedEntropy"></param>
        /// <returns></returns>
        public static string UnprotectString(string hexEncodedCipherText, string hexEncodedEntropy)
        {
            // Decrypt cipher text back to plain text
            byte[] plainText = ProtectedData.Unprotect(convertFromHexEncodedString(hexEncodedCipherText), convertFromHexEncodedString(hexEncodedEntropy), DataProtectionScope.CurrentUser);
            // Unprotect errors are not caught in this overload, so its callers receive the
            // exception; the one-argument overload catches them.
            return System.Text.Encoding.UTF8.GetString(plainText);
        }

        public static byte[] ConvertFromHexEncodedString(string hexEncoding)
        {
            // Reads two characters at each even index; for example "0aFF" gives {0x0A, 0xFF}, and
            // either case is accepted. An odd length makes the last Substring run past the end and
            // throw, and a non-hex pair throws from Convert.ToByte.
            return Enumerable.Range(0, hexEncoding.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hexEncoding.Substring(x, 2), 16)).ToArray();
        }

        public static string ConvertToHexEncodedString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // "X2" writes each byte as two uppercase digits, so {10, 255} becomes "0AFF".
                sb.Append(data[i].ToString("X2"));
            }

            return sb.ToString();
        }

        public static AuthenticationResults Authenticate(string password, string hashAlgorithmKeyAndSalt)
        {
            // Checks run in order and return the first failure: empty password, empty stored
            // string, no ':' separator, unlisted algorithm, no '.' separator, then an empty hash
            // or a salt that is empty, odd in length or not all hex.
            if (string.IsNullOrEmpty(password))
            {
                return AuthenticationResults.NoPassword;
            }

            if (string.IsNullOrEmpty(hashAlgorithmKeyAndSalt))
            {
                return AuthenticationResults.NoHashAlgorithmKeyAndSalt;
            }

            string[] algorithmAndKeySalt = hashAlgorithmKeyAndSalt.Split(new char[] { ':' }, 2);
            if (algorithmAndKeySalt.Length != 2)
            {
                return AuthenticationResults.InvalidHashAlgorithmKeyAndSalt;
            }

            switch (algorithmAndKeySalt[0])
            {
                case "SHA1":
                case "SHA256":
                case "SHA512":
                case "MD5":
                    break;
                default:
                    return AuthenticationResults.UnknownHashAlgorithm;
            }

            string[] keyAndSalt = algorithmAndKeySalt[1].Split(new char[] { '.' }, 2);

            if (keyAndSalt.Length != 2)
            {
                return AuthenticationResults.InvalidHashAlgorithmKeyAndSalt;
            }
            // Validating the salt here keeps the hex decoder in calculateKeyHashAndSalt from
            // throwing. The hash part is only checked for being non-empty, because it is compared,
            // not decoded.
            if ((keyAndSalt[0] == "") || (keyAndSalt[1] == "") || (keyAndSalt[1].Length % 2 != 0) || !keyAndSalt[1].All(Uri.IsHexDigit))
            {
                return AuthenticationResults.InvalidHashAlgorithmKeyAndSalt;
            }

            // Rebuilds the full stored form from the password and stored salt, so one ordinal,
            // case-sensitive string comparison checks algorithm, hash and salt together.
            string passwordHashWithSalt = algorithmAndKeySalt[0] + ":" + calculateKeyHashAndSalt(password, algorithmAndKeySalt[0], keyAndSalt[1]);

            if (passwordHashWithSalt != hashAlgorithmKeyAndSalt)
            {
                return AuthenticationResults.Mismatch;
            }

            return AuthenticationResults.Success;
        }

        private static byte[] convertFromHexEncodedString(string hexEncoding)
        {
            // Same pair-wise decoding as ConvertFromHexEncodedString, with the same failure on
            // odd-length or non-hex input.
            return Enumerable.Range(0, hexEncoding.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hexEncoding.Substring(x, 2), 16)).ToArray();
        }

        private static string convertToHexEncodedString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].ToString("X2"));
            }

            return sb.ToString();
        }
    }
}
