// Stand-in for Rider's Unity support (JetBrains.ReSharper.Host.Features.Unity): the Unity project of the solution, known by
// its ProjectSettings/ProjectVersion.txt (the editor version), and the command line that starts its editor. Unity is not
// here: its stand-in is a batch-mode run of the project's tests (`dotnet test <test project>`), which starts and ends as
// Unity does with `-batchmode -runTests`.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.UnitTesting;

namespace JetBrains.ReSharper.Host.Features.Unity
{
  public interface IUnityController
  {
    /// <summary>The editor's path, then its arguments; null when the solution is no Unity project.</summary>
    string[] GetUnityCommandline();
    Version GetUnityVersion();
    string GetPresentableUnityVersion();
  }

  [SolutionComponent]
  public class UnityController : IUnityController
  {
    private readonly ISolution mySolution;

    public UnityController(ISolution solution) { mySolution = solution; }

    private string EditorVersion
    {
      get
      {
        var file = Path.Combine(mySolution.SolutionDirectory.FullPath, "ProjectSettings", "ProjectVersion.txt");
        return File.Exists(file) ? Regex.Match(File.ReadAllText(file), @"m_EditorVersion:\s*(\S+)").Groups[1].Value : null;
      }
    }

    /// <summary>The stand-in's: a run of the tests of the solution's test project (the one with the test SDK).</summary>
    public string[] GetUnityCommandline()
    {
      var tests = mySolution.GetAllProjects().Select(project => project.ProjectFileLocation.FullPath)
        .FirstOrDefault(file => File.Exists(file) && File.ReadAllText(file).Contains("Microsoft.NET.Test.Sdk"));
      return EditorVersion == null || tests == null ? null : new[] { "dotnet", "test", Path.GetDirectoryName(tests) };
    }

    /// <summary>The version's numbers (2021.3.5f1 is 2021.3.5); none (0.0) for no Unity project.</summary>
    public Version GetUnityVersion() =>
      Version.TryParse(Regex.Match(EditorVersion ?? "", @"^\d+\.\d+\.\d+").Value, out var version) ? version : new Version(0, 0);

    public string GetPresentableUnityVersion() => EditorVersion;
  }

  /// <summary>Which project of the solution stands for the Unity project: the one that references UnityEngine.</summary>
  public class UnityXmlGenerationPolicy
  {
    private readonly ISolution mySolution;

    public UnityXmlGenerationPolicy(ISolution solution, IRiderAlternateProjectOutputProvider alternateProjectOutputProvider) { mySolution = solution; }

    public IProject LookupReferenceProject() =>
      mySolution.GetAllProjects().FirstOrDefault(project => File.Exists(project.ProjectFileLocation.FullPath) &&
                                                            File.ReadAllText(project.ProjectFileLocation.FullPath).Contains("UnityEngine"));
  }
}
