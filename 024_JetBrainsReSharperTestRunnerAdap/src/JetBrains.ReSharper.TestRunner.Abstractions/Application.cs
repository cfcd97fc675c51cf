using System.Reflection;
using JetBrains.Diagnostics;

namespace JetBrains.ReSharper.TestRunner
{
  /// <summary>What a test runner process does once started: it runs until the IDE is done with it.</summary>
  public interface IApplication
  {
    void Run();
  }

  /// <summary>The command line of a test runner process.</summary>
  public interface IApplicationOptions
  {
    int Port { get; }
    string RunId { get; }
    int? ParentProcessId { get; }
    string TargetFrameworkName { get; }
    bool AttachDebugger { get; }
    string Log { get; }
    LoggingLevel LogLevel { get; }

    /// <summary>The program's assembly, whose modules set up its container.</summary>
    Assembly EntryPoint { get; }
  }
}
