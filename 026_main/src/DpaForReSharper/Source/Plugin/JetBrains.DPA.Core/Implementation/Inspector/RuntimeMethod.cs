/*
 * Turns a native code offset inside a compiled method into a source position. It does this in two
 * steps: the native-to-IL offset tables set through SetOffsets, then the PDB sequence points read
 * when built from a method load. The MethodLoad constructor also adds the instance to its module's
 * Methods list. Without offsets or sequence points, frames come back without a source position and
 * with IL offset -1.
 */
using System;
using MethodBodyHash = DPA.Plugin.Dal.MethodBodyHash;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Metadata;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Model.Runtime;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Util;

namespace DPA.Plugin.Implementation.Inspector
{
  public class RuntimeMethod
  {
    [CanBeNull] private int[] myIlOffsets;
    [CanBeNull] private int[] myNativeOffsets;

    [NotNull] public RuntimeModule RuntimeModule { get; }
    public Method Method { get; set; }
    public MethodBodyHash? IlHash;
    public MetadataToken MetadataToken { get; }
    private readonly JetBrains.Metadata.Debug.SequencePoint[] mySequencePoints;

    public RuntimeMethod([NotNull] MethodLoad methodLoad, [NotNull] RuntimeModule runtimeModule)
    {
      RuntimeModule = runtimeModule ?? throw new ArgumentNullException(nameof(runtimeModule));
      MetadataToken = new MetadataToken(methodLoad.Token);
      Method = new Method(runtimeModule.Module, new MethodNameParts(methodLoad.NamespaceAndType, methodLoad.Name, methodLoad.Signature));
      mySequencePoints = runtimeModule.ModulePdb.GetSequencePoints((MetadataToken) methodLoad.Token);
      runtimeModule.Methods.Add(this);
    }

    /// <summary>
    /// This constructor leaves the token and sequence points unset. Its frames therefore never get
    /// a sequence point and always carry IL offset -1.
    /// </summary>
    public RuntimeMethod([NotNull] Method method, [NotNull] RuntimeModule runtimeModule)
    {
      RuntimeModule = runtimeModule;
      Method = method;
    }

    public void SetOffsets([NotNull] int[] ilOffsets, [NotNull] int[] nativeOffsets)
    {
      myIlOffsets = ilOffsets;
      myNativeOffsets = nativeOffsets;
    }

    public RuntimeStackFrame GetStackFrame(int nativeOffset)
    {
      if (!TryGetIlOffset(nativeOffset, out int ilOffset))
        return new RuntimeStackFrame(this, null, -1);

      var sequencePoint = GetSequencePoint(ilOffset);
      if (sequencePoint == null)
        return new RuntimeStackFrame(this, null, -1);

      var rawSequencePoint = sequencePoint.Value;
      var debugDocument = RuntimeModule.ModulePdb.GetDebugDocument(rawSequencePoint.DocumentIndex);
      var debugSequencePoint =
        new SequencePoint(new DocumentPosition(rawSequencePoint.StartLine, rawSequencePoint.StartColumn, rawSequencePoint.EndLine, rawSequencePoint.EndColumn), debugDocument);
      return new RuntimeStackFrame(this, debugSequencePoint, ilOffset);
    }

    private bool TryGetIlOffset(int nativeOffset, out int ilOffset)
    {
      ilOffset = 0;

      if (myIlOffsets == null || myNativeOffsets == null)
        return false;

      var index = 0;
      // The loop picks the last entry whose native offset is strictly below the target, higher
      // than the current pick and with a positive IL offset, and then steps one entry further when
      // that entry's IL offset is positive. Example: native [0,10,20,30], IL [0,5,12,18], target
      // 25 picks index 2, then steps to 3, giving IL 18. Both arrays are assumed to be the same
      // length.
      for (int i = 1; i < myNativeOffsets.Length; i++)
      {
        if (nativeOffset > myNativeOffsets[i] && 
            myNativeOffsets[index] < myNativeOffsets[i] && 
            myIlOffsets[i] > 0)
        {
          index = i;
        }
      }

      if (index + 1 < myNativeOffsets.Length && myIlOffsets[index + 1] > 0)
        index++;

      ilOffset = myIlOffsets[index];
      return true;
    }

    [CanBeNull]
    private JetBrains.Metadata.Debug.SequencePoint? GetSequencePoint(int ilOffset)
    {
      if (mySequencePoints == null || mySequencePoints.IsEmpty())
        return null;
      else
      {
        // Searching for ilOffset - 1 finds the last sequence point that starts strictly before
        // ilOffset, or the first one if none does. Hidden points are then skipped forward, and
        // null is returned when only hidden ones remain. The array must be sorted by IlOffset.
        var result = mySequencePoints.BinarySearch(ilOffset - 1, sp => sp.IlOffset);
        int index = result.NearestIndexNotAboveTargetOrFirst;

        while (index < mySequencePoints.Length)
        {
          var sequencePoint = mySequencePoints[index];
          if (!sequencePoint.IsHidden)
            return sequencePoint;
          index++;
        }
        return null;
      }
    }

    public override string ToString()
    {
      return Method.NameParts.Name ?? "";
    }
  }
}
