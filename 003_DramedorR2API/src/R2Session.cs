/*
 * Holds one session's id, user name, last-activity time and its own newly created Handles object.
 * DirectoryPath is recomputed from ManageSessions.SessionRootPath on every read, so it follows
 * that root.
 */
namespace Dramedor.R2API;

public sealed class R2Session
{
    public R2Session(string sessionId, string username, DateTime lastActivityUtc)
    {
        SessionId = sessionId;
        Username = username;
        LastActivityUtc = lastActivityUtc;
        Handles = new Handles();
    }

    public string SessionId { get; }

    public string Username { get; }

    public DateTime LastActivityUtc { get; set; }

    public Handles Handles { get; }

    public string DirectoryPath => Path.Combine(ManageSessions.SessionRootPath, SessionId);
}
