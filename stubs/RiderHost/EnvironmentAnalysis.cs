// Stand-in for the Rider host's environment analysis: reports what it finds for a solution path (the solution file,
// its projects with their target frameworks, the SDK that global.json pins, the .NET runtime it runs on).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace JetBrains.ReSharper.Host.Features.EnvironmentAnalysis
{
  public static class EnvironmentAnalyzer
  {
    /// <param name="output">where the report goes; the console when null</param>
    public static void Analyze(string solutionPath, TextWriter output)
    {
      output = output ?? Console.Out;
      var solutionFile = Directory.Exists(solutionPath)
        ? Directory.GetFiles(solutionPath, "*.sln").OrderBy(f => f).FirstOrDefault()
        : File.Exists(solutionPath) ? Path.GetFullPath(solutionPath) : null;
      output.WriteLine("Runtime: " + RuntimeInformation.FrameworkDescription + " on " + RuntimeInformation.OSDescription);
      if (solutionFile == null)
      {
        output.WriteLine("Solution: not found");
        return;
      }

      output.WriteLine("Solution: " + solutionFile);
      var solutionFolder = Path.GetDirectoryName(solutionFile);
      foreach (Match project in Regex.Matches(File.ReadAllText(solutionFile), "^Project\\(\"[^\"]*\"\\)\\s*=\\s*\"([^\"]*)\",\\s*\"([^\"]*)\"", RegexOptions.Multiline))
      {
        var projectFile = Path.Combine(solutionFolder, project.Groups[2].Value.Replace('\\', Path.DirectorySeparatorChar));
        var frameworks = File.Exists(projectFile)
          ? Regex.Match(File.ReadAllText(projectFile), "<TargetFrameworks?>([^<]*)<").Groups[1].Value
          : null;
        output.WriteLine("Project: " + project.Groups[1].Value + " (" +
                         (frameworks == null ? "missing" : frameworks.Length == 0 ? "no target framework" : frameworks) + ")");
      }

      for (var folder = solutionFolder; folder != null; folder = Path.GetDirectoryName(folder))
      {
        var globalJson = Path.Combine(folder, "global.json");
        if (!File.Exists(globalJson)) continue;
        var version = Regex.Match(File.ReadAllText(globalJson), "\"version\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
        output.WriteLine("SDK pinned by " + globalJson + ": " + (version.Length == 0 ? "none" : version));
        break;
      }
    }
  }
}
