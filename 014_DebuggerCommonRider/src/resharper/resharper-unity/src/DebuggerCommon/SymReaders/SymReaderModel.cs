using System;
using JetBrains.Lifetimes;
using Debugger.Common.ManagedSymbols;
using Microsoft.DiaSymReader.PortablePdb;

namespace Debugger.Common.SymReaders
{
  /// <summary>The metadata of a module, as the native symbol reader takes it.</summary>
  public interface IMetadataImportHolder : ISymbolModuleInfo
  {
    Lifetime Lifetime { get; }
    IMetadataImport MetadataImport { get; }
  }

  public interface IDiaSymReaderNativeInterop
  {
    /// <returns>a new native reader of the class id</returns>
    object CreateSymReader(ref Guid id);
  }

  /// <summary>The native reader cannot read these symbols.</summary>
  public class DiaSymReaderException : Exception
  {
    public DiaSymReaderException(string message, Exception innerException = null)
      : base(message, innerException)
    {
    }
  }
}
