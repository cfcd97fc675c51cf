/*
 * Provides a completion callback that filters the processes reported by a settable completion
 * source. If there is no source or no process list, the callback returns an empty sequence.
 */
using System;
using System.Collections.Generic;
using DPA.Plugin.Implementation;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;

namespace JetBrains.DPA.Ide.Core.SolutionComponents
{
  [SolutionComponent]
  public class CompletionComponent
  {
    public ICompletionSource CompletionSource { private get; set; }

    /// <summary>
    /// The list is read again on every access to this property, so each returned delegate holds
    /// whatever list was current at that moment.
    /// </summary>
    public Func<string, IEnumerable<string>> LaunchedProcessesCompletion =>
      CompletionSource?.LaunchedProcesses is var launchedProcesses and not null
        ? unknown => IssuesFilterLogic.FilterCompletion(unknown,
          (IReadOnlyCollection<string>) launchedProcesses, false)
        : _ => Array.Empty<string>();
  }
}
