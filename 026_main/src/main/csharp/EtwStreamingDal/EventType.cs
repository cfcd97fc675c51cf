/*
 * Event kinds in the streaming data. Each is pinned to an explicit int value, so the numbers stay
 * fixed whatever order the members are listed in.
 */
namespace DPA.Plugin.EtwStreamingDal {
  public enum EventType : int
  {
    Finished = 239,

    ModuleLoad = 1,
    MethodLoad = 2,
    MethodOffsets = 3,

    GcAllocations32 = 17,
    GcAllocations64 = 18,

    ModuleLoadRundown = 49,
    MethodLoadRundown = 50,
    MethodOffsetsRundown = 51,

    InitRundown = 53,
    CompleteRundown = 54,

    ProcessStart = 34,
    ProcessStop = 35,
  }

}
