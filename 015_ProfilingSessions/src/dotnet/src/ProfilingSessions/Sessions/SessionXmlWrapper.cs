/*
 * Two ISessionXmlWrapper implementations give access to a SessionXmlWriter: one holds a writer it
 * was given, and the other keeps only the index file path and loads a writer when asked.
 */
using FileSystemPath = JetBrains.Util.FileSystemPath;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Profiler.Configuration.Options;
using JetBrains.ProfilingInstance;


namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class SessionXmlWrapperWithObject : ISessionXmlWrapper
  {
    public SessionXmlWrapperWithObject(SessionXmlWriter writer)
    {
      Writer = new Optional<SessionXmlWriter>(writer);
    }

    public Optional<SessionXmlWriter> Writer { get; }
  }

  public class SessionXmlWrapperWithoutObject : ISessionXmlWrapper
  {
    private readonly FileSystemPath myIndexFilePath;

    public SessionXmlWrapperWithoutObject(FileSystemPath indexFilePath)
    {
      myIndexFilePath = indexFilePath;
    }

    /// <summary>
    /// Each read of this property calls TryLoadExisting again instead of caching the result.
    /// </summary>
    public Optional<SessionXmlWriter> Writer => SessionXmlWriter.TryLoadExisting(myIndexFilePath);
  }
}
