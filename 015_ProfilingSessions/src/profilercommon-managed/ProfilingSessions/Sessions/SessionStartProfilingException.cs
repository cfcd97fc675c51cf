/*
 * Declares an abstract exception base that only subclasses can construct, and two concrete
 * subclasses with parameterless constructors that carry no message or data of their own.
 */
using System;
using JetBrains.Lifetimes;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public abstract class SessionStartProfilingException : Exception
  {
    #region .ctors & dtor

    protected SessionStartProfilingException() { }

    #endregion .ctors & dtor
  }


  public class SessionNoWritePermissionsException : SessionStartProfilingException
  {
    /// <summary> .ctor </summary>
    public SessionNoWritePermissionsException()
    {
    }
  }


  public class SessionDirectoryDoesNotExistException : SessionStartProfilingException
  {
    /// <summary> .ctor </summary>
    public SessionDirectoryDoesNotExistException()
    {
    }
  }
}
