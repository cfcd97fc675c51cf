// Stand-in for the platform's XML helpers (JetBrains.Util): typed attribute values, and objects read from XML text.
using System;
using System.ComponentModel;
using System.Xml;

namespace JetBrains.Util
{
  public static class XmlUtil
  {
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
