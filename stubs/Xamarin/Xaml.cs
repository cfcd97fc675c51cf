// Stand-in for Xamarin.Forms XAML loading: InitializeComponent loads the XAML of its type (what the resource provider
// hook returns, else the embedded resource named by XamlResourceIdAttribute), parses it and sets the elements' properties
// and content from it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Internals
{
  public static class ResourceLoader
  {
    public static Func<ResourceLoadingQuery, ResourceLoadingResponse> ResourceProvider2 { get; set; }

    public class ResourceLoadingQuery
    {
      public AssemblyName AssemblyName { get; set; }
      public string ResourcePath { get; set; }
      public object Instance { get; set; }
    }

    public class ResourceLoadingResponse
    {
      public string ResourceContent { get; set; }
    }
  }
}

namespace Xamarin.Forms.Xaml
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class XamlResourceIdAttribute : Attribute
  {
    public XamlResourceIdAttribute(string resourceId, string path, Type type)
    {
      ResourceId = resourceId;
      Path = path;
      Type = type;
    }

    public string ResourceId { get; }
    public string Path { get; }
    public Type Type { get; }

    private static XamlResourceIdAttribute GetForType(Type type) =>
      type.Assembly.GetCustomAttributes<XamlResourceIdAttribute>().FirstOrDefault(attribute => attribute.Type == type);

    internal static string GetPathForType(Type type) => GetForType(type)?.Path;

    internal static string GetResourceIdForType(Type type) => GetForType(type)?.ResourceId;
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class XamlFilePathAttribute : Attribute
  {
    public XamlFilePathAttribute(string filePath = "") { }
  }

  public class XamlParseException : Exception
  {
    public XamlParseException(string message, Exception innerException = null) : base(message, innerException) { }
  }

  public static class Extensions
  {
    public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
    {
      XamlLoader.Load(view, callingType);
      return view;
    }
  }

  internal static class XamlLoader
  {
    private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2009/xaml";

    public static void Load(object view, Type callingType)
    {
      var response = ResourceLoader.ResourceProvider2?.Invoke(new ResourceLoader.ResourceLoadingQuery
      {
        AssemblyName = callingType.Assembly.GetName(),
        ResourcePath = XamlResourceIdAttribute.GetPathForType(callingType),
        Instance = view
      });
      Load(view, response?.ResourceContent ?? GetEmbeddedXaml(callingType));
    }

    public static void Load(object view, string xaml) => Apply(view, Parse(xaml).Root);

    /// <summary>The resources of an application's XAML.</summary>
    public static IResourceDictionary LoadResources(string xaml, BindableObject rootView)
    {
      var root = Parse(xaml).Root;
      var resources = new ResourceDictionary();
      var property = root.Element(root.Name + ".Resources");
      var items = property?.Elements().ToList() ?? new System.Collections.Generic.List<XElement>();
      if (items.Count == 1 && items[0].Name.LocalName == nameof(ResourceDictionary)) items = items[0].Elements().ToList();
      foreach (var item in items) AddContent(resources, item);
      return resources;
    }

    private static string GetEmbeddedXaml(Type type)
    {
      var resourceId = XamlResourceIdAttribute.GetResourceIdForType(type);
      using (var stream = resourceId == null ? null : type.Assembly.GetManifestResourceStream(resourceId))
      {
        if (stream == null) throw new XamlParseException($"No embedded XAML found for type {type}");
        using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
      }
    }

    private static XDocument Parse(string xaml)
    {
      try
      {
        return XDocument.Parse(xaml);
      }
      catch (XmlException e)
      {
        throw new XamlParseException(e.Message, e);
      }
    }

    private static void Apply(object target, XElement element)
    {
      // Attributes in the XAML namespace, x:Name among them, are skipped here; Xamarin.Forms
      // registers an x:Name in the name scope.
      foreach (var attribute in element.Attributes())
        if (!attribute.IsNamespaceDeclaration && attribute.Name.NamespaceName != XamlNamespace)
          SetProperty(target, attribute.Name.LocalName, attribute.Value);
      foreach (var child in element.Elements())
        if (child.Name.LocalName.StartsWith(element.Name.LocalName + "."))
          foreach (var value in child.Elements()) AddContent(target, value);
        else AddContent(target, child);
    }

    private static void AddContent(object target, XElement element)
    {
      // The type is looked up only in the Xamarin.Forms namespace of this assembly, whatever the
      // xmlns; Xamarin.Forms resolves it from the element's XML namespace.
      var type = typeof(BindableObject).Assembly.GetType("Xamarin.Forms." + element.Name.LocalName) ??
                 throw new XamlParseException($"Type {element.Name.LocalName} not found in xmlns {element.Name.NamespaceName}");
      var value = Activator.CreateInstance(type);
      Apply(value, element);
      // Only a page's content and dictionary entries are taken here; Xamarin.Forms places a child
      // through the type's ContentProperty attribute, as with a layout's Children.
      switch (target)
      {
        case ContentPage page when value is View view:
          page.Content = view;
          break;
        case ResourceDictionary resources:
          resources.Add((string) element.Attribute(XName.Get("Key", XamlNamespace)), value);
          break;
        default:
          throw new XamlParseException($"{target.GetType().Name} can't hold a {type.Name}");
      }
    }

    private static void SetProperty(object target, string name, string text)
    {
      var type = target.GetType();
      var field = type.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
      if (field?.GetValue(null) is BindableProperty property && target is BindableObject bindable)
      {
        bindable.SetValue(property, Convert(text, property.ReturnType, name));
        return;
      }
      var clrProperty = type.GetProperty(name);
      if (clrProperty == null || !clrProperty.CanWrite)
        throw new XamlParseException($"Cannot assign property \"{name}\": Property does not exist, or is not assignable");
      clrProperty.SetValue(target, Convert(text, clrProperty.PropertyType, name));
    }

    private static object Convert(string text, Type type, string name)
    {
      try
      {
        // Text is converted only by Convert.ChangeType here; Xamarin.Forms also uses type
        // converters and reads text in braces as a markup extension, so "Red" or "{Binding Name}"
        // work there.
        return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
      }
      catch (Exception e) when (e is FormatException || e is InvalidCastException)
      {
        throw new XamlParseException($"Cannot convert \"{text}\" into {type.Name} for property \"{name}\"", e);
      }
    }
  }
}
