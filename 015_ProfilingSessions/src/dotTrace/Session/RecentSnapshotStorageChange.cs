/*
 * Immutable batch describing a recent-snapshot storage update: changed and added snapshot objects,
 * plus the identifiers of removed ones as strings. The constructor rejects null sequences, so
 * IsEmpty can test all three sequences without null checks. The shared Empty instance holds three
 * empty arrays.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.Profiler.ProfilingSessions.RecentSnapshots
{
  public class RecentSnapshotStorageChange
  {
    public RecentSnapshotStorageChange([NotNull] IEnumerable<IRecentSnapshot> changed, [NotNull] IEnumerable<IRecentSnapshot> added, [NotNull] IEnumerable<string> removed)
    {
      Changed = changed ?? throw new ArgumentNullException("changed");
      Added = added ?? throw new ArgumentNullException("added");
      Removed = removed ?? throw new ArgumentNullException("removed");
    }

    public IEnumerable<IRecentSnapshot> Changed { get; }

    public IEnumerable<IRecentSnapshot> Added { get; }

    public IEnumerable<string> Removed { get; }

    public bool IsEmpty()
    {
      // Is true only when all three sequences have no items.
      return Changed.IsEmpty() && Added.IsEmpty() && Removed.IsEmpty();
    }

    public static readonly RecentSnapshotStorageChange Empty = new RecentSnapshotStorageChange(Array.Empty<IRecentSnapshot>(), Array.Empty<IRecentSnapshot>(), Array.Empty<string>());
  }
}
