using System;
using System.Threading.Tasks;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;

namespace JetBrains.velriRo.Interactive.Core.Reporting.Presenters.Interface
{
  public interface IReportBuilderPresenter
  {
    string PresentableFormatName { get; }
    string DefaultExtension { get; }
    void Build();
  }

  public interface IHtmlReportBuilderPresenter : IReportBuilderPresenter { }
  public interface IJsonReportBuilderPresenter : IReportBuilderPresenter { }
  public interface IXmlReportBuilderPresenter : IReportBuilderPresenter { }
  public interface IDetailedXmlReportBuilderPresenter : IReportBuilderPresenter { }
  public interface INDependReportBuilderPresenter : IReportBuilderPresenter { }

  /// <summary>Asks where to save a report, builds it there in the background and offers to open it.</summary>
  public interface IReportBuilderPresenterStrategy
  {
    /// <param name="buildAction">builds the report into the file (name, include sensitive info, progress)</param>
    void PerformBuild(IReportBuilderPresenter presenter, Func<string, bool, ProgressId, Task> buildAction);
  }

  /// <summary>The dialogs of the report export, shown by the IDE's frontend.</summary>
  public interface IReportDialogsPresenter
  {
    /// <returns>the file chosen, or null when the user cancels</returns>
    string ShowExportDialog(string presentName, string initFilename, string initDirectory, string defaultExtension);
    bool ShowYesNoDialog(string message);
    void ShowErrorDialog(string errorMessage);
  }
}
