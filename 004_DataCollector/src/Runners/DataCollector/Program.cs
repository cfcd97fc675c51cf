/*
 * Entry point of the data-collector process. It parses the command line into Options and hands
 * them to the generic bootstrapper, which runs Application. If the arguments do not parse, for
 * example when the required port or run id is missing, the parser's default handling applies and
 * Application never runs.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using CommandLine;
using JetBrains.Core;
using JetBrains.Diagnostics;

namespace JetBrains.ReSharper.TestRunner.DataCollector
{
  internal class Program
  {
    private static void Main(string[] args)
    {
      Do(args);
    }

    /// <summary>
    /// With inlining disabled, Do is compiled separately from Main, so the types it references are
    /// loaded only when Do first runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Do(string[] args)
    {
      Parser.Default.ParseArguments<Options>(args)
        .WithParsed(Bootstrapper<Application>.Run);
    }

    [Serializable]
    internal class Options : IApplicationOptions
    {
      /// <summary>
      /// Options created without parsing start at the most detailed log level; a parsed --logLevel
      /// overrides it.
      /// </summary>
      public Options()
      {
        // For "clean" MSBuild compile and run.
        LogLevel = LoggingLevel.VERBOSE;
      }

      [Option('p', "port", Required = true, HelpText = "Port to connect to on local machine.")]
      public int Port
      {
        get; set;
      }

      [Option('r', "runId", Required = true, HelpText = "ID of the run this process will be serving.")]
      public string RunId
      {
        get; set;
      }

      [Option("parentProcessId", Required = false, HelpText = "Process ID of the process responsible for launching test runner.")]
      public int? ParentProcessId
      {
        get; set;
      }

      [Option('f', "targetFramework", Required = false, HelpText = "[.NETFramework only] Target version and profile of the .NET Framework for the application domain.")]
      public string TargetFrameworkName
      {
        get; set;
      }

      [Option("debug", Required = false, HelpText = "Stop and wait for debugger to attach.")]
      public bool AttachDebugger
      {
        get; set;
      }

      [Option("log", Required = false, HelpText = "Enable logs. Logs are written to the provided file.")]
      public string Log
      {
        get; set;
      }

      [Option("logLevel", Required = false, HelpText = "Set minimal level for log entries to be written.")]
      public LoggingLevel LogLevel
      {
        get; set;
      }

      /// <summary>
      /// Reports this executable's assembly as the entry point, whatever code reads the options.
      /// </summary>
      public Assembly EntryPoint
      {
        get
        {
          return Assembly.GetExecutingAssembly();
        }
      }
    }
  }
}
