using System.Globalization;
using System.Xml;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.Entry.Measurements;

/// <summary>
/// A settings element of an entry file kept as XML; a property is addressed by its element path
/// below it, e.g. "logging/startDepth", and its value is the element's text.
/// </summary>
public class SettingsXmlProperties
{
    private readonly string _rootName;
    private XmlDocument _document = new();
    private XmlElement _root;

    public SettingsXmlProperties(string rootName)
    {
        _rootName = rootName;
        _root = (XmlElement)_document.AppendChild(_document.CreateElement(rootName));
    }

    /// <summary>
    /// Takes a copy of the settings element read from a file.
    /// </summary>
    public void SetRootProperty(XmlNode node)
    {
        _document = new XmlDocument();
        _root = (XmlElement)_document.AppendChild(_document.ImportNode(node, true));
    }

    /// <summary>
    /// Without a settings element in the file the settings start empty.
    /// </summary>
    public void EnsureThatSettingsExists(XmlNode rootNode, bool settingsFound)
    {
        if (!settingsFound)
        {
            _document = new XmlDocument();
            _root = (XmlElement)_document.AppendChild(_document.CreateElement(_rootName));
        }
    }

    /// <summary>
    /// Appends a copy of the settings element to the root of the document being written.
    /// </summary>
    public void AddProperties(XmlDocument document, XmlElement rootNode)
    {
        rootNode.AppendChild(document.ImportNode(_root, true));
    }

    private XmlElement Find(string path, bool create)
    {
        XmlElement element = _root;
        foreach (var name in path.Split('/'))
        {
            var child = element[name];
            if (child == null)
            {
                if (!create) return null;
                child = (XmlElement)element.AppendChild(_document.CreateElement(name));
            }

            element = child;
        }

        return element;
    }

    private string GetProperty(string path) => Find(path, false)?.InnerText;

    public double GetPropertyNumber(string path, double defaultValue)
    {
        var value = RtDataFormat.ToNumber(GetProperty(path));
        return double.IsNaN(value) ? defaultValue : value;
    }

    private void SetProperty(string path, string value) => Find(path, true).InnerText = value;

    public void SetPropertyBool(string path, bool value) => SetProperty(path, value.ToString(CultureInfo.InvariantCulture));
}
