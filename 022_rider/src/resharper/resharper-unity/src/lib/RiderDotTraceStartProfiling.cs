/*
 * Two solution components answer the IDE's profiling requests by turning each request into a
 * profiler configuration and starting a session through RiderSessionLauncher.
 * RiderDotTraceStartProfiling handles ordinary run requests: it picks an argument type from the
 * runtime, the project kind and the file extension, attaches the request's environment variables,
 * then launches. RiderUnityStartProfiling handles Unity editor requests: it checks the editor
 * version, and when the request names a running editor process it records that editor's executable
 * path and asks the user to close the editor instead of profiling. A later request that carries no
 * process id reuses that recorded path, so the two requests must arrive in that order for the
 * recorded path to be used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Core;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Argument;
using JetBrains.Profiler.Windows;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Argument.Utils;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Rd.Tasks;
using JetBrains.ReSharper.Host.Features.Toolset;
using JetBrains.Rider.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Controller
{
 
  [SolutionComponent]
  public class RiderDotTraceStartProfiling
  {
    /// <summary>
    /// Accepts short and long .NET Core or .NET 5+ target framework names, for example
    /// "netcoreapp3.1", "net5.0", "net6.0-windows" and ".NETCoreApp,Version=v3.1"; "net48" fails
    /// because it has no dot after the major number.
    /// </summary>
    private static readonly Regex ourNetCoreRegex = new Regex("^net(coreapp)?[0-9]+\\.[0-9](-.+)?$|^\\.NETCoreApp,Version=v[0-9]+\\.[0-9](\\/.+)?$");

    private readonly IProfileConfigurationManager myConfigurationManager;
    private readonly IRiderSolutionToolset myRiderSolutionToolset;
    private readonly ILogger myLogger = Logger.GetLogger<RiderDotTraceStartProfiling>();

    /// <summary>
    /// The only work done here is registering the request handler, so nothing is profiled until the
    /// host calls it.
    /// </summary>
    public RiderDotTraceStartProfiling(Lifetime lifetime, RiderDotTraceHost host, RiderSessionLauncher sessionLauncher,
      IProfileConfigurationManager configurationManager, IRiderSolutionToolset riderSolutionToolset)
    {
      myConfigurationManager = configurationManager;
      myRiderSolutionToolset = riderSolutionToolset;

      host.RdHost.ProfileRequestCall.Set((lt, request) =>
      {
        // Read on every request rather than once at construction, so each request uses the host's
        // current OS and runtime value.
        var osAndRuntime = host.RdHost.OsAndRuntime.Value;

        myLogger.Info("{0}, osAndRuntime {1}", request, osAndRuntime);

        var configuration = BuildConfiguration(request, osAndRuntime);
        return sessionLauncher.StartNewSession(configuration, host);
      });
    }

    [NotNull]
    private ProfileConfiguration BuildConfiguration([NotNull] DotTraceProfileRequest request,
                                                    [NotNull] OsAndRuntime osAndRuntime)
    {
      // Both paths go through FileSystemPath so the argument gets its string form rather than the
      // raw request text.
      var exePath = FileSystemPath.Parse(request.Path).ToString();
      var workDir = FileSystemPath.Parse(request.WorkDir).ToString();
      // The result may be null for an IIS Express request without a worker path; the trace logging
      // below guards against that.
      var argument = CreateArgument(request.ProjectProperties, osAndRuntime.Runtime, request.Arguments, request.UseExternalConsole, workDir, exePath);
      var configuration = myConfigurationManager.BuildProfileConfiguration(ConfigurationSource.FromAs, null,
        IdeProfilingConfiguration.Create(argument));
      // Applied after the configuration is built, so these variables replace whatever the
      // configuration manager put there.
      AddEnvironmentVariables(configuration, request.EnvironmentVariables);
      
      // XML serialization is costly, so it only runs when trace logging is on.
      if (myLogger.IsTraceEnabled())
      {
        if (argument != null)
          myLogger.Trace("ArgumentXML: {0}", HostXmlUtil.ToXmlString(argument));
        myLogger.Trace("ConfigurationXML: {0}", HostXmlUtil.ToXmlString(configuration));
      }

      return configuration;
    }

    private static void AddEnvironmentVariables(ProfileConfiguration configuration, IEnumerable<EnvironmentVariable> requestEnvironmentVariables)
    {
      // Reuses the existing options only when they are a CoreOptions; any other options object is
      // replaced by a fresh CoreOptions.
      var options = configuration.CoreOptions as CoreOptions ?? new CoreOptions();
      // The list is replaced, not merged, so an empty request list leaves no additional variables.
      options.AdditionalEnvironmentVariables = requestEnvironmentVariables
        .Select(pair => new KeyValueItem
        {
          Key = pair.Key,
          Value = pair.Value
        })
        .ToArray();
      configuration.CoreOptions = options;
    }

    /// <summary>
    /// Checks run in a fixed order: Mono runtime, Unity runtime, the project kind, then the file
    /// extension, and finally a standalone executable. For example, with no project properties and
    /// the path "App.DLL", it returns a CoreClrArgument because the extension test ignores case.
    /// </summary>
    [CanBeNull]
    private IArgument CreateArgument([CanBeNull] ProjectProperties projectProperties, JetBrains.Rider.Model.Runtime runtime,
      string arguments, bool useExternalConsole, string workDir, string exePath)
    {
      // The runtime is checked before the project kind, so a Mono or Unity runtime wins even for a
      // .NET Core project.
      if (runtime == JetBrains.Rider.Model.Runtime.Mono)
        return new MonoArgument
        {
          Arguments = arguments,
          WorkingDirectory = workDir,
          FileName = exePath,
          UseExternalConsole = useExternalConsole,
          MonoRuntimePath = myRiderSolutionToolset?.GetMonoRuntime()?.ExePath?.ToString()
        };

      if (runtime == JetBrains.Rider.Model.Runtime.Unity)
        return new UnityArgument
        {
          Arguments = arguments,
          WorkingDirectory = workDir,
          FileName = exePath,
          UseExternalConsole = useExternalConsole,
          MonoRuntimePath = myRiderSolutionToolset?.GetMonoRuntime()?.ExePath?.ToString()
        };

      // Browser launch is only ever requested on Windows, whatever the project asks for.
      var isWindows = PlatformUtil.RuntimePlatform == PlatformUtil.Platform.Windows;

      if (projectProperties != null)
      {
        switch (projectProperties.RunnableProjectKind)
        {
          case RunnableProjectKind.DotNetExe:
            // A .exe path still counts as .NET Core when the target framework matches, for example
            // "App.exe" with "netcoreapp3.1".
            if (IsDll(exePath) || IsNetCore(projectProperties))
            {
              return new CoreClrArgument
              {
                Arguments = arguments,
                WorkingDirectory = workDir,
                FileName = exePath,
                UseExternalConsole = useExternalConsole,
                RunBrowser = isWindows && projectProperties.RunBrowser,
                RunBrowserArgument = IISConfigurationBuilderUtil.GetBrowserArgument(projectProperties.Url),
                DotNetExecutable = myRiderSolutionToolset?.GetDotNetCoreToolset()?.Cli.ExePath?.FullPath
              };
            }

            // A DotNetExe that is neither a .dll nor .NET Core, such as "App.exe" targeting
            // "net48", falls through to the generic checks and becomes a StandaloneArgument.
            break;
          case RunnableProjectKind.IisExpress:
            // The IIS Express command line is split into the application path and the worker path.
            IISConfigurationBuilderUtil.ParseCommandLine_IISExpress(arguments, out var applicationPath, out var workerPath);
            // Without a worker path there is nothing to profile, so the caller gets a null
            // argument.
            if (workerPath == null)
              return null; 
            return IISConfigurationBuilderUtil.MakeIISExpressArgument(exePath,
              applicationPath,
              workerPath,
              projectProperties.Url,
              isWindows && projectProperties.RunBrowser);
        }
      }

      // Reached for other project kinds, for requests without project properties, and for
      // DotNetExe cases that fell through; unlike the branch above, no browser options are set.
      if (IsDll(exePath))
      {
        return new CoreClrArgument
        {
          Arguments = arguments,
          WorkingDirectory = workDir,
          FileName = exePath,
          UseExternalConsole = useExternalConsole,
          DotNetExecutable = myRiderSolutionToolset?.GetDotNetCoreToolset()?.Cli.ExePath?.FullPath
        };
      }
      return new StandaloneArgument
      {
        Arguments = arguments,
        WorkingDirectory = workDir,
        FileName = exePath,
        UseExternalConsole = useExternalConsole,
      };
    }

    /// <summary>
    /// Throws if TargetFramework is null, since Regex.IsMatch rejects null input.
    /// </summary>
    private static bool IsNetCore([NotNull] ProjectProperties projectProperties)
    {
      return ourNetCoreRegex.IsMatch(projectProperties.TargetFramework);
    }

    private static bool IsDll([NotNull] string path)
    {
      return path.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase);
    }
  }

 
  /// <summary>
  /// Handles Unity profile requests, keeping the editor path between requests in
  /// myPreviousRequestFilePath.
  /// </summary>
  [SolutionComponent]
  public class RiderUnityStartProfiling
  {
    private const string Caption = "Profile Unity Project";

    private const string CloseEditorText = "The profiler is not attached to the Unity Editor. To profile your Unity project:\n" +
                                           "1. Save changes in the Unity Editor.\n" +
                                           "2. Close the Unity Editor.\n" +
                                           "3. In Rider, click the 'Profile' button. The Unity Editor will be restarted with the attached profiler.\n" +
                                           "4. After you finish profiling the project, we recommend that you restart the Unity Editor in order to detach the profiler.";

    private const string CantDetectUnityPathText =
      "Unable to detect the path to the Unity Editor. Please contact Examplesoft Rider support";

    private const string UnityVersionIsNotSupported = "Unable to start profiling: Unity 2018.3 or later required";

    private const string UnityVersionIsUnknown =
      "Unable to determine Unity version. Profiling is supported only for Unity 2018.3 or later. Do you want to run profiling?";

    private readonly RiderDotTraceHost myHost;
    private readonly RiderSessionLauncher mySessionLauncher;
    private readonly IProfileConfigurationManager myConfigurationManager;

    /// <summary>
    /// Set only when a request carries a pid, and read by later requests without one in preference
    /// to the heuristic path. Nothing in this class clears it.
    /// </summary>
    [CanBeNull] 
    private string myPreviousRequestFilePath;
    /// <summary>
    /// Compared on major and minor only, matching what ParseVersion extracts.
    /// </summary>
    private readonly Version2 myMinimumSupportedVersion = new Version2(2018, 3);
    private readonly ILogger myLogger = Logger.GetLogger<RiderUnityStartProfiling>();

    public RiderUnityStartProfiling(Lifetime lifetime, RiderDotTraceHost host, 
      RiderSessionLauncher sessionLauncher, IProfileConfigurationManager configurationManager)
    {
      myHost = host;
      mySessionLauncher = sessionLauncher;
      myConfigurationManager = configurationManager;


      myHost.RdHost.UnityProfileRequestCall.Set((lt, request) =>
      {
        // Can throw from inside the handler when the version has no dot or a non-numeric part.
        var version = ParseVersion(request.Version);
        if (version == null)
        {
          // An unknown version is not rejected; the user decides whether to continue.
          if (!MessageBox.ShowYesNo(UnityVersionIsUnknown, Caption))
            return RdTask<Unit>.Cancelled();
        }
        else if (version < myMinimumSupportedVersion)
        {
          MessageBox.ShowError(UnityVersionIsNotSupported, Caption);
          return RdTask<Unit>.Cancelled();
        }


        // A pid means the editor is already running, so a profiler cannot be attached by launching
        // it.
        var pid = request.Pid;
        if (pid != null)
        {
          try
          {
            myPreviousRequestFilePath = GetUnityExePath(pid.Value);
          }
          catch (ArgumentException e)
          {
            // GetProcessById throws ArgumentException when no process has this id, so the editor
            // is treated as closed and profiling starts at once.
            myLogger.Info($"Process with pid {pid} is not running'");
            myLogger.LogExceptionSilently(e);
            return TryProfile(request.HeuristicPath, request.Arguments);
          }
          catch (Exception e)
          {
            // Other failures, such as reading MainModule, keep any earlier recorded path and still
            // fall through to the close-editor message.
            myLogger.Info($"Couldn't get path by process pid: {pid}, will not save any path");
            myLogger.LogExceptionSilently(e);
          }

          // we should ask user to close unity editor to start profiling session properly
          MessageBox.ShowInfo(CloseEditorText, Caption);

          // Cancelled so that the user can close the editor; the next request, without a pid, then
          // uses the recorded path.
          return RdTask<Unit>.Cancelled();
        }

        // Example: a pid request that recorded "/opt/Unity/Editor/Unity", followed by a request
        // without a pid, profiles that recorded path even when HeuristicPath differs.
        var path = !myPreviousRequestFilePath.IsNullOrEmpty() ? myPreviousRequestFilePath : request.HeuristicPath;
        return TryProfile(path, request.Arguments);
      });
    }

    [CanBeNull]
    private static Version2 ParseVersion([CanBeNull] string version)
    {
      if (version == null)
        return null;

      var parts = version.Split('.');
      if (parts.Length < 2)
        throw new ApplicationException("Wrong unity version is received: " + version);

      return new Version2(uint.Parse(parts[0]), uint.Parse(parts[1]));
    }

    [NotNull]
    private string GetUnityExePath(int pid)
    {
      // Reading MainModule here can throw before the fallback below is reached; those exceptions
      // go to the handler's general catch.
      var process = Process.GetProcessById(pid);
      myLogger.Info("Unity editor process path: '" + process.StartInfo.FileName + "', mainModule path: '" +
                    process.MainModule.FileName + "'");
      // StartInfo on a process looked up by id is not the one it was started with, so FileName is
      // usually empty and MainModule supplies the path.
      var result = process.StartInfo.FileName;
      if (result.IsNullOrEmpty())
        result = process.MainModule.FileName;
      return result;
    }

    private RdTask<Unit> TryProfile([CanBeNull] string path, string arguments)
    {
      // Only null is rejected here; an empty path is passed on.
      if (path == null)
      {
        MessageBox.ShowError(CantDetectUnityPathText, Caption);
        return RdTask<Unit>.Cancelled();
      }

      myLogger.Info("Starting profiler, path:'{0}', arguments:'{1}'", path, arguments);
      var profilingConfiguration = BuildConfiguration(path, arguments);
      return mySessionLauncher.StartNewSession(profilingConfiguration, myHost);
    }

    [NotNull]
    private ProfileConfiguration BuildConfiguration(string path, string arguments)
    {
      var exePath = FileSystemPath.Parse(path).ToString();
      var argument = CreateArgument(arguments, exePath);
      var configuration = myConfigurationManager.BuildProfileConfiguration(ConfigurationSource.FromAs, null,
        IdeProfilingConfiguration.Create(argument));

      if (myLogger.IsTraceEnabled())
      {
        if (argument != null)
          myLogger.Trace("ArgumentXML: {0}", HostXmlUtil.ToXmlString(argument));
        myLogger.Trace("ConfigurationXML: {0}", HostXmlUtil.ToXmlString(configuration));
      }

      return configuration;
    }

    [CanBeNull]
    private static IArgument CreateArgument(string arguments, string exePath)
    {
      // Only the arguments and the file name are set; the working directory and console options
      // keep their defaults.
      return new UnityArgument
      {
        Arguments = arguments,
        FileName = exePath
      };
    }
  }
}
