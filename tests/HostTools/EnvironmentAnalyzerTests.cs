using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.DepsJson;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript;
using JetBrains.Util;
using Xunit;
using EnvironmentAnalyzerProgram = JetBrains.ReSharperAutomationTools.ReSharperHost.EnvironmentAnalyzer.Program;

namespace Tests.HostTools
{
  public class EnvironmentAnalyzerTests
  {
    [Fact]
    public void AnalyzerRunOnASolutionFolderPrintsItsReport()
    {
      using var solution = new TestSolution();
      // The built analyzer runs under dotnet, and the solution folder is passed with the /Path::
      // switch.
      var (exitCode, output) = ProgramRun.Run(typeof(EnvironmentAnalyzerProgram).Assembly, $"/Path::{solution.Folder}");

      Assert.Equal(0, exitCode);
      Assert.Contains("Path: " + solution.Folder, output);
      Assert.Contains("Solution: " + Path.Combine(solution.Folder, "Sample.sln"), output);
    }

    [Fact]
    public void BuildStepsGiveTheRuntimeConfigAndDepsJsonOfThePresentSubplatform()
    {
      // RelativePath.Parse is given the subplatform with backslash separators.
      var subplatform = new SubplatformName(RelativePath.Parse("ReSharperAutomationTools\\src\\ReSharperHost"));
      var home = Directory.CreateTempSubdirectory().FullName;
      var config = Path.Combine(home, "ReSharperAutomationTools", "src", "ReSharperHost", "EnvironmentAnalyzer",
        "JetBrains.ReSharperAutomationTools.ReSharperHost.EnvironmentAnalyzer.runtimeconfig.json");
      Directory.CreateDirectory(Path.GetDirectoryName(config)!);
      // Only the file's presence at this path matters, so its content is an empty JSON object.
      File.WriteAllText(config, "{}");
      var homeDir = new ProductHomeDirArtifact(FileSystemPath.Parse(home));
      var program = typeof(EnvironmentAnalyzerProgram).Assembly;

      // This overload of BuildStepRunner.Run takes no launcher helper.
      var artifacts = BuildStepRunner.Run(program, homeDir,
        new AllAssembliesOnSources(new Dictionary<SubplatformName, string[]> { [subplatform] = new[] { program.GetName().Name! } }));
      var copy = Assert.Single(artifacts.OfType<CopyFileToOutputRequest>());
      Assert.Equal(Path.GetFileName(config), copy.File.RelativePath.ToString());
      Assert.Equal(subplatform, copy.Subplatform);
      var depsJson = Assert.Single(artifacts.OfType<DepsJsonFile>());
      Assert.Equal("JetBrains.ReSharperAutomationTools.ReSharperHost.EnvironmentAnalyzer", depsJson.Host);

      // With no subplatforms, the build steps produce no artifacts.
      Assert.Empty(BuildStepRunner.Run(program, homeDir, new AllAssembliesOnSources(new Dictionary<SubplatformName, string[]>())));
    }
  }
}
