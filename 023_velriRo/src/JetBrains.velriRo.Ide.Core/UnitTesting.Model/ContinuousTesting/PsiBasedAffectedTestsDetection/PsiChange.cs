/*
 * Carries one PSI change notification: the changed source code items and the project file they
 * come from; the affected-tests detector reads ChangedCodeInfo item by item.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection.AstProcessing;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Workspace.Contract.SourceCodeMapping;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  public class PsiChange
  {
    /// <summary>
    /// Kept exactly as passed to the constructor; a lazy sequence is evaluated again each time it
    /// is enumerated.
    /// </summary>
    public IEnumerable<SourceCodeInfo> ChangedCodeInfo { get; }
    public IProjectFile ProjectFile { get; }

    public PsiChange(IEnumerable<SourceCodeInfo> changedCodeInfo, IProjectFile projectFile)
    {
      ChangedCodeInfo = changedCodeInfo;
      ProjectFile = projectFile;
    }
  }
}
