// Stand-in for the project model's solution configurations (JetBrains.ProjectModel.SolutionStructure.SolutionConfigurations):
// a configuration and platform of the solution ("Debug | Any CPU"), and the active one: the first that the .sln lists
// (its SolutionConfigurationPlatforms section), else Debug | Any CPU.
using System.IO;
using System.Text.RegularExpressions;
using JetBrains.Collections.Viewable;

namespace JetBrains.ProjectModel.SolutionStructure.SolutionConfigurations
{
  public interface ISolutionConfigurationAndPlatform
  {
    /// <summary>What the configuration is known by ("Debug|Any CPU").</summary>
    string Uid { get; }
  }

  public sealed class SolutionConfigurationAndPlatform : ISolutionConfigurationAndPlatform
  {
    public SolutionConfigurationAndPlatform(string configuration, string platform)
    {
      Configuration = configuration;
      Platform = platform;
    }

    public string Configuration { get; }
    public string Platform { get; }
    public string Uid => Configuration + "|" + Platform;

    public override string ToString() => Uid;
  }

  /// <summary>No configuration: the solution has none, or the frontend named none.</summary>
  public sealed class MissingSolutionConfigurationAndPlatform : ISolutionConfigurationAndPlatform
  {
    public static readonly MissingSolutionConfigurationAndPlatform Instance = new MissingSolutionConfigurationAndPlatform();

    public string Uid => "<missing>";
  }

  public interface IActiveConfigurationManager
  {
    IViewableProperty<ISolutionConfigurationAndPlatform> ActiveConfigurationAndPlatform { get; }
  }

  [SolutionComponent]
  public class ActiveConfigurationManager : IActiveConfigurationManager
  {
    public ActiveConfigurationManager(ISolution solution)
    {
      var configuration = Regex.Match(File.ReadAllText(solution.SolutionFilePath.FullPath),
        @"GlobalSection\(SolutionConfigurationPlatforms\)[^\n]*\n\s*([^|\r\n]+)\|([^=\r\n]+?)\s*=");
      ActiveConfigurationAndPlatform = new ViewableProperty<ISolutionConfigurationAndPlatform>(configuration.Success
        ? new SolutionConfigurationAndPlatform(configuration.Groups[1].Value.Trim(), configuration.Groups[2].Value.Trim())
        : new SolutionConfigurationAndPlatform("Debug", "Any CPU"));
    }

    /// <summary>The frontend changes it when the user picks another configuration.</summary>
    public IViewableProperty<ISolutionConfigurationAndPlatform> ActiveConfigurationAndPlatform { get; }
  }
}
