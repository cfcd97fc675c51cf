using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Install.Launcher;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Build;
using JetBrains.Interop.WinApi;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.BuildScript
{
  public static class GenerateMsClrProcessEnumeratorLaunchers
  {
    public static readonly string LauncherProductName = "RiderClrProcessEnumerator";
    
    [BuildStep]
    public static async Task<IReadOnlyCollection<SubplatformFileForPackagingFast>> CreateLaunchers(Lifetime lifetime, LauncherInstallHelper launchergen, ILogger logger)
    {
      var sb = new LauncherCommandLineBuilder();
      sb.AddArgsForRunningManagedMethodByAssemblyName( "JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker", "JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.EntryPoint", "Main");
      sb.AddArg(LauncherCommandLine.Name.NetVersion,  new Version(4, 0, 0, 0).ToString());
      // These two flags are added without values; their behaviour is defined by the launcher.
      sb.AddArg(LauncherCommandLine.Name.NoBlockOnError);
      sb.AddArg(LauncherCommandLine.Name.NoOutOnError);
      
      // Each With call's result is assigned back, so the settings accumulate in stuffingParams in
      // the order shown.
      var stuffingParams = new LauncherInstallHelper.StuffingParams();
      stuffingParams = stuffingParams.WithSubplatform(new SubplatformName((RelativePath) @"ReSharperAutomationTools\src\ReSharperHost"));
      // Two console launchers are requested: one for MSIL (architecture-neutral) and one for
      // 32-bit Intel.
      stuffingParams = stuffingParams.WithConfigurations(
        new LauncherConfig(ProcessorArchitecture.PROCESSOR_ARCHITECTURE_MSIL, LauncherSubsystem.Console),
        new LauncherConfig(ProcessorArchitecture.PROCESSOR_ARCHITECTURE_INTEL, LauncherSubsystem.Console)
      );
      stuffingParams = stuffingParams.WithAppIcon(CoreImages.GenericProductIcon);
      stuffingParams = stuffingParams.WithCommandLine(sb);
      stuffingParams = stuffingParams.WithProduct(new ProductNameAndVersionArtifact("JetBrains", "JetBrains, Inc", LauncherProductName, GlobalDefines.SemanticVersion));

      return await launchergen.EmbedInSubplatformAsync(lifetime,  stuffingParams, logger);
    }
  }
}
