/*
 * Supplies RSA public keys from embedded resources and encrypts the content of an XML document
 * with a hybrid scheme. Both key getters choose the test or the production key based on the
 * TestMode app setting. EncodeXmlContentHybrid encrypts the root's inner XML with AES and encrypts
 * the AES key itself with RSA. It then replaces the content with a single element holding both,
 * leaving the root element in place.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using elrevio;

namespace ZenreBex.Helper
{
    public class CipherHelper
    {
        public static readonly string AesIV = "AES_IV_PLACEHOLD";
        public static readonly string AesTestKey = "AES_TEST_KEY_PLACEHOLDER_012345";

        #region helper methods

        public static string GetVstRsaPublicKey()
        {
            // AppSettingsReader throws when the TestMode key is missing. Only the value true, in
            // any letter case, selects the test key.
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

        /// <summary>
        /// The caller supplies the AES key and IV as strings; rsaPublicKeyXml is XML key text such
        /// as the getters above return.
        /// </summary>
        public static void EncodeXmlContentHybrid(XmlDocument doc, string aesIV, string rsaPublicKeyXml, string aesKey)
        {
            try
            {
                // AESkeyCode-Node mit RSA-verschlüsseltem aeskey einfügen
                var aesKeyCode = Convert.ToBase64String(CipherFunctions.EncryptRSA(Encoding.UTF8.GetBytes(aesKey), rsaPublicKeyXml));

                // The content must be read before the root is cleared below; swapping the two
                // steps would encrypt an empty string.
                var docText = CipherFunctions.AESEncryptTextBase64(doc.DocumentElement.InnerXml, aesKey, aesIV, false);
                // Only the children are removed; the root's name and attributes stay.
                doc.DocumentElement.InnerXml = "";

                var aesVerschnode = doc.CreateNode(XmlNodeType.Element, "encoded_content", "");
                doc.DocumentElement.AppendChild(aesVerschnode);

                var akAttr = doc.CreateAttribute("encryption_code");
                akAttr.Value = aesKeyCode;
                aesVerschnode.Attributes.Append(akAttr);

                // The result is the root holding one encoded_content element: its encryption_code
                // attribute holds the Base64 RSA-encrypted key and its text holds the AES
                // ciphertext.
                aesVerschnode.InnerText = docText;
            }
            catch (Exception ex)
            {
                // Any failure, including a document with no root element, is wrapped with the
                // method name.
                throw new Exception("Fehler in EncodeXmlContentHybrid:\r\n", ex);
            }
        }

        #endregion
    }
}
