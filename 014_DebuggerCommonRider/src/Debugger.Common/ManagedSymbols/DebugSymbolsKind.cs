/*
 * Selects which kind of debug symbols a reader factory is asked to use.
 */
namespace Debugger.Common.ManagedSymbols;

public enum DebugSymbolsKind
{
  /// <inheritdoc cref="SymbolsType.Auto"/>>
  Any,
  PdbOnly,
  MdbOnly,
  RuntimeSymbols,
}
