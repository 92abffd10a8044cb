/*
 * Checks a password against a credential string of the form ALGORITHM:KEY.SALT, where ALGORITHM is
 * SHA1, SHA256, SHA512 or MD5 and SALT is even-length hex. Authenticate validates that shape, has
 * calculateKeyHashAndSalt rebuild the whole string from the password and given salt, and compares
 * the two. Each malformed part maps to its own AuthenticationResults value.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace syvodex.libSnarl
{
    public static class Snarl
    {
        public static AuthenticationResults Authenticate(string password, string hashAlgorithmKeyAndSalt)
        {
            if(string.IsNullOrEmpty(password))
                return AuthenticationResults.NoPassword;

            if(string.IsNullOrEmpty(hashAlgorithmKeyAndSalt))
                return AuthenticationResults.NoHashAlgorithmKeyAndSalt;

            // Splits at the first colon only, e.g. "SHA256:AB12.0F" gives "SHA256" and "AB12.0F";
            // a string with no colon is rejected.
            var s = hashAlgorithmKeyAndSalt.Split(new char[] { ':' }, 2);
            if(s.Length != 2)
                return AuthenticationResults.InvalidHashAlgorithmKeyAndSalt;

            // validate hash algo

            switch(s[0])
            {
                case "SHA1":
                case "SHA256":
                case "SHA512":
                case "MD5":
                    break;

                default:
                    return AuthenticationResults.UnknownHashAlgorithm;
            }

            // extract key and salt

            var p = s[1].Split(new char[] { '.' }, 2);
            if(p.Length != 2)
                return AuthenticationResults.InvalidHashAlgorithmKeyAndSalt;

            // convertFromHexEncodedString reads two characters at a time as hex and would throw
            // otherwise, so the salt is checked here first.
            if(p[0] == "" || p[1] == "" || p[1].Length % 2 != 0 || !p[1].All(Uri.IsHexDigit))
                return AuthenticationResults.InvalidHashAlgorithmKeyAndSalt;

            // use password, hash algorithm and salt to calculate the key

            var n = s[0] + ":" + calculateKeyHashAndSalt(password, s[0], p[1]);

            // Ordinal comparison: the rebuilt string uses uppercase hex for key and salt, so
            // lowercase hex in the input gives Mismatch even for the right password.
            if(n != hashAlgorithmKeyAndSalt)
                return AuthenticationResults.Mismatch;

            return AuthenticationResults.Success;
        }

        /// <summary>
        /// Hashes the UTF-8 password bytes followed by the salt bytes, hashes that digest once
        /// more, and returns HEX(second digest).HEX(salt); an unknown algorithm yields an empty
        /// string.
        /// </summary>
        static string calculateKeyHashAndSalt(string password, string algorithm, string hexEncodedSalt)
        {
            // calculate the key

            // obtain bytes for the password and salt
            var keyb = System.Text.Encoding.UTF8.GetBytes(password);
            var saltb = convertFromHexEncodedString(hexEncodedSalt);

            // get the bytes for the password, concatenated with the salt
            var kpsb = keyb.Concat(saltb).ToArray();

            byte[] h1, h2;

            switch(algorithm)
            {
                case "MD5":
                    var md5 = System.Security.Cryptography.MD5.Create();
                    h1 = md5.ComputeHash(kpsb);
                    h2 = md5.ComputeHash(h1);
                    break;

                case "SHA1":
                    var sha1 = System.Security.Cryptography.SHA1.Create();
                    h1 = sha1.ComputeHash(kpsb);
                    h2 = sha1.ComputeHash(h1);
                    break;

                case "SHA256":
                    var sha256 = System.Security.Cryptography.SHA256.Create();
                    h1 = sha256.ComputeHash(kpsb);
                    h2 = sha256.ComputeHash(h1);
                    break;

                case "SHA512":
                    var sha512 = System.Security.Cryptography.SHA512.Create();
                    h1 = sha512.ComputeHash(kpsb);
                    h2 = sha512.ComputeHash(h1);
                    break;

                default:
                    return "";
            }

            return convertToHexEncodedString(h2) + "." + convertToHexEncodedString(saltb);
        }

        static byte[] convertFromHexEncodedString(string hexEncoding)
        {
            // Parses two characters at each even index as base 16, so "0F1A" becomes {0x0F, 0x1A}.
            return Enumerable.Range(0, hexEncoding.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hexEncoding.Substring(x, 2), 16)).ToArray();
        }

        /// <summary>
        /// Two uppercase digits per byte; an empty array gives an empty string.
        /// </summary>
        static string convertToHexEncodedString(byte[] data)
        {
            var s = new StringBuilder();
            for(var i = 0 ; i != data.Length ; ++i)
                s.Append(data[i].ToString("X2"));
            return s.ToString();
        }
    }
}
