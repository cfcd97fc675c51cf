/*
 * Converts a ConfigurationEntry to and from one string that joins template id, configuration id,
 * name and settings XML with the ~|~ delimiter. This is the form stored in
 * ConfigurationsStore.Configurations.
 */
using System;
using System.Linq;
using System.Text;
using JetBrains.Profiler.Configuration;
using JetBrains.Rider.Model;

namespace JetBrains.Profiler.Configurations
{
  public class ConfigurationConverter
  {
    private readonly IHostXmlResurrector myHostXmlResurrector;

    public ConfigurationConverter(IHostXmlResurrector hostXmlResurrector)
    {
      myHostXmlResurrector = hostXmlResurrector;
    }

    private const string Delimiter = "~|~";

    /// <summary>
    /// Instance form of the static pair, with the resurrector for Deserialize fixed at
    /// construction.
    /// </summary>
    public ConfigurationEntry From(string arg) => Deserialize(arg, myHostXmlResurrector);
    public string To(ConfigurationEntry arg) => Serialize(arg);


    /// <summary>
    /// Expects the four fields Serialize writes. Guid.Parse throws on a malformed id, and input
    /// with fewer than four parts throws IndexOutOfRangeException on split[3].
    /// </summary>
    public static ConfigurationEntry Deserialize(string arg, IHostXmlResurrector hostXmlResurrector)
    {
      var split = arg.Split(ourDelimiterArray, StringSplitOptions.None);
      var templateId = Guid.Parse(split[0]);
      var configurationId = Guid.Parse(split[1]);
      var name = split[2];
      var configuration = HostXmlUtil.CreateProfileConfiguration(split[3], hostXmlResurrector);
      return new ConfigurationEntry(templateId, configurationId, name, configuration);
    }

    public static string Serialize(ConfigurationEntry arg)
    {
      var sb = new StringBuilder();
      sb.Append($"{arg.TemplateId.Id}{Delimiter}");
      sb.Append($"{arg.ConfigurationId.Id}{Delimiter}");
      sb.Append(arg.Name.Value + Delimiter);
      // A null XML string becomes empty, so the result still has all four fields.
      sb.Append(HostXmlUtil.ToXmlString(arg.Configuration) ?? "");
      return sb.ToString();
    }
    private static readonly string[] ourDelimiterArray = {Delimiter};

  }
}
