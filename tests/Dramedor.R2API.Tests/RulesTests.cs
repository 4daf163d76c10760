/*
 * Tests pure rule helpers with no shared state. TableParameters reads parameter names out of SQL,
 * and R2TableOpenPolicy decides from those names whether a table runs after opening and needs an
 * employee. RcpRegistrationFlow decides when an entry is a return from a temporary exit, which
 * register and messages belong to each exit, and whether a registration continues the previous
 * day's shift with or without a schedule.
 */
namespace Dramedor.R2API.Tests;

public class RulesTests
{
    [Fact]
    public void TableParametersComeFromSqlAndX_INeedsTheEmployeeContext()
    {
        // Only :X_I and :Od count: x::int is a cast, and :x_i repeats X_I ignoring case. So the
        // result is two names in order of first appearance, with the first spelling kept.
        var parameters = TableParameters.FromSql(
            "SELECT [A] FROM T WHERE X_I = :X_I AND D = CAST(:Od AS date) AND N = x::int AND Y = :x_i");

        Assert.Equal(["X_I", "Od"], parameters);
        Assert.True(R2TableOpenPolicy.ShouldRunAfterOpen(parameters));
        // X_I in any case needs the employee context; other names do not. An empty list does not
        // run after open.
        Assert.True(R2TableOpenPolicy.RequiresEmployeeContext(["x_i"]));
        Assert.False(R2TableOpenPolicy.RequiresEmployeeContext(["Od"]));
        Assert.False(R2TableOpenPolicy.ShouldRunAfterOpen([]));
    }

    /// <summary>
    /// The rows show the rules. An Entry after a private or break register is a return. A work
    /// register is not. A business register with an exit already recorded is not. An Exit is never
    /// a return, and zero records never give one.
    /// </summary>
    [Theory]
    [InlineData(RcpRegistrationFlow.Entry, 2, RcpRegistrationFlow.PrivateRegister, false, true)]
    [InlineData(RcpRegistrationFlow.Entry, 2, RcpRegistrationFlow.BreakRegister, false, true)]
    [InlineData(RcpRegistrationFlow.Entry, 2, RcpRegistrationFlow.WorkRegister, false, false)]
    [InlineData(RcpRegistrationFlow.Entry, 2, RcpRegistrationFlow.BusinessRegister, true, false)]
    [InlineData(RcpRegistrationFlow.Exit, 2, RcpRegistrationFlow.BusinessRegister, false, false)]
    [InlineData(RcpRegistrationFlow.Entry, 0, RcpRegistrationFlow.PrivateRegister, false, false)]
    public void ReturnIsAnEntryAfterAnOpenTemporaryExit(int type, int records, int lastRegister, bool hasExit, bool expected)
    {
        Assert.Equal(expected, RcpRegistrationFlow.IsReturn(type, records, lastRegister, hasExit));
    }

    [Fact]
    public void TemporaryExitsHaveTheirOwnRegisters()
    {
        Assert.Equal(RcpRegistrationFlow.PrivateRegister, RcpRegistrationFlow.GetRegisterForTemporaryExit(RcpRegistrationFlow.PrivateExit));
        Assert.Equal(RcpRegistrationFlow.BusinessRegister, RcpRegistrationFlow.GetRegisterForTemporaryExit(RcpRegistrationFlow.BusinessExit));
        Assert.Equal(RcpRegistrationFlow.BreakRegister, RcpRegistrationFlow.GetRegisterForTemporaryExit(RcpRegistrationFlow.BreakExit));
        Assert.Null(RcpRegistrationFlow.GetRegisterForTemporaryExit(RcpRegistrationFlow.Exit));
        // Type 2 is not a supported registration type.
        Assert.False(RcpRegistrationFlow.IsSupportedRegistrationType(2));
        // A work record can be closed from the work register but not from the break register.
        Assert.True(RcpRegistrationFlow.CanCloseWorkRecord(1, RcpRegistrationFlow.WorkRegister, false));
        Assert.False(RcpRegistrationFlow.CanCloseWorkRecord(1, RcpRegistrationFlow.BreakRegister, false));
        Assert.Equal("Przerwa została zarejestrowana", RcpRegistrationFlow.GetTemporaryExitRegisteredMessage(RcpRegistrationFlow.BreakRegister));
        Assert.Equal("Powrót prywatny", RcpRegistrationFlow.GetReturnName(RcpRegistrationFlow.PrivateRegister));
    }

    [Theory]
    [InlineData("2026-03-06 09:00", true)]
    [InlineData("2026-03-06 10:30", false)]
    [InlineData("2026-03-05 19:00", false)]
    public void NightShiftContinuesWithinItsScheduleTolerance(string registration, bool expected)
    {
        var day = new DateTime(2026, 3, 5);
        // OADate fractions of a day give times of day: 22/24 is 22:00 and 6/24 is 06:00. Because
        // the end is before the start, the end moves to the next day, giving 2026-03-06 06:00.
        var schedule = RcpRegistrationFlow.CreateSchedule(day, DateTime.FromOADate(22 / 24.0), DateTime.FromOADate(6 / 24.0), "Noc");

        Assert.Equal(new DateTime(2026, 3, 6, 6, 0, 0), schedule!.End);
        // With a first entry at 21:30, 09:00 next day (three hours past the end) still continues
        // the shift. 10:30 (four and a half hours past) does not, and 19:00 on the 5th, before the
        // first entry, does not either.
        Assert.Equal(expected, RcpRegistrationFlow.CanContinuePreviousDay(
            schedule, new DateTime(2026, 3, 5, 21, 30, 0), DateTime.Parse(registration)));
    }

    [Fact]
    public void WithoutScheduleAShiftContinuesForEighteenHours()
    {
        var firstEntry = new DateTime(2026, 3, 5, 8, 0, 0);

        // Zero start and end with no name produce no schedule.
        Assert.Null(RcpRegistrationFlow.CreateSchedule(firstEntry.Date, DateTime.FromOADate(0), DateTime.FromOADate(0), null));
        // Without a schedule a shift continues up to 18 hours after the first entry: 18 hours is
        // accepted, 19 is not. With no first entry it never continues.
        Assert.True(RcpRegistrationFlow.CanContinuePreviousDay(null, firstEntry, firstEntry.AddHours(18)));
        Assert.False(RcpRegistrationFlow.CanContinuePreviousDay(null, firstEntry, firstEntry.AddHours(19)));
        Assert.False(RcpRegistrationFlow.CanContinuePreviousDay(null, null, firstEntry));
    }
}
