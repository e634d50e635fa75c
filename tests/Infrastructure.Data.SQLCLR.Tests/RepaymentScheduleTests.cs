/*
 * Runs the RepaymentSchedule table function through Program.Rows for 12 monthly periods starting
 * 15 January 2026, then checks the rows by column name. Each test changes one input of the shared
 * Schedule helper and unwraps the SQL types to compare cents and dates.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using Xunit;

public class RepaymentScheduleTests
{
    /// <summary>
    /// All tests build their schedule here, so only the argument being tested differs. The negative
    /// default PV shows up as a StartingBalance of 120000.
    /// </summary>
    private static List<Dictionary<string, object>> Schedule(int mode, double PV = -120000, int gracePeriod = 0, int roundingType = 0, bool rebaseDueDate = false) =>
        Program.Rows("RepaymentSchedule", UserDefinedFunctions.RepaymentSchedule(12, 12, gracePeriod, mode, 12, PV, roundingType, new DateTime(2026, 1, 15), rebaseDueDate));

    /// <summary>
    /// Rounds to cents so the expected values match whatever decimal scale the function returns.
    /// </summary>
    private static decimal Money(object value) => Math.Round(((SqlDecimal)value).Value, 2);

    private static DateTime Date(object value) => ((SqlDateTime)value).Value;

    private static void AssertRow(Dictionary<string, object> row, decimal payment, decimal interest, decimal principal, decimal endingBalance)
    {
        Assert.Equal(payment, Money(row["Payment"]));
        Assert.Equal(interest, Money(row["InterestPayment"]));
        Assert.Equal(principal, Money(row["PrincipalPayment"]));
        Assert.Equal(endingBalance, Money(row["EndingBalance"]));
    }

    [Theory]
    [InlineData(512, 11200, 1200, 10000, 110000, 10100, 100, 10000, 0)]
    [InlineData(513, 11200, 1200, 10000, 110000, 11200, 1200, 10000, 0)]
    [InlineData(514, 10661.85, 661.86, 10000, 110000, 10661.85, 661.86, 10000, 0.02)]
    [InlineData(515, 10661.85, 1200, 9461.85, 110538.15, 10661.85, 105.56, 10556.29, 0)]
    [InlineData(516, 11200, 1200, 10000, 110000, 10100, 100, 10000, 0)]
    public void EachInterestCalculationModeSchedulesTheLoanMonthly(int mode,
        decimal firstPayment, decimal firstInterest, decimal firstPrincipal, decimal firstEndingBalance,
        decimal lastPayment, decimal lastInterest, decimal lastPrincipal, decimal lastEndingBalance)
    {
        var rows = Schedule(mode);

        Assert.Equal(12, rows.Count);
        for (var i = 0; i < rows.Count; i++)
        {
            Assert.Equal(i + 1, ((SqlInt32)rows[i]["Period"]).Value);
            // Period i+1 is due i+1 months after the 15 January start, at 23:59:59 on that day.
            Assert.Equal(new DateTime(2026, 2, 15, 23, 59, 59).AddMonths(i), Date(rows[i]["DueDate"]));
        }
        Assert.Equal(120000m, Money(rows[0]["StartingBalance"]));
        AssertRow(rows[0], firstPayment, firstInterest, firstPrincipal, firstEndingBalance);
        AssertRow(rows[11], lastPayment, lastInterest, lastPrincipal, lastEndingBalance);
    }

    [Fact]
    public void AGracePeriodShiftsTheDueDates()
    {
        var rows = Schedule(512, gracePeriod: 10);

        // A grace period of 10 moves each due date ten days later, from the 15th to the 25th.
        Assert.Equal(new DateTime(2026, 2, 25, 23, 59, 59), Date(rows[0]["DueDate"]));
        Assert.Equal(new DateTime(2027, 1, 25, 23, 59, 59), Date(rows[11]["DueDate"]));
    }

    [Fact]
    public void RebasingMonthlyPaymentsPutsThemOnMonthEnds()
    {
        var rows = Schedule(512, rebaseDueDate: true);

        // 2026 is not a leap year, so February ends on the 28th.
        Assert.Equal(new DateTime(2026, 1, 31, 23, 59, 59), Date(rows[0]["DueDate"]));
        Assert.Equal(new DateTime(2026, 2, 28, 23, 59, 59), Date(rows[1]["DueDate"]));
        Assert.Equal(new DateTime(2026, 12, 31, 23, 59, 59), Date(rows[11]["DueDate"]));
    }

    [Theory]
    [InlineData(0, 0.03)]
    [InlineData(1, 0.04)]
    [InlineData(2, 0.03)]
    public void TheRoundingTypeRoundsEachFigureToTwoPlaces(int roundingType, decimal interest)
    {
        // 3.48 over 12 months: a principal of 0.29 a month stays 0.29 when rounded down; 1% interest is 0.0348.
        var row = Schedule(512, PV: -3.48, roundingType: roundingType)[0];

        // These values are read without Money so that the function's own rounding to two places is
        // what gets checked.
        Assert.Equal(0.29m, ((SqlDecimal)row["PrincipalPayment"]).Value);
        Assert.Equal(interest, ((SqlDecimal)row["InterestPayment"]).Value);
    }

    [Fact]
    public void AnUnknownModeGivesNoRows()
    {
        // Mode 599 is outside the tested modes 512 to 516 and yields no rows rather than an
        // exception.
        Assert.Empty(Schedule(599));
    }
}
