using System;
using System.Collections.Generic;
using JetBrains.Common.UnitTesting.HostController;
using JetBrains.Profiler.Configuration.Argument;
using JetBrains.Profiler.Windows.Options;

namespace JetBrains.Profiler.Configuration
{
  /// <summary>What the IDE puts into the user's profiling configuration: the application to profile (a run
  /// configuration's, or the unit test runner with its environment and the way the core is controlled).</summary>
  public class IdeProfilingConfiguration
  {
    private readonly IArgument myArgument;
    private readonly ControlKind? myControlKind;

    /// <summary>
    /// The argument is required. A null control kind leaves the user's core options untouched.
    /// </summary>
    private IdeProfilingConfiguration(IArgument argument, bool isUnitTestConfiguration, ControlKind? controlKind = null)
    {
      myArgument = argument ?? throw new ArgumentNullException(nameof(argument));
      IsUnitTestConfiguration = isUnitTestConfiguration;
      myControlKind = controlKind;
    }

    public static IdeProfilingConfiguration Create(IArgument argument) => new IdeProfilingConfiguration(argument, false);

    /// <summary>The test runner as the application, its core controlled as the runner's host says. The runner here starts
    /// with the environment of the IDE: the additional environment and a chained profiler are not passed on.</summary>
    public static IdeProfilingConfiguration CreateUnitTestConfiguration(IArgument argument, ControlKind? controlKind, string remoteEndPoint,
      IDictionary<string, string> additionalEnvironment, ChainCoreInfo chainProfiler) =>
      new IdeProfilingConfiguration(argument, true, controlKind);

    public bool IsUnitTestConfiguration { get; }

    /// <summary>The user's configuration with the IDE's application in it.</summary>
    public ProfileConfiguration BuildConfiguration(ProfileConfiguration configuration)
    {
      // All changes go to a clone, so the passed configuration's fields are not assigned.
      var built = configuration.Clone();
      built.Argument = myArgument;
      // This replaces the whole CoreOptions object. Only ControlKind is set on it; every other
      // core option is left at its default.
      if (myControlKind != null) built.CoreOptions = new CoreOptions { ControlKind = myControlKind.Value };
      return built;
    }

    /// <summary>The configuration to keep for the next time: the one built, with the user's application and core options back.</summary>
    public ProfileConfiguration CleanupConfiguration(ProfileConfiguration built, ProfileConfiguration original)
    {
      // Argument is always restored. CoreOptions is restored under the same condition
      // BuildConfiguration used to replace it, so the two methods mirror each other.
      var kept = built.Clone();
      kept.Argument = original.Argument;
      if (myControlKind != null) kept.CoreOptions = original.CoreOptions;
      return kept;
    }
  }
}
