/*
 * Deletes a session through the collection. Only if that reports success does it also remove the
 * session from the Sessions list, when present. Returns whether the deletion succeeded.
 */
namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public static class SessionCollectionEx
  {
    public static bool TryDeleteSessionAndUpdateSessionList(this ISessionCollection sessionCollection, SessionData session)
    {
      var success = sessionCollection.TryDeleteSession(session);
      if (!success)
        return false;
      var isInList = sessionCollection.Sessions.Contains(session);
      if (isInList)
        sessionCollection.Sessions.Remove(session);
      return true;
    }
  }
}
