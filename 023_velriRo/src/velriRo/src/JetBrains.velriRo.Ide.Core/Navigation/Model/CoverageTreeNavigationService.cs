/*
 * Navigates from a coverage tree node to its declaration in the editor.
 * TryLocateCoverageNodeInCodeAsync runs a free-threaded task that fetches the node's parent ids,
 * then tries the node and each parent in turn. For each one it asks for source code info and stops
 * at the first that TryNavigateToSourceCode can open. That helper resolves the info to declared
 * elements through the PSI under a read lock, collects their text ranges and passes them to the
 * navigation manager. The result is false when no solution is open, the parent ids are null, or
 * nothing can be navigated to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.Common.Util.Navigation;
using JetBrains.velriRo.Interactive.Core.CoverageTree.Model.Interface;
using JetBrains.velriRo.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.SourceCodeMapping;
using JetBrains.IDE;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.Feature.Services.Navigation.NavigationProviders;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.Collections;

namespace JetBrains.velriRo.Ide.Core.Navigation.Model
{
  [SnapshotClientModelComponent]
  internal class CoverageTreeNavigationService : ICoverageTreeNavigationService, IHideImplementation<FakeCoverageTreeNavigationService>
  {
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly ISolutionStateTracker mySolutionStateTracker;
    private readonly ICoverageTreeStructureProvider myCoverageTreeStructureProvider;
    private readonly ICoverageNodesSourceCodeInfoProvider myCoverageNodesSourceCodeInfoProvider;
    private readonly IThreading myThreading;
      
    public CoverageTreeNavigationService(
      Lifetime lifetime,
      [NotNull] ILogger logger,
      [NotNull] ISolutionStateTracker solutionStateTracker,
      [NotNull] ICoverageTreeStructureProvider coverageTreeStructureProvider,
      [NotNull] ICoverageNodesSourceCodeInfoProvider coverageNodesSourceCodeInfoProvider,
      [NotNull] IThreading threading)
    {
      myLifetime = lifetime;
      myLogger = logger ?? throw new ArgumentNullException(nameof(logger));
      mySolutionStateTracker = solutionStateTracker ?? throw new ArgumentNullException(nameof(solutionStateTracker));
      myCoverageTreeStructureProvider = coverageTreeStructureProvider ?? throw new ArgumentNullException(nameof(coverageTreeStructureProvider));
      myCoverageNodesSourceCodeInfoProvider = coverageNodesSourceCodeInfoProvider ?? throw new ArgumentNullException(nameof(coverageNodesSourceCodeInfoProvider));
      myThreading = threading ?? throw new ArgumentNullException(nameof(threading));
    }

    public Task<bool> TryLocateCoverageNodeInCodeAsync(CoverageNodeId nodeId, PopupWindowContextSource windowContext)
    {
      // Checked first, so no task is started when no solution is loaded.
      if (mySolutionStateTracker.Solution == null)
      {
        return Task.FromResult(false);
      }

      // A five-second budget for the whole search, counted from this call. It is checked only
      // after each source code lookup returns, so a lookup already in progress is not interrupted;
      // once time is up, the next check throws instead of returning false.
      var cts = new CancellationTokenSource(5.Seconds());
      var cancellationToken = cts.Token;
        
      var taskToGetSourceCodeInfo = myThreading.Tasks.StartNew(
        myLifetime,
        Scheduling.FreeThreaded,
        async () =>
        {
          var maybeParentIds = await myCoverageTreeStructureProvider.GetParentIds(nodeId);
          // A null answer from GetParentIds ends the search with false.
          if (maybeParentIds == null)
          {
            return false;
          }
            
          // The node itself is tried first, then its parents in the order GetParentIds returns
          // them. For example, if the node has no source info, the first parent that has info and
          // navigates successfully decides the result.
          var ids = new[] {nodeId}.Concat(maybeParentIds);
          foreach (var id in ids)
          {
            var maybeSourceCodeInfo = await myCoverageNodesSourceCodeInfoProvider.TryGetSourceCodeInfo(id);
            cancellationToken.ThrowIfCancellationRequested();
            if (maybeSourceCodeInfo != null)
            {
              // Read again here because the solution may have closed while the awaits above were
              // pending.
              var solution = mySolutionStateTracker.Solution;
              if (solution == null)
              {
                return false;
              }
              // Info that resolves to nothing does not end the loop; the next id is tried.
              if (TryNavigateToSourceCode(maybeSourceCodeInfo, windowContext, solution))
              {
                return true;
              }
            }
          }
          return false;
        });
        
      // Only faulted outcomes are logged here; the same task is still returned to the caller.
      taskToGetSourceCodeInfo.ContinueWith(
        t => myLogger.LogAggregatedException(t.Exception),
        TaskContinuationOptions.OnlyOnFaulted);

      return taskToGetSourceCodeInfo;
    }
    
    /// <summary>
    /// Returns true only when the source info resolves to at least one declaration range and the
    /// navigation manager reports success.
    /// </summary>
    private bool TryNavigateToSourceCode(SourceCodeInfo sourceCodeInfo, PopupWindowContextSource windowContext, ISolution solution)
    {
      // The trace message is chosen by which fields are set. No member name means a type; a member
      // name without a nested-functions path means a member; both set means a lambda inside that
      // method.
      if (myLogger.IsTraceEnabled())
      {
        if (sourceCodeInfo.TypeMemberName == null)
        {
          myLogger.Trace("Getting type navigation points for the type '{0}.{1}'...", sourceCodeInfo.NamespaceName, StringUtil.Join(sourceCodeInfo.TypeNames, "+"));
        }
        else if (sourceCodeInfo.NestedFunctionsPath == null)
        {
          myLogger.Trace("Getting member navigation points for the member {0} of the type '{1}.{2}'...", sourceCodeInfo.TypeMemberName, sourceCodeInfo.NamespaceName, StringUtil.Join(sourceCodeInfo.TypeNames, "+"));
        }
        else
        {
          myLogger.Trace("Getting lambda navigation points for the method {0} of the type '{1}.{2}'...", sourceCodeInfo.TypeMemberName, sourceCodeInfo.NamespaceName, StringUtil.Join(sourceCodeInfo.TypeNames, "+"));
        }
      }

      var navigationInfoContainer = sourceCodeInfo.ToNavigationInfoContainer();
      IReadOnlyCollection<ProjectFileTextRange> projectFileTextRanges;
      
      // The PSI lookups run under a read lock, and under a universal compilation context if none
      // is already set. ToList materialises the ranges inside the block, so no lazy enumeration
      // runs after the cookies are disposed.
      using (CompilationContextCookie.GetExplicitUniversalContextIfNotSet())
      using (ReadLockCookie.Create())
      {
        var declaredElements = PsiNavigationHelper.GetDeclaredElementsByNavigationInfo(solution, navigationInfoContainer, true);
        projectFileTextRanges = declaredElements.SelectMany(element => PsiNavigationHelper.GetProjectFileTextRangesByDeclaredElement(solution, element)).ToList();
      }

      // An empty result lets the caller move on to the next id.
      if (projectFileTextRanges.IsEmpty())
      {
        return false;
      }

      // Several ranges, such as the parts of a partial type, are offered under the title
      // "Declaration parts", and the target opens in a new tab.
      var navigationOptions = NavigationOptions.FromWindowContext(
        windowContext,
        new RichText("Declaration parts"),
        true,
        TabOptions.ForceNewTab);

      return NavigationManager.GetInstance(solution)
        .Navigate<IProjectFileTextRangeNavigationProvider, ProjectFileTextRange>(
          projectFileTextRanges,
          navigationOptions);
    }
  }
}
