/*
 * Reads a connection file that holds the coverage service's process id and port as comma-separated
 * integers. For example, "1234,5678" gives pid 1234 and port 5678, and fields after the second are
 * ignored.
 */
using System;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin
{
  internal static class ConnectionFileReader
  {
    public static bool TryReadConnectionFile(FileSystemPath filePath, out int unityServicePid, out int unityServicePort)
    {
      unityServicePid = 0;
      unityServicePort = 0;
      var fileContent = filePath.ReadAllText2(null);
      var entries = fileContent.Text.Split(new[] { ',' });
      // Fewer than two fields, or a second field that is not an integer, gives false.
      if (entries.Length < 2)
      {
        return false;
      }

      return int.TryParse(entries[0], out unityServicePid) && int.TryParse(entries[1], out unityServicePort);
    }
  }
}
