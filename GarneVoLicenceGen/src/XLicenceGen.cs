/*
 * Builds an XML licence document whose root holds one "licence" element, and lets callers read and
 * set attributes on that element. EncodeDoc replaces the root's child markup with text from
 * CipherFunctions.AESEncryptText, using key material taken from a fresh GUID that is stored in the
 * root's "value" attribute; DecodeDoc reverses this. The fState field records which form the
 * document is in. Attribute access requires the Decoded state, so an encoded document must go
 * through DecodeDoc first. Documents can also be loaded or replaced from a string or file, where
 * the caller declares which state the content is in.
 */
using System;

using System.Xml;
using elrevio;

namespace GarneVo.LicenceGen
{
    public enum XLicenceGenState
    {
        Undefined,
        Decoded,
        Encoded
    }

    public class XLicenceGen
    {
        /// <summary>
        /// Only Decoded and Encoded are ever assigned here; the constructor starts in Decoded, so
        /// Undefined never occurs.
        /// </summary>
        XLicenceGenState fState;
        XmlDocument fDoc = new XmlDocument();

        public XLicenceGen(string docNodeName)
        {
            // A null name throws here from Trim; a blank or whitespace-only name falls back to the
            // default root name.
            if (docNodeName.Trim().Length == 0)
            {
                docNodeName = "eprdlicence";
            }
            // The name is inserted into the markup without escaping, so a name that is not a valid
            // XML element name makes the InnerXml assignment throw.
            fDoc.InnerXml = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\" ?><{0} version=\"1.0\" value=\"\"/>", docNodeName);
            XmlFunctions.AddChildElement(fDoc.DocumentElement, "licence");
            fState = XLicenceGenState.Decoded;
        }

        /// <summary>
        /// No state check is made, so calling this on an Encoded document encodes the existing
        /// encoded text again with a new key.
        /// </summary>
        public void EncodeDoc()
        {
            try
            {
                // Default Guid formatting gives 36 characters with four hyphens. Substring(0, 32)
                // therefore keeps everything except the last four characters, hyphens included.
                string value = Guid.NewGuid().ToString();
                fDoc.DocumentElement.Attributes["value"].Value = value;
                // The key is written into the "value" attribute before this call, so the saved
                // document carries what DecodeDoc needs.
                string encodedText = CipherFunctions.AESEncryptText(fDoc.DocumentElement.InnerXml, value.Substring(0, 32));
                // Setting InnerText replaces the root's children, including the "licence" element,
                // with the single encoded text node.
                fDoc.DocumentElement.InnerText = encodedText;
                fState = XLicenceGenState.Encoded;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in EncodeDoc.", ex);
            }
        }

        public void DecodeDoc()
        {
            try
            {
                if (fState != XLicenceGenState.Encoded)
                {
                    throw new Exception("Das Dekodieren ist nur im Status 'encoded' möglich.");
                }

                String value = fDoc.DocumentElement.Attributes["value"].Value;
                string xml = CipherFunctions.AESDecryptText(fDoc.DocumentElement.InnerText, value.Substring(0, 32));
                // The root's children are emptied before the decoded text is parsed back in as
                // child markup.
                fDoc.DocumentElement.InnerText = "";
                fDoc.DocumentElement.InnerXml = xml;
                fState = XLicenceGenState.Decoded;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in DecodeDoc.", ex);
            }
        }

        public string XmlString
        {
            get { return fDoc.InnerXml; }
        }

        /// <summary>
        /// The string is parsed as it stands. No check is made that it contains a "licence"
        /// element.
        /// </summary>
        public void SetDecodedXmlString(String xmlString)
        {
            try
            {
                fDoc.InnerXml = xmlString;
                fState = XLicenceGenState.Decoded;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in SetDecodedXmlString.", ex);
            }
        }

        public void SetEncodedXmlString(String xmlString)
        {
            try
            {
                fDoc.InnerXml = xmlString;
                fState = XLicenceGenState.Encoded;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in SetEncodedXmlString.", ex);
            }
        }

        /// <summary>
        /// Adds the attribute when it is missing and overwrites it otherwise. If the root has no
        /// "licence" child, SelectSingleNode yields null and the resulting exception is wrapped.
        /// </summary>
        public void SetLicenceAttribute(String attributName, String attributValue)
        {
            if (fState != XLicenceGenState.Decoded)
            {
                throw new Exception(
                    "Das Setzen von Attributen ist nur in einem unverschlüsselten Dokument möglich.");
            }

            try
            {
                XmlNode licenceNode = fDoc.DocumentElement.SelectSingleNode("licence");
                XmlAttribute attr = licenceNode.Attributes[attributName];
                if (attr == null)
                {
                    attr = XmlFunctions.AddAttribute(licenceNode, attributName, attributValue);
                }
                else
                {
                    attr.Value = attributValue;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in SetLicenceAttribute.", ex);
            }
        }

        public String GetLicenceAttribute(String attributName)
        {
            if (fState != XLicenceGenState.Decoded)
            {
                throw new Exception(
                    "Das Lesen von Attributen ist nur in einem unverschlüsselten Dokument möglich.");
            }

            try
            {
                XmlNode licenceNode = fDoc.DocumentElement.SelectSingleNode("licence");
                XmlAttribute attr = licenceNode.Attributes[attributName];
                if (attr != null)
                {
                    return attr.Value;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in GetLicenceAttribute.", ex);
            }
            // A missing attribute and an empty one both give "". Use HasLicenceAttribute to tell
            // them apart.
            return "";
        }

        public Boolean HasLicenceAttribute(String attributName)
        {
            if (fState != XLicenceGenState.Decoded)
            {
                throw new Exception(
                    "Das Lesen von Attributen ist nur in einem unverschlüsselten Dokument möglich.");
            }

            try
            {
                XmlNode licenceNode = fDoc.DocumentElement.SelectSingleNode("licence");
                XmlAttribute attr = licenceNode.Attributes[attributName];
                if (attr != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler in HasLicenceAttribute.", ex);
            }
            return false;
        }

        /// <summary>
        /// Saves whichever form the document is currently in. No state change or check is made.
        /// </summary>
        public void SaveToFile(String fileName)
        {
            fDoc.Save(fileName);
        }

        /// <summary>
        /// The state is set without checking the file's content. A mismatch only shows up on a
        /// later decode or attribute access.
        /// </summary>
        public void LoadEncodedFromFile(String fileName)
        {
            fDoc.Load(fileName);
            fState = XLicenceGenState.Encoded;
        }

        public void LoadDecodedFromFile(String fileName)
        {
            fDoc.Load(fileName);
            fState = XLicenceGenState.Decoded;
        }

    }

}
