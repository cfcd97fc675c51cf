using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface
{
  /// <summary>The coverage of a document's statements, for the editor to mark.</summary>
  public interface IDocumentCoverageMarkup : IDisposable
  {
    /// <summary>The statements over the range, with their coverage; nested statements follow theirs.</summary>
    IEnumerable<Pair<TextRange, StatementCoverageInfo>> GetCoverageOver(TextRange textRange);
    IEnumerable<Pair<TextRange, StatementCoverageInfo>> TryGetStatementCoverage(StatementId statementId);
    bool IsSyncWithDocument();
    ISignal<CoverageChangedEventArgs> CoverageChanged { get; }
  }

  public interface IDocumentCoverageMarkupProvider
  {
    /// <summary>The document's markup, kept while the lifetime (and any other asking for it) lasts.</summary>
    IDocumentCoverageMarkup TryGetOrCreateCoverageMarkup(IDocument document, Lifetime lifetime);
    IDocumentCoverageMarkup TryGetCoverageMarkup(IDocument document);
  }

  /// <summary>How a statement's range stands against the code that was measured.</summary>
  public enum StatementRangeStatus
  {
    /// <summary>As it was built.</summary>
    Normal, Valid = Normal,
    /// <summary>Edited since.</summary>
    Modified,
    /// <summary>Typed in since.</summary>
    New,
    /// <summary>From a PDB of another version of the document.</summary>
    Outdated
  }

  public static class StatementIdEx
  {
    /// <summary>A statement typed in since the build belongs to no method.</summary>
    public static bool IsSynthetic(this StatementId statementId) => statementId.MethodNodeId.Value == 0;
  }
}

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model
{
  using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;

  public interface IStatementsCoverageDetailsCollection : IDisposable
  {
    Lifetime Lifetime { get; }
    IStatementCoverageDetails GetCoverageDetails(StatementId statementId);
    ISignal<CoverageDetailsChangedEventArgs> CoverageDetailsChanged { get; }
  }

  public interface IDocumentStatementsCoverageInfoBuilder
  {
    Task<IStatementsCoverageDetailsCollection> BuildCoverageInfoAsync(Lifetime lifetime, FileSystemPath documentFilePath, ILightContainer coverageSnapshotContainer);
  }

  public interface IDocumentStatementRangesBuilder
  {
    Task<IDocumentStatementRangesCollection> BuildStatementRangesAsync(Lifetime lifetime, IDocument document, FileSystemPath documentFilePath,
      ILightContainer coverageSnapshotContainer);
  }

  /// <summary>The ranges of a document's statements, sorted by their start, kept in step with the document's edits.</summary>
  public interface IDocumentStatementRangesCollection : IDisposable
  {
    Lifetime Lifetime { get; }
    JetReaderWriterLock.Side ReadLock { get; }
    /// <summary>False when the ranges were taken from a PDB of another version of the document.</summary>
    bool ExactRanges { get; }
    IEnumerable<IStatementTextRange> GetStatementRangesOver(TextRange textRange);
    bool TryGetStatementRange(StatementId statementId, out IStatementTextRange statementRange, out int zIndex);
    bool IsSyncWithDocument();
    void Reset(int documentModificationStamp, IList<StatementTextRange> sortedStatementRanges, bool exactRanges);
    ISignal<StatementRangesChangedEventArgs> StatementRangesChanged { get; }
  }

  public interface IDocumentContextProvider
  {
    DocumentContext TryGetCurrentDocumentContext(IDocument document);
    ISimpleSignal ContextChanged { get; }
  }
}
