using System;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript;
using JetBrains.Util;
using JetBrains.Util.Storage;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.EnvironmentAnalyzer.BuildScript
{
  public static class CopyRuntimeConfig
  {
    [BuildStep]
    public static void Run(ProductHomeDirArtifact homedir,
      out CopyFileToOutputRequest[] compileArtifacts,
      AllAssembliesOnSources aas)
    {
      var subplatformName = new SubplatformName(RelativePath.Parse("ReSharperAutomationTools\\src\\ReSharperHost"));
      
      // Local function builds the path home/subplatform path/EnvironmentAnalyzer/fileName; it
      // captures homedir but is called only after the null check below.
      CopyFileToOutputRequest CopyFileToOutputRequest(string fileName) =>
        new CopyFileToOutputRequest(
          ImmutableFileItem.CreateFromDisk(
            homedir.ProductHomeDir / subplatformName.RelativePath / "EnvironmentAnalyzer" / fileName),
          subplatformName);
      
      if (homedir == null) throw new ArgumentNullException(nameof(homedir));

      // The out parameter must be assigned on every path, so an empty array is returned when the
      // subplatform is absent.
      if (!aas.Has(subplatformName))
      {
        compileArtifacts = new CopyFileToOutputRequest[0];
        return;
      }

      compileArtifacts = new[]
      {
        CopyFileToOutputRequest("JetBrains.ReSharperAutomationTools.ReSharperHost.EnvironmentAnalyzer.runtimeconfig.json")
      };
    }
  }
}
