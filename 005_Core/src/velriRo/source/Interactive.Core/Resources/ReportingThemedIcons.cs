// The icons of the report export actions (the frontend draws them).
namespace JetBrains.velriRo.Interactive.Core.Resources
{
  public static class ReportingThemedIcons
  {
    public sealed class HtmlReport { }
    public sealed class JsonReport { }
    public sealed class XmlReport { }
  }
}
