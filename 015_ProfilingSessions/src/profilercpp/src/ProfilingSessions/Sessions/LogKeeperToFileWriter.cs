/*
 * Appends each message added to an ILogKeeper after this call as a line in a file, for as long as
 * the lifetime lives. Opening errors are swallowed and logged by CatchSilent, and then nothing is
 * subscribed. The writer is closed and the handler removed when the lifetime ends. Each write is
 * dispatched through ExecuteOrQueue and flushed right away.
 */
using System.IO;
using JetBrains.Application.Threading;
using JetBrains.DataStructures;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public static class LogKeeperToFileWriter
  {
    public static void StreamMessagesToFile(this ILogKeeper logKeeper, Lifetime lifetime,
      IThreading threading, FileSystemPath path)
    {
      var file = Logger.GetLogger(typeof(LogKeeperToFileWriter)).CatchSilent(() =>
      {
        var result = new StreamWriter(path.OpenFileForAppend());
        lifetime.AddAction(result.Close);
        return result;
      });

      // A null writer means opening failed, so the keeper is left unsubscribed.
      if (file == null)
        return;

      lifetime.AddBracket(
        () => logKeeper.MessageAdded += LogKeeperOnMessageAdded,
        () => logKeeper.MessageAdded -= LogKeeperOnMessageAdded);

      void LogKeeperOnMessageAdded(MessageInfo info)
      {
        // Raised on whatever thread called AddMessage; dispatching hands the write to the
        // threading instead of writing on that thread.
        threading.ExecuteOrQueue("LogKeeperToFileWriter", () =>
        {
          file.WriteLine(info.Message);
          file.Flush();
        });
      }
    }
  }
}
