// Stand-in for the platform's XML helpers (JetBrains.Util): typed attribute values, the elements an XPath selects, and
// objects read from XML text.
using System;
using System.ComponentModel;
using System.Xml;

namespace JetBrains.Util
{
  public static class XmlUtil
  {
    public static System.Collections.Generic.IEnumerable<XmlElement> SelectElements(this XmlNode node, string xpath) =>
      System.Linq.Enumerable.OfType<XmlElement>(node.SelectNodes(xpath));

    public static XmlElement SelectSingleElement(this XmlNode node, string xpath) => node.SelectSingleNode(xpath) as XmlElement;

    /// <returns>the attribute's value converted to the type, null when the element has no such attribute</returns>
    public static T? GetAttribute<T>(XmlElement element, string name) where T : struct =>
      element.HasAttribute(name) ? (T) TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(element.GetAttribute(name)) : (T?) null;
  }
}

namespace JetBrains.Util.Reflection
{
  public static class TypeConverterUtil
  {
    /// <summary>Reads an object from the root element of the XML text.</summary>
    public static T FromStringThruXml<T>(string xml, Func<XmlElement, T> read)
    {
      var document = new XmlDocument();
      document.LoadXml(xml);
      return read(document.DocumentElement);
    }
  }
}
