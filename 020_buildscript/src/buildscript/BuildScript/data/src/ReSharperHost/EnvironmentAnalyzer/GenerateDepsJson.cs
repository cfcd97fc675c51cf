using System.Collections.Generic;
using JetBrains.Application.BuildScript.DepsJson;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using JetBrains.Util;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.EnvironmentAnalyzer.BuildScript
{
  public static class GenerateDepsJson
  {
    [BuildStep]
    public static IEnumerable<DepsJsonFile> Get(AllAssembliesOnSources allAssembliesOnSources)
    {
      var subplatformName = new SubplatformName(RelativePath.Parse("ReSharperAutomationTools\\src\\ReSharperHost"));
      // Because Get is an iterator, this check runs only when the result is enumerated, not when
      // Get is called.
      if (allAssembliesOnSources.Has(subplatformName))
        yield return new DepsJsonFile
        {
          Host = "JetBrains.ReSharperAutomationTools.ReSharperHost.EnvironmentAnalyzer",
          Subplatform = subplatformName
        };
    }
  }
}
