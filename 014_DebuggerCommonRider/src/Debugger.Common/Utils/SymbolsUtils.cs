/*
 * Small helpers for the symbol code: filling in unset sequence point ends, mapping a debug info
 * type to SymbolsType, throwing on failed HRESULTs, and reading a module's MVID.
 */
using System;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using Debugger.Common.ManagedSymbols;
using JetBrains.Metadata.Utils.PE.Directories;

namespace Debugger.Common.Utils;

public static class ManagedSequencePointUtil
{
  /// <summary>Some compilers leave the end of a point unset (0).</summary>
  public static int EndLineOrStartLineIfInvalid(IManagedSequencePoint sp) => sp.EndLine >= sp.StartLine ? sp.EndLine : sp.StartLine;

  /// <summary>
  /// An end column of 0, or an end line before the start line, gives int.MaxValue, as if the point
  /// ran to the end of the line.
  /// </summary>
  public static int EndColumnOrMaxValue(IManagedSequencePoint sp) => sp.EndLine >= sp.StartLine && sp.EndColumn > 0 ? sp.EndColumn : int.MaxValue;
}

public static class SymbolTypeUtil
{
  public static SymbolsType ToSymbolsType(this DebugInfoType type) => type switch
  {
    DebugInfoType.DebugInfo_Pdb => SymbolsType.WindowsPdb,
    DebugInfoType.PortablePdb => SymbolsType.PortablePdb,
    _ => SymbolsType.Auto
  };
}

public static class InteropUtilities
{
  public static void ThrowExceptionForHR(int hr)
  {
    // Only negative values, the failure HRESULTs, throw; S_OK and S_FALSE return normally.
    if (hr < 0) Marshal.ThrowExceptionForHR(hr);
  }
}

public static class MetadataReaderExtensions
{
  public static Guid GetModuleVersionIdOrThrow(this MetadataReader reader)
  {
    var mvid = reader.GetGuid(reader.GetModuleDefinition().Mvid);
    return mvid != Guid.Empty ? mvid : throw new BadImageFormatException("The module has no MVID");
  }
}
