/*
 * Stores named sections of string key/value pairs in an XML file shaped as config, then section
 * elements with a name attribute, then key elements with name and value attributes. The
 * constructor either loads the file or starts an empty config root in memory. Every method that
 * changes the document saves it in full to the same path at once. Lookups go through two private
 * XPath helpers that return the first matching section or key node, or null.
 */
using System;
using System.Collections;
using System.Linq;
using System.Xml;
using System.IO;

namespace elrevio
{
	public class ConfigFile
	{
		private string FFilePath = "";
		private XmlDocument FDoc = new XmlDocument();

		/// <summary>
		/// When the file is missing and WithCreate is false, the empty document stays in memory
		/// until the first change saves it.
		/// </summary>
		public ConfigFile(string FilePath, bool WithCreate)
		{
			this.FFilePath = FilePath;
			if (File.Exists(FilePath))
			{
				FDoc.Load(FFilePath);
			}
			else
			{
				FDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
				FDoc.LoadXml("<config/>");
				if (WithCreate)
					FDoc.Save(FFilePath);
			}
		}

		/// <summary>
		/// Does nothing, and saves nothing, when a section of that name already exists.
		/// </summary>
		public void CreateSection(string SectionName)
		{
			XmlNode SectionNode;

			SectionNode = GetSectionNode(SectionName);
			if (SectionNode == null)
			{
				SectionNode = FDoc.CreateNode(XmlNodeType.Element, "section", null);

				XmlAttribute SectionName_Attr = FDoc.CreateAttribute("name");
				SectionName_Attr.Value = SectionName;
				SectionNode.Attributes.Append(SectionName_Attr);

				FDoc.DocumentElement.AppendChild(SectionNode);
				FDoc.Save(FFilePath);
			}
		}

		public bool SectionExists(string SectionName)
		{
			bool Exists = false;

			if (GetSectionNode(SectionName) != null)
				Exists = true;

			return Exists;
		}

		/// <summary>
		/// Maps each element child's name attribute to its value attribute and skips non-element
		/// children such as comments. It throws if the section is missing. A duplicate name makes
		/// Hashtable.Add throw, and a key lacking either attribute throws NullReferenceException.
		/// </summary>
		public Hashtable GetSectionKeys(string SectionName)
		{
			Hashtable KeyList = new Hashtable();

			XmlNode SectionNode = GetSectionNode(SectionName);

			string KeyName = "";
			string KeyValue = "";

			if (SectionNode != null)
			{
				foreach (XmlNode KeyNode in SectionNode.ChildNodes)
				{
					if (KeyNode.NodeType != XmlNodeType.Element) continue;
					KeyName = KeyNode.Attributes["name"].Value;
					KeyValue = KeyNode.Attributes["value"].Value;
					KeyList.Add(KeyName, KeyValue);
				}
			}
			else
			{
				throw new Exception("Sektion wurde nicht gefunden.");
			}

			return KeyList;
		}

		/// <summary>
		/// With Append false the section is emptied first, so it ends up holding exactly the given
		/// keys. With Append true, each given key replaces any key of the same name and moves to
		/// the end, while other keys stay.
		/// </summary>
		public void SetSectionKeys(string SectionName, Hashtable aKeyList, bool Append)
		{
			XmlNode SectionNode = GetSectionNode(SectionName);

			string KeyValue = "";
			XmlNode KeyNode = null;

			if (SectionNode != null)
			{
				if (Append == false)
				{
					while (SectionNode.HasChildNodes)
						SectionNode.RemoveChild(SectionNode.FirstChild);
				}

				foreach (string KeyName in aKeyList.Keys)
				{
					// Values are cast to string, so a non-string value in the table throws
					// InvalidCastException.
					KeyValue = (string)aKeyList[KeyName];
					KeyNode = GetSectionKeyNode(SectionNode, KeyName);
					if (KeyNode != null)
						SectionNode.RemoveChild(KeyNode);
					KeyNode = FDoc.CreateNode(XmlNodeType.Element, "key", null);
					SetKeyAttributes(KeyNode, KeyName, KeyValue);
					SectionNode.AppendChild(KeyNode);
				}

				FDoc.Save(FFilePath);
			}
			else
			{
				throw new Exception("Sektion wurde nicht gefunden.");
			}
		}

		/// <summary>
		/// Returns an empty string when the section or key is missing and also when the stored
		/// value is empty, so callers cannot tell these cases apart.
		/// </summary>
		public string GetSectionKey(string SectionName, string KeyName)
		{
			string KeyValue = "";

			XmlNode SectionNode = GetSectionNode(SectionName);
			if (SectionNode != null)
			{
				XmlNode KeyNode = GetSectionKeyNode(SectionNode, KeyName);
				if (KeyNode != null)
				{
					KeyValue = KeyNode.Attributes["value"].Value;
				}
			}

			return KeyValue;
		}

		/// <summary>
		/// A missing section is created and saved first, and then the method calls itself once.
		/// That second call finds the section and takes the normal path.
		/// </summary>
		public void SetSectionKey(string SectionName, string KeyName, string KeyValue)
		{
			XmlNode SectionNode = GetSectionNode(SectionName);
			XmlNode KeyNode = null;

			if (SectionNode != null)
			{
				KeyNode = GetSectionKeyNode(SectionNode, KeyName);
				if (KeyNode != null)
				{
					KeyNode.Attributes["value"].Value = KeyValue;
				}
				else
				{
					KeyNode = FDoc.CreateNode(XmlNodeType.Element, "key", null);
					SetKeyAttributes(KeyNode, KeyName, KeyValue);
					SectionNode.AppendChild(KeyNode);
				}

				FDoc.Save(FFilePath);
			}
			else
			{
				CreateSection(SectionName);
				SetSectionKey(SectionName, KeyName, KeyValue);
			}
		}

		/// <summary>
		/// Called only on newly created key nodes, so the node never already has these attributes.
		/// </summary>
		private void SetKeyAttributes(XmlNode KeyNode, string KeyName, string KeyValue)
		{
			XmlAttribute KeyName_Attr = null;
			XmlAttribute KeyValue_Attr = null;
			
			KeyName_Attr = FDoc.CreateAttribute("name");
			KeyName_Attr.Value = KeyName;
			KeyNode.Attributes.Append(KeyName_Attr);

			KeyValue_Attr = FDoc.CreateAttribute("value");
			KeyValue_Attr.Value = KeyValue;
			KeyNode.Attributes.Append(KeyValue_Attr);
		}

		private XmlNode GetSectionKeyNode(XmlNode aSectioNode, string aKeyName)
		{
			XmlNode Result = null;

			if (aSectioNode != null)
			{
				// Searches only direct key children of the section; when names repeat, the first
				// in document order wins.
				XmlNodeList Nodes = aSectioNode.SelectNodes(string.Format("key[@name='{0}']", aKeyName));
				if (Nodes.Count > 0)
					Result = Nodes[0];
			}

			return Result;
		}

		private XmlNode GetSectionNode(string SectionName)
		{
			XmlNode Result = null;

			// Searches only direct children of the root element; the first match wins.
			XmlNodeList Nodes = FDoc.DocumentElement.SelectNodes(string.Format("section[@name='{0}']", SectionName));

			if (Nodes.Count > 0)
				Result = Nodes[0];

			return Result;
		}

	}
}
