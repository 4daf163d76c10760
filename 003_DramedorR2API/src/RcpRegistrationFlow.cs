/*
 * Holds stateless rules for time-registration (RCP) requests. A requested registration type is
 * kept apart from the register code stored on a record. The rules decide whether an entry is a
 * return from a temporary exit, whether an open work record can be closed, and whether a
 * registration still belongs to the previous day's shift. They also supply display names and
 * messages for the temporary exits.
 */
namespace Dramedor.R2API;

internal static class RcpRegistrationFlow
{
    /// <summary>
    /// Registration types and register codes are separate number sets; for example, type
    /// PrivateExit (3) stores register PrivateRegister (4).
    /// </summary>
    public const int Entry = 0;
    public const int Exit = 1;
    public const int PrivateExit = 3;
    public const int BusinessExit = 4;
    public const int BreakExit = 7;
    public const int WorkRegister = 0;
    public const int BusinessRegister = 1;
    public const int PrivateRegister = 4;
    public const int BreakRegister = 7;

    private static readonly TimeSpan ScheduleEarlyTolerance = TimeSpan.FromHours(2);
    private static readonly TimeSpan ScheduleLateTolerance = TimeSpan.FromHours(4);
    private static readonly TimeSpan MaxUnscheduledShiftDuration = TimeSpan.FromHours(18);

    public static bool ShouldValidateParameters(bool bypassParams) => !bypassParams;

    public static bool IsSupportedRegistrationType(int registrationType)
        => registrationType is Entry or Exit or PrivateExit or BusinessExit or BreakExit;

    /// <summary>
    /// Powrót nie jest zwykłym wejściem. Używamy go wyłącznie po typie 0 i wyłącznie,
    /// gdy ostatni rejestr jest wyjściem. Dzięki temu przerwa po wejściu nie zostaje
    /// przetworzona jako powrót.
    /// </summary>
    public static bool IsReturn(int registrationType, int recordCount, int lastRegister, bool lastRecordHasExit)
        => registrationType == Entry &&
           recordCount > 0 &&
           lastRegister is BusinessRegister or PrivateRegister or BreakRegister &&
           !lastRecordHasExit;

    /// <summary>
    /// This is true only when the newest record is a work record that still has no exit time.
    /// </summary>
    public static bool CanCloseWorkRecord(int recordCount, int lastRegister, bool lastRecordHasExit)
        => recordCount > 0 && lastRegister == WorkRegister && lastRecordHasExit == false;

    public static bool HasOpenRecord(int recordCount, bool lastRecordHasExit)
        => recordCount > 0 && !lastRecordHasExit;

    public static RcpSchedule? CreateSchedule(DateTime ecpDate, DateTime rawStart, DateTime rawEnd, string? name)
    {
        // When both raw times equal OLE Automation date 0, there is no schedule.
        if (rawStart.ToOADate() == 0 && rawEnd.ToOADate() == 0)
        {
            return null;
        }

        // Only the time of day is taken from the raw values. An end at or before the start rolls
        // to the next day, so 22:00–06:00 on day D becomes D 22:00 to D+1 06:00, and equal times
        // give a 24-hour shift.
        var start = ecpDate.Date + rawStart.TimeOfDay;
        var end = ecpDate.Date + rawEnd.TimeOfDay;
        if (end <= start)
        {
            end = end.AddDays(1);
        }
        return new RcpSchedule(start, end, name);
    }

    public static bool CanContinuePreviousDay(RcpSchedule? schedule, DateTime? firstEntry, DateTime registrationTime)
    {
        // A registration earlier than the first entry, or with no first entry, never continues
        // that shift.
        if (firstEntry is null || registrationTime < firstEntry.Value)
        {
            return false;
        }

        if (schedule is not null)
        {
            // The shift window is widened by 2 hours before the start and 4 hours after the end,
            // so a 22:00–06:00 schedule accepts 20:00 to 10:00 the next day. Both times must fall
            // inside it.
            var start = schedule.Start - ScheduleEarlyTolerance;
            var end = schedule.End + ScheduleLateTolerance;
            return firstEntry.Value >= start &&
                   firstEntry.Value <= end &&
                   registrationTime >= start &&
                   registrationTime <= end;
        }

        // Without a schedule, continuation is allowed up to and including 18 hours after the first
        // entry.
        return registrationTime - firstEntry.Value <= MaxUnscheduledShiftDuration;
    }

    /// <summary>
    /// Entry and Exit have no temporary register and map to null.
    /// </summary>
    public static int? GetRegisterForTemporaryExit(int registrationType)
        => registrationType switch
        {
            PrivateExit => PrivateRegister,
            BusinessExit => BusinessRegister,
            BreakExit => BreakRegister,
            _ => null
        };

    public static string GetTemporaryExitName(int register)
        => register switch
        {
            PrivateRegister => "Wyjście prywatne",
            BusinessRegister => "Wyjście służbowe",
            BreakRegister => "Przerwa",
            _ => "Wyjście czasowe"
        };

    public static string GetReturnName(int register)
        => register switch
        {
            PrivateRegister => "Powrót prywatny",
            BusinessRegister => "Powrót służbowy",
            BreakRegister => "Powrót z przerwy",
            _ => "Powrót"
        };

    /// <summary>
    /// Only the break uses its own wording; other registers use their name plus the shared suffix.
    /// </summary>
    public static string GetTemporaryExitRegisteredMessage(int register)
        => register == BreakRegister ? "Przerwa została zarejestrowana" : GetTemporaryExitName(register) + " zostało zarejestrowane";
}

internal sealed record RcpSchedule(DateTime Start, DateTime End, string? Name);
