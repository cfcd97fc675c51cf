/*
 * Top-level section kinds in the stream, each with a fixed int value.
 */
namespace DPA.Plugin.Implementation.Etw.Sections {
  public enum SectionType : int
  {
    RuntimeMetadata = 1,
    RuntimeData = 2,
    Rundown = 3,
    Process = 4
  }
}
