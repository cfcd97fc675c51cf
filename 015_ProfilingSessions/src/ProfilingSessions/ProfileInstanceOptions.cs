/*
 * Holds per-instance state that several threads may touch. It covers an auto-open mode for
 * snapshot views, a set of dropped snapshot identities where each mark is used up once, and an
 * observable current process id.
 */
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using System.Collections.Generic;
using JetBrains.Profiler.Identities;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class ProfileInstanceOptions
  {
    private readonly object myLockObject = new object();
    private readonly JetHashSet<CoreIdentity> myDroppedSnapshots = new JetHashSet<CoreIdentity>();
    private readonly IDataController<int?> myCurrentProcessId = DataProviders.Create((int?)null);
    /// <summary>
    /// A value of -1 means open views for any process, 0 means open none, and any other value is
    /// the one pid to open. The field is volatile so every thread sees the latest mode.
    /// </summary>
    private volatile int myAutoOpenProcessByPid;

    public bool AutoOpenViewForPid(int pid)
    {
      if (myAutoOpenProcessByPid == (-1))
        return true;
      if (myAutoOpenProcessByPid == 0)
        return false;
      return myAutoOpenProcessByPid == pid;
    }

    public bool IsInternalMode { get; set; }
    
    public void DisableAutoOpen()
    {
      myAutoOpenProcessByPid = 0;
    }

    public void AutoOpenAnyProcess()
    {
      myAutoOpenProcessByPid = -1;
    }

    public void AutoOpenProcessWithPid(int pid)
    {
      myAutoOpenProcessByPid = pid;
    }

    public void AddDroppedSnapshot(CoreIdentity coreIdentity)
    {
      lock (myLockObject)
      {
        myDroppedSnapshots.Add(coreIdentity);
      }
    }
    
    /// <summary>
    /// Consumes the mark: a dropped identity answers true once and is then removed, so the next
    /// query answers false. The lock protects the set it shares with AddDroppedSnapshot.
    /// </summary>
    public bool IsSnapshotDropped(CoreIdentity coreIdentity)
    {
      lock (myLockObject)
      {
        if (!myDroppedSnapshots.Contains(coreIdentity))
          return false;
        myDroppedSnapshots.Remove(coreIdentity);
        return true;
      }
    }

    public void SwitchProcess(int pId)
    {
      // Subscribers to CurrentProcessId see the new pid. The id starts as null until the first
      // switch.
      myCurrentProcessId.Value = pId;
    }

    public IDataProvider<int?> CurrentProcessId => myCurrentProcessId;
  }
}
