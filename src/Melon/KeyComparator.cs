using System;
using System.Security.Cryptography;
using System.Linq;


/* Simple helper class that uses KeyGenerator to generate a cryptographic hash of a supplied password and a supplied
 * salt, then compares the resulting hash with the supplied hash. You can use to to check for Snarl 3 network traffic
 * as well as OSD keys - all it needs to know is the hash, which it expects to find in the standard format (ie of the
 * format (hashtype):(hash).(salt-as-hex-string)
 */
namespace Melon
{
    /// <summary>
    /// This class is used to determine whether a particular key and type symbol (ie the encoded hash and salt that represents the key) is supported.
    /// </summary>
    public class KeyComparator
    {
        private string
            _expectedKey = "",
            _generatedKey = "";
        private bool
            _isValid,
            _matches;
        private KeyCompareFailures
            _why;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="password">Password to test</param>
        /// <param name="typeKeyHashAndSalt">Hash and salt symbol to test against</param>
        public KeyComparator(string password, string typeKeyHashAndSalt)
        {
            // _why is set before each check, so an early return leaves the reason of the check
            // that stopped it.
            _why = KeyCompareFailures.NoPasswordSupplied;
            if (String.IsNullOrEmpty(password))
            {
                // No password supplied
                return;
            }

            _why = KeyCompareFailures.NoKeyHashAndSaltSupplied;
            if (String.IsNullOrEmpty(typeKeyHashAndSalt))
            {
                // No digest supplied
                return;
            }

            _why = KeyCompareFailures.InvalidKeyHashAndSalt;
            // The expected form is type:hash.salt. A second ':' anywhere gives three parts and is
            // rejected.
            string[] algorithmAndKeySalt = typeKeyHashAndSalt.Split(new char[] { ':' });
            if (algorithmAndKeySalt.Length != 2)
            {
                return;
            }
            // A '.' inside the hash or the salt also gives more than two parts and is rejected.
            string[] keyAndSalt = algorithmAndKeySalt[1].Split(new char[] { '.' });
            if (keyAndSalt.Length != 2)
            {
                // We need 2 parts.
                return;
            }

            _why = KeyCompareFailures.InvalidKeyHash;
            if (String.IsNullOrEmpty(keyAndSalt[0]))
            {
                return;
            }
            _why = KeyCompareFailures.InvalidSalt;
            // The salt must be whole hex bytes. "0A1F" passes as two bytes; "0A1" fails on its odd
            // length.
            if (String.IsNullOrEmpty(keyAndSalt[1]) || keyAndSalt[1].Length % 2 != 0 || !keyAndSalt[1].All(Uri.IsHexDigit))
            {
                return;
            }

            // All valid; store key for comparison and check
            _expectedKey = keyAndSalt[0];
            KeyGenerator kgen = new KeyGenerator(algorithmAndKeySalt[0], password, _stringToByteArray(keyAndSalt[1]));
            _isValid = kgen.IsValid;
            // The generator's reason replaces InvalidSalt here. It is NoFailure when the hash was
            // produced, and is refined below.
            _why = kgen.Why;

            if (_isValid)
            {
                // Do the match
                _generatedKey = kgen.Hash;
                // This is an ordinal, case-sensitive comparison. KeyGenerator writes uppercase
                // hex, so a lowercase expected hash never matches.
                _matches = _generatedKey == _expectedKey;
                if (_matches)
                {
                    _why = KeyCompareFailures.NoFailure;
                    return;
                }
                _why = KeyCompareFailures.KeyMismatch;
            }
        }

        /// <summary>
        /// Indicates whether the key is valid
        /// </summary>
        public bool IsValid
        {
            get { return _isValid; }
        }

        /// <summary>
        /// Indicates whether the passwords match
        /// </summary>
        public bool Matches
        {
            get { return _matches; }
        }

        /// <summary>
        /// Failure reason, if it failed
        /// </summary>
        public KeyCompareFailures Why
        {
            get { return _why; }
        }


        /// <summary>
        /// Convert hex string to a byte array
        /// </summary>
        /// <param name="hex">hex string to convert</param>
        /// <returns>The equivalent byte[]</returns>
        private byte[] _stringToByteArray(string hex)
        {
            // This takes every even offset and parses two hex characters, so "0AFF" gives { 0x0A,
            // 0xFF }. It relies on the constructor's even-length and hex-digit checks.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }
    }
}
