/*
 * Wraps the .NET RSA and AES providers for byte and text encryption, and builds a salted MD5 hex
 * digest. The AES text methods turn the password into a 256-bit key, run in ECB mode and exchange
 * Base64 strings. Decrypting needs the same password and padding choice that were used for
 * encrypting. AESEncryptText and AESDecryptText pin the IV constant and PKCS7 padding, so they
 * pair with each other.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace elrevio
{
    public class CipherFunctions
    {
        /// <summary>RSA-Schlüsselpaar (XML), mit dessen öffentlichem Teil das Datenbank-Passwort der Einstellungen verschlüsselt ist.</summary>
        public const string csRSAPPKey = "<RSAKeyValue><Modulus>poo4TXJP2J5FZ6srInCj8UcTIfmCHZ0CFwm6ok0E/3EHVJ/suvuvgD+2UHeBsuYWj/xUZVX5tXsJugsNzn0hN22I2HH2NqXhZNnx5p02jcHRCgMO+Vq0r3y6xw0CYdRYmJVaZhX5OrhP0vDvVP81RAya9sPfaISuxkjb7jqEFbQxhYQWBetP+xd1nwQYPZfQ0yz2ss6z7aOqnQwMouvUl/SwPtSKUzAUnHvk+f9DXlpEMTZvAypdnEN0dDpLZv8LaXX2T20Q2niT/uJ9lnlJ0ghIk6uTZSRqohXYBUVRUWm1YolH6w9+to1dQtqf2hVDWwcqAwSbuz7f5GTPTtfjkQ==</Modulus><Exponent>AQAB</Exponent><P>5bWyhhQEIcFoYm38/qKARSBH5ldytDL2GtniBUY78ho+Zzen5vfDQGbwydLSFuM3XIayLXUNVtAYc8XvQgJQrble1t0wapfIUnNz1cAZrRfP+TSJ7PfwUaJARg5k3A9WcOkXS/DcQLwE5RHROra6PNxFTNHBwymWTOzMHwmSFhs=</P><Q>uZmzFzGpw7DjhrzeNR4C0BmCpDUDRZSDM+no9pzso5IRlikqmG/dwGFaEnvf0HsbzHsYws5IRHtScIjQ02C9ch4ZSnXMNDvQP/N71T6hjpblMRRbG+ivjYnOF7CdsnjunD/9Q4tpYp9B/P2+8gH1md7YTIXlI09H26lH+suH98M=</Q><DP>rsStDQHRmvURvEG+iOWN/gnvajsCVEOppwg6xJSJK0v4SoO3xSygazFm5cb2fN9m0YjRq3AxM+mjkQH5ZRlp1KMCmysymQbeLI0WhnxfjKhfXVUx0w9Y0mNFz4dICX3J4KIXTXn1uXLTroz9yVQZIhDc0POOHjRX3DMVok+fzB0=</DP><DQ>LSRZDtchd1tau7bMRRcbkAnkYJQUS6QnlUTbSMA6Pj6U0HUKyzDKOrRy9/PxKAAJbt6x0w/hO+bS0lQ0lnT9Hvh7JkUoebvilutdvywQl2HUNO/CiTM7H63Y1qI6eOI5Bv/5Vahe5YHexu3gt3QKjHZLHbGjXcc2rxKpUzKVy4k=</DQ><InverseQ>bkNi/z3hafeho4UKclL+D52iMhNGpsTlzYg+t1t7xBITnQbrJAt/5W/8QulHEIQH208cmbm74xx8Xg475Uf1FSiBEyD5Ingb+/YfsoAXur2W+qkIw9JukwMTUwZmzmrS7T57efIfE4ViPYqP3tXqTiyIXtBtfc83nYoMlFPSoQE=</InverseQ><D>UnnROEmMUXLQXG7ghcXS6wKP7xtp3NCM4GvpCceq2fZX8wjgbBmI6LKkz2TfzoE0W0pTYXwalk3Am2ouBDzj3ldYlhiaHqY34YIt0k+5XKrHo3WwTL0nDmFu/nTq4RgQaEBO7I+lRfdRUN4RKL7a2kCD3gFS+qf7Bie/A1PnZfdxgWvF0S6ZO/XSMRSvU2KZJXUgqjz2sz/3DLi0WsOOvZRrIJdSYSYSY9uEt5EwJrNeOzW5J7duJCub93N2nK0LfNmASSRG1DDLmTygHpX42nWnYtDAeLBLgMBjRbh6TrLgvNOZIwTEpYdaLCSKr9dS3D8HblaSFbVgEmDV/tyMoQ==</D></RSAKeyValue>";

        /// <summary>
        /// Sixteen ASCII characters give the 16 bytes an AES IV must have.
        /// </summary>
        private const string csAesIV = "elrevio-aes-iv16";
        private const string csMD5Salt = "elrevio";

        /// <summary>
        /// With fOAEP false, Encrypt pads with PKCS#1 v1.5, so input longer than the modulus length
        /// minus 11 bytes throws a CryptographicException.
        /// </summary>
        public static byte[] EncryptRSA(byte[] input, string publicKeyXml)
        {
            var rsa = new RSACryptoServiceProvider();

            rsa.FromXmlString(publicKeyXml);
            var result = rsa.Encrypt(input, false);
            rsa.Dispose();

            return result;
        }

        /// <summary>
        /// The key XML must include the private parameters; a public key alone makes Decrypt throw
        /// a CryptographicException.
        /// </summary>
        public static byte[] DecryptRSA(byte[] input, string publicAndPrivateKeyXml)
        {
            var rsa = new RSACryptoServiceProvider();

            rsa.FromXmlString(publicAndPrivateKeyXml);
            var result = rsa.Decrypt(input, false);
            rsa.Dispose();

            return result;
        }

        public static string AESEncryptTextBase64(string aText, string aPassword, string initialVector, bool paddingZeros = true)
        {
            // The check counts characters and runs before the empty-text check, so a 33-character
            // password throws even when the text is empty.
            if (aPassword.Length > 32)
                throw new Exception("Das Passwort darf maximal 32 Zeichen lang sein.");

            if (string.IsNullOrEmpty(aText))
                return "";

            var _iv = Encoding.ASCII.GetBytes(initialVector);

            // PadRight fills the password with '0' up to 32 characters, e.g. "abc" plus 29 zeros,
            // which UTF-8 turns into a 32-byte AES-256 key. Any non-ASCII character adds bytes and
            // gives a key length that AES rejects.
            var aesCrypto = new AesCryptoServiceProvider
            {
                KeySize = 256,
                Key = Encoding.UTF8.GetBytes(aPassword.PadRight(32, '0')),
                Mode = CipherMode.ECB,
                Padding = paddingZeros ? PaddingMode.Zeros : PaddingMode.PKCS7
            };

            var transform = aesCrypto.CreateEncryptor();
            byte[] bytes;
            using (var myOutputStream = new MemoryStream())
            {
                using (var inputToEncrypt = new CryptoStream(myOutputStream, transform, CryptoStreamMode.Write))
                {
                    // Disposing the writer closes the CryptoStream, which writes the final padded
                    // block; MemoryStream.ToArray still works after that close.
                    using (var writer = new StreamWriter(inputToEncrypt))
                    {
                        writer.Write(aText);
                    }
                    bytes = myOutputStream.ToArray();
                }
            }

            // The ciphertext is whole 16-byte blocks: five ASCII characters become one block,
            // which is 24 Base64 characters.
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// With zero padding the decryptor removes nothing, so the text comes back followed by the
        /// '\0' characters that filled its last block; PKCS7 padding is stripped exactly.
        /// </summary>
        public static string AESDecryptTextBase64(string aCipherText, string aPassword, string initialVector, bool paddingZeros = true)
        {
            if (string.IsNullOrEmpty(aCipherText))
                return "";

            var _iv = Encoding.ASCII.GetBytes(initialVector);
            var buffer = Convert.FromBase64String(aCipherText);

            // The IV must come to exactly 16 bytes, or its setter throws a CryptographicException.
            var aesCrypt = new AesCryptoServiceProvider
            {
                IV = _iv,
                KeySize = 256,
                Key = Encoding.UTF8.GetBytes(aPassword.PadRight(32, '0')),
                Mode = CipherMode.ECB,
                Padding = paddingZeros ? PaddingMode.Zeros : PaddingMode.PKCS7
            };

            var transform = aesCrypt.CreateDecryptor(aesCrypt.Key, aesCrypt.IV);
            string output;
            using (var ms = new MemoryStream(buffer))
            {
                using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Read))
                {
                    using (var clearTextStream = new StreamReader(cs))
                    {
                        output = clearTextStream.ReadToEnd();
                    }
                }
            }
            return output;
        }

        public static string AESEncryptText(string aText, string aPassword)
        {
            // Uses the IV constant and PKCS7 padding; AESDecryptText applies the same settings to
            // read the result back.
            return AESEncryptTextBase64(aText, aPassword, csAesIV, false);
        }

        public static string AESDecryptText(string aCipherText, string aPassword)
        {
            return AESDecryptTextBase64(aCipherText, aPassword, csAesIV, false);
        }

        public static string ComputeSaltedMD5Hash(string aText)
        {
            using (var md5 = MD5.Create())
            {
                // The salt goes first; a null text concatenates as empty, so only the salt is
                // hashed.
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(csMD5Salt + aText));
                // BitConverter yields "0A-1B-..."; dropping the hyphens and lowering the case
                // gives 32 lowercase hex digits for the 16-byte digest.
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }
    }
}
