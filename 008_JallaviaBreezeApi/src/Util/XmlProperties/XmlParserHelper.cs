/*
 * Reads and writes XML through XmlDocument. Files and strings are loaded into a document whose
 * top-level node list is searched for the root node; element builders, typed attribute readers and
 * child searches then work on the resulting nodes. Errors while reading a file are wrapped
 * together with the file name, while a missing file is reported separately before any parsing is
 * attempted. AddElement and SetAttribute format float and double values with the invariant
 * culture, and the numeric attribute readers parse through RtDataFormat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using System.Text;
using NLog;
using Jallavia.Breeze.Api.Util.Raw;

namespace Jallavia.Breeze.Api.Util.XmlProperties
{
	public static class XmlParserHelper
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public static XmlNodeList? ParseXmlFromFile(string xmlFile)
		{
			try
			{
				using Stream inputStream = new FileStream(xmlFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				return ParseXml(inputStream);
			}
			catch (Exception e)
			{
				// Every failure here, including malformed XML and I/O errors, leaves as an
				// XmlParseException carrying the file name and the original exception.
				throw new XmlParseException(xmlFile, e);
			}
		}

		public static XmlNode? ParseXmlRootFromFile(string xmlFile, params string[] validNodeNames)
		{
			// Checked up front so a missing file raises XmlFileNotFoundException instead of
			// XmlParseException.
			if (!File.Exists(xmlFile))
				throw new XmlFileNotFoundException(xmlFile);
			return ParseXmlRoot(ParseXmlFromFile(xmlFile), validNodeNames);
		}
		
		public static XmlNode? ParseXmlRootFromString(string xml, params string[] validNodeNames)
		{
			return ParseXmlRoot(ParseXmlNodeList(xml), validNodeNames);
		}
		
		public static XmlNode? ParseXmlRoot(XmlNodeList? nodeList, params string[] validNodeNames)
		{
			// The list from ParseXmlNodeList holds the document node, and its children are the
			// top-level nodes.
			XmlNodeList childNodeList = nodeList!.Item(0)!.ChildNodes;
			// An XML declaration appears as a node named "xml", so when one is present the root is
			// taken from the second child. Only that node is skipped: any other leading node, such
			// as a comment, would be returned as the root.
			var rootNode = childNodeList.Item((childNodeList.Item(0)!.Name.ToLower() == "xml" ? 1 : 0))!;
			
			// Names are compared case-sensitively, and an empty list accepts any root.
			if (validNodeNames.Length > 0 && !validNodeNames.Contains(rootNode.Name))
				throw new XmlInvalidRootNodeException(rootNode.Name, validNodeNames);

			return rootNode;
		}

		public class XmlFileNotFoundException : Exception
		{
			public XmlFileNotFoundException(string xmlFile) : base("Xml not found: " + xmlFile)
			{
			}
		}
		
		public class XmlParseException : Exception
		{
			public XmlParseException(string xmlFile, Exception e) : base("Error parsing file: " + xmlFile, e)
			{
			}
		}

		public class XmlInvalidRootNodeException : Exception
		{
			private readonly string _nodeNameRenamed;

			public XmlInvalidRootNodeException(string nodeName, string[] validNodeNames)
				: base($"Invalid root node '{nodeName}', expected: {string.Join(", ", validNodeNames)}")
			{
				// Kept so callers can read the rejected name through NodeName without parsing the
				// message.
				_nodeNameRenamed = nodeName;
			}
			
			public string NodeName()
			{
				return _nodeNameRenamed;
			}
		}

		public static XmlNodeList? ParseXml(Stream inputStream, Encoding? encoding = null)
		{
			using StreamReader reader = new StreamReader(inputStream, encoding ?? Encoding.UTF8);
			// The whole stream is read as text before parsing, using UTF-8 when no encoding is
			// given.
			return ParseXmlNodeList(reader.ReadToEnd());
		}
		
		public static XmlNodeList? ParseXmlNodeListFromFile(string file)
		{
			return ParseXmlNodeList(File.ReadAllText(file));
		}

		public static XmlNodeList? ParseXmlNodeList(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			// Selecting "/" returns a list holding the single document node, which is the shape
			// ParseXmlRoot expects.
			return doc.SelectNodes("/");
		}

		public static XmlElement AddRoot(string name, XmlDocument doc)
		{
			// The document itself acts as the parent, so the new element becomes the document
			// element.
			return AddElement(doc, name, null, doc);
		}
		
		public static XmlElement AddElement(this XmlNode parent, string name)
		{
			return AddElement(parent, name, parent.OwnerDocument!);
		}
		
		public static XmlElement AddElement(this XmlNode parent, string name, int content)
		{
			return AddElement(parent, name, content.ToString(), parent.OwnerDocument!);
		}
		
		public static XmlElement AddElement(this XmlNode parent, string name, float content)
		{
			return AddElement(parent, name, content.ToString(System.Globalization.CultureInfo.InvariantCulture), parent.OwnerDocument!);
		}
		
		public static XmlElement AddElement(this XmlNode parent, string name, double content)
		{
			return AddElement(parent, name, content.ToString(System.Globalization.CultureInfo.InvariantCulture), parent.OwnerDocument!);
		}
		
		public static XmlElement AddElement(this XmlNode parent, string name, string content)
		{
			return AddElement(parent, name, content, parent.OwnerDocument!);
		}

		public static XmlElement AddElement(this XmlNode parent, string name, XmlDocument doc)
		{
			return AddElement(parent, name, null, doc);
		}

		public static void Save(string xmlFile, XmlDocument doc)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.Encoding = Encoding.UTF8;
			using XmlWriter writer = XmlWriter.Create(xmlFile, settings);
			doc.Save(writer);
		}

		public static XmlElement AddElement(this XmlNode parent, string name, string? content, XmlDocument doc)
		{
			XmlElement element = doc.CreateElement(name);
			// Null or empty content leaves the element without a text node.
			if (content != null && content.Length > 0)
				element.InnerText = content;
			parent.AppendChild(element);
			return element;
		}
		
		public static bool GetBoolAttribute(this XmlNode? node, string str, bool defaultValue)
		{
			string? ret = GetAttribute(node, str);
			if (ret != null)
				return bool.Parse(ret);
			return defaultValue;
		}
		
		public static int GetIntAttribute(this XmlNode node, string str, int defaultValue = 0)
		{
			string? ret = GetAttribute(node, str);
			if (ret != null)
				return RtDataFormat.ToNumberInt(ret);
			return defaultValue;
		}
		
		public static float GetFloatAttribute(XmlNode node, string str, float defaultValue = 0)
		{
			string? ret = GetAttribute(node, str);
			if (ret != null)
				return RtDataFormat.ToNumberFloat(ret);
			return defaultValue;
		}
		
		public static double GetDoubleAttribute(XmlNode node, string str, double defaultValue = 0)
		{
			string? ret = GetAttribute(node, str);
			if (ret != null)
				return RtDataFormat.ToNumber(ret);
			return defaultValue;
		}

		public static string? GetAttribute(XmlNode? node, string str, string? defaultValue = null)
		{
			// The node must be non-null and have an attribute collection, as elements do;
			// otherwise this throws. A missing attribute just returns the default.
			XmlNode? attribute = node!.Attributes!.GetNamedItem(str);
			if (attribute != null)
				return attribute.Value;
			return defaultValue;
		}

		public static float GetFloatValue(XmlNode node)
		{
			return RtDataFormat.ToNumberFloat(node.InnerText);
		}
		
		public static string? GetId(XmlNode? node)
		{
			return GetAttribute(node, "id");
		}
		
		public static string? GetName(XmlNode node)
		{
			return GetAttribute(node, "name");
		}

		public static XmlNode? GetNode(this XmlNode? node, string name, string? attribute = null)
		{
			string attributeName, attributeValue = "";
			attributeName = "name";
			
			// The filter is either "key=value" or just "value"; in the second form, the value is
			// matched against the "name" attribute. The last part of the split is always taken as
			// the value.
			if (attribute != null)
			{
				var split = attribute.Split("=", true);
				attributeValue = split[^1];
				if (split.Length > 1)
					attributeName = split[0];
			}
			try
			{
				var nodeList = node!.ChildNodes;
				for (int i = 0; i < nodeList.Count; ++i)
				{
					var item = nodeList.Item(i);
					// Element names and attribute values are compared with EqualsIgnoreCase, and
					// the first matching child wins.
					if(item != null && item.Name != null && item.Name.EqualsIgnoreCase(name))
					{
						if (attribute != null)
						{
							var attributes = item.Attributes?.GetNamedItem(attributeName);
							if( attributes != null && attributes.Value.EqualsIgnoreCase(attributeValue))
							{
								return item;
							}
						}
						else
						{
							return item;
						}
					}
				}
			}
			catch (Exception e)
			{
				// Errors, including a null node, are logged, and the method returns null.
				Logger.Error(e);
			}
			return null;
		}

		public static IList<XmlNode> ParseChildNodes(this XmlNode node, string name)
		{
			List<XmlNode> list = new List<XmlNode>();
			
			var childNodes = node.ChildNodes;
			var count = childNodes.Count;
			for (int i = 0; i < count; ++i)
			{
				XmlNode child = childNodes.Item(i)!;
				// Unlike GetNode, only element children count here, and the name match is
				// case-sensitive.
				if(child.NodeType== XmlNodeType.Element &&  child.Name.Equals(name))
					list.Add(child);
			}
			return list;
		}

		public static IList<XmlNode> GetNodeList(this XmlNode? node, string name, string? attribute = null)
		{
			List<XmlNode> list = new List<XmlNode>();
			if (node != null)
			{
				foreach (XmlNode item in node.ChildNodes)
				{
					if (item.Name.EqualsIgnoreCase(name))
					{
						if (attribute != null)
						{
							// The attribute filter here always tests the "name" attribute; the
							// "key=value" form is not read.
							var attributes = item.Attributes?.GetNamedItem("name");
							if( attributes != null && attributes.Value.EqualsIgnoreCase(attribute))
							{
								list.Add(item);
							}
						}
						else
						{
							list.Add(item);
						}
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Depth-first search in document order with a case-sensitive name; the first node found at
		/// any depth is returned.
		/// </summary>
		public static XmlNode? GetNodeRecursive(XmlNodeList? nodeList, string name)
		{
			if (nodeList != null)
			{
				for (int i = 0; i < nodeList.Count; ++i)
				{
					XmlNode item = nodeList.Item(i)!;
					if (item.Name.Equals(name))
						return item;

					XmlNode? ret = GetNodeRecursive(item.ChildNodes, name);
					if (ret != null)
						return ret;
				}
			}
			return null;
		}

		public static void SetAttribute(XmlNode node, string attribute, bool value)
		{
			SetAttribute(node, attribute, value.ToString());
		}

		public static void SetAttribute(XmlNode node, string attribute, double value)
		{
			SetAttribute(node, attribute, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		public static void SetAttribute(XmlNode node, string attribute, string value)
		{
			((XmlElement)node).SetAttribute(attribute, value);
		}
		
		public static void SetFloatValue(XmlNode node, float val)
		{
			node.InnerText = RtDataFormat.ToString(val, 6);
		}
		
		public static void AddCdata(XmlElement element, string? data)
		{
			if (data != null)
			{
				XmlCDataSection dataSection = element.OwnerDocument!.CreateCDataSection(data);
				element.AppendChild(dataSection);
			}
		}
		
		public static bool HasNode(XmlNode node, string name)
		{
			var childNodes = node.ChildNodes;
			var count = childNodes.Count;
			for (int i = 0; i < count; ++i)
			{
				// Any child type counts, not only elements, and the name comparison uses
				// EqualsIgnoreCase.
				if (childNodes[i]!.Name.EqualsIgnoreCase(name))
					return true;
			}
			return false;
		}
	}
}
