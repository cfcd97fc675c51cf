/*
 * Sets up logging for the service. A fresh XML log configuration is always applied. File logging
 * into its own subfolder, followed by a cleanup of old log files there, happens only when the
 * EnableLogging key is given on the command line.
 */
using JetBrains.Annotations;
using JetBrains.Application.Hosting;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.UnityService {
  internal class UnityServiceLoggerInitializer {
    private const string LogSubFolder = "VelriRoUnityService";

    public static void Initialize(string entryPointName, [NotNull] IHostCommandLine commandLine) {
      LogManager.Instance.SetConfig(new XmlLogConfigModel(), false);

      if (!commandLine.IsKeyDefined("EnableLogging"))
        return;

      VelriRoLoggerInitializer.Initialize(
        entryPointName, commandLine.StartupDirectory, LogSubFolder,
        commandLine.TryGetKeyValue("EnableLogging"), commandLine.TryGetKeyValue("LogLevel"));
      Logger.CleanupOldLogFiles(Logger.LogFolderPath.Combine(LogSubFolder));
    }
  }
}
