/*
 * Holds one sequence point of a highlighting together with the document checksum pair captured at
 * creation and the range marker that locates it in the document; ToString shows the id and range
 * for logs.
 */
using DPA.Plugin.Model;
using JetBrains.DocumentModel;

namespace DPA.Plugin.Implementation.Highlightings
{
  public class SequencePointInfo
  {
    public SequencePoint SequencePoint { get; }
    public DocumentChecksumPair InitialChecksum { get; }
    public IRangeMarker Marker { get; }

    public SequencePointInfo(SequencePoint sequencePoint, DocumentChecksumPair initialChecksum,
      IRangeMarker marker)
    {
      SequencePoint = sequencePoint;
      InitialChecksum = initialChecksum;
      Marker = marker;
    }

    public override string ToString()
    {
      return $"SP.Id {SequencePoint.Id}, Marker {Marker.Range}";
    }
  }
}
