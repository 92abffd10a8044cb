/*
 * Decrypts hex-encoded SNP payloads. calculateKey hashes the password joined with the salt to form
 * the key, and Decrypt trims that key for AES and reads the plaintext through a CryptoStream. The
 * same hex decoder turns the salt, the IV and the data into bytes. Decrypt reports success only
 * when it produced non-empty text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using syvodex.libSnarl;

namespace Snarl50.Transports
{
  /// <summary>
  /// Decrypting helper class for encrypted SNP content.
  /// </summary>
  class SnpDecryptoMatic
  {
    /// <summary>
    /// Main entry point to decrypt using the pre-agreed partameters
    /// </summary>
    /// <param name="hashAlgorithm">MD5, SHA256 or SHA512</param>
    /// <param name="password">Private password</param>
    /// <param name="hexEncodedSalt">Salt value, HEX encoded</param>
    /// <param name="encryptionAlgorithm">Only AES256 currently supported</param>
    /// <param name="hexEncodedIV">Initialisation Vector, HEX encoded</param>
    /// <param name="hexEncodedData">Input data, HEX encoded</param>
    /// <param name="decodedData">Output string</param>
    /// <returns>True if any data was decrypted</returns>
    public bool Decrypt( syvodex.libSnarl.HashTypes hashAlgorithm, 
                          string password,
                          string hexEncodedSalt,
                          syvodex.libSnarl.EncryptionTypes encryptionAlgorithm,
                          string hexEncodedIV,
                          string hexEncodedData,
                          out string decodedData )
    {
      decodedData = "";
      byte[] key;
      // An unsupported hash type gives no key and fails here, before any cipher is created.
      if ( !calculateKey( hashAlgorithm,
                          password,
                          hexEncodedSalt,
                          out key ) )
      {
        return false;
      }

      SymmetricAlgorithm cipher = null;
      switch ( encryptionAlgorithm )
      {
        case syvodex.libSnarl.EncryptionTypes.AES256:
          cipher = new AesManaged();
          break;
        
        default:
          return false;
      }

      // AES-256 takes the first 32 bytes of a longer hash (SHA512)
      cipher.Key = key.Take( 32 ).ToArray();
      // The IV is converted outside the try block, so malformed IV hex throws to the caller
      // instead of returning false.
      cipher.IV = ConvertFromHexEncodedString( hexEncodedIV );
      cipher.Padding = PaddingMode.PKCS7;
      // Failures while decrypting, such as bad data hex, a wrong key or bad padding, are
      // swallowed, leaving decodedData empty so the method returns false.
      try
      {
        ICryptoTransform ict = cipher.CreateDecryptor( cipher.Key, cipher.IV );
        using ( MemoryStream ms = new MemoryStream( ConvertFromHexEncodedString( hexEncodedData ) ) )
        {
          using ( CryptoStream cs = new CryptoStream( ms, ict, CryptoStreamMode.Read ) )
          {
            using ( StreamReader sr = new StreamReader( cs ) )
            {
              decodedData = sr.ReadToEnd();
            }
          }
        }
      }
      catch ( Exception ) { }
      return (decodedData.Length > 0);
    }




    /// <summary>
    /// Reads two hex characters per byte, either case: "0aFF" becomes {0x0A, 0xFF}. An odd-length
    /// string throws at the final single character.
    /// </summary>
    private byte[] ConvertFromHexEncodedString( string hexEncoding )
    {
      return Enumerable.Range( 0, hexEncoding.Length ).Where( x => x % 2 == 0 ).Select( x => Convert.ToByte( hexEncoding.Substring( x, 2 ), 16 ) ).ToArray();
    }

    /// <summary>
    /// Takes the hash of the UTF-8 password bytes followed by the salt bytes. MD5 gives 16 bytes,
    /// so Decrypt's Take(32) yields a 128-bit AES key; SHA256 gives exactly 32; SHA512 gives 64, of
    /// which the first 32 are used.
    /// </summary>
    private bool calculateKey( HashTypes hashAlgorithm, string password, string salt, out byte[] key )
    {
      byte[] passwordBytes = Encoding.UTF8.GetBytes( password );
      byte[] saltBytes = ConvertFromHexEncodedString( salt );
      byte[] saltedPassword = passwordBytes.Concat( saltBytes ).ToArray();
      HashAlgorithm md = null;

      switch ( hashAlgorithm )
      {
        case HashTypes.MD5:
          md = MD5.Create();
          break;

        case HashTypes.SHA256:
          md = SHA256.Create();
          break;

        case HashTypes.SHA512:
          md = SHA512.Create();
          break;
      }

      if ( md != null )
      {
        key = md.ComputeHash( saltedPassword );
        return true;
      }

      key = new byte[0];
      return false;

    }

    /// <summary>
    /// Upper-case two-digit output, e.g. {10, 255} gives "0AFF", which the decoder above reads back
    /// to the same bytes.
    /// </summary>
    private string convertToHexEncodedString(byte[] data)
    {
      StringBuilder sb = new StringBuilder();
      for ( int loop=0; loop < data.Length; loop++ )
      {
        sb.Append( data[loop].ToString( "X2" ) );
      }

      return sb.ToString();
    }
  }
}
