/*
 * Builds the service's command line from the config path, a debug flag and an optional log level.
 * For example, debugMode false with LoggingLevel.VERBOSE gives -ConfigFile=<path> -EnableLogging
 * -LogLevel=VERBOSE. A null level adds no logging switches, and only the path goes through
 * QuoteIfNeeded.
 */
using System.Text;
using JetBrains.Util;
using JetBrains.Diagnostics;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin
{
  internal static class UnityServiceProcessArgumentsBuilder
  {
    public static string Build(FileSystemPath configFilePath, bool debugMode, LoggingLevel? logLevel)
    {
      var result = new StringBuilder();

      result.AppendFormat("-{0}={1}", "ConfigFile",
        CommandLineUtil.QuoteIfNeeded(configFilePath.FullPath));

      if (debugMode) 
        result.AppendFormat(" -{0}", "DebugMode");

      if (logLevel != null)
      {
        result.AppendFormat(" -{0}", "EnableLogging");
        result.AppendFormat(" -{0}={1}", "LogLevel", logLevel);
      }
      
      return result.ToString();
    }
  }
}
