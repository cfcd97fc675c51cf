/*
 * Resolves the launched processes recorded in IProcessesStorage to their names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Common.Util;
using JetBrains.Annotations;
using DPA.Plugin.Dal.Storage;

namespace DPA.Plugin.Implementation.Inspector.Inspections
{
  public class ProcessesPersistenceHelper
  {
    [NotNull] private readonly IProcessesStorage myProcessesStorage;
    [NotNull] private readonly IStringStorage myStringStorage;

    public ProcessesPersistenceHelper([NotNull] IProcessesStorage processesStorage, [NotNull] IStringStorage stringStorage)
    {
      myProcessesStorage = processesStorage ?? throw new ArgumentNullException(nameof(processesStorage));
      myStringStorage = stringStorage ?? throw new ArgumentNullException(nameof(stringStorage));
    }

    public IReadOnlyList<string> GetLaunchedProcesses()
    {
      // Storage yields string IDs; each is loaded through string storage in the same order, and
      // the result is materialized into a read-only list, so an empty store gives an empty list.
      return myProcessesStorage.GetLaunchedProcesses().Select(myStringStorage.LoadString).ToReadonlyList();
    }
  }
}
