/*
 * Describes a session by name, directory path and start time, with an id that is SessionId.Empty
 * unless one is given.
 */
using System;
using DPA.Plugin.Model.Id;
using JetBrains.Util;

namespace DPA.Plugin.Model {
  public class SessionInfo {
    public SessionInfo(string imagePath, DateTime startTimestamp) {
      Id = SessionId.Empty;

      // A path that parses is split into file name and directory, so C:\apps\tool.exe gives Name
      // tool.exe and Path C:\apps; otherwise Name is empty and Path keeps the raw text.
      var imageFilePath = FileSystemPath.TryParse(imagePath);
      if (imageFilePath.IsNullOrEmpty()) {
        Name = String.Empty;
        Path = imagePath;
      } else {
        Name = imageFilePath.Name;
        Path = imageFilePath.Directory.FullPath;
      }

      StartTimestamp = startTimestamp;
    }

    public SessionInfo(string name, string path, DateTime startTimestamp) : this(SessionId.Empty, name, path, startTimestamp) { }

    public SessionInfo(SessionId id, string name, string path, DateTime startTimestamp) {
      Id = id;
      Name = name;
      Path = path;
      StartTimestamp = startTimestamp;
    }

    public SessionId Id { get; }
    public string Name { get; }
    public string Path { get; }
    public DateTime StartTimestamp { get; }
  }
}
