/*
 * Ties a position span to a document and an id, which is SequencePointId.Empty when none is given.
 */
using DPA.Plugin.Model.Id;
using System;
using System.Collections.Generic;

namespace DPA.Plugin.Model {
  public class SequencePoint {
    public Document Document { get; }
    public DocumentPosition DocumentPosition { get; }
    public SequencePointId Id { get; }

    public SequencePoint(DocumentPosition documentPosition, Document document)
      : this(SequencePointId.Empty, documentPosition, document) { }

    public SequencePoint(SequencePointId id, DocumentPosition documentPosition, Document document) {
      Id = id;
      DocumentPosition = documentPosition;
      Document = document;
    }

    /// <summary>
    /// Only the id is shown, so points built without an id all print the same text.
    /// </summary>
    public override string ToString() => "Id: " + Id;


    /// <summary>
    /// Equality by Id after reference, null and runtime-type checks; document and position are
    /// ignored, so two different spans with one id match.
    /// </summary>
    private sealed class IdEqualityComparer : IEqualityComparer<SequencePoint> {
      public bool Equals(SequencePoint x, SequencePoint y) {
        if (ReferenceEquals(x, y)) return true;
        if (x == null) return false;
        if (y == null) return false;
        if (x.GetType() != y.GetType()) return false;
        return x.Id.Equals(y.Id);
      }

      public int GetHashCode(SequencePoint obj) => obj.Id.GetHashCode();
    }

    public static IEqualityComparer<SequencePoint> IdComparer { get; } = new IdEqualityComparer();
  }
}
