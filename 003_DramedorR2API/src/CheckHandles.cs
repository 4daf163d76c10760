/*
 * Keeps a session's table handles in line with the requested company (firma) and the tables a
 * caller needs. GetHandle first closes every handle if the session holds handles for a different
 * non-zero firma. It then records the new firma, opens each requested table that has no handle
 * yet, and refreshes the listed tables, opening any that are closed. Table names are matched
 * case-insensitively against four keys, and unknown names are ignored. A handle value of 0 means
 * the table is not open.
 */
namespace Dramedor.R2API;

public static class CheckHandles
{
    /// <summary>
    /// Returns -1 when a company switch forced a close and 1 otherwise; either way the requested
    /// tables are still opened and refreshed. Null lists count as empty. Example: stored firma 2
    /// and requested 3 close everything and return -1, while stored firma 0 skips the close and
    /// returns 1.
    /// </summary>
    public static int GetHandle(R2Session session, int firma, List<string> handlesToOpen, List<string> handlesToRefresh)
    {
        var handles = session.Handles;
        var result = 0;

        if (handles.firma != 0 && handles.firma != firma)
        {
            CloseHandles(handles);
            result = -1;
        }

        // Written after any CloseHandles call, so this is the value the next call compares
        // against.
        handles.firma = firma;

        foreach (var handleName in handlesToOpen ?? [])
        {
            OpenHandle(handles, handleName);
        }

        foreach (var handleName in handlesToRefresh ?? [])
        {
            RefreshOrOpenHandle(handles, handleName);
        }

        return result == -1 ? -1 : 1;
    }

    public static void CloseHandles(Handles handles)
    {
        Close(handles.pracT);
        Close(handles.zatrT);
        Close(handles.tblKartaPracy);
        Close(handles.ecpT);
        handles.Reset();
    }

    private static void RefreshOrOpenHandle(Handles handles, string handleName)
    {
        var handle = GetHandleValue(handles, handleName);
        if (handle == 0)
        {
            OpenHandle(handles, handleName);
            return;
        }

        // Reached only with a non-zero handle, because a closed table is opened instead of
        // refreshed.
        R2PAPI10session.TableRefresh(handle, false, false);
    }

    /// <summary>
    /// Each branch opens a table only while its slot is still 0, so a live handle is never
    /// overwritten. PRACOWNICY is opened with the filter Skasowany = 0, and the other three tables
    /// are opened unfiltered.
    /// </summary>
    private static void OpenHandle(Handles handles, string handleName)
    {
        if (string.Equals(handleName, "PracT", StringComparison.OrdinalIgnoreCase) && handles.pracT == 0)
        {
            handles.pracT = R2PAPI10session.OpenTableEx("PRACOWNICY", false, "Skasowany = 0");
            return;
        }

        if (string.Equals(handleName, "ZatrT", StringComparison.OrdinalIgnoreCase) && handles.zatrT == 0)
        {
            handles.zatrT = R2PAPI10session.OpenTableEx("AKTUALNE ZATRUDNIENIE", false, string.Empty);
            return;
        }

        if (string.Equals(handleName, "tblKartaPracy", StringComparison.OrdinalIgnoreCase) && handles.tblKartaPracy == 0)
        {
            handles.tblKartaPracy = R2PAPI10session.OpenTableEx("KARTA PRACY", false, string.Empty);
            return;
        }

        if (string.Equals(handleName, "tblECP", StringComparison.OrdinalIgnoreCase) && handles.ecpT == 0)
        {
            handles.ecpT = R2PAPI10session.OpenTableEx("EWIDENCJA CZASU PRACY", false, string.Empty);
        }
    }

    private static int GetHandleValue(Handles handles, string handleName)
    {
        if (string.Equals(handleName, "PracT", StringComparison.OrdinalIgnoreCase))
        {
            return handles.pracT;
        }

        if (string.Equals(handleName, "ZatrT", StringComparison.OrdinalIgnoreCase))
        {
            return handles.zatrT;
        }

        if (string.Equals(handleName, "tblKartaPracy", StringComparison.OrdinalIgnoreCase))
        {
            return handles.tblKartaPracy;
        }

        return string.Equals(handleName, "tblECP", StringComparison.OrdinalIgnoreCase) ? handles.ecpT : 0;
    }

    /// <summary>
    /// Skips 0 so that tables which were never opened aren't passed to TableClose.
    /// </summary>
    private static void Close(int handle)
    {
        if (handle != 0)
        {
            R2PAPI10session.TableClose(handle);
        }
    }
}
