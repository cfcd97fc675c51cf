/*
 * Splits the Unity controller's command line into an executable path and an argument string, then
 * starts the coverage service with them. Nothing starts when the command line is null or has no
 * parts after the executable.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.ReSharper.Host.Features.Unity;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin
{
  internal static class RiderUnityCoverageControllerExtension
  {
    private const string Separator = " ";

    internal static void StartUnityWithCoverage(this IRiderUnityCoverageController unityCoverageController,
      IUnityController unityController, IReadOnlyList<string> unityExtraArguments = null)
    {
      var commandlineParts = unityController.GetUnityCommandline();
      if (commandlineParts == null || commandlineParts.Length < 2)
      {
        return;
      }

      // Parts after the first are joined with spaces as they are, while extra arguments go through
      // QuoteIfNeeded before being appended. For example, [editor, -projectPath, P] gives the path
      // editor and the args "-projectPath P".
      var args = string.Join(Separator, commandlineParts.Skip(1));
      if (!unityExtraArguments.IsNullOrEmpty())
      {
        var extraArgs = string.Join(Separator, unityExtraArguments.Select(CommandLineUtil.QuoteIfNeeded));
        args = args + Separator + extraArgs;
      }

      unityCoverageController.StartUnityCoverageService(commandlineParts.First(), args);
    }
  }
}
