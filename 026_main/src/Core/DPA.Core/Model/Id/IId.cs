namespace DPA.Plugin.Model.Id {
  /// <summary>An id that the storage gives to what it persists.</summary>
  public interface IId {
  }
}
