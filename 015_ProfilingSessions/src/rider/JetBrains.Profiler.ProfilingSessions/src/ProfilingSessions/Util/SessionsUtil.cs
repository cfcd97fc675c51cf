/*
 * Creates uniquely named session directories and moves a snapshot into an artefact store, copying
 * then deleting when source and store are on different roots.
 */
using System;
using System.IO;
using JetBrains.Application.Progress;
using JetBrains.Profiler.Snapshot;
using JetBrains.Profiler.Snapshot.Storage;
using JetBrains.Util;


namespace JetBrains.Profiler.ProfilingSessions.Util
{
  public static class SessionsUtil
  {
    private const string ArtefactDirTemplate = "dt_{0:yyMMdd_hhmmss}";
    private const string ArtefactNameTemplate = "dtsn_{0:yyyy-MM-dd_HHmmss}_";
    public static FileSystemPath CreateSessionDirectory(FileSystemPath storage)
    {
      FileSystemPath dirPath;
      var dirNumber = 0;
      // The base name uses local time with a 12-hour hh field. If dt_X exists, dt_X (1), dt_X (2)
      // and so on are tried until a free name is found, and only that one is created.
      var dirName = string.Format("dt_{0}", DateTime.Now.ToString("yyMMdd_hhmmss"));
      do
      {
        var name = dirNumber > 0 ? (dirName + string.Format(" ({0})", dirNumber)) : dirName;
        dirPath = storage.Combine(name);
        dirNumber++;
      } while (dirPath.ExistsDirectory);

      dirPath.CreateDirectory();

      return dirPath;
    }

    public static FileSystemPath MoveSnapshotToStore(FileSystemPath indexFile, FileSystemPath artefactsStore, out bool succeed)
    {
      // By design, time stamp in artefact name is UTC now.
      var timeStamp = DateTime.Now.ToUniversalTime();
      var defaultArtefactsStore = FileSystemPathEx.Combine(Environment.SpecialFolder.Personal, @"Snapshots");
      // A null or empty store falls back to Personal\Snapshots itself, with no timestamped
      // subfolder; otherwise snapshots go into a dt_ folder named from the UTC stamp.
      var storePath = artefactsStore == null || artefactsStore == FileSystemPath.Empty
        ? defaultArtefactsStore
        : artefactsStore / string.Format(ArtefactDirTemplate, timeStamp);

      if (!storePath.ExistsDirectory)
      {
        storePath.CreateDirectory();
      }
      var target = FileSystemDefinition.CreateTemporaryFile(storePath, ".tmp", string.Format(ArtefactNameTemplate, timeStamp));
        
      try
      {
        IProgressIndicator progress = NullProgressIndicator.Create();
        // A move is done only when both paths share a root. Across roots the snapshot is copied
        // and the source then deleted, each step with its own null progress indicator.
        if (storePath.GetRootDir().Equals(indexFile.Directory.GetRootDir()))
          SnapshotUtil.Move(progress, indexFile, target);
        else
        {
          SnapshotUtil.Copy(progress, indexFile, target);
          progress = NullProgressIndicator.Create();
          SnapshotUtil.Delete(progress, indexFile);
        }
      }
      catch (Exception)
      {
        // Any exception sets succeed to false and returns the source index path instead of the
        // target.
        succeed = false;
        return indexFile;
      }

      succeed = true;
      return target;
    }
  }
}
