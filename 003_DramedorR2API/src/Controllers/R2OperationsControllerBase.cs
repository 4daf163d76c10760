/*
 * Exposes R2 table operations to ASP.NET Core controllers: listing employees, reading a table's
 * field and parameter lists, searching, updating, inserting and deleting rows, and registering
 * time-clock entries and exits. Each request-handling method first checks
 * R2WorkerRuntime.IsWorker; outside a worker it hands an operation name and the request body to
 * R2WorkerManager under the session id taken from the token. Inside a worker, the token's "sid"
 * claim names the R2 session, ManageSessions.ReadOrCreate prepares it, and the R2PAPI10session
 * calls do the table work. A per-session rights matrix, stored at login by
 * TryStoreLoggedUserDataInSession, is cached in a static dictionary and mirrored to
 * RightsMatrix.json. It gates writes through its F6, F7 and F8 columns and ANDs its FILTR onto the
 * caller's filter. Tables opened for a single request are closed in finally blocks, while employee
 * handles belong to the session and stay open.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;

namespace Dramedor.R2API.Controllers
{
    /// <summary>
    /// Abstract base whose protected methods hold the operation logic, so derived controllers
    /// supply the routes and call these methods with the bound request bodies.
    /// </summary>
    public abstract class R2OperationsControllerBase : ControllerBase
    {
        /// <summary>
        /// Minimal text logger that appends timestamped lines to the path given at construction.
        /// </summary>
        public class LogFile
        {
            private string filePath;

            public LogFile(string filePath)
            {
                this.filePath = filePath;
            }

            /// <summary>
            /// Each call opens the file with AppendText, which creates it when absent, writes one
            /// line prefixed by the local DateTime.Now in the current culture's format, and
            /// disposes the writer, so no handle stays open between calls.
            /// </summary>
            public void AddLine(string line)
            {
                using (StreamWriter writer = System.IO.File.AppendText(filePath))
                {
                    writer.WriteLine($"{DateTime.Now}: {line}");
                }
            }
        }
        public int FirmT;
        public int PracT;
        public int ZatrT;
        /// <summary>
        /// Static, so every controller instance and request in the process shares it; keyed by the
        /// session id from the token, and each value holds the rows of PRAWA DOSTĘPU read at login,
        /// one dictionary per row keyed by column name.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<Dictionary<string, string>>> RightsMatrixCache = new();

        /// <summary>
        /// Returns the requested columns of every row reachable from the session's PRACOWNICY
        /// handle, reading from the handle's current position up to EOF. ReadOrCreate is asked both
        /// to open and to refresh PracT and ZatrT before the read.
        /// </summary>
        protected IActionResult SearchPracownicy(PracownicyBody pracownicyBody)
        {
            if (!R2WorkerRuntime.IsWorker)
            {
                return ForwardToWorker("pracownicy.search", pracownicyBody);
            }

            // GetShortToken returns an empty string, never null, when the header holds no readable
            // JWT or no "sid" claim, so the null-forgiving operators here only silence the
            // compiler.
            string? shortToken = GetShortToken(Request.Headers["Authorization"]!);

            ManageSessions.ReadOrCreate(
                shortToken!,
                pracownicyBody.firma,
                new List<string>() { "PracT", "ZatrT" },
                new List<string>() { "PracT", "ZatrT" },
                out _, out string errorMessage, out bool? success, out _);

            // success is a nullable bool and only an explicit false aborts; a null result lets the
            // request go on to the session lookup below.
            if (success == false)
            {
                var customResponse = new
                {
                    success = false,
                    error = errorMessage
                };
                return BadRequest(customResponse);
            }

            // Blank, duplicate or missing field names fall back to the four default columns; see
            // GetRequestedPracownicyFields.
            List<string> requestedFields = GetRequestedPracownicyFields(pracownicyBody.fields);
            List<Dictionary<string, string>> pracownicy = new List<Dictionary<string, string>>();

            // The session is looked up after ReadOrCreate, so the handles used below are the ones
            // it just opened or refreshed; a missing or expired session answers 401 rather than
            // 400.
            if (!R2SessionRegistry.TryGetActiveSession(shortToken, out R2Session? session) || session == null)
            {
                var missingSessionResponse = new
                {
                    success = false,
                    error = "Sesja R2 wygasła lub nie istnieje"
                };
                return Unauthorized(missingSessionResponse);
            }

            // These handles are owned by the session and outlive the request, so nothing in this
            // method closes them.
            Handles handles = session.Handles;
            while (R2PAPI10session.TableEOF(handles.pracT) == 0)
            {
                Dictionary<string, string> pracownik = new Dictionary<string, string>();
                foreach (string field in requestedFields)
                {
                    // A blank-filled string of fixed length is handed to GetTableFieldAsString as
                    // the buffer to fill, and FormatString turns that buffer into the value stored
                    // in the row.
                    string fieldValue = "                                                                               ";
                    R2PAPI10session.GetTableFieldAsString(handles.pracT, field, fieldValue);
                    pracownik[field] = R2PAPI10session.FormatString(fieldValue);
                }

                pracownicy.Add(pracownik);
                R2PAPI10session.TableNext(handles.pracT);
            }

            var response = new
            {
                success = true,
                pracownicy
            };

            return Ok(response);
        }

        /// <summary>
        /// Edits one PRACOWNICY row through the session's own handle: locate by X_I, TableEdit,
        /// assign each field, TablePost. Body checks run before any session work, and the F6 right
        /// is checked only after ReadOrCreate has prepared the session.
        /// </summary>
        protected IActionResult UpdatePracownikCore(UpdatePracownikBody updatePracownikBody)
        {
            if (!R2WorkerRuntime.IsWorker)
            {
                return ForwardToWorker("pracownicy.update", updatePracownikBody);
            }

            // Zero and negative identifiers are rejected before the token or session is touched.
            if (updatePracownikBody.x_I <= 0)
            {
                return BadRequest(new { success = false, error = "Nie określono X_I pracownika" });
            }

            if (updatePracownikBody.fields == null || updatePracownikBody.fields.Count == 0)
            {
                return BadRequest(new { success = false, error = "Nie określono pól do aktualizacji" });
            }

            string? shortToken = GetShortToken(Request.Headers["Authorization"]!);

            ManageSessions.ReadOrCreate(
                shortToken!,
                updatePracownikBody.firma,
                new List<string>() { "PracT" },
                new List<string>() { "PracT" },
                out _, out string errorMessage, out bool? success, out _);

            if (success == false)
            {
                return BadRequest(new { success = false, error = errorMessage });
            }

            // Looks up the rights row whose TABLENAME matches PRACOWNICY; if no such row exists
            // HasTablePermission returns true, so the table's own rules decide.
            if (!HasTablePermission(shortToken, "PRACOWNICY", "F6"))
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { success = false, error = "Brak praw do edycji tabeli PRACOWNICY" });
            }

            // A zero pracT handle means ReadOrCreate could not open the table, which is reported
            // the same way as a missing session.
            if (!R2SessionRegistry.TryGetActiveSession(shortToken, out R2Session? session) || session == null || session.Handles.pracT == 0)
            {
                return BadRequest(new { success = false, error = "Nie można otworzyć tabeli PRACOWNICY" });
            }

            Handles handles = session.Handles;

            // TableLocate moves the session handle's cursor to the row whose X_I matches; a zero
            // result means no row was selected, and the R2 error text is returned as-is.
            if (R2PAPI10session.TableLocate(handles.pracT, "X_I", updatePracownikBody.x_I, false) == 0)
            {
                return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
            }

            // From here on the record is in edit mode on a handle that outlives the request, so
            // every failure path below calls TableCancel before returning.
            if (R2PAPI10session.TableEdit(handles.pracT) == 0)
            {
                return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
            }

            foreach (KeyValuePair<string, JsonElement> field in updatePracownikBody.fields)
            {
                // X_I is compared ignoring case and rejected in the middle of the loop; fields
                // assigned earlier in dictionary order are discarded by the TableCancel that
                // follows.
                if (string.Equals(field.Key, "X_I", StringComparison.OrdinalIgnoreCase))
                {
                    R2PAPI10session.TableCancel(handles.pracT);
                    return BadRequest(new { success = false, error = "Nie można aktualizować pola X_I" });
                }

                if (!TrySetTableField(handles.pracT, field.Key, field.Value, out string? fieldError))
                {
                    R2PAPI10session.TableCancel(handles.pracT);
                    return BadRequest(new { success = false, error = fieldError });
                }
            }

            // The error text is captured before TableCancel, so the message reported is the one
            // from the failed post.
            if (R2PAPI10session.TablePost(handles.pracT) == 0)
            {
                string lastError = R2PAPI10session.ShowLastError();
                R2PAPI10session.TableCancel(handles.pracT);
                return BadRequest(new { success = false, error = lastError });
            }

            return Ok(new
            {
                success = true,
                message = "Dane pracownika zostały zaktualizowane",
                x_i = updatePracownikBody.x_I
            });
        }

        /// <summary>
        /// Opens the named table with the caller's filter combined with the rights filter. It then
        /// returns the column names parsed from its SQL and the parameter names found by
        /// TableParameters.FromSql. The handle exists only for this request and is closed in the
        /// finally block.
        /// </summary>
        protected IActionResult GetTableFieldsCore(TableFieldsBody tableFieldsBody)
        {
            if (!R2WorkerRuntime.IsWorker)
            {
                return ForwardToWorker("table.fields", tableFieldsBody);
            }

            if (string.IsNullOrWhiteSpace(tableFieldsBody.tableName))
            {
                return BadRequest(new { success = false, error = "Nie określono nazwy tabeli" });
            }

            string? shortToken = GetShortToken(Request.Headers["Authorization"]!);

            // Passing null for both handle lists asks ReadOrCreate only to make sure the session
            // exists, without opening the employee tables.
            ManageSessions.ReadOrCreate(
                shortToken!,
                tableFieldsBody.firma,
                null,
                null,
                out _, out string errorMessage, out bool? success, out _);

            if (success == false)
            {
                return BadRequest(new { success = false, error = errorMessage });
            }

            // The raw filter is checked before AppendRightsFilter wraps it in parentheses and
            // joins it to the rights filter.
            if (!IsSelfContainedFilter(tableFieldsBody.filter))
            {
                return BadRequest(new { success = false, error = "Nieprawidłowy filtr" });
            }
            string appliedFilter = AppendRightsFilter(shortToken!, tableFieldsBody.tableName.Trim(), tableFieldsBody.filter);
            int tableHandle = R2PAPI10session.OpenTableEx(tableFieldsBody.tableName.Trim(), false, appliedFilter);
            if (tableHandle == 0)
            {
                return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
            }

            try
            {
                string tableSql = GetTableSql(tableHandle);
                List<string> fields = ParseSelectFields(tableSql);
                // Parameters are listed in the order FromSql returns them, and index is the
                // position SearchTableCore later passes to TableSetParam, so a client can supply
                // values by name without knowing that order.
                List<string> parameters = TableParameters.FromSql(tableSql);

                return Ok(new
                {
                    success = true,
                    tableName = tableFieldsBody.tableName.Trim(),
                    fields,
                    parameters = parameters.Select((name, index) => new
                    {
                        name,
                        index,
                        required = true
                    }),
                    tableSql
                });
            }
            finally
            {
                R2PAPI10session.TableClose(tableHandle);
            }
        }

        /// <summary>
        /// Searches any table by name. It opens the table, validates the supplied parameters
        /// against those in the table SQL and, when R2TableOpenPolicy asks for it, reopens the
        /// table after positioning the employee context. Parameters are then bound by position and
        /// at most recordLimit rows are read from the first record onward.
        /// </summary>
        protected IActionResult SearchTableCore(TableSearchBody tableSearchBody)
        {
            if (!R2WorkerRuntime.IsWorker)
            {
                return ForwardToWorker("table.search", tableSearchBody);
            }

            if (string.IsNullOrWhiteSpace(tableSearchBody.tableName))
            {
                return BadRequest(new { success = false, error = "Nie określono nazwy tabeli" });
            }

            // A null, zero or negative limit becomes 100; for example limit -5 reads at most 100
            // rows and limit 250 reads at most 250.
            int recordLimit = GetTableSearchLimit(tableSearchBody.limit);
            string? shortToken = GetShortToken(Request.Headers["Authorization"]!);
            string tableName = tableSearchBody.tableName.Trim();

            ManageSessions.ReadOrCreate(
                shortToken!,
                tableSearchBody.firma,
                null,
                null,
                out _, out string errorMessage, out bool? success, out _);

            if (success == false)
            {
                return BadRequest(new { success = false, error = errorMessage });
            }

            if (!IsSelfContainedFilter(tableSearchBody.filter))
            {
                return BadRequest(new { success = false, error = "Nieprawidłowy filtr" });
            }
            string appliedFilter = AppendRightsFilter(shortToken!, tableName, tableSearchBody.filter);
            // The first open uses true as the second argument; when ShouldRunAfterOpen is true
            // this handle serves only to read the SQL and parameter list and is replaced below.
            int tableHandle = R2PAPI10session.OpenTableEx(tableName, true, appliedFilter);
            if (tableHandle == 0)
            {
                return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
            }

            try
            {
                string tableSql = GetTableSql(tableHandle);
                List<string> requiredParameters = TableParameters.FromSql(tableSql);
                // Example: with required parameters ROK and MIESIAC and a body giving {"rok": 5,
                // "extra": 1}, missingParameters is [MIESIAC], unknownParameters is [extra], and
                // the error reports the missing ones because they take precedence.
                if (!TryValidateTableParameters(requiredParameters, tableSearchBody.parameters,
                        out Dictionary<string, JsonElement> normalizedParameters,
                        out List<string> missingParameters,
                        out List<string> unknownParameters,
                        out string? parameterError))
                {
                    return BadRequest(new
                    {
                        success = false,
                        error = parameterError,
                        missingParameters,
                        unknownParameters
                    });
                }

                // The first handle is closed and zeroed here so the finally block does not close
                // it a second time if a later step returns early.
                if (R2TableOpenPolicy.ShouldRunAfterOpen(requiredParameters))
                {
                    R2PAPI10session.TableClose(tableHandle);
                    tableHandle = 0;

                    // Unlike the first ReadOrCreate call, this one opens PracT and ZatrT without a
                    // refresh list, and anything other than an explicit true, including null,
                    // aborts.
                    if (R2TableOpenPolicy.RequiresEmployeeContext(requiredParameters))
                    {
                        ManageSessions.ReadOrCreate(
                            shortToken!,
                            tableSearchBody.firma,
                            new List<string> { "PracT", "ZatrT" },
                            null,
                            out _, out string employeeErrorMessage, out bool? employeeSuccess, out _);

                        if (employeeSuccess != true)
                        {
                            return BadRequest(new { success = false, error = employeeErrorMessage });
                        }

                        if (!R2SessionRegistry.TryGetActiveSession(shortToken, out R2Session? employeeSession) ||
                            employeeSession == null ||
                            employeeSession.Handles.pracT == 0 ||
                            employeeSession.Handles.zatrT == 0)
                        {
                            return BadRequest(new { success = false, error = "Nie można przygotować kontekstu pracownika dla tabeli " + tableName });
                        }

                        // The lookup of "X_I" ignores case because TryValidateTableParameters
                        // built the dictionary with OrdinalIgnoreCase; the value keeps the JSON
                        // type it arrived with, int, double, string or bool, for TableLocate.
                        object xiValue = JsonElementToResponseValue(normalizedParameters["X_I"]);
                        // The matching employee row is selected on the session's PRACOWNICY handle
                        // before the table is reopened.
                        if (R2PAPI10session.TableLocate(employeeSession.Handles.pracT, "X_I", xiValue, false) == 0)
                        {
                            return BadRequest(new { success = false, error = $"Nie znaleziono pracownika o X_I={xiValue}" });
                        }
                    }

                    // The reopen uses false as the second argument and the same combined filter,
                    // and the SQL is read again from the new handle so the field list below
                    // matches it.
                    tableHandle = R2PAPI10session.OpenTableEx(tableName, false, appliedFilter);
                    if (tableHandle == 0)
                    {
                        return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
                    }

                    tableSql = GetTableSql(tableHandle);
                }

                // Parameters are bound by their position in requiredParameters, then the table is
                // requeried once when at least one was set.
                SetTableParameters(tableHandle, requiredParameters, normalizedParameters);
                List<string> availableFields = ParseSelectFields(tableSql);
                // Requested field names are trimmed and de-duplicated but not checked against
                // availableFields; only when none are requested are the parsed SQL columns used.
                List<string> fields = GetRequestedTableFields(tableSearchBody.fields, availableFields);
                if (fields.Count == 0)
                {
                    return BadRequest(new { success = false, error = "Nie udało się ustalić pól tabeli. Podaj fields ręcznie." });
                }

                List<Dictionary<string, string>> records = new List<Dictionary<string, string>>();
                // The cursor is moved to the first record explicitly, and the loop ends at EOF or
                // once recordLimit rows are collected, whichever comes first.
                R2PAPI10session.TableFirst(tableHandle);
                while (R2PAPI10session.TableEOF(tableHandle) == 0 && records.Count < recordLimit)
                {
                    Dictionary<string, string> record = new Dictionary<string, string>();
                    foreach (string field in fields)
                    {
                        string fieldValue = "                                                                               ";
                        R2PAPI10session.GetTableFieldAsString(tableHandle, field, fieldValue);
                        record[field] = R2PAPI10session.FormatString(fieldValue);
                    }

                    records.Add(record);
                    R2PAPI10session.TableNext(tableHandle);
                }

                // The echoed filter is the combined one, so it includes the rights filter when the
                // session's rights row defines one.
                return Ok(new
                {
                    success = true,
                    tableName,
                    fields,
                    limit = recordLimit,
                    count = records.Count,
                    records,
                    filter = appliedFilter
                });
            }
            finally
            {
                // The guard matters because the reopen path sets tableHandle to 0 and may return
                // before a new handle exists.
                if (tableHandle != 0)
                {
                    R2PAPI10session.TableClose(tableHandle);
                }
            }

        }

        /// <summary>
        /// Updates one row of any table chosen by a key column and value. Checks run in order:
        /// body, key conversion, session, F6 right, filter, open, locate, edit, assignments, post.
        /// Unlike UpdatePracownikCore it opens its own handle, which the finally block closes.
        /// </summary>
        protected IActionResult UpdateTableCore(TableUpdateBody tableUpdateBody)
        {
            if (!R2WorkerRuntime.IsWorker)
            {
                return ForwardToWorker("table.update", tableUpdateBody);
            }

            if (string.IsNullOrWhiteSpace(tableUpdateBody.tableName))
            {
                return BadRequest(new { success = false, error = "Nie określono nazwy tabeli" });
            }

            if (string.IsNullOrWhiteSpace(tableUpdateBody.keyField))
            {
                return BadRequest(new { success = false, error = "Nie określono pola klucza" });
            }

            if (tableUpdateBody.fields == null || tableUpdateBody.fields.Count == 0)
            {
                return BadRequest(new { success = false, error = "Nie określono pól do aktualizacji" });
            }

            // The key is converted from JSON before any session work; null, objects and arrays are
            // rejected here.
            if (!TryGetLocateValue(tableUpdateBody.keyValue, out object locateValue, out string? keyError))
            {
                return BadRequest(new { success = false, error = keyError });
            }

            string? shortToken = GetShortToken(Request.Headers["Authorization"]!);

            ManageSessions.ReadOrCreate(
                shortToken!,
                tableUpdateBody.firma,
                null,
                null,
                out _, out string errorMessage, out bool? success, out _);

            if (success == false)
            {
                return BadRequest(new { success = false, error = errorMessage });
            }

            string tableName = tableUpdateBody.tableName.Trim();
            // The rights row is matched on the trimmed table name ignoring case; with no row for
            // the table the check passes.
            if (!HasTablePermission(shortToken, tableName, "F6"))
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { success = false, error = "Brak praw do edycji tabeli " + tableName });
            }
            if (!IsSelfContainedFilter(tableUpdateBody.filter))
            {
                return BadRequest(new { success = false, error = "Nieprawidłowy filtr" });
            }
            string appliedFilter = AppendRightsFilter(shortToken!, tableName, tableUpdateBody.filter);
            int tableHandle = R2PAPI10session.OpenTableEx(tableName, false, appliedFilter);
            if (tableHandle == 0)
            {
                return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
            }

            try
            {
                // The locate runs on the handle opened with the combined filter, using the trimmed
                // key field name and the converted key value.
                if (R2PAPI10session.TableLocate(tableHandle, tableUpdateBody.keyField.Trim(), locateValue, false) == 0)
                {
                    return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
                }

                if (R2PAPI10session.TableEdit(tableHandle) == 0)
                {
                    return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
                }

                foreach (KeyValuePair<string, JsonElement> field in tableUpdateBody.fields)
                {
                    // Changing the key column in the same update is refused, and assignments made
                    // earlier in the loop are dropped by TableCancel.
                    if (string.Equals(field.Key, tableUpdateBody.keyField, StringComparison.OrdinalIgnoreCase))
                    {
                        R2PAPI10session.TableCancel(tableHandle);
                        return BadRequest(new { success = false, error = "Nie można aktualizować pola klucza " + tableUpdateBody.keyField });
                    }

                    if (!TrySetTableField(tableHandle, field.Key, field.Value, out string? fieldError))
                    {
                        R2PAPI10session.TableCancel(tableHandle);
                        return BadRequest(new { success = false, error = fieldError });
                    }
                }

                // On a failed post the error is read first, then the pending edit is cancelled
                // before the handle is closed in finally.
                if (R2PAPI10session.TablePost(tableHandle) == 0)
                {
                    string lastError = R2PAPI10session.ShowLastError();
                    R2PAPI10session.TableCancel(tableHandle);
                    return BadRequest(new { success = false, error = lastError });
                }

                return Ok(new
                {
                    success = true,
                    message = "Rekord został zaktualizowany",
                    tableName,
                    keyField = tableUpdateBody.keyField.Trim(),
                    keyValue = JsonElementToResponseValue(tableUpdateBody.keyValue),
                    filter = appliedFilter
                });
            }
            finally
            {
                R2PAPI10session.TableClose(tableHandle);
            }
        }

        /// <summary>
        /// Adds one row to any table after checking the F7 right, assigns every supplied field to
        /// the new record, posts it and reports the record's X_I. The handle is opened for this
        /// request only and closed in finally.
        /// </summary>
        protected IActionResult InsertTableCore(TableInsertBody tableInsertBody)
        {
            if (!R2WorkerRuntime.IsWorker)
            {
                return ForwardToWorker("table.insert", tableInsertBody);
            }

            if (string.IsNullOrWhiteSpace(tableInsertBody.tableName))
            {
                return BadRequest(new { success = false, error = "Nie określono nazwy tabeli" });
            }

            if (tableInsertBody.fields == null || tableInsertBody.fields.Count == 0)
            {
                return BadRequest(new { success = false, error = "Nie określono pól do zapisania" });
            }

            string? shortToken = GetShortToken(Request.Headers["Authorization"]!);

            ManageSessions.ReadOrCreate(
                shortToken!,
                tableInsertBody.firma,
                null,
                null,
                out _, out string errorMessage, out bool? success, out _);

            if (success == false)
            {
                return BadRequest(new { success = false, error = errorMessage });
            }

            string tableName = tableInsertBody.tableName.Trim();
            if (!HasTablePermission(shortToken, tableName, "F7"))
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { success = false, error = "Brak praw do dodawania w tabeli " + tableName });
            }
            if (!IsSelfContainedFilter(tableInsertBody.filter))
            {
                return BadRequest(new { success = false, error = "Nieprawidłowy filtr" });
            }
            string appliedFilter = AppendRightsFilter(shortToken!, tableName, tableInsertBody.filter);
            int tableHandle = R2PAPI10session.OpenTableEx(tableName, false, appliedFilter);
            if (tableHandle == 0)
            {
                return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
            }

            try
            {
                // TableInsert starts a new record on the handle; the field assignments below go
                // into it, and any failure cancels it.
                if (R2PAPI10session.TableInsert(tableHandle) == 0)
                {
                    return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
                }

                foreach (KeyValuePair<string, JsonElement> field in tableInsertBody.fields)
                {
                    if (!TrySetTableField(tableHandle, field.Key, field.Value, out string? fieldError))
                    {
                        R2PAPI10session.TableCancel(tableHandle);
                        return BadRequest(new { success = false, error = fieldError });
                    }
                }

                if (R2PAPI10session.TablePost(tableHandle) == 0)
                {
                    string lastError = R2PAPI10session.ShowLastError();
                    R2PAPI10session.TableCancel(tableHandle);
                    return BadRequest(new { success = false, error = lastError });
                }

                // X_I is read from the handle's current record after the post and returned as the
                // new row's identifier.
                int insertedXi = R2PAPI10session.GetTableFieldAsInteger(tableHandle, "X_I");
                return Ok(new
                {
                    success = true,
                    message = "Rekord został dodany",
                    tableName,
                    x_I = insertedXi,
                    filter = appliedFilter
                });
            }
            finally
            {
                R2PAPI10session.TableClose(tableHandle);
            }
        }

        /// <summary>
        /// Removes one row located by key after checking the F8 right. TableDelete is followed by
        /// TablePost, and a failed post is cancelled with its error text reported first.
        /// </summary>
        protected IActionResult DeleteTableCore(TableDeleteBody tableDeleteBody)
        {
            if (!R2WorkerRuntime.IsWorker)
            {
                return ForwardToWorker("table.delete", tableDeleteBody);
            }

            if (string.IsNullOrWhiteSpace(tableDeleteBody.tableName))
            {
                return BadRequest(new { success = false, error = "Nie określono nazwy tabeli" });
            }

            if (string.IsNullOrWhiteSpace(tableDeleteBody.keyField))
            {
                return BadRequest(new { success = false, error = "Nie określono pola klucza" });
            }

            if (!TryGetLocateValue(tableDeleteBody.keyValue, out object locateValue, out string? keyError))
            {
                return BadRequest(new { success = false, error = keyError });
            }

            string? shortToken = GetShortToken(Request.Headers["Authorization"]!);
            ManageSessions.ReadOrCreate(
                shortToken!,
                tableDeleteBody.firma,
                null,
                null,
                out _, out string errorMessage, out bool? success, out _);

            if (success == false)
            {
                return BadRequest(new { success = false, error = errorMessage });
            }

            string tableName = tableDeleteBody.tableName.Trim();
            if (!HasTablePermission(shortToken, tableName, "F8"))
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { success = false, error = "Brak praw do usuwania z tabeli " + tableName });
            }
            if (!IsSelfContainedFilter(tableDeleteBody.filter))
            {
                return BadRequest(new { success = false, error = "Nieprawidłowy filtr" });
            }
            string appliedFilter = AppendRightsFilter(shortToken!, tableName, tableDeleteBody.filter);
            int tableHandle = R2PAPI10session.OpenTableEx(tableName, false, appliedFilter);
            if (tableHandle == 0)
            {
                return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
            }

            try
            {
                if (R2PAPI10session.TableLocate(tableHandle, tableDeleteBody.keyField.Trim(), locateValue, false) == 0)
                {
                    return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
                }

                if (R2PAPI10session.TableDelete(tableHandle) == 0)
                {
                    return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
                }

                if (R2PAPI10session.TablePost(tableHandle) == 0)
                {
                    string lastError = R2PAPI10session.ShowLastError();
                    R2PAPI10session.TableCancel(tableHandle);
                    return BadRequest(new { success = false, error = lastError });
                }

                return Ok(new
                {
                    success = true,
                    message = "Rekord został usunięty",
                    tableName,
                    keyField = tableDeleteBody.keyField.Trim(),
                    keyValue = JsonElementToResponseValue(tableDeleteBody.keyValue),
                    filter = appliedFilter
                });
            }
            finally
            {
                R2PAPI10session.TableClose(tableHandle);
            }

        }

        /// <summary>
        /// Records a time-clock event for the employee found by RCP card number or identifier. It
        /// makes sure a KARTA PRACY row exists for the registration's year and month and reads the
        /// schedule name. Then it writes EWIDENCJA CZASU PRACY rows by type: entry or return, exit,
        /// or temporary exit. Every table here is opened for this request only, and all are closed
        /// in the finally block.
        /// </summary>
        protected IActionResult AddRcpCore(RcpBody rcpBody)
        {
            if (!R2WorkerRuntime.IsWorker)
            {
                return ForwardToWorker("rcp.add", rcpBody);
            }

            // At least one identification is required; when both are given the card number is
            // used, as the choice below shows.
            if (string.IsNullOrWhiteSpace(rcpBody.kartaRcp) && string.IsNullOrWhiteSpace(rcpBody.identyfikator))
            {
                return BadRequest(new { success = false, error = "Nie określono sposobu identyfikacji" });
            }

            if (!RcpRegistrationFlow.IsSupportedRegistrationType(rcpBody.rodzajRejestracji))
            {
                return BadRequest(new { success = false, error = "Niewłaściwy rodzaj rejestracji" });
            }

            // Without dataCzas the server's local time is used. With it, formatDataCzas must also
            // be given and both are parsed exactly with the invariant culture; a time-only format
            // such as "HH:mm" with "08:15" yields today at 08:15, because TryParseExact fills a
            // missing date with the current date.
            DateTime registrationTime = DateTime.Now;
            if (!string.IsNullOrWhiteSpace(rcpBody.dataCzas))
            {
                if (string.IsNullOrWhiteSpace(rcpBody.formatDataCzas) ||
                    !DateTime.TryParseExact(rcpBody.dataCzas, rcpBody.formatDataCzas!, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out registrationTime))
                {
                    return BadRequest(new { success = false, error = "Nieprawidłowa data, czas lub formatDataCzas" });
                }
            }
            int rok = registrationTime.Year;
            int miesiac = registrationTime.Month;
            int dzien = registrationTime.Day;
            // Every handle starts at 0 so the finally block's CloseTableIfOpen skips tables that
            // were never opened.
            int pracT = 0, aktKalT = 0, ecpT = 0, kartaPracyT = 0, harmonogramT = 0;
            // These blank-filled strings are the buffers that GetTableFieldAsString fills before
            // FormatString reads them.
            string nazwaHarmonogramu = "                                                                        ";
            string kalendarz = "                                                                             ";
            try
            {
                // PRACOWNICY and AKTUALNE ZATRUDNIENIE are opened with an empty filter, so the
                // rights filter does not apply to this path.
                pracT = R2PAPI10session.OpenTableEx("PRACOWNICY", false, "");
                aktKalT = R2PAPI10session.OpenTableEx("AKTUALNE ZATRUDNIENIE", false, "");
                ecpT = R2PAPI10session.OpenTable("EWIDENCJA CZASU PRACY", false);
                // If any of the three opens fails, the ones that did succeed are still closed by
                // the finally block.
                if (pracT == 0 || aktKalT == 0 || ecpT == 0)
                {
                    return Conflict(new { success = false, error = R2PAPI10session.ShowLastError() });
                }

                int kartaPracyXi;
                bool pracLocate =
                !string.IsNullOrWhiteSpace(rcpBody.kartaRcp) ?
                R2PAPI10session.TableLocate(pracT, "NrKartyRCP", rcpBody.kartaRcp, false) != 0 :
                R2PAPI10session.TableLocate(pracT, "Identyfikator", rcpBody.identyfikator, false) != 0;

                if (!pracLocate)
                {
                    return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
                }

                kartaPracyT = R2PAPI10session.OpenTable("KARTA PRACY", false);
                if (kartaPracyT == 0)
                {
                    return Conflict(new { success = false, error = R2PAPI10session.ShowLastError() });
                }

                // If no KARTA PRACY row exists for the registration's year and month, one is
                // inserted with ROK and MIESIAC set, and GetCalendarForKartaPracy is called with
                // the Kalendarz value of the current AKTUALNE ZATRUDNIENIE record, before the
                // month is loaded below.
                if (R2PAPI10session.TableLocate(kartaPracyT, "ROK;MIESIAC", new int[] { rok, miesiac }, false) == 0)
                {
                    R2PAPI10session.TableInsert(kartaPracyT);
                    R2PAPI10session.SetTableFieldAsInteger(kartaPracyT, "ROK", rok);
                    R2PAPI10session.SetTableFieldAsInteger(kartaPracyT, "MIESIAC", miesiac);
                    R2PAPI10session.GetTableFieldAsString(aktKalT, "Kalendarz", kalendarz);
                    R2PAPI10session.GetCalendarForKartaPracy(R2PAPI10session.FormatString(kalendarz), rok, miesiac);
                    R2PAPI10session.TablePost(kartaPracyT);
                }


                // Called with the registration's year, month and day before the parameter check
                // and the schedule read below.
                R2PAPI10session.GetKartaPracy(rok, miesiac, 0);
                R2PAPI10session.GetECP(dzien);

                // With bypassParams set so that ShouldValidateParameters is false,
                // GetZatrIndParams is skipped; otherwise a zero result stops the registration with
                // 409.
                if (RcpRegistrationFlow.ShouldValidateParameters(rcpBody.bypassParams))
                {
                    byte getZatrIndParamsRes = R2PAPI10session.GetZatrIndParams("ECP");
                    if (getZatrIndParamsRes == 0)
                    {
                        return Conflict(new { success = false, error = $"GetZatrIndParams(\"ECP\") = {getZatrIndParamsRes}" });
                    }
                }

                // The schedule name is read once for the response, replaced by "Brak harmonogramu"
                // when blank, and the table is closed and zeroed at once so the finally block
                // skips it.
                harmonogramT = R2PAPI10session.OpenTable("HARMONOGRAM CZASU PRACY", false);
                if (harmonogramT == 0)
                {
                    return Conflict(new { success = false, error = R2PAPI10session.ShowLastError() });
                }

                R2PAPI10session.GetTableFieldAsString(harmonogramT, "NAZWA", nazwaHarmonogramu);
                nazwaHarmonogramu = R2PAPI10session.FormatString(nazwaHarmonogramu);
                nazwaHarmonogramu = nazwaHarmonogramu == "" ? "Brak harmonogramu" : nazwaHarmonogramu;
                CloseTableIfOpen(harmonogramT);
                harmonogramT = 0;

                // Entry branch. The selection predicate ignores the register and asks only whether
                // a chain is open. Its return value is discarded and only the chosen ecpDate is
                // used. The state is then re-read for that date, with the cursor left on its last
                // record.
                if (rcpBody.rodzajRejestracji == RcpRegistrationFlow.Entry)
                {
                    TrySelectOpenRecord(kartaPracyT, ecpT, registrationTime, (recordCount, _, lastRecordHasExit) =>
                        RcpRegistrationFlow.HasOpenRecord(recordCount, lastRecordHasExit),
                        out DateTime ecpDate);
                    GetEcpRecordState(ecpT, ecpDate, out int recordCount, out int lastRegister, out bool lastRecordHasExit, out DateTime? lastEntry);

                    // A return is an entry that follows a temporary exit. It closes that record
                    // with GFWY, analyses the day, then appends a new record under WorkRegister
                    // that starts at the same moment.
                    if (RcpRegistrationFlow.IsReturn(rcpBody.rodzajRejestracji, recordCount, lastRegister, lastRecordHasExit))
                    {
                        // KARTA PRACY is put into edit first; if that fails nothing in ECP has
                        // been changed yet, and the card is posted only after the ECP rows.
                        if (R2PAPI10session.TableEdit(kartaPracyT) == 0)
                        {
                            return Conflict(new { success = false, error = R2PAPI10session.ShowLastError() });
                        }
                        R2PAPI10session.TableEdit(ecpT);
                        R2PAPI10session.SetTableFieldAsDate(ecpT, "GFWY", registrationTime);
                        R2PAPI10session.TablePost(ecpT);
                        R2PAPI10session.AnalyzeECP(ecpDate.Day);
                        R2PAPI10session.TableInsert(ecpT);
                        kartaPracyXi = R2PAPI10session.GetTableFieldAsInteger(kartaPracyT, "X_I");
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "X_I_KARTY", kartaPracyXi);
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "DZIEN", ecpDate.Day);
                        R2PAPI10session.SetTableFieldAsDate(ecpT, "GFWE", registrationTime);
                        // When the schedule is not to be checked, KOR_ZAL is set and GZALWE
                        // receives the same time as GFWE.
                        if (rcpBody.nieSprawdzajHarmongramu)
                        {
                            R2PAPI10session.SetTableFieldAsBoolean(ecpT, "KOR_ZAL", true);
                            R2PAPI10session.SetTableFieldAsDate(ecpT, "GZALWE", registrationTime);
                        }
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "RODZAJ", 1);
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "REJESTR", RcpRegistrationFlow.WorkRegister);
                        R2PAPI10session.SetTableFieldAsString(ecpT, "NR_CZYTNIKA", "API001");
                        R2PAPI10session.TablePost(ecpT);
                        R2PAPI10session.TablePost(kartaPracyT);

                        return Ok(new { success = true, harmonogram = nazwaHarmonogramu, msg = RcpRegistrationFlow.GetReturnName(lastRegister) + " został zarejestrowany" });
                    }
                    else if (recordCount == 0 | lastRecordHasExit)
                    {
                        if (R2PAPI10session.TableEdit(kartaPracyT) == 0)
                        {
                            return Conflict(new { success = false, error = R2PAPI10session.ShowLastError() });
                        }

                        R2PAPI10session.TableInsert(ecpT);
                        kartaPracyXi = R2PAPI10session.GetTableFieldAsInteger(kartaPracyT, "X_I");
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "X_I_KARTY", kartaPracyXi);
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "DZIEN", ecpDate.Day);
                        R2PAPI10session.SetTableFieldAsDate(ecpT, "GFWE", registrationTime);
                        if (rcpBody.nieSprawdzajHarmongramu)
                        {
                            R2PAPI10session.SetTableFieldAsBoolean(ecpT, "KOR_ZAL", true);
                            R2PAPI10session.SetTableFieldAsDate(ecpT, "GZALWE", registrationTime);
                        }
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "RODZAJ", 1);
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "REJESTR", RcpRegistrationFlow.WorkRegister);
                        R2PAPI10session.SetTableFieldAsString(ecpT, "NR_CZYTNIKA", "API001");
                        R2PAPI10session.TablePost(ecpT);
                        // SetKPDay is called only when a new work chain starts, not on a return.
                        R2PAPI10session.SetKPDay(1, ecpDate.Day, 1, 2);
                        R2PAPI10session.TablePost(kartaPracyT);

                        // The registration time is echoed as data only when the server chose it,
                        // that is when no dataCzas was sent.
                        if (!string.IsNullOrWhiteSpace(rcpBody.dataCzas))
                        {
                            return Ok(new { success = true, harmonogram = nazwaHarmonogramu, msg = $"Wejście zostało zarejestrowane" });
                        }
                        else
                        {
                            return Ok(new { success = true, harmonogram = nazwaHarmonogramu, msg = $"Wejście zostało zarejestrowane", data = registrationTime });
                        }
                    } else {
                            // An entry while the last record is still open is refused, and both
                            // tables are cancelled before the 409 reply.
                            R2PAPI10session.TableCancel(ecpT);
                            R2PAPI10session.TableCancel(kartaPracyT);
                            return Conflict(new { success = false, error = $"Nie można zarejestrować wejścia" });
                    }
                }
                else if (rcpBody.rodzajRejestracji == RcpRegistrationFlow.Exit)
                {
                    bool parNotEmpty;
                    parNotEmpty = TrySelectOpenRecord(kartaPracyT, ecpT, registrationTime, RcpRegistrationFlow.CanCloseWorkRecord, out DateTime ecpDate);

                    if (parNotEmpty)
                    {
                        // Rejestrujemy wyjście
                        if (R2PAPI10session.TableEdit(kartaPracyT) == 0)
                        {
                            // This branch answers a failed TableEdit with 400, while the entry and
                            // temporary-exit branches use 409.
                            return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
                        }

                        R2PAPI10session.TableEdit(ecpT);
                        R2PAPI10session.SetTableFieldAsDate(ecpT, "GFWY", registrationTime);
                        if (rcpBody.nieSprawdzajHarmongramu)
                        {
                            R2PAPI10session.SetTableFieldAsBoolean(ecpT, "KOR_ZAL", true);
                            R2PAPI10session.SetTableFieldAsDate(ecpT, "GZALWY", registrationTime);
                        }
                        R2PAPI10session.TablePost(ecpT);
                        R2PAPI10session.AnalyzeECP(ecpDate.Day);
                        R2PAPI10session.TablePost(kartaPracyT);

                        return Ok(new { success = true, msg = $"Wyjście zostało zarejestrowane" });
                    }
                    else
                    {
                            R2PAPI10session.TableCancel(ecpT);
                            R2PAPI10session.TableCancel(kartaPracyT);
                            return BadRequest(new { success = false, error = $"Nie można zarejestrować wyjścia (brak wejścia)" });
                    }
                }

                else if (RcpRegistrationFlow.GetRegisterForTemporaryExit(rcpBody.rodzajRejestracji) is int temporaryExitRegister)
                {
                    bool parNotEmpty;
                    // The same selection rule as for an exit is used, so a temporary exit needs an
                    // open work record to close.
                    parNotEmpty = TrySelectOpenRecord(kartaPracyT, ecpT, registrationTime, RcpRegistrationFlow.CanCloseWorkRecord, out DateTime ecpDate);

                    if (parNotEmpty)
                    {
                        if (R2PAPI10session.TableEdit(kartaPracyT) == 0)
                        {
                            return Conflict(new { success = false, error = R2PAPI10session.ShowLastError() });
                        }

                        // Complete the current work record first, then append the exit
                        // together with its register.
                        R2PAPI10session.TableEdit(ecpT);
                        R2PAPI10session.SetTableFieldAsDate(ecpT, "GFWY", registrationTime);
                        R2PAPI10session.TablePost(ecpT);
                        R2PAPI10session.AnalyzeECP(ecpDate.Day);
                        R2PAPI10session.TableInsert(ecpT);
                        kartaPracyXi = R2PAPI10session.GetTableFieldAsInteger(kartaPracyT, "X_I");
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "X_I_KARTY", kartaPracyXi);
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "DZIEN", ecpDate.Day);
                        R2PAPI10session.SetTableFieldAsDate(ecpT, "GFWE", registrationTime);
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "RODZAJ", 1);
                        // The appended record carries the temporary-exit register and stays open;
                        // a later entry detected by IsReturn closes it.
                        R2PAPI10session.SetTableFieldAsInteger(ecpT, "REJESTR", temporaryExitRegister);
                        R2PAPI10session.SetTableFieldAsString(ecpT, "NR_CZYTNIKA", "API001");
                        R2PAPI10session.TablePost(ecpT);
                        R2PAPI10session.TablePost(kartaPracyT);

                        return Ok(new { success = true, msg = RcpRegistrationFlow.GetTemporaryExitRegisteredMessage(temporaryExitRegister) });
                    }
                    else
                    {
                            R2PAPI10session.TableCancel(ecpT);
                            R2PAPI10session.TableCancel(kartaPracyT);
                            return BadRequest(new { success = false, error = $"Nie można zarejestrować operacji „{RcpRegistrationFlow.GetTemporaryExitName(temporaryExitRegister)}” (brak wejścia)" });
                    }
                }
                else
                {
                    // Reached for a registration type that IsSupportedRegistrationType accepted
                    // but none of the three branches handles.
                    return BadRequest(new { success = false, error = "Niewłaściwe parametry polecenia" });
                }
            }
            finally
            {
                // Handles are closed in roughly the reverse order of opening; harmonogramT is
                // normally already 0 by this point.
                CloseTableIfOpen(harmonogramT);
                CloseTableIfOpen(kartaPracyT);
                CloseTableIfOpen(ecpT);
                CloseTableIfOpen(aktKalT);
                CloseTableIfOpen(pracT);
            }
        }

        /// <summary>
        /// Zero marks a handle that was never opened or was already closed and reset, so calling
        /// this twice on a zeroed variable does nothing.
        /// </summary>
        private static void CloseTableIfOpen(int tableHandle)
        {
            if (tableHandle != 0)
            {
                R2PAPI10session.TableClose(tableHandle);
            }
        }

        /// <summary>
        /// Diagnostic call: the client chooses which handles to open and refresh, and
        /// ReadOrCreate's raw outputs are returned under renamed keys with the session's handles.
        /// The reply is 200 even when success is false or null.
        /// </summary>
        protected IActionResult TestSessionCore(CheckHandlesStatus checkHandlesStatus)
        {
            if (!R2WorkerRuntime.IsWorker)
            {
                return ForwardToWorker("session.test", checkHandlesStatus);
            }

            string? shortToken = GetShortToken(Request.Headers["Authorization"]!);

            ManageSessions.ReadOrCreate(
                shortToken!,
                checkHandlesStatus.firma,
                checkHandlesStatus.handlesToOpen,
                checkHandlesStatus.handlesToRefresh,
                out string errorHeader, out string errorMessage, out bool? success, out string action);

            // The lookup result is ignored; without an active session, handles is serialised as
            // null.
            R2SessionRegistry.TryGetActiveSession(shortToken, out R2Session? currentSession);

            var response = new
            {
                sessionIsNew = success,
                firstSessionFile = errorHeader,
                firstSessionValue = errorMessage,
                retMsg = action,
                handles = currentSession?.Handles
            };

            return Ok(response);
        }

        /// <summary>
        /// Issues an HS256 token signed with Program.SigningKey, with issuer and audience
        /// "Dramedor", valid for one hour from UtcNow. The sessionId goes into the "sid" claim that
        /// GetShortToken and ForwardToWorker read back, and the jti is a fresh GUID in its
        /// 32-character form without hyphens.
        /// </summary>
        protected string GenerateJwtToken(string username, string sessionId)
        {
            SymmetricSecurityKey key = Program.SigningKey;
            SigningCredentials creds = new SigningCredentials(key, "HS256");

            Claim[] claims = new Claim[]
            {
                new Claim(ClaimTypes.Name, username),
                new Claim("sid", sessionId),
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N"))
            };

            JwtSecurityToken token = new JwtSecurityToken(
                issuer: "Dramedor",
                audience: "Dramedor",
                claims: claims,
                expires: DateTime.UtcNow.AddHours(1),
                signingCredentials: creds
            );

            JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
            return handler.WriteToken(token);
        }

        /// <summary>
        /// The sid claim of the authenticated principal is preferred, and the header is parsed only
        /// when the principal has none. A blank result answers 401 before anything is forwarded.
        /// </summary>
        private IActionResult ForwardToWorker(string operation, object body)
        {
            string shortToken = User.FindFirst("sid")?.Value ?? GetShortToken(Request.Headers["Authorization"]!);

            if (string.IsNullOrWhiteSpace(shortToken))
            {
                return Unauthorized(new { success = false, error = "Token nie zawiera identyfikatora sesji" });
            }

            return R2WorkerManager.Execute(shortToken, operation, body);
        }

        /// <summary>
        /// Accepts the raw Authorization value with or without a "Bearer " prefix, matched ignoring
        /// case, and returns the "sid" claim read with ReadJwtToken. Null input, text that is not a
        /// readable JWT, or a token without "sid" all give an empty string.
        /// </summary>
        public static string GetShortToken(string input)
        {
            string rawToken = input?.Trim() ?? string.Empty;
            if (rawToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                rawToken = rawToken.Substring("Bearer ".Length).Trim();
            }

            JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
            if (!handler.CanReadToken(rawToken))
            {
                return string.Empty;
            }

            JwtSecurityToken jwtToken = handler.ReadJwtToken(rawToken);
            return jwtToken.Claims.FirstOrDefault(claim => claim.Type == "sid")?.Value ?? string.Empty;
        }

        /// <summary>
        /// Example: [" Imie ", "imie", ""] becomes ["Imie"]. Blanks are dropped, names trimmed and
        /// duplicates removed ignoring case, keeping the first spelling; an empty or all-blank list
        /// yields the defaults.
        /// </summary>
        private static List<string> GetRequestedPracownicyFields(List<string> requestedFields)
        {
            List<string> defaultFields = new List<string>
            {
                "Nazwisko",
                "Imie",
                "Identyfikator",
                "X_I"
            };

            if (requestedFields == null || requestedFields.Count == 0)
            {
                return defaultFields;
            }

            List<string> filteredFields = requestedFields
                .Where(field => !string.IsNullOrWhiteSpace(field))
                .Select(field => field.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return filteredFields.Count > 0 ? filteredFields : defaultFields;
        }

        /// <summary>
        /// Chooses the typed setter from the JSON value kind and treats a setter result of 1 as
        /// success, otherwise returning ShowLastError. A number that fits Int32 uses
        /// SetTableFieldAsInteger; others, such as 42.5 or 3000000000, use SetTableFieldAsFloat.
        /// JSON null, objects and arrays are refused without calling R2.
        /// </summary>
        private static bool TrySetTableField(int tableHandle, string fieldName, JsonElement value, out string error)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                error = "Nazwa pola nie może być pusta";
                return false;
            }

            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    error = R2PAPI10session.SetTableFieldAsString(tableHandle, fieldName, value.GetString() ?? "") == 1 ? null! : R2PAPI10session.ShowLastError();
                    return error == null;
                case JsonValueKind.Number:
                    if (value.TryGetInt32(out int intValue))
                    {
                        error = R2PAPI10session.SetTableFieldAsInteger(tableHandle, fieldName, intValue) == 1 ? null! : R2PAPI10session.ShowLastError();
                        return error == null;
                    }

                    if (value.TryGetDouble(out double doubleValue))
                    {
                        error = R2PAPI10session.SetTableFieldAsFloat(tableHandle, fieldName, doubleValue) == 1 ? null! : R2PAPI10session.ShowLastError();
                        return error == null;
                    }

                    error = "Nieobsługiwany typ liczbowy dla pola " + fieldName;
                    return false;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    error = R2PAPI10session.SetTableFieldAsBoolean(tableHandle, fieldName, value.GetBoolean()) == 1 ? null! : R2PAPI10session.ShowLastError();
                    return error == null;
                case JsonValueKind.Null:
                    error = "Pole " + fieldName + " nie obsługuje wartości null";
                    return false;
                default:
                    error = "Pole " + fieldName + " ma nieobsługiwany typ danych";
                    return false;
            }
        }

        /// <summary>
        /// Turns a JSON key into the object TableLocate receives: a string, an int when it fits
        /// Int32, otherwise a double, or a bool. JSON null, objects and arrays fail, and
        /// locateValue gets string.Empty only to satisfy the out parameter.
        /// </summary>
        private static bool TryGetLocateValue(JsonElement value, out object locateValue, out string? error)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    locateValue = value.GetString() ?? "";
                    error = null;
                    return true;
                case JsonValueKind.Number:
                    if (value.TryGetInt32(out int intValue))
                    {
                        locateValue = intValue;
                        error = null;
                        return true;
                    }

                    if (value.TryGetDouble(out double doubleValue))
                    {
                        locateValue = doubleValue;
                        error = null;
                        return true;
                    }

                    locateValue = string.Empty;
                    error = "Nieobsługiwany typ liczbowy klucza";
                    return false;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    locateValue = value.GetBoolean();
                    error = null;
                    return true;
                default:
                    locateValue = string.Empty;
                    error = "keyValue ma nieobsługiwany typ danych";
                    return false;
            }
        }

        /// <summary>
        /// Converts a JSON value to a plain CLR value for responses and for TableSetParam. Integers
        /// that fit Int32 become int and other numbers double, with the raw text as a last resort.
        /// Null maps to null, and objects or arrays come back as their JSON text.
        /// </summary>
        private static object? JsonElementToResponseValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Number:
                    if (value.TryGetInt32(out int intValue))
                    {
                        return intValue;
                    }

                    if (value.TryGetDouble(out double doubleValue))
                    {
                        return doubleValue;
                    }

                    return value.ToString();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.Null:
                    return null;
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// Names are trimmed and stored in a dictionary that ignores case, so " rok" and "ROK"
        /// collapse into one entry holding the later value. Missing names are required ones absent
        /// from it, and unknown names are supplied ones no required name matches. The parameters
        /// out value is assigned first, so it is set on every return path.
        /// </summary>
        private static bool TryValidateTableParameters(List<string> requiredParameters, Dictionary<string, JsonElement>? suppliedParameters,
            out Dictionary<string, JsonElement> parameters, out List<string> missingParameters, out List<string> unknownParameters, out string? error)
        {
            Dictionary<string, JsonElement> normalizedParameters = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            parameters = normalizedParameters;
            if (suppliedParameters != null)
            {
                foreach ((string rawName, JsonElement rawValue) in suppliedParameters)
                {
                    // A blank name fails at once with empty lists, before missing or unknown names
                    // are computed.
                    if (string.IsNullOrWhiteSpace(rawName))
                    {
                        missingParameters = new List<string>();
                        unknownParameters = new List<string>();
                        error = "Nazwa parametru tabeli nie może być pusta";
                        return false;
                    }

                    normalizedParameters[rawName.Trim()] = rawValue;
                }
            }

            missingParameters = requiredParameters.Where(name => !normalizedParameters.ContainsKey(name)).ToList();
            unknownParameters = normalizedParameters.Keys.Where(name => !requiredParameters.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList();
            if (missingParameters.Count > 0 || unknownParameters.Count > 0)
            {
                error = missingParameters.Count > 0 ? "Brakuje wymaganych parametrów tabeli" : "Przekazano parametry, których tabela nie używa";
                return false;
            }

            // Only strings, numbers and booleans pass; JSON null, objects and arrays fail here
            // even when the name is correct.
            for (int i = 0; i < requiredParameters.Count; i++)
            {
                switch (normalizedParameters[requiredParameters[i]].ValueKind)
                {
                    case JsonValueKind.String:
                    case JsonValueKind.Number:
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        break;
                    default:
                        error = "Parametr " + requiredParameters[i] + " ma nieobsługiwany typ wartości";
                        return false;
                }
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Position i in requiredParameters is the index given to TableSetParam, so this must use
        /// the same list and order that TryValidateTableParameters checked. TableRequery runs only
        /// when at least one parameter was set.
        /// </summary>
        private static void SetTableParameters(int tableHandle, List<string> requiredParameters, Dictionary<string, JsonElement> parameters)
        {
            for (int i = 0; i < requiredParameters.Count; i++)
            {
                JsonElement value = parameters[requiredParameters[i]];
                R2PAPI10session.TableSetParam(tableHandle, i, JsonElementToResponseValue(value));
            }

            if (requiredParameters.Count > 0)
            {
                R2PAPI10session.TableRequery(tableHandle);
            }
        }

        /// <summary>
        /// Chooses the ECP day on which the operation applies. Today wins when the predicate
        /// accepts it. Today also wins with a false result when it has an open chain the predicate
        /// rejects. Otherwise the previous day is taken when the predicate accepts it and
        /// CanContinuePreviousDay allows it under that day's schedule, its first entry and the
        /// registration time. The predicate receives the record count, the last register and
        /// whether the last record has an exit.
        /// </summary>
        private static bool TrySelectOpenRecord(int kartaPracyT, int ecpT, DateTime registrationTime, Func<int, int, bool, bool> matchesOpenRecord, out DateTime ecpDate)
        {
            DateTime today = registrationTime.Date;
            // TrySelectEcpDate fails when no KARTA PRACY row exists for that month, and the day is
            // then skipped without checking its records.
            if (TrySelectEcpDate(kartaPracyT, ecpT, today))
            {
                GetEcpRecordState(ecpT, today, out int recordCount, out int lastRegister, out bool lastRecordHasExit, out _);
                if (matchesOpenRecord(recordCount, lastRegister, lastRecordHasExit))
                {
                    ecpDate = today;
                    return true;
                }

                if (RcpRegistrationFlow.HasOpenRecord(recordCount, lastRecordHasExit))
                {
                    // Today has its own record chain. It wins as "missing operation for today",
                    // even if another chain can be completed after midnight.
                    ecpDate = today;
                    return false;
                }
            }

            // The previous day may fall in the previous month, and its KARTA PRACY row is looked
            // up on its own.
            DateTime previousDate = today.AddDays(-1);
            if (TrySelectEcpDate(kartaPracyT, ecpT, previousDate))
            {
                GetEcpRecordState(ecpT, previousDate, out int lastRecordCount, out int previousRegister, out bool previousHasExit, out DateTime? previousFirstEntry);
                if (matchesOpenRecord(lastRecordCount, previousRegister, previousHasExit)
                    && RcpRegistrationFlow.CanContinuePreviousDay(ReadSelectedEcpSchedule(previousDate), previousFirstEntry, registrationTime))
                {
                    ecpDate = previousDate;
                    return true;
                }
            }

            // Leave EWIDENCJA CZASU PRACY selected on the operation date. A
            // previous-day record that did not meet the above conditions is not
            // part of the current day's sequence and must not remain the active
            // context.
            TrySelectEcpDate(kartaPracyT, ecpT, today);
            ecpDate = today;
            return false;
        }

        /// <summary>
        /// Locates the KARTA PRACY row for the date's year and month by the composite key
        /// "ROK;MIESIAC". Only when it exists are the month and day loaded and the ECP cursor moved
        /// to the last record; otherwise false is returned with nothing else changed.
        /// </summary>
        private static bool TrySelectEcpDate(int kartaPracyT, int ecpT, DateTime ecpDate)
        {
            if (R2PAPI10session.TableLocate(kartaPracyT, "ROK;MIESIAC", new int[] { ecpDate.Year, ecpDate.Month }, false) == 0)
            {
                return false;
            }

            R2PAPI10session.GetKartaPracy(ecpDate.Year, ecpDate.Month, 0);
            R2PAPI10session.GetECP(ecpDate.Day);
            R2PAPI10session.TableLast(ecpT);
            return true;
        }

        /// <summary>
        /// Reads the loaded day's record count, the first record's entry time, and the last
        /// record's register and whether it has an exit. With no records, lastRegister is 0,
        /// lastRecordHasExit is false and firstEntry is null.
        /// </summary>
        private static void GetEcpRecordState(int ecpT, DateTime ecpDate, out int recordCount, out int lastRegister, out bool lastRecordHasExit, out DateTime? firstEntry)
        {
            recordCount = R2PAPI10session.TableRecordCount(ecpT);
            firstEntry = null;
            if (recordCount > 0)
            {
                R2PAPI10session.TableFirst(ecpT);
                DateTime firstRecordEntry = R2PAPI10session.GetTableFieldAsDate(ecpT, "GFWE");
                // An OLE Automation value of 0 marks an empty date. A year of 1900 or earlier is
                // taken as a time-only value, so 07:30 on that epoch day becomes 07:30 on ecpDate.
                if (firstRecordEntry.ToOADate() != 0)
                {
                    firstEntry = firstRecordEntry.Year <= 1900
                        ? ecpDate.Date + firstRecordEntry.TimeOfDay
                        : firstRecordEntry;
                }
                // The cursor is moved back to the last record, where the register and the exit
                // time below are read and where the callers later edit.
                R2PAPI10session.TableLast(ecpT);
            }

            lastRegister = recordCount > 0 ? R2PAPI10session.GetTableFieldAsInteger(ecpT, "REJESTR") : 0;
            lastRecordHasExit = recordCount > 0 && R2PAPI10session.GetTableFieldAsDate(ecpT, "GFWY").ToOADate() != 0;
        }

        /// <summary>
        /// Reads the first row of HARMONOGRAM CZASU PRACY, with entry time GWE, exit time GWY and
        /// NAZWA, and builds an RcpSchedule for ecpDate. It returns null when the table cannot be
        /// opened or is empty, and the handle it opens is always closed before returning.
        /// </summary>
        private static RcpSchedule? ReadSelectedEcpSchedule(DateTime ecpDate)
        {
            int harmonogramT = R2PAPI10session.OpenTable("HARMONOGRAM CZASU PRACY", false);
            if (harmonogramT == 0)
            {
                return null;
            }

            try
            {
                if (R2PAPI10session.TableRecordCount(harmonogramT) == 0)
                {
                    return null;
                }

                R2PAPI10session.TableFirst(harmonogramT);
                DateTime start = R2PAPI10session.GetTableFieldAsDate(harmonogramT, "GWE");
                DateTime end = R2PAPI10session.GetTableFieldAsDate(harmonogramT, "GWY");
                string nazwaHarmonogramu = new string(' ', 256);
                R2PAPI10session.GetTableFieldAsString(harmonogramT, "NAZWA", nazwaHarmonogramu);
                string name = R2PAPI10session.FormatString(nazwaHarmonogramu);
                return RcpRegistrationFlow.CreateSchedule(ecpDate, start, end, name);
            }
            finally
            {
                R2PAPI10session.TableClose(harmonogramT);
            }
        }

        /// <summary>
        /// A 32768-character blank buffer receives the table's SQL, and FormatString produces the
        /// returned text.
        /// </summary>
        private static string GetTableSql(int tableHandle)
        {
            string tableSql = new string(' ', 32768);
            R2PAPI10session.GetTableSQL(tableHandle, tableSql);
            return R2PAPI10session.FormatString(tableSql);
        }

        /// <summary>
        /// Same SQL read as GetTableSql, parsed straight into column names; used for the users and
        /// rights tables during login.
        /// </summary>
        private static List<string> GetTableFields(int tableHandle)
        {
            string tableSql = new string(' ', 32768);
            R2PAPI10session.GetTableSQL(tableHandle, tableSql);
            return ParseSelectFields(R2PAPI10session.FormatString(tableSql));
        }

        /// <summary>
        /// Takes an already open handle on the users table. It finds the login column, locates the
        /// user, reads X_I and X_IRights, and loads the PRAWA DOSTĘPU rows whose X_I_WZOR equals
        /// X_IRights. Those values and rows are written to files in the session directory and
        /// cached, which is what HasTablePermission and AppendRightsFilter later read.
        /// </summary>
        protected bool TryStoreLoggedUserDataInSession(int tableHandle, string username, string shortToken, out string error)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                error = "Nie określono nazwy użytkownika";
                return false;
            }

            if (string.IsNullOrWhiteSpace(shortToken))
            {
                error = "Nie określono identyfikatora sesji";
                return false;
            }

            List<string> usersFields = GetTableFields(tableHandle);
            string[] loginFieldCandidates = { "Nazwa", "Login", "Użytkownik", "UserName", "Nazwa użytkownika", "Kod" };
            // The search runs over the table's own column order, so when several candidate names
            // exist the first one in the table wins, not the first in the candidate array.
            string loginField = usersFields.FirstOrDefault(field =>
                loginFieldCandidates.Contains(field, StringComparer.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(loginField))
            {
                error = "Nie znaleziono pola loginu w tabeli Użytkownicy";
                return false;
            }

            if (R2PAPI10session.TableLocate(tableHandle, loginField, username, false) == 0)
            {
                error = R2PAPI10session.ShowLastError();
                return false;
            }

            int xI = R2PAPI10session.GetTableFieldAsInteger(tableHandle, "X_I");
            int xIRights = R2PAPI10session.GetTableFieldAsInteger(tableHandle, "X_IRights");

            // The session directory is created before the rights table is opened, so it exists
            // even when that open fails.
            string sessionDir = EnsureSessionDirectory(shortToken);
            // X_IRights is an integer, so interpolating it into the filter needs no quoting.
            int rightsT = R2PAPI10session.OpenTableEx("PRAWA DOSTĘPU", false, $"X_I_WZOR = {xIRights}");
            if (rightsT == 0)
            {
                error = R2PAPI10session.ShowLastError();
                return false;
            }

            try
            {
                List<string> rightsFields = GetTableFields(rightsT);
                List<Dictionary<string, string>> rightsRows = ReadAllTableRows(rightsT, rightsFields);

                System.IO.File.WriteAllText(Path.Combine(sessionDir, "X_I.txt"), xI.ToString());
                System.IO.File.WriteAllText(Path.Combine(sessionDir, "X_IRights.txt"), xIRights.ToString());
                System.IO.File.WriteAllText(Path.Combine(sessionDir, "RightsMatrix.json"), Newtonsoft.Json.JsonConvert.SerializeObject(rightsRows));
                // The cache is updated after the files are written, so later calls to
                // ReadRightsMatrix for this session use these rows without reading the file.
                RightsMatrixCache[shortToken] = rightsRows;
            }
            finally
            {
                R2PAPI10session.TableClose(rightsT);
            }

            // The null-forgiving null satisfies the non-nullable out parameter on success.
            error = null!;
            return true;
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing when the folder already exists, so this runs even
        /// on read paths and returns the same path each time.
        /// </summary>
        private static string EnsureSessionDirectory(string shortToken)
        {
            string sessionDir = Path.Combine(R2Options.SessionRootPath, shortToken);
            Directory.CreateDirectory(sessionDir);
            return sessionDir;
        }

        /// <summary>
        /// Example: request "A = 1" with rights filter "B = 2" gives "(A = 1) AND (B = 2)". When
        /// there is no rights row, no FILTR column or a blank one, the trimmed request filter is
        /// returned, or an empty string for null; a blank request filter returns the rights filter
        /// alone.
        /// </summary>
        private static string AppendRightsFilter(string shortToken, string tableName, string requestFilter)
        {
            string baseFilter = requestFilter?.Trim() ?? "";
            Dictionary<string, string>? rightsEntry = GetRightsEntry(shortToken, tableName);
            if (rightsEntry == null || !rightsEntry.TryGetValue("FILTR", out string? rightsFilter))
            {
                return baseFilter;
            }

            rightsFilter = rightsFilter?.Trim();
            if (string.IsNullOrWhiteSpace(rightsFilter))
            {
                return baseFilter;
            }

            if (string.IsNullOrWhiteSpace(baseFilter))
            {
                return rightsFilter;
            }

            return $"({baseFilter}) AND ({rightsFilter})";
        }

        private static bool IsSelfContainedFilter(string? filter)
        {
            if (string.IsNullOrEmpty(filter))
            {
                return true;
            }

            int depth = 0;
            char closingQuote = '\0';
            for (int i = 0; i < filter.Length; i++)
            {
                char current = filter[i];
                if (closingQuote != '\0')
                {
                    if (current == closingQuote)
                    {
                        closingQuote = '\0';
                    }
                    continue;
                }

                switch (current)
                {
                    case '\'':
                    case '"':
                        closingQuote = current;
                        break;
                    case '[':
                        closingQuote = ']';
                        break;
                    case '(':
                        depth++;
                        break;
                    case ')':
                        if (--depth < 0)
                        {
                            return false;
                        }
                        break;
                    case ';':
                        return false;
                    case '-':
                    case '/':
                        if (i + 1 < filter.Length && filter[i + 1] == (current == '-' ? '-' : '*'))
                        {
                            return false;
                        }
                        break;
                }
            }

            return depth == 0 && closingQuote == '\0';
        }

        /// <summary>
        /// The cache is checked first; otherwise RightsMatrix.json is read from the session
        /// directory, deserialised and cached. A missing file returns an empty list that is not
        /// cached, so the disk is checked again on the next call.
        /// </summary>
        private static List<Dictionary<string, string>> ReadRightsMatrix(string shortToken)
        {
            if (RightsMatrixCache.TryGetValue(shortToken, out List<Dictionary<string, string>>? cachedRows))
            {
                return cachedRows;
            }

            string matrixPath = Path.Combine(EnsureSessionDirectory(shortToken), "RightsMatrix.json");
            if (!System.IO.File.Exists(matrixPath))
            {
                return new List<Dictionary<string, string>>();
            }

            string json = System.IO.File.ReadAllText(matrixPath);
            List<Dictionary<string, string>> rows = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(json) ?? new List<Dictionary<string, string>>();
            RightsMatrixCache[shortToken] = rows;
            return rows;
        }

        /// <summary>
        /// Returns the first row whose TABLENAME, trimmed, equals tableName ignoring case; rows
        /// without a TABLENAME key are skipped, and with no match the result is null.
        /// </summary>
        private static Dictionary<string, string>? GetRightsEntry(string shortToken, string tableName)
        {
            List<Dictionary<string, string>> rows = ReadRightsMatrix(shortToken);
            return rows.FirstOrDefault(row =>
                row.TryGetValue("TABLENAME", out string? tableNameValue) &&
                string.Equals(tableNameValue?.Trim(), tableName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A rights row that lacks the requested column denies access. Otherwise the trimmed value
        /// must be "1" or "True" in any case, so "true " passes while "0", "T" or an empty value do
        /// not.
        /// </summary>
        private static bool HasTablePermission(string? shortToken, string tableName, string permissionField)
        {
            Dictionary<string, string>? rightsEntry = GetRightsEntry(shortToken!, tableName);
            if (rightsEntry == null)
            {
                // For compatibility tables without an X_I_WZOR-specific rights row,
                // default to permissive behavior and let R2API fail later if needed.
                return true;
            }

            if (!rightsEntry.TryGetValue(permissionField, out string? permissionValue))
            {
                return false;
            }

            permissionValue = permissionValue?.Trim();
            return string.Equals(permissionValue, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(permissionValue, "True", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With no fields it returns at once without moving the cursor; otherwise it reads every
        /// row from the first to EOF through 512-character buffers.
        /// </summary>
        private static List<Dictionary<string, string>> ReadAllTableRows(int tableHandle, List<string> fields)
        {
            List<Dictionary<string, string>> records = new List<Dictionary<string, string>>();
            if (fields.Count == 0)
            {
                return records;
            }

            R2PAPI10session.TableFirst(tableHandle);
            while (R2PAPI10session.TableEOF(tableHandle) == 0)
            {
                Dictionary<string, string> record = new Dictionary<string, string>();
                foreach (string field in fields)
                {
                    string fieldValue = new string(' ', 512);
                    R2PAPI10session.GetTableFieldAsString(tableHandle, field, fieldValue);
                    record[field] = R2PAPI10session.FormatString(fieldValue);
                }

                records.Add(record);
                R2PAPI10session.TableNext(tableHandle);
            }

            return records;
        }

        /// <summary>
        /// Example: "SELECT [A], [B] AS [C], COUNT(x) FROM T" gives ["A", "C"]. COUNT(x) has no
        /// bracketed alias, so it yields an empty name and is skipped, and later names equal to
        /// earlier ones ignoring case are dropped.
        /// </summary>
        private static List<string> ParseSelectFields(string sql)
        {
            List<string> fields = new List<string>();
            if (string.IsNullOrWhiteSpace(sql))
            {
                return fields;
            }

            string selectClause = GetTopLevelSelectClause(sql);
            List<string> expressions = SplitTopLevelExpressions(selectClause);
            foreach (string expression in expressions)
            {
                string fieldName = GetFieldNameFromExpression(expression);
                if (!string.IsNullOrWhiteSpace(fieldName) && !fields.Contains(fieldName, StringComparer.OrdinalIgnoreCase))
                {
                    fields.Add(fieldName);
                }
            }

            return fields;
        }

        /// <summary>
        /// Unlike GetRequestedPracownicyFields there is no fallback after filtering, so a list of
        /// only blank names gives an empty result, which SearchTableCore rejects.
        /// </summary>
        private static List<string> GetRequestedTableFields(List<string> requestedFields, List<string> availableFields)
        {
            if (requestedFields == null || requestedFields.Count == 0)
            {
                return availableFields;
            }

            return requestedFields
                .Where(field => !string.IsNullOrWhiteSpace(field))
                .Select(field => field.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static int GetTableSearchLimit(int? requestedLimit)
        {
            return requestedLimit is null or <= 0 ? 100 : requestedLimit.Value;
        }

        /// <summary>
        /// Returns the text between the first "SELECT " and the first " FROM" found at parenthesis
        /// depth 0, or an empty string when either is missing. The 7 is the length of "SELECT ",
        /// and the loop stops 4 characters early so the 5-character compare stays inside the
        /// string. For "SELECT [A], (SELECT MAX(x) FROM U) AS [M] FROM T" the inner FROM sits at
        /// depth 1, so the clause is "[A], (SELECT MAX(x) FROM U) AS [M]".
        /// </summary>
        private static string GetTopLevelSelectClause(string sql)
        {
            int selectIndex = sql.IndexOf("SELECT ", StringComparison.OrdinalIgnoreCase);
            if (selectIndex < 0)
            {
                return "";
            }

            int parenthesesDepth = 0;
            for (int i = selectIndex + 7; i < sql.Length - 4; i++)
            {
                char current = sql[i];
                if (current == '(')
                {
                    parenthesesDepth++;
                }
                else if (current == ')')
                {
                    parenthesesDepth--;
                }
                else if (parenthesesDepth == 0 && string.Compare(sql, i, " FROM", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return sql.Substring(selectIndex + 7, i - (selectIndex + 7));
                }
            }

            return "";
        }

        /// <summary>
        /// Splits on commas at depth 0 and trims each piece, so "[A], F(x, y) AS [B]" gives ["[A]",
        /// "F(x, y) AS [B]"]. A trailing comma adds no final piece because startIndex then equals
        /// the length.
        /// </summary>
        private static List<string> SplitTopLevelExpressions(string selectClause)
        {
            List<string> expressions = new List<string>();
            if (string.IsNullOrWhiteSpace(selectClause))
            {
                return expressions;
            }

            int parenthesesDepth = 0;
            int startIndex = 0;
            for (int i = 0; i < selectClause.Length; i++)
            {
                char current = selectClause[i];
                if (current == '(')
                {
                    parenthesesDepth++;
                }
                else if (current == ')')
                {
                    parenthesesDepth--;
                }
                else if (current == ',' && parenthesesDepth == 0)
                {
                    expressions.Add(selectClause.Substring(startIndex, i - startIndex).Trim());
                    startIndex = i + 1;
                }
            }

            if (startIndex < selectClause.Length)
            {
                expressions.Add(selectClause.Substring(startIndex).Trim());
            }

            return expressions;
        }

        /// <summary>
        /// A name is found only as a bracketed alias at the end ("x AS [Y]" gives "Y") or as an
        /// expression that is entirely one bracketed name ("[A]" gives "A"). Anything else, such as
        /// "T.[A]" or an unbracketed A, yields an empty string.
        /// </summary>
        private static string GetFieldNameFromExpression(string expression)
        {
            Match aliasMatch = Regex.Match(expression, @"AS\s+\[(?<alias>[^\]]+)\]\s*$", RegexOptions.IgnoreCase);
            if (aliasMatch.Success)
            {
                return aliasMatch.Groups["alias"].Value;
            }

            Match fieldMatch = Regex.Match(expression, @"^\[(?<field>[^\]]+)\]$", RegexOptions.IgnoreCase);
            if (fieldMatch.Success)
            {
                return fieldMatch.Groups["field"].Value;
            }

            return "";
        }
    }
}
