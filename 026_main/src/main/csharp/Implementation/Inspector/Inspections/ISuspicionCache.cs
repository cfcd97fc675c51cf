/*
 * Caches stack traces and sessions. Each Persist returns the stored model, and each Get looks a
 * model up by its id.
 */
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Implementation.Inspector.Inspections {
  
  public interface ISuspicionCache {
    StackTrace PersistStackTrace(StackTrace model);
    StackTrace GetStackTrace(StackTraceId id);

    SessionInfo PersistSession(SessionInfo model);
    SessionInfo GetSession(SessionId id);
  }
}
