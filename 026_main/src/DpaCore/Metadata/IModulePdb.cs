using DPA.Plugin.Model;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;

namespace DPA.Plugin.Metadata
{
  /// <summary>The sequence points and documents of a module's PDB.</summary>
  public interface IModulePdb
  {
    [NotNull] Document GetDebugDocument(int index);
    [NotNull] JetBrains.Metadata.Debug.SequencePoint[] GetSequencePoints(MetadataToken methodToken);
  }
}
