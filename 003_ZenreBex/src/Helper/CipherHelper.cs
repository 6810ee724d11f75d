using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ZenreBex.Helper
{
    public class CipherHelper
    {
        public static readonly string AesIV = "AES_IV_PLACEHOLD";
        public static readonly string AesTestKey = "AES_TEST_KEY_PLACEHOLDER_012345";

        #region helper methods

        public static string GetVstRsaPublicKey()
        {
            var appSettings = new System.Configuration.AppSettingsReader();
            var testMode = (string)appSettings.GetValue("TestMode", typeof(string));
            return testMode.ToLower() == "true" ? Encoding.UTF8.GetString(Properties.Resources.BraladorTestVsTransferPublicKey) : Encoding.UTF8.GetString(Properties.Resources.BraladorVsTransferPublicKey);
        }

        public static string GetRstRsaPublicKey()
        {
            var appSettings = new System.Configuration.AppSettingsReader();
            var testMode = (string)appSettings.GetValue("TestMode", typeof(string));
            return testMode.ToLower() == "true" ? Encoding.UTF8.GetString(Properties.Resources.BraladorTestRstTransferPublicKey) : Encoding.UTF8.GetString(Properties.Resources.BraladorRstTransferPublicKey);
        }

        public static byte[] EncryptRSA(byte[] input, string publicKeyXml)
        {
            var rsa = new RSACryptoServiceProvider();

            rsa.FromXmlString(publicKeyXml);
            var result = rsa.Encrypt(input, false);
            rsa.Dispose();

            return result;
        }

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
            if (aPassword.Length > 32)
                throw new Exception("Das Passwort darf maximal 32 Zeichen lang sein.");

            if (string.IsNullOrEmpty(aText))
                return "";

            var _iv = Encoding.ASCII.GetBytes(initialVector);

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
                    using (var writer = new StreamWriter(inputToEncrypt))
                    {
                        writer.Write(aText);
                    }
                    bytes = myOutputStream.ToArray();
                }
            }

            return Convert.ToBase64String(bytes);
        }

        public static string AESDecryptTextBase64(string aCipherText, string aPassword, string initialVector, bool paddingZeros = true)
        {
            if (string.IsNullOrEmpty(aCipherText))
                return "";

            var _iv = Encoding.ASCII.GetBytes(initialVector);
            var buffer = Convert.FromBase64String(aCipherText);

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

        public static void EncodeXmlContentHybrid(XmlDocument doc, string aesIV, string rsaPublicKeyXml, string aesKey)
        {
            try
            {
                // AESkeyCode-Node mit RSA-verschlüsseltem aeskey einfügen
                var aesKeyCode = Convert.ToBase64String(EncryptRSA(Encoding.UTF8.GetBytes(aesKey), rsaPublicKeyXml));

                var docText = AESEncryptTextBase64(doc.DocumentElement.InnerXml, aesKey, aesIV, false);
                doc.DocumentElement.InnerXml = "";

                var aesVerschnode = doc.CreateNode(XmlNodeType.Element, "encoded_content", "");
                doc.DocumentElement.AppendChild(aesVerschnode);

                var akAttr = doc.CreateAttribute("encryption_code");
                akAttr.Value = aesKeyCode;
                aesVerschnode.Attributes.Append(akAttr);

                aesVerschnode.InnerText = docText;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in EncodeXmlContentHybrid:\r\n", ex);
            }
        }

        #endregion
    }
}
