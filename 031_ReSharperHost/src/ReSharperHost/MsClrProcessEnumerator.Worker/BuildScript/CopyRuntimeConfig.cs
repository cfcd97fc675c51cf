using System;
using JetBrains.Annotations;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript;
using JetBrains.Build;
using JetBrains.Util;
using JetBrains.Util.Storage;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.BuildScript
{
  public static class CopyRuntimeConfig
  {
    
    [BuildStep]
    public static void Run([NotNull] ProductHomeDirArtifact homedir, [NotNull] out CopyFileToOutputRequest[] compileArtifacts, AllAssembliesOnSources aas)
    {
      if (homedir is null) throw new ArgumentNullException(nameof(homedir));
      var subplatformName = new SubplatformName(RelativePath.Parse(@"ReSharperAutomationTools\src\ReSharperHost"));
      // Local helper that captures homedir and subplatformName. It builds the copy request for one
      // file name under the worker folder of the product home.
      CopyFileToOutputRequest CopyFileToOutputRequest(string fileName)
      {
        return new CopyFileToOutputRequest(ImmutableFileItem.CreateFromDisk(homedir.ProductHomeDir / subplatformName.RelativePath / "MsClrProcessEnumerator.Worker" / fileName), subplatformName);
      }
      
      if (!aas.Has(subplatformName))
      {
        // When the subplatform is absent, an empty array is produced rather than null, so
        // consumers can always enumerate the result.
        compileArtifacts = Array.Empty<CopyFileToOutputRequest>();
      }
      else
      {
        compileArtifacts = new[] {CopyFileToOutputRequest("JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.runtimeconfig.json")};
      }
    }
  }
}
