/*
 * Declares the native entry points of R2PApi10.dll together with a few managed helpers around
 * them. The imports cover connecting and logging in, table access through an integer handle, field
 * getters and setters, several day and calendar routines, user ini values and jobs. Text goes to
 * the library as UTF-16 pointers, and string results are read back from caller-supplied string
 * buffers, as ShowLastError shows. Dates cross the boundary as OLE Automation doubles, which
 * GetTableFieldAsDate and SetTableFieldAsDate convert to and from DateTime.
 */
using System.Runtime.InteropServices;

namespace Dramedor.R2API {

    internal static class R2PAPI10session {
        public static int pracT;
        /// <summary>
        /// Every import below resolves this one library name, so changing it here retargets all of
        /// the entry points at once.
        /// </summary>
        public const string path = "R2PApi10.dll";

        /// <summary>
        /// Changes the process-wide current directory, so every thread and every relative path
        /// resolved afterwards sees the change. The method returns true unconditionally; a missing
        /// or inaccessible directory makes the setter throw instead of returning false.
        /// </summary>
        public static bool SetEnv(string env) {
            Environment.CurrentDirectory = env;
            return true;
        }

        /// <summary>
        /// Returns the process-wide current directory, which is whatever SetEnv last set or else
        /// the starting directory.
        /// </summary>
        public static string ShowApiEnvironment() {
            return Environment.CurrentDirectory;
        }

        /// <summary>
        /// Most status calls here return a plain byte rather than a marshaled bool, so callers
        /// compare the value numerically. No bool parameter in this class has MarshalAs, so
        /// SQLNTLog and the others go to the library as four-byte Win32 BOOL values.
        /// </summary>
        [DllImport(path)]
        public static extern byte ConnectBin([MarshalAs(UnmanagedType.LPWStr)] string IniPath);

        [DllImport(path)]
        public static extern byte LConnectBin(byte DatabaseKind, [MarshalAs(UnmanagedType.LPWStr)] string SQLDatabase, [MarshalAs(UnmanagedType.LPWStr)] string SQLServer, [MarshalAs(UnmanagedType.LPWStr)] string SQLPassword, [MarshalAs(UnmanagedType.LPWStr)] string SQLUser, bool SQLNTLog);

        [DllImport(path)]
        public static extern byte GetLastError([MarshalAs(UnmanagedType.LPWStr)] string Value);

        /// <summary>
        /// Preallocates a buffer of spaces, passes it to GetLastError, and then reads the same
        /// string back. It therefore depends on the native call writing the message into that
        /// buffer in place.
        /// </summary>
        public static string ShowLastError() {
            string value = "                                                                                                                                                                                                ";
            // Tripling the literal gives the native side three times the literal's length, in
            // UTF-16 characters, of room to write into.
            value = value + value + value;
            GetLastError(value);
            // If the message is null-terminated, FormatString keeps only the text before the null;
            // otherwise it trims the trailing spaces that were never overwritten. Trim then drops
            // any remaining whitespace at both ends, so "abc\0   " yields "abc".
            value = FormatString(value).Trim();
            return value.TrimEnd('\0');
        }

        [DllImport(path)]
        public static extern int LoginUser([MarshalAs(UnmanagedType.LPWStr)] string UserName, [MarshalAs(UnmanagedType.LPWStr)] string UserPassword);

        [DllImport(path)]
        public static extern int LoginUserAsProgram();

        [DllImport(path)]
        public static extern byte LogoffUser([MarshalAs(UnmanagedType.LPWStr)] string UserName);

        [DllImport(path)]
        public static extern byte ConnectDaneX(int FirmIde);

        /// <summary>
        /// The int result is what the Table and field imports below take as Handle.
        /// DisableAfterOpen defaults to false, and that default is compiled into each call site.
        /// </summary>
        [DllImport(path)]
        public static extern int OpenTable([MarshalAs(UnmanagedType.LPWStr)] string TableName, bool DisableAfterOpen = false);

        [DllImport(path)]
        public static extern int OpenTableEx([MarshalAs(UnmanagedType.LPWStr)] string TableName, bool DisableAfterOpen, [MarshalAs(UnmanagedType.LPWStr)] string Filter);

        [DllImport(path)]
        public static extern void TableClose(int Handle);

        [DllImport(path)]
        public static extern void CloseAllTables();

        [DllImport(path)]
        public static extern int TableRecordCount(int Handle);

        [DllImport(path)]
        public static extern byte TableOrder(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string IndexFieldNames);

        /// <summary>
        /// None of the four navigation calls returns anything, so position can only be checked
        /// afterwards through TableBOF, TableEOF or TableRecNo.
        /// </summary>
        [DllImport(path)]
        public static extern void TableFirst(int Handle);

        [DllImport(path)]
        public static extern void TableLast(int Handle);

        [DllImport(path)]
        public static extern void TableNext(int Handle);

        [DllImport(path)]
        public static extern void TablePrior(int Handle);

        [DllImport(path)]
        public static extern byte TableBOF(int Handle);

        [DllImport(path)]
        public static extern byte TableEOF(int Handle);

        /// <summary>
        /// This is the only import that sets CharSet.Ansi and StdCall explicitly, but KeyFields
        /// still goes as UTF-16 because its MarshalAs overrides the charset. KeyValues, typed
        /// object, is marshaled as a COM VARIANT by default, and Ref travels as a four-byte BOOL.
        /// </summary>
        [DllImport(path, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]

        public static extern byte TableLocate(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string KeyFields, object KeyValues, bool Ref = false);

        [DllImport(path)]
        public static extern int TableRecNo(int Handle);

        [DllImport(path)]
        public static extern byte TableSelectedRecord(int Handle);

        [DllImport(path)]
        public static extern byte TableInsert(int Handle);

        [DllImport(path)]
        public static extern byte TableEdit(int Handle);

        [DllImport(path)]
        public static extern byte TablePost(int Handle);

        [DllImport(path)]
        public static extern byte TableCancel(int Handle);

        [DllImport(path)]
        public static extern byte TableDelete(int Handle);

        [DllImport(path)]
        public static extern int TableState(int Handle);

        [DllImport(path)]
        public static extern byte TableDisableEvents(int Handle, bool Value);

        [DllImport(path)]
        public static extern byte TableDisableMasterDetail(int Handle, bool Value);

        [DllImport(path)]
        public static extern byte GetTableDBName(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Value);

        [DllImport(path)]
        public static extern void GetTableSQL(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Value);

        /// <summary>
        /// As in TableLocate, the object Value is marshaled as a VARIANT.
        /// </summary>
        [DllImport(path)]
        public static extern void TableSetParam(int Handle, int Param, object Value);

        [DllImport(path)]
        public static extern void TableRequery(int Handle);

        [DllImport(path)]
        public static extern void TableRefresh(int Handle, bool Lookups = false, bool Force = false);

        [DllImport(path)]
        public static extern byte GetTableFieldName(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string DisplName, [MarshalAs(UnmanagedType.LPWStr)] string Value);

        /// <summary>
        /// Value serves as the result buffer, the same pattern GetLastError uses: the caller passes
        /// a long enough string, then cuts what comes back with FormatString.
        /// </summary>
        [DllImport(path)]
        public static extern byte GetTableFieldAsString(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name, [MarshalAs(UnmanagedType.LPWStr)] string Value);

        [DllImport(path)]
        public static extern int GetTableFieldAsInteger(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name);

        [DllImport(path)]
        public static extern byte GetTableFieldAsBoolean(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name);

        /// <summary>
        /// This raw entry point stays private because its double is treated as an OLE Automation
        /// date; callers use the GetTableFieldAsDate wrapper instead.
        /// </summary>
        [DllImport(path, EntryPoint = "GetTableFieldAsDate")]
        private static extern double _GetTableFieldAsDate(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name);

        [DllImport(path)]
        public static extern double GetTableFieldAsFloat(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name);

        /// <summary>
        /// Buffer is an unmanaged address that the caller allocates and frees. No length is passed,
        /// so this signature does not set how many bytes the library reads or writes.
        /// </summary>
        [DllImport(path)]
        public static extern byte GetTableFieldAsBytes(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name, IntPtr Buffer);

        [DllImport(path)]
        public static extern byte SetTableFieldAsString(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name, [MarshalAs(UnmanagedType.LPWStr)] string Value);

        [DllImport(path)]
        public static extern byte SetTableFieldAsInteger(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name, int Value);

        [DllImport(path)]
        public static extern byte SetTableFieldAsBoolean(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name, bool Value);

        /// <summary>
        /// The native setter returns one byte like the other setters; it is marshaled as a one-byte
        /// bool.
        /// </summary>
        [DllImport(path, EntryPoint = "SetTableFieldAsDate")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool _SetTableFieldAsDate(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name, double Value);

        [DllImport(path)]
        public static extern byte SetTableFieldAsFloat(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name, double Value);

        [DllImport(path)]
        public static extern byte SetTableFieldAsBytes(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name, IntPtr Buffer);

        [DllImport(path)]
        public static extern byte GetTableFieldStrings(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name, [MarshalAs(UnmanagedType.LPWStr)] string Value);

        [DllImport(path)]
        public static extern byte GetTableFieldValues(int Handle, [MarshalAs(UnmanagedType.LPWStr)]string Name, [MarshalAs(UnmanagedType.LPWStr)] string Value);

        [DllImport(path)]
        public static extern byte CreatePolaSys();

        [DllImport(path)]
        public static extern byte FreePolaSys();

        [DllImport(path)]
        public static extern int GetKartaPracyParams(int Par);

        [DllImport(path)]
        public static extern void GetCalendarForKartaPracy([MarshalAs(UnmanagedType.LPWStr)] string Name, int Year, int Month);

        /// <summary>
        /// P is a caller-owned unmanaged pointer passed only as an address, so its layout and
        /// lifetime are left to the caller, and the same holds for SetKartaPracy.
        /// </summary>
        [DllImport(path)]
        public static extern void GetKartaPracy(int Year, int Month, IntPtr P);

        [DllImport(path)]
        public static extern void SetKartaPracy(IntPtr P);

        [DllImport(path)]

        public static extern void GetECP(int Day);

        [DllImport(path)]
        public static extern void AnalyzeECP(int Day);

        [DllImport(path)]
        public static extern int GetKPDay(int Mode, int Day, int What);

        [DllImport(path)]
        public static extern void SetKPDay(int Mode, int Day, int What, int Value);

        [DllImport(path)]
        public static extern void LiczNadgodziny();

        [DllImport(path)]
        public static extern byte GetZatrIndParams([MarshalAs(UnmanagedType.LPWStr)] string Nazwa);

        [DllImport(path)]
        public static extern int GetGodzUrlPozostalo(int Rodzaj, int Year, [MarshalAs(UnmanagedType.LPWStr)] string Godz8Days);

        /// <summary>
        /// Data is passed as a DateTime and relies on default interop marshaling, unlike the field
        /// date helpers, which convert to an OLE Automation double themselves.
        /// </summary>
        [DllImport(path)]
        public static extern byte DostepnaData([MarshalAs(UnmanagedType.LPWStr)] string Nazwa, DateTime Data);

        [DllImport(path)]
        public static extern void GetBinConnectionString([MarshalAs(UnmanagedType.LPWStr)] string Value);

        [DllImport(path)]
        public static extern void GetDaneXConnectionString([MarshalAs(UnmanagedType.LPWStr)] string Value);

        [DllImport(path)]
        public static extern void GetSQLDateFormat([MarshalAs(UnmanagedType.LPWStr)] string Value);

        [DllImport(path)]
        public static extern void GetUserIniString([MarshalAs(UnmanagedType.LPWStr)] string Section, [MarshalAs(UnmanagedType.LPWStr)] string Ident, [MarshalAs(UnmanagedType.LPWStr)] string DefaultValue, [MarshalAs(UnmanagedType.LPWStr)] string Value);

        [DllImport(path)]
        public static extern int GetUserIniInt([MarshalAs(UnmanagedType.LPWStr)] string Section, [MarshalAs(UnmanagedType.LPWStr)] string Ident, int DefaultValue);

        [DllImport(path)]
        public static extern byte GetUserIniBool([MarshalAs(UnmanagedType.LPWStr)] string Section, [MarshalAs(UnmanagedType.LPWStr)] string Ident, bool DefaultValue);
        
        /// <summary>
        /// This import returns and takes a raw double, without the DateTime conversion used for
        /// table fields.
        /// </summary>
        [DllImport(path)]
        public static extern double GetUserIniDate([MarshalAs(UnmanagedType.LPWStr)] string Section, [MarshalAs(UnmanagedType.LPWStr)] string Ident, double DefaultValue);

        [DllImport(path)]
        public static extern byte CheckServer();

        [DllImport(path)]
        public static extern int CreateJob(int Ide, [MarshalAs(UnmanagedType.LPWStr)] string Params);

        [DllImport(path)]
        public static extern int CreatePrintJob(int Doc, [MarshalAs(UnmanagedType.LPWStr)] string Rml, [MarshalAs(UnmanagedType.LPWStr)] string TN1, [MarshalAs(UnmanagedType.LPWStr)] string TN2, [MarshalAs(UnmanagedType.LPWStr)] string TN3, [MarshalAs(UnmanagedType.LPWStr)] string TN4, int Id1, int Id2, int Id3, int Id4, [MarshalAs(UnmanagedType.LPWStr)] string Params);

        [DllImport(path)]
        public static extern byte WaitForJob(int Handle, int TimeOut = 5000);

        [DllImport(path)]
        public static extern byte SavePrintJobToFile(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string FileName);

        [DllImport(path)]
        public static extern byte ReleaseJob(int Handle);

        [DllImport(path)]
        public static extern byte TableSetHDate(int Handle, double Value);

        /// <summary>
        /// Cuts a native string buffer down to its content. Null or empty input comes back
        /// unchanged. If a null character occurs, everything from the first one on is dropped with
        /// no trimming, so "ab \0xx" gives "ab ". Otherwise trailing whitespace is trimmed, so "ab
        /// " gives "ab".
        /// </summary>
        public static string FormatString(string Text) {
            if (string.IsNullOrEmpty(Text)) {
                return Text;
            }

            int nullIndex = Text.IndexOf('\0');
            if (nullIndex < 0) {
                return Text.TrimEnd();
            }

            return Text.Substring(0, nullIndex);
        }

        /// <summary>
        /// FromOADate treats the whole part of the double as days and the fraction as the time of
        /// day, so a fraction of .5 means noon. Values outside the OLE Automation range make it
        /// throw ArgumentException.
        /// </summary>
        public static DateTime GetTableFieldAsDate(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name) {
            return DateTime.FromOADate(_GetTableFieldAsDate(Handle, Name));
        }

        /// <summary>
        /// ToOADate converts the DateTime before the private import is called; a DateTime with no
        /// time part becomes a whole number of days.
        /// </summary>
        public static bool SetTableFieldAsDate(int Handle, [MarshalAs(UnmanagedType.LPWStr)] string Name, DateTime Value) {
            return _SetTableFieldAsDate(Handle, Name, Value.ToOADate());
        }
    }
}
