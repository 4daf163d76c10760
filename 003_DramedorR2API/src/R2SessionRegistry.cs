/*
 * Keeps every R2 session in a process-wide concurrent dictionary keyed by session id, and treats a
 * session as expired once its last activity plus IdleTimeout is at or before now. For example, a
 * session last active at time T is still active just before T plus one hour and expired at exactly
 * that moment. Lookups evict an expired session as soon as they meet it, and RemoveExpiredSessions
 * collects the rest. Only the caller whose TryRemove succeeds takes the session for cleanup.
 */
using System.Collections.Concurrent;

namespace Dramedor.R2API;

public static class R2SessionRegistry
{
    private static readonly ConcurrentDictionary<string, R2Session> Sessions = new();
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromHours(1);

    /// <summary>
    /// Counts unexpired sessions without removing any, so expired entries still in the dictionary
    /// are simply left out.
    /// </summary>
    public static int ActiveSessionCount
    {
        get
        {
            DateTime now = DateTime.UtcNow;
            return Sessions.Values.Count(session => session.LastActivityUtc + IdleTimeout > now);
        }
    }

    /// <summary>
    /// Writing through the indexer replaces any existing entry for the id with a fresh session that
    /// has new Handles and the current time.
    /// </summary>
    public static void Create(string sessionId, string username)
    {
        Sessions[sessionId] = new R2Session(sessionId, username, DateTime.UtcNow);
    }

    public static bool TryGetActiveSession(string sessionId, out R2Session? session)
    {
        session = null;
        if (string.IsNullOrWhiteSpace(sessionId) || !Sessions.TryGetValue(sessionId, out R2Session? candidate))
        {
            return false;
        }

        // An expired entry is removed and cleaned up right here, yet the caller still gets false,
        // as if the session had never existed.
        if (candidate.LastActivityUtc + IdleTimeout <= DateTime.UtcNow)
        {
            if (Sessions.TryRemove(sessionId, out R2Session? expiredSession) && expiredSession != null)
            {
                try
                {
                    if (R2WorkerRuntime.IsWorker)
                    {
                        ManageSessions.Delete(expiredSession);
                    }
                    else
                    {
                        R2WorkerManager.Stop(expiredSession.SessionId, "session-expired");
                    }
                }
                catch (Exception)
                {
                    // NOTE: The API endpoint, the session-cleanup background service,
                    // and the next login can race while removing an expired session.
                    // Losing that race should look like "inactive session" instead of
                    // surfacing an IO exception to the caller.
                }
            }

            return false;
        }

        session = candidate;
        return true;
    }

    public static bool Remove(string sessionId, out R2Session? session)
    {
        return Sessions.TryRemove(sessionId, out session);
    }

    public static bool IsActive(string sessionId)
    {
        return TryGetActiveSession(sessionId, out _);
    }

    public static bool Touch(string sessionId)
    {
        if (!TryGetActiveSession(sessionId, out R2Session? session) || session == null)
        {
            return false;
        }

        // Locking the session and checking expiry again stops the timestamp being renewed for a
        // session that expired between the lookup and the lock. In that case only the dictionary
        // entry is removed.
        lock (session)
        {
            if (session.LastActivityUtc + IdleTimeout <= DateTime.UtcNow)
            {
                Sessions.TryRemove(session.SessionId, out _);
                return false;
            }

            session.LastActivityUtc = DateTime.UtcNow;
            return true;
        }
    }

    public static IReadOnlyList<string> RemoveExpired()
    {
        return RemoveExpiredSessions().Select(session => session.SessionId).ToList();
    }

    internal static IReadOnlyList<R2Session> RemoveExpiredSessions()
    {
        List<R2Session> expired = [];
        DateTime now = DateTime.UtcNow;
        // Removing entries while enumerating a ConcurrentDictionary does not throw. The value of
        // now is read once, so the whole pass uses a single cutoff.
        foreach (KeyValuePair<string, R2Session> item in Sessions)
        {
            if (item.Value.LastActivityUtc + IdleTimeout <= now
                && Sessions.TryRemove(item.Key, out R2Session? session)
                && session != null)
            {
                expired.Add(session);
            }
        }

        return expired;
    }
}
