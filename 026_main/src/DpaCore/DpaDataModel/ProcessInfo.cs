using System;
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.EtwStreamingDal;
using JetBrains.Annotations;

namespace DPA.Plugin.Interfaces
{
  /// <summary>
  /// Selects processes by image name. Each filter either matches without limit or matches only the
  /// first process it sees.
  /// </summary>
  public class DpaProcessFilter
  {
    private readonly IList<FilterItem> myFilters;

    public DpaProcessFilter()
    {
      myFilters = new List<FilterItem>();
    }

    public DpaProcessFilter(string filter, bool profileOnlyFirstProcess = false)
      : this()
    {
      Add(filter, profileOnlyFirstProcess);
    }

    public bool IsValidProcess(MonitoringProcessInfo info)
    {
      // The first active filter whose text occurs in the image name wins, so the order of Add
      // calls matters. The match is a case-sensitive substring test.
      var filterItem = myFilters.FirstOrDefault(f => f.IsActive && info.ImageName.Contains(f.Filter));
      if (filterItem == null)
        return false;

      // A count of -1 means unlimited and is never decremented. A count of 1 drops to 0, which
      // deactivates the filter, so only one process passes it.
      if (filterItem.Count > 0)
        filterItem.Count--;

      return true;
    }

    public void Add(string filter, bool profileOnlyFirstProcess = false)
    {
      myFilters.Add(new FilterItem
      {
        Filter = filter,
        Count = profileOnlyFirstProcess ? 1 : -1
      });
    }

    public override string ToString()
    {
      return string.Join(", ", myFilters);
    }

    private class FilterItem
    {
      public string Filter;
      public int Count;

      public bool IsActive => Count != 0;

      public override string ToString()
      {
        return $"{Filter}({Count})";
      }
    }
  }

  /// <summary>
  /// Represents process information used during the profiling 
  /// </summary>
  public class ProcessInfo
  {
    /// <summary>
    /// Creates new instance of <see cref="ProcessInfo"/> used during the profiling
    /// </summary>
    /// <param name="exePath">Name of the process executable</param>
    /// <param name="processId">Id of the process being profiled. <c>null</c> when newly created process is profiled</param>
    /// <param name="processStartTime">Start time of the process. <c>null</c> when newly created process is profiled</param>
    public ProcessInfo([NotNull] string exePath, int? processId = null, DateTime? processStartTime = null)
    {
      ExePath = exePath;
      ProcessId = processId;
      ProcessStartTime = processStartTime;
    }

    public int? ProcessId { get; }

    public string ExePath { get; }

    public DateTime? ProcessStartTime { get; }


    public override string ToString()
    {
      return $"{ProcessId} ({ExePath})";
    }
  }
}
