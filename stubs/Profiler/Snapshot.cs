// Stand-in for dotTrace's snapshot storage (JetBrains.Profiler.Snapshot.*) and its recent-snapshot info reader
// (JetBrains.Common.Util.Snapshot.Recent). A snapshot is an index file (with, possibly, files beside it named after it
// plus a suffix) that holds a magic number and typed sections:
//   header  = uint magic, int section count, then per section int type, long offset, long size;
//   sections: 1 the run (process name, command line, start and end ticks UTC, configuration XML), 272 the module paths
//   (int count, then per module its name, int count and the paths), 273 the sampled call stacks (int count, then per
//   stack int samples, int thread id, int frame count and the frames, root first).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Common.Util.Snapshot.Recent;
using JetBrains.Profiler.Snapshot.Interface.Section.ModulePath;
using JetBrains.Profiler.Snapshot.Storage;
using JetBrains.Util;

namespace JetBrains.Profiler.Snapshot
{
  public static class SnapshotSections
  {
    public const uint PerformanceMagic = 1179669572;
    public const uint TimelineMagic = 1296389188;
    public const int Run = 1;
    public const int ModulePaths = 272;
    public const int CallStacks = 273;
  }

  public static class SnapshotWriter
  {
    /// <summary>Writes the index file with its sections, in the order given.</summary>
    public static void Write(FileSystemPath indexFile, uint magic, IReadOnlyList<(int Type, Action<BinaryWriter> Write)> sections)
    {
      var payloads = sections.Select(section =>
      {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) section.Write(writer);
        return (section.Type, Data: stream.ToArray());
      }).ToList();
      using (var writer = new BinaryWriter(File.Create(indexFile.FullPath)))
      {
        writer.Write(magic);
        writer.Write(payloads.Count);
        long offset = 8 + payloads.Count * 20;
        foreach (var payload in payloads)
        {
          writer.Write(payload.Type);
          writer.Write(offset);
          writer.Write((long) payload.Data.Length);
          offset += payload.Data.Length;
        }
        foreach (var payload in payloads) writer.Write(payload.Data);
      }
    }
  }
}

namespace JetBrains.Profiler.Snapshot.Storage
{
  public interface ISnapshotSection
  {
    int Type { get; }
    long Size { get; }
    /// <summary>A reader of the section alone: its stream starts at the section's first byte.</summary>
    BinaryReader GetReader();
  }

  public interface ISnapshotStorage : IDisposable
  {
    uint Magic { get; }
    IReadOnlyList<ISnapshotSection> Sections { get; }
  }

  public static class SnapshotUtil
  {
    public static ISnapshotStorage Open(FileSystemPath indexFile, FileShare share) => new Storage(File.Open(indexFile.FullPath, FileMode.Open, FileAccess.Read, share));

    /// <summary>The index file and those beside it named after it.</summary>
    public static IEnumerable<FileSystemPath> GetFiles(FileSystemPath indexFile) =>
      new[] { indexFile }.Concat(indexFile.Directory.GetChildFiles(indexFile.Name + ".*")).Distinct();

    /// <summary>The bytes of the snapshot's files.</summary>
    public static long GetLength(IProgressIndicator progress, FileSystemPath indexFile) =>
      GetFiles(indexFile).Where(file => file.ExistsFile).Sum(file => new FileInfo(file.FullPath).Length);

    public static void Delete(IProgressIndicator progress, FileSystemPath indexFile)
    {
      foreach (var file in GetFiles(indexFile).ToList()) File.Delete(file.FullPath);
    }

    public static void Move(IProgressIndicator progress, FileSystemPath indexFile, FileSystemPath target) =>
      Transfer(indexFile, target, (from, to) =>
      {
        File.Delete(to);
        File.Move(from, to);
      });

    public static void Copy(IProgressIndicator progress, FileSystemPath indexFile, FileSystemPath target) =>
      Transfer(indexFile, target, (from, to) => File.Copy(from, to, true));

    private static void Transfer(FileSystemPath indexFile, FileSystemPath target, Action<string, string> transfer)
    {
      foreach (var file in GetFiles(indexFile).ToList())
        transfer(file.FullPath, target.FullPath + file.Name.Substring(indexFile.Name.Length));
    }

    private sealed class Storage : ISnapshotStorage
    {
      private readonly FileStream myStream;

      public Storage(FileStream stream)
      {
        myStream = stream;
        var reader = new BinaryReader(stream);
        Magic = reader.ReadUInt32();
        var sections = new List<ISnapshotSection>();
        for (var count = reader.ReadInt32(); count > 0; count--)
          sections.Add(new Section(this, reader.ReadInt32(), reader.ReadInt64(), reader.ReadInt64()));
        Sections = sections;
      }

      public uint Magic { get; }
      public IReadOnlyList<ISnapshotSection> Sections { get; }

      public byte[] Read(long offset, long size)
      {
        lock (myStream)
        {
          myStream.Position = offset;
          var data = new byte[size];
          myStream.Read(data, 0, data.Length);
          return data;
        }
      }

      public void Dispose() => myStream.Dispose();
    }

    private sealed class Section : ISnapshotSection
    {
      private readonly Storage myStorage;
      private readonly long myOffset;

      public Section(Storage storage, int type, long offset, long size)
      {
        myStorage = storage;
        Type = type;
        myOffset = offset;
        Size = size;
      }

      public int Type { get; }
      public long Size { get; }
      public BinaryReader GetReader() => new BinaryReader(new MemoryStream(myStorage.Read(myOffset, Size)), Encoding.UTF8);
    }
  }
}

namespace JetBrains.Profiler.Snapshot.Legacy
{
  /// <summary>Reads the sections of a snapshot one by one.</summary>
  public abstract class SnapshotReader : IDisposable
  {
    /// <param name="handleSection">false stops the reading</param>
    protected static void ReadSnapshot(ISnapshotStorage storage, Func<uint, bool> isValidMagic, IProgressIndicator progress, Func<ISnapshotSection, bool> handleSection)
    {
      if (!isValidMagic(storage.Magic)) throw new InvalidDataException("Not a snapshot of this kind: magic " + storage.Magic);
      foreach (var section in storage.Sections)
        if (!handleSection(section))
          return;
    }

    public virtual void Dispose() { }
  }
}

namespace JetBrains.Profiler.Snapshot.Interface.Section.ModulePath
{
  public interface IModulePathSection
  {
    /// <summary>The paths each module was loaded from, by module name.</summary>
    IReadOnlyDictionary<string, IReadOnlyList<string>> All { get; }
  }
}

namespace JetBrains.Profiler.Snapshot.Legacy.Section
{
  public sealed class ModulePathSection : IModulePathSection
  {
    public ModulePathSection(ISnapshotSection section)
    {
      var all = new Dictionary<string, IReadOnlyList<string>>();
      using (var reader = section.GetReader())
        for (var count = reader.ReadInt32(); count > 0; count--)
        {
          var name = reader.ReadString();
          all[name] = Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadString()).ToList();
        }
      All = all;
    }

    public IReadOnlyDictionary<string, IReadOnlyList<string>> All { get; }
  }
}

namespace JetBrains.Common.Util.Snapshot.Recent
{
  /// <summary>What a snapshot tells of the run it was taken in.</summary>
  public interface IRecentSnapshotInfo
  {
    string ProcessName { get; }
    string CommandLine { get; }
    DateTime StartTimeUtc { get; }
    DateTime EndTimeUtc { get; }
    string ConfigurationXml { get; }
    IEnumerable<string> Modules { get; }
  }

  public interface IRecentSnapshotInfoReader
  {
    IRecentSnapshotInfo Read(FileSystemPath indexFile);
  }

  /// <summary>Reads the run section and the module paths of a snapshot.</summary>
  [ShellComponent]
  public class RecentSnapshotInfoReader : IRecentSnapshotInfoReader
  {
    public IRecentSnapshotInfo Read(FileSystemPath indexFile)
    {
      using (var storage = SnapshotUtil.Open(indexFile, FileShare.Read))
      {
        var info = new Info();
        foreach (var section in storage.Sections)
          using (var reader = section.GetReader())
            if (section.Type == Profiler.Snapshot.SnapshotSections.Run)
            {
              info.ProcessName = reader.ReadString();
              info.CommandLine = reader.ReadString();
              info.StartTimeUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
              info.EndTimeUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
              info.ConfigurationXml = reader.ReadString();
            }
            else if (section.Type == Profiler.Snapshot.SnapshotSections.ModulePaths)
              info.Modules = new Profiler.Snapshot.Legacy.Section.ModulePathSection(section).All.Values.SelectMany(paths => paths).ToList();
        return info;
      }
    }

    private sealed class Info : IRecentSnapshotInfo
    {
      public string ProcessName { get; set; }
      public string CommandLine { get; set; }
      public DateTime StartTimeUtc { get; set; }
      public DateTime EndTimeUtc { get; set; }
      public string ConfigurationXml { get; set; }
      public IEnumerable<string> Modules { get; set; } = new string[0];
    }
  }
}
