/*
 * Reads the module file paths stored in a raw timeline snapshot. The constructor opens the index
 * file for shared reading, ties the storage's disposal to the given lifetime, and rejects storage
 * whose magic value does not match. ReadModulePath gathers the native paths first and then the
 * managed ones. For each kind, it takes a list of 64-bit offsets from a section and uses them to
 * find length-prefixed UTF-16 strings in the shared module section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Snapshot.Storage;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class EtwJustModulePathReader
  {
    private const int NativeModuleSectionType = 2135;
    private const int ManagedModuleSectionType = 2134;
    private const int ModuleSectionType = 2145;

    private readonly ISnapshotStorage myStorage;

    public EtwJustModulePathReader( [NotNull] Lifetime lifetime, [NotNull] FileSystemPath indexFile )
    {
      myStorage = SnapshotUtil.Open(indexFile, FileShare.Read);
      // Registering the storage with the lifetime before the magic check means the storage is
      // still disposed when the constructor throws.
      lifetime.AddDispose(myStorage);
      if (myStorage.Magic != 1296389188u)
      {
        var e = new Exception("Raw Timeline snapshot expected");
        throw e;
      }
    }

    [NotNull]
    public IEnumerable<string> ReadModulePath()
    {
      var paths = new List<string>();
      // The native and managed passes share one list, so all native paths come before all managed
      // paths.
      ReadModulePath(paths, native: true);
      ReadModulePath(paths, native: false);
      return paths;
    }

    private void ReadModulePath(ICollection<string> paths, bool native)
    {
      // Managed offset records have 8 extra bytes before each offset, and GetNativeOffsets skips
      // them; native records are bare 8-byte offsets.
      var availableModulesOffset = native ? GetNativeOffsets(NativeModuleSectionType, 0) : GetNativeOffsets(ManagedModuleSectionType, 8);

      var moduleSection = myStorage.Sections.FirstOrDefault(s => s.Type == ModuleSectionType);
      // If the module section or the offset list is missing or empty, this kind adds nothing and
      // does not throw.
      if (moduleSection == null || availableModulesOffset.Count < 1) return;
      using (var reader = moduleSection.GetReader())
      {
        for (var i = 0; i < availableModulesOffset.Count; i++)
        {
          reader.BaseStream.Position = availableModulesOffset[i];
          var textLength = reader.ReadInt32();
          var textBuffer = reader.ReadBytes(textLength);
          // The last 2 bytes are dropped as the terminator. For example, a length of 10 reads 10
          // bytes and decodes 8 of them as 4 UTF-16 characters.
          var text = Encoding.Unicode.GetString(textBuffer, 0, textBuffer.Length - 2);
          paths.Add(text);
        }
      }
    }

    [NotNull]
    private IList<long> GetNativeOffsets( int sectionType, int offset )
    {
      var infoOffsets = new List<long>();
      var availableOffsetsSection = myStorage.Sections.FirstOrDefault(s => s.Type == sectionType);
      if (availableOffsetsSection == null) return infoOffsets;
      using (var reader = availableOffsetsSection.GetReader())
        while (reader.BaseStream.Position < availableOffsetsSection.Size)
        {
          if (offset > 0)
            reader.BaseStream.Position += offset;
          infoOffsets.Add(reader.ReadInt64());
        }

      return infoOffsets;
    }
  }
}
