using System;
using JetBrains.Profiler.Configuration.Argument;

namespace JetBrains.Profiler.Configuration
{
  /// <summary>What the IDE puts into the user's profiling configuration: the application to profile (a run
  /// configuration's, or the unit test runner with its environment and the way the core is controlled).</summary>
  public class IdeProfilingConfiguration
  {
    private readonly IArgument myArgument;

    private IdeProfilingConfiguration(IArgument argument, bool isUnitTestConfiguration)
    {
      myArgument = argument ?? throw new ArgumentNullException(nameof(argument));
      IsUnitTestConfiguration = isUnitTestConfiguration;
    }

    public static IdeProfilingConfiguration Create(IArgument argument) => new IdeProfilingConfiguration(argument, false);

    public bool IsUnitTestConfiguration { get; }

    /// <summary>The user's configuration with the IDE's application in it.</summary>
    public ProfileConfiguration BuildConfiguration(ProfileConfiguration configuration)
    {
      var built = configuration.Clone();
      built.Argument = myArgument;
      return built;
    }

    /// <summary>The configuration to keep for the next time: the one built, with the user's application back.</summary>
    public ProfileConfiguration CleanupConfiguration(ProfileConfiguration built, ProfileConfiguration original)
    {
      var kept = built.Clone();
      kept.Argument = original.Argument;
      return kept;
    }
  }
}
