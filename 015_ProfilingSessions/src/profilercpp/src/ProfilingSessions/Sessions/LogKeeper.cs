/*
 * Collects messages in a list guarded by a lock on that list and notifies subscribers. AddMessage
 * logs the text, may replace it for one specific HResult, then appends under the lock.
 * MessageAdded is raised after the lock is released, so handlers never run while holding it.
 * Readers get copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class LogKeeper : ILogKeeper
  {
    private const string ModMessage =
      "Unable to profile the application: .NET Framework v1.x/v2.0/v3.x is not supported by the timeline profiling mode. " +
      "Please use another mode (e.g., sampling) to profile the application.";

    private static readonly JetBrains.Util.ILogger ourLogger = JetBrains.Util.Logging.Logger.GetLogger(typeof(LogKeeper));

    private readonly List<MessageInfo> myMessages = new List<MessageInfo>();

    public IEnumerable<MessageInfo> Messages
    {
      get
      {
        lock (myMessages)
        {
          // Returns a copy, so callers can enumerate while other threads keep adding.
          return myMessages.ToArray();
        }
      }
    }

    public bool HasMessages
    {
      get
      {
        lock (myMessages)
        {
          return !myMessages.IsEmpty();
        }
      }
    }

    /// <summary>
    /// Starts with an empty handler so raising it never hits null.
    /// </summary>
    public event Action<MessageInfo> MessageAdded = (info) => { };

    public void AddMessage(MessageInfo message)
    {
      // Logs the text before DecodeMessage runs, so a replaced message appears here in its
      // incoming form.
      ourLogger.Info("Add new message [" + message.Message + "]");

      lock (myMessages)
      {
        DecodeMessage(message);
        myMessages.Add(message);
      }

      MessageAdded(message);
    }

    private static void DecodeMessage(MessageInfo message)
    {
      // Only this exact HResult gets its text swapped for ModMessage; every other message keeps
      // its own text.
      if ((int) message.HResult == -1580335103)
      {
        message.Message = ModMessage;
      }
    }
  }
}
