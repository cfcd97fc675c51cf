/*
 * Groups metadata bytes with an optional PDB and its debug-information format. HasPeHeader tells
 * whether Metadata is a whole PE image or bare metadata.
 */
using System.Reflection.Metadata;
using Microsoft.CodeAnalysis.Emit;

namespace Debugger.Common.MetadataAndPdb {
  public struct MetadataAndPdbHolderHolder {
    public byte[] Metadata { get; }
    public bool HasPeHeader { get; }

    /// <summary>
    /// HasPdb is kept as a separate flag, so Pdb and PdbType are meaningful only when it is true.
    /// </summary>
    public bool HasPdb { get; }
    public byte[] Pdb { get; }
    public DebugInformationFormat PdbType { get; }

    public MetadataAndPdbHolderHolder(byte[] metadata, bool hasPeHeader,
                          bool hasPdb, byte[] pdb, DebugInformationFormat pdbType) {
      Metadata = metadata;
      HasPeHeader = hasPeHeader;
      HasPdb = hasPdb;
      Pdb = pdb;
      PdbType = pdbType;
    }

    /// <summary>
    /// Useful for deconstruction
    /// </summary>
    public void Deconstruct(out byte[] metadata, out bool hasPeHeader,
                out bool hasPdb, out byte[] pdb, out DebugInformationFormat pdbType) {
      metadata = Metadata;
      hasPeHeader = HasPeHeader;
      hasPdb = HasPdb;
      pdb = Pdb;
      pdbType = PdbType;
    }
  }
}
