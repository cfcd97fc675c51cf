/*
 * Supplies the names of processes launched so far, for completion, and keeps them across runs. At
 * construction it loads the stored names through the string storage, then listens for new
 * sessions. Each non-empty process name is persisted as a string id, and the name is appended to
 * the observable list only when the process storage reports that id as newly added.
 */
using System;
using DPA.Plugin.Dal.Storage;
using DPA.Plugin.Dal.Storage.Impl.Util;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace DPA.Plugin.Implementation
{
  public class CompletionSource : ICompletionSource
  {
    private readonly IProcessesStorage myProcessesStorage;
    private readonly IStringStorage myStringStorage;
    private readonly ListEvents<string> myLaunchedProcesses;

    public CompletionSource(
      Lifetime lifetime,
      ISessionsControllerFacade sessionsController,
      [NotNull] IProcessesStorage processesStorage,
      [NotNull] IStringStorage stringStorage)
    {
      myProcessesStorage = processesStorage ?? throw new ArgumentNullException(nameof(processesStorage));
      myStringStorage = stringStorage ?? throw new ArgumentNullException(nameof(stringStorage));

      myLaunchedProcesses = new ListEvents<string>(lifetime, nameof(LaunchedProcesses));

      LoadLaunchedProcesses(stringStorage);

      sessionsController.Sessions.AddRemove.Advise_Add(lifetime, f => OnNewProcess(f.Value.Info.Name));
    }

    private void OnNewProcess([CanBeNull] string name)
    {
      if(string.IsNullOrEmpty(name))
        return;

      var pair = myStringStorage.PersistString(name);

      // Duplicates are filtered out by the process storage: a name already recorded yields false
      // and is not added to the list again.
      var isNew = myProcessesStorage.TryAddProcessName(pair.Id);
      if(isNew)
        myLaunchedProcesses.Add(pair.Value);
    }

    private void LoadLaunchedProcesses(IStringStorage stringStorage)
    {
      foreach(StringId name in myProcessesStorage.GetLaunchedProcesses())
        myLaunchedProcesses.Add(stringStorage.LoadString(name));
    }

    public IReadonlyCollectionEvents<string> LaunchedProcesses => myLaunchedProcesses;
  }
}
