/*
 * Writes this process's id and the given port as one comma-separated line, such as "6789,52301",
 * into the file.
 */
using System.Diagnostics;
using JetBrains.Util;

namespace JetBrains.velriRo.UnityService {
  internal static class ConnectionFileWriter {
    public static void WriteConnectionFile(FileSystemPath filePath, int port) {
      var currentProcessId = Process.GetCurrentProcess().Id;
      filePath.WriteAllText($"{currentProcessId},{port}");
    }
  }
}
