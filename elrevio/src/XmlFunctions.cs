using Org.BouncyCastle.Asn1.Pkcs;
using System;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace elrevio
{
    public class XmlFunctions
    {
		#region Public Constants

		/// <summary>utf-8 Xml Header.</summary>
		/// <remarks> Set Encoding=utf-16 after changing encodings, so that the first line is not incorrect. </remarks>
		public const string csXMLHeaderUTF8 = @"<?xml version=""1.0"" encoding=""utf-8""?>";

		#endregion

		#region Xml Functions

		/// <summary>Adds a textnode with the given text.</summary>
		public static XmlText AddTextNode(XmlNode node, string nodeText)
		{
			if (node == null) return null;
			XmlText txtNode = node.OwnerDocument.CreateTextNode(nodeText);
			node.AppendChild(txtNode);
			return txtNode;
		}

		/// <summary>Adds a new childnode with the given name.</summary>
		public static XmlElement AddChildElement(XmlNode node, string elementName)
		{
			if (node == null) return null;
			XmlElement elem = node.OwnerDocument.CreateElement(elementName);
			node.AppendChild(elem);
			return elem;
		}

		/// <summary>Adds a new childnode with the given name.</summary>
		public static XmlElement AddChildElement(XmlNode node, string elementName, string nameSpaceURI)
		{
			if (node == null) return null;
			XmlElement elem = node.OwnerDocument.CreateElement(elementName, nameSpaceURI);
			node.AppendChild(elem);
			return elem;
		}
		
		/// <summary>Add an attribute.</summary>
		/// <remarks>
		/// <list type="table">
		/// <listheader>Parameters</listheader>
		/// <item>
		/// <term>node</term>
		/// <description>Owner node.</description>
		/// </item>
		/// <item>
		/// <term>name</term>
		/// <description>Attributename.</description>
		/// </item>
		/// <item>
		/// <term>value</term>
		/// <description>Attributevalue.</description>
		/// </item>
		/// </list>
		/// </remarks>
		public static XmlAttribute AddAttribute(XmlNode node, string name, string value)
		{
			if (node == null) return null;
			XmlAttribute att = node.OwnerDocument.CreateAttribute(name);
			att.Value = value;
			node.Attributes.Append(att);
			return att;
		}


		/// <summary>Generates a standard error result xml from the given string values.</summary>
		/// <remarks>
		/// <list type="table">
		/// <listheader><description>items</description></listheader>
		/// <item>
		/// <term>exceptionType</term>
		/// <description>Type of the exception.</description>
		/// </item>
		/// <item>
		/// <term>errMessage</term>
		/// <description>Message of the exception.</description>
		/// </item>
		/// <item>
		/// <term>errDetails</term>
		/// <description>Additional details.</description>
		/// </item>
		/// </list>
		/// </remarks>
		public static string GenerateErrorXML(string exceptionType, string errMessage, string errDetails)
		{
			return string.Format(@"<?xml version=""1.0"" encoding=""utf-8""?><error_result><exceptiontype>{0}</exceptiontype><message>{1}</message><detail>{2}</detail></error_result>"
				, SecurityElement.Escape(exceptionType), SecurityElement.Escape(errMessage), SecurityElement.Escape(errDetails));
		}

		/// <summary>Generates a standard error result xml from an exception.</summary>
		/// <param name="aEx">Exception to analyze.</param>
		/// <remarks>If the exception has an inner exception it gets written to the detail element.</remarks>
		public static string GenerateErrorXML(Exception aEx)
		{
			string aErrorXML = @"<?xml version=""1.0"" encoding=""utf-8""?><error_result><exceptiontype>{0}</exceptiontype><message>{1}</message><detail>{2}</detail></error_result>";
			string exAdd = "";
			if (aEx.InnerException != null) exAdd = @"[" + aEx.InnerException.GetType().ToString() + @"] " + aEx.InnerException.Message;
			return string.Format(aErrorXML
				, aEx.GetType().ToString()
				, SecurityElement.Escape(aEx.Message), SecurityElement.Escape(exAdd));
		}


        /// <summary>
        /// Transforms Xml with Xsl to a specified Outputfile.
        /// </summary>
        /// <param name="xmlFileName"></param>
        /// <param name="xslFileName"></param>
        /// <param name="outputFileName"></param>
        public static void TransformXmlWithXsl(string xmlFileName, string xslFileName, string outputFileName)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(xslFileName);
            xslt.Transform(xmlFileName, outputFileName);
        }

        /// <summary>
        /// Transforms Xml with Xsl to a Outputstring.
        /// </summary>
        /// <param name="aXmlDoc"></param>
        /// <param name="aXslDoc"></param>
        /// <returns>Output of Transformation.</returns>
        public static string TransformXmlWithXsl(XmlDocument aXmlDoc, XmlDocument aXslDoc)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(aXslDoc, new XsltSettings(true, true), new XmlUrlResolver());
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            System.IO.StreamWriter sw = new System.IO.StreamWriter(ms);
			string transString = "";
			try
			{
	            xslt.Transform(aXmlDoc, null, sw);
	            ms.Position = 0;
	            transString = new System.IO.StreamReader(ms).ReadToEnd();
			} finally {
				sw.Close();
			}
            return transString;
        }

        /// <summary>
        /// Checks and validates xml-Document with xsd-string
        /// </summary>
        /// <param name="aXmlDoc"></param>
        /// <param name="aXsd"></param>
        /// <param name="aHandler"></param>
        public static void CheckXmlWithXsd(XmlDocument aXmlDoc, XmlSchema aXsd, ValidationEventHandler aHandler)
        {
            aXmlDoc.Schemas.Add(aXsd);
            aXmlDoc.Validate(aHandler);
        }

        /// <summary>
        /// Checks and validates xml-string with xsd-string
        /// </summary>
        /// <param name="xmlContent"></param>
        /// <param name="xsdContent"></param>
        /// <param name="eventHandler"></param>
        public static void CheckXmlWithXsd(string xmlContent, string xsdContent, ValidationEventHandler eventHandler)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xmlContent);
            XmlSchema schema = XmlSchema.Read(new System.IO.StringReader(xsdContent), eventHandler);
            document.Schemas.Add(schema);
            document.Validate(eventHandler);
        }

        /// <summary>
        /// Check and validate xml-Document with xsd.
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="xsdContent"></param>
        /// <param name="eventHandler"></param>
        public static void CheckXmlWithXsd(XmlDocument xmlDoc,string xsdContent, ValidationEventHandler eventHandler)
        {
            XmlSchema schema = XmlSchema.Read(new System.IO.StringReader(xsdContent), eventHandler);
            xmlDoc.Schemas.Add(schema);
            xmlDoc.Validate(eventHandler);
        }
        #endregion

        #region Methods to en- and decrypt Xml

        /// <summary>
        /// Encrypts the full xml-document with the given AES-Key and IV. 
        /// Copies the encrypted xml-document to the &lt;encoded_content&gt; element.
        /// </summary>
        /// <param name="doc">Xml-Document to encrypt.</param>
        /// <param name="aesIV">AES IV</param>
        /// <param name="aesKey">AES-Key</param>
        public static void EncodeXmlContent(XmlDocument doc, string aesIV, string aesKey)
        {
            try
            {
                string s = CipherFunctions.AESEncryptTextBase64(doc.DocumentElement.InnerXml, aesKey, aesIV, false);
                doc.DocumentElement.InnerXml = ""; // Alle Kindelemente löschen!
                AddChildElement(doc.DocumentElement, @"encoded_content").InnerText = s;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in EncodeXmlContent:\r\n", ex);
            }
        }

        /// <summary>
        /// Encrypts the content of the xml-document with the given AES-Key with IV. 
        /// AES-Key itself is encrypted by RSA-Public-Key.
        /// </summary>
        /// <param name="doc">Xml-document to encrypt.</param>
        /// <param name="aesIV">AES-IV</param>
        /// <param name="rsaPublicKeyXml">RSA-Public-Key to encrypt the AES-Key.</param>
        /// <param name="aesKey">AES-Key to encrypt the Document.</param>
        public static void EncodeXmlContentHybrid(XmlDocument doc, string aesIV, string rsaPublicKeyXml, string aesKey)
        {
            try
            {
                string ek = Convert.ToBase64String(CipherFunctions.EncryptRSA(System.Text.Encoding.UTF8.GetBytes(aesKey), rsaPublicKeyXml));
                string s = CipherFunctions.AESEncryptTextBase64(doc.DocumentElement.InnerXml, aesKey, aesIV,false);
                doc.DocumentElement.InnerXml = ""; // Alle Kindelemente löschen!
                XmlElement elem = AddChildElement(doc.DocumentElement, @"encoded_content");
                AddAttribute(elem, @"encryption_code", ek);
                elem.InnerText = s;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in EncodeXmlContentHybrid:\r\n", ex);
            }
        }

        /// <summary>
        /// Decrypts a full xml-document with AES symmetric-key and IV.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="aesIV"></param>
        /// <param name="aesKey"></param>
        public static void DecodeXmlContent(XmlDocument doc, string aesIV, string aesKey)
        {
            try
            {
                XmlNode node = doc.DocumentElement.SelectSingleNode(@"encoded_content");
                if (node == null)
                    throw new Exception("No encrypted Xml found.");

                string s = CipherFunctions.AESDecryptTextBase64(node.InnerText, aesKey, aesIV, false);
                doc.DocumentElement.InnerXml = "";
                doc.DocumentElement.InnerXml = s;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in DecodeXmlContent:\r\n", ex);
            }
        }

        /// <summary>
        /// Decrypts a xml-document with AES symmetric-key (with IV) and RSA public/private-key.
        /// </summary>
        /// <param name="doc">Xml-document to decrypt.</param>
        /// <param name="aesIV">AES inizialization vector.</param>
        /// <param name="rsaPrivateKeyXml">RSA private key to decrypt AES-Key.</param>
        public static string DecodeXmlContentHybrid(XmlDocument doc, string aesIV, string rsaPrivateKeyXml)
        {
            try
            {
                XmlNode node = doc.DocumentElement.SelectSingleNode(@"encoded_content");
                if (node == null)
                    throw new Exception("No encrypted Xml found.");

                string aesKey = System.Text.Encoding.UTF8.GetString(CipherFunctions.DecryptRSA(Convert.FromBase64String(node.Attributes["encryption_code"].Value), rsaPrivateKeyXml));

                string s1 = node.InnerText;
                string s2 = "";
                try
                {
                    s2 = CipherFunctions.AESDecryptTextBase64(s1, aesKey, aesIV, false);
                }
                catch
                {
                    s2 = CipherFunctions.AESDecryptTextBase64(s1, aesKey, aesIV, true);
                }

                doc.DocumentElement.InnerXml = "";
                doc.DocumentElement.InnerXml = s2;
                return aesKey;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in DecodeXmlContentHybrid:\r\n", ex);
            }
        }

        #endregion
    }

}
