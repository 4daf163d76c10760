namespace Dramedor.R2API;

/// <summary>
/// Serializes access to the active global R2 native context.
/// The native API has no supported per-session context switch, so concurrent operations
/// for different session ids remain unsafe without this boundary.
/// </summary>
public static class R2NativeSessionGate
{
    /// <summary>
    /// One permit: at most one native operation runs at a time in the whole process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static T Execute<T>(R2Session session, Func<T> operation)
    {
        Gate.Wait();
        try
        {
            // The directory is switched inside the gate because it is global state shared by all
            // sessions.
            SetSessionDirectory(session);
            return operation();
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// The caller must dispose the returned object to release the gate; if switching fails the
    /// permit is released here.
    /// </summary>
    public static async Task<IDisposable> EnterAsync(R2Session session, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            SetSessionDirectory(session);
            return new Releaser();
        }
        catch
        {
            Gate.Release();
            throw;
        }
    }

    private static void SetSessionDirectory(R2Session session)
    {
        // A session whose folder is gone (for example removed by the cleanup) gets it back, so the
        // operation never runs in the previous session's context.
        if (!Directory.Exists(session.DirectoryPath))
            Directory.CreateDirectory(session.DirectoryPath);

        Environment.CurrentDirectory = session.DirectoryPath;
        R2PAPI10session.SetEnv(session.DirectoryPath);
    }

    private sealed class Releaser : IDisposable
    {
        public void Dispose() => Gate.Release();
    }
}
