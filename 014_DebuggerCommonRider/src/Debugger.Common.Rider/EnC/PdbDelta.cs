/*
 * Holds the PDB delta bytes together with an int array of updated methods.
 */
using JetBrains.Annotations;

namespace Debugger.Common.EnC;

public struct PdbDelta
{
  public PdbDelta([NotNull] byte[] pdb, [NotNull] int[] updateMethods)
  {
    Pdb = pdb;
    UpdateMethods = updateMethods;
  }

  [NotNull] public byte[] Pdb { get; }
  [NotNull] public int[] UpdateMethods { get; }
}
