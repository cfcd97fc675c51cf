using System;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.velriRo.Workspace.Contract.SourceCodeMapping;

namespace JetBrains.velriRo.Ide.Core.SourceCodeMapping.Model.Interface
{
  /// <summary>The code at a place of a document, as names.</summary>
  public interface IDocumentSourceCodeInfoBuilder
  {
    SourceCodeInfo TryGetSourceCodeInfoByDocumentOffset(DocumentOffset documentOffset);
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  /// <summary>Tells, as the user types, which members' code changed.</summary>
  public interface IPsiChangesNotifier
  {
    void Advice(Lifetime lifetime, Action<PsiChange> onChange);
  }

  public partial class PsiChangesListener
  {
    /// <summary>Whether the work the commit started is of no use any more: the listener has gone.</summary>
    private bool AsyncActionIsCancelled() => myLifetime.IsNotAlive;
  }
}
