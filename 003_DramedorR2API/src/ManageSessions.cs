/*
 * Manages R2 session folders and the native connection for a session taken from R2SessionRegistry.
 * Each session has its own folder under the configured root, which becomes the working directory
 * and native API environment before native calls. ReadOrCreate prepares that folder with its own
 * R2PApi10.dll copy, connects the BIN database and opens handles, while Delete unregisters a
 * session, closes its handles and removes its folder.
 */
namespace Dramedor.R2API;

public class ManageSessions
{
    public static string SessionRootPath => R2Options.SessionRootPath;

    /// <summary>
    /// Creates the root if it is missing, then empties it by deleting subfolders recursively and
    /// deleting files, while the root itself stays.
    /// </summary>
    public static void CleanSessionRoot()
    {
        Directory.CreateDirectory(SessionRootPath);
        foreach (var entry in Directory.EnumerateFileSystemEntries(SessionRootPath))
        {
            if (Directory.Exists(entry))
                Directory.Delete(entry, true);
            else
                File.Delete(entry);
        }
    }

    public static void Delete(string sessionId)
    {
        // Removing from the registry first makes a repeated or unknown id a silent no-op.
        if (!R2SessionRegistry.Remove(sessionId, out var session) || session is null)
            return;

        Delete(session);
    }

    /// <summary>
    /// Runs under the native gate so the handles are closed in this session's context; the true
    /// result only satisfies the return type of Execute.
    /// </summary>
    internal static void Delete(R2Session session) => R2NativeSessionGate.Execute(session, () =>
    {
        CheckHandles.CloseHandles(session.Handles);
        if (Directory.Exists(session.DirectoryPath))
            Directory.Delete(session.DirectoryPath, true);
        return true;
    });

    public static void ReadOrCreate(
        string shortToken,
        int firma,
        List<string> handlesToOpen,
        List<string> handlesToRefresh,
        out string errorHeader,
        out string errorMessage,
        out bool? success,
        out string action)
    {
        if (!R2SessionRegistry.TryGetActiveSession(shortToken, out var session) || session is null)
        {
            errorHeader = "ERROR_SESSION_NOT_FOUND";
            errorMessage = "Sesja R2 nie istnieje lub wygasła";
            success = false;
            action = "Error";
            return;
        }

        Directory.CreateDirectory(session.DirectoryPath);
        var sessionApiDllPath = Path.Combine(session.DirectoryPath, "R2PApi10.dll");
        // Switches the working directory and native environment to this session before the DLL
        // copy and ConnectBin, so the calls below run in this session's context.
        Environment.CurrentDirectory = session.DirectoryPath;
        R2PAPI10session.SetEnv(session.DirectoryPath);

        if (!File.Exists(sessionApiDllPath))
        {
            try
            {
                // Prefers the configured ApiDllPath and falls back to R2PApi10.dll next to the
                // application; any copy error is reported through the out parameters rather than
                // thrown.
                var installedApiDllPath = File.Exists(R2Options.ApiDllPath)
                    ? R2Options.ApiDllPath
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "R2PApi10.dll");
                if (!File.Exists(installedApiDllPath))
                {
                    errorHeader = "ERROR_ACCESS_CANNOT_FIND_API_DLL";
                    errorMessage = "Nie znaleziono R2PApi10.dll: " + R2Options.ApiDllPath;
                    success = false;
                    action = "Error";
                    return;
                }

                File.Copy(installedApiDllPath, sessionApiDllPath);
            }
            catch (Exception ex)
            {
                errorHeader = "ERROR_ACCES_CANNOT_CREATE_DIRECOTORY";
                errorMessage = "Nie można przygotować DLL sesji: " + ex.Message;
                success = false;
                action = "Error";
                return;
            }
        }

        // ConnectBin returns 0 on failure, and action then carries the native environment
        // description instead of "Error".
        if (R2PAPI10session.ConnectBin(R2Options.BinPath) == 0)
        {
            action = R2PAPI10session.ShowApiEnvironment();
            errorHeader = "ERROR_ACCESS_CANNOT_OPEN_BIN_DATABASE";
            errorMessage = R2PAPI10session.ShowLastError();
            success = false;
            return;
        }

        // The GetHandle result maps to the action: 1 is Read, 0 is Create, -1 is ReadDbChange, and
        // any other value is a failure carrying the native last error.
        var result = CheckHandles.GetHandle(session, firma, handlesToOpen, handlesToRefresh);
        if (result == 1)
        {
            action = "Read";
            errorHeader = "";
            errorMessage = "";
            success = true;
        }
        else if (result == 0)
        {
            action = "Create";
            errorHeader = "";
            errorMessage = "";
            success = true;
        }
        else if (result == -1)
        {
            action = "ReadDbChange";
            errorHeader = "";
            errorMessage = "";
            success = true;
        }
        else
        {
            errorHeader = "Unexpected";
            errorMessage = R2PAPI10session.ShowLastError();
            success = false;
            action = "Unknown";
        }
    }

    internal static bool TryConnectDaneX(int firma, out string? errorMessage)
    {
        // The allow-list is checked first, so a company outside AllowedCompanies never reaches the
        // native call; ConnectDaneX signals success with a nonzero value.
        if (!R2Options.IsCompanyAllowed(firma))
        {
            errorMessage = $"API nie jest dostępne dla firmy o identyfikatorze '{firma}'.";
            return false;
        }

        if (R2PAPI10session.ConnectDaneX(firma) != 0)
        {
            errorMessage = null;
            return true;
        }

        errorMessage = R2PAPI10session.ShowLastError();
        return false;
    }
}
