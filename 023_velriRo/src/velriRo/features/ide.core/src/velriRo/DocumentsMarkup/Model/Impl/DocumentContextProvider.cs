/*
 * Reports, for a document, the project output assembly and target framework it currently belongs
 * to. It re-raises the project context's change signal so listeners know when that answer may
 * differ.
 */
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.DocumentManagers;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Interfaces;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model
{
  [SolutionComponent]
  internal class DocumentContextProvider : IDocumentContextProvider
  {
    [NotNull] private readonly DocumentManager myDocumentManager;
    [NotNull] private readonly ProjectContext myProjectContext;
    [NotNull] private readonly IShellLocks myShellLocks;

    public DocumentContextProvider(
      Lifetime lifetime, [NotNull] DocumentManager documentManager, [NotNull] ProjectContext projectContext,
      [NotNull] IShellLocks shellLocks)
    {
      myDocumentManager = documentManager;
      myProjectContext = projectContext;
      myShellLocks = shellLocks;
      // The signal lives for the component lifetime, and FlowInto forwards every ProjectContext
      // change into it until then.
      ContextChanged = new SimpleSignal(lifetime, "DocumentContextProvider.ContextChanged");
      myProjectContext.ContextChanged.FlowInto(lifetime, ContextChanged);
    }

    [CanBeNull]
    public DocumentContext TryGetCurrentDocumentContext(IDocument document)
    {
      // Project model lookups need the read lock. Returns null for a document that has no project
      // file or project. Otherwise the assembly name is taken for the framework currently selected
      // in the project context.
      using (myShellLocks.UsingReadLock())
      {
        IProject project = myDocumentManager.TryGetProjectFile(document)?.GetProject();
        if (project == null)
          return null;

        var targetFrameworkId = myProjectContext.GetCurrentTargetFrameworkId(project);

        var projectOutputAssemblyName = project.GetOutputAssemblyName(targetFrameworkId);

        return new DocumentContext(projectOutputAssemblyName, targetFrameworkId);
      }
    }

    public ISimpleSignal ContextChanged { get; }
  }
}
