/*
 * A build step declares third-party license entries for two groups of libraries packaged into the
 * DebuggerLibs subplatform. The first group is the native DiaSymReader libraries and the second is
 * the Mono debugger libraries. The method is an iterator, so the entries are created only as the
 * build enumerates them.
 */
using System.Collections.Generic;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util;

namespace Debugger.Common.BuildScript;

public class DebuggerLicenseProvider
{
  [JetBrains.Build.BuildStep]
  public static IEnumerable<SubplatformThirdPartyLicenseInfo> GetLicenses()
  {
    // Both yielded entries attach to this one subplatform name.
    var subplatformName = new SubplatformName(RelativePath.Parse(@"ReSharperAutomationTools/External/DebuggerLibs"));
    // This entry covers the x86, amd64 and arm native DLL file names listed after the license
    // data.
    yield return new SubplatformThirdPartyLicenseInfo(subplatformName, new LibraryLicenseEntry(
      "JetBrains.ReSharperAutomationTools.External.DebuggerLibs",
      "Microsoft.DiaSymReader.Native",
      "https://github.com/dotnet/roslyn",
      JetSemanticVersion.Parse("1.7.0"),
      "http://go.microsoft.com/fwlink/?LinkId=529443",
      "MICROSOFT .NET LIBRARY",
      "Microsoft",
      new List<string>() {"Microsoft"}),
      RelativePath.Parse("Microsoft.DiaSymReader.Native.x86.dll"),
      RelativePath.Parse("Microsoft.DiaSymReader.Native.amd64.dll"),
      RelativePath.Parse("Microsoft.DiaSymReader.Native.arm.dll"));
    // The second entry covers four Mono debugging assemblies under the MIT license.
    yield return new SubplatformThirdPartyLicenseInfo(subplatformName, new LibraryLicenseEntry(
      "JetBrains.ReSharperAutomationTools.External.DebuggerLibs",
      "Mono.Debugger.Libs",
      "https://github.com/mono/debugger-libs",
      JetSemanticVersion.Parse("1.0.0"),
      "https://github.com/mono/debugger-libs/blob/master/LICENSE",
      "MIT",
      "Mono Debugger Libs contributors",
      new List<string>() {"Mono Debugger Libs contributors", "JetBrains"}),
      RelativePath.Parse("Mono.Debugger.Soft.dll"),
      RelativePath.Parse("Mono.Debugging.Soft.dll"),
      RelativePath.Parse("Mono.Debugging.Win32.dll"),
      RelativePath.Parse("Mono.Debugging.dll"));
  }
}
