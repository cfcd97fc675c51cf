/*
 * Wraps a native local variable, reading its slot as IlIndex at construction and its name only on
 * first access, after which the name is kept.
 */
using Debugger.Common.ManagedSymbols.PdbSymbols;
using JetBrains.Annotations;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols.UnmangedSymbols;

public class SymManagedVariable : IManagedLocalVariable
{
  private readonly Microsoft.DiaSymReader.ISymUnmanagedVariable myVariable;
  private string myName;

  public string Name => myName ??= myVariable.GetName();

  public int IlIndex { get; }

  public SymManagedVariable([NotNull] Microsoft.DiaSymReader.ISymUnmanagedVariable variable)
  {
    myVariable = variable;
    IlIndex = variable.GetSlot();
  }
}
