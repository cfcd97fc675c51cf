/*
 * Serializes the service config parameters as JSON into the given file using a default serializer;
 * the service reads this file through its -ConfigFile argument. Both writers are disposed, which
 * flushes and closes the file.
 */
using System.IO;
using JetBrains.Util;
using JetBrains.velriRo.UnityService.Parameters;
using Newtonsoft.Json;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin
{
  internal static class UnityServiceConfigFileWriter
  {
    public static void Write(FileSystemPath configFilePath, UnityServiceConfigParameters configParameters)
    {
      var jsonSerializer = new JsonSerializer();
      using (var sw = new StreamWriter(configFilePath.OpenFileForWriting()))
      using (var writer = new JsonTextWriter(sw))
      {
        jsonSerializer.Serialize(writer, configParameters);
      }
    }
  }
}
