/*
 * Pins the financial functions of UserDefinedFunctions to figures worked by hand, each compared to
 * the decimal places given. The first argument of the time-value functions is a mode. Under 515
 * the asserted figures are standard annuity results, 512, 513 and 516 give the flat results shown,
 * and 599 gives 0.
 */
using Xunit;

public class FinancialFunctionTests
{
    private const int Monthly = 12;

    // 12% a year paid monthly is 1% a period over 12 periods.
    [Theory]
    [InlineData(0, 12682.50)]
    [InlineData(1, 12809.33)]
    public void FVGrowsTheSavedPayments(int due, double expected)
    {
        // Saving 1,000 a month at 1% gives 1,000 × (1.01^12 − 1) / 0.01 = 12,682.50; paid at the
        // start of each period, each payment earns one more month, × 1.01 = 12,809.33.
        Assert.Equal(expected, UserDefinedFunctions.FV(515, 12, Monthly, 12, -1000, 0, due).Value, 2);
    }

    [Theory]
    [InlineData(512, 120000)]
    [InlineData(513, 120000)]
    [InlineData(515, -126056.87)]
    [InlineData(599, 0)]
    public void PVFollowsTheInterestCalculationMode(int mode, double expected)
    {
        Assert.Equal(expected, UserDefinedFunctions.PV(mode, 12, Monthly, 12, 11200).Value, 2);
    }

    [Theory]
    [InlineData(512, 0, 11200)]
    [InlineData(513, 0, 11200)]
    [InlineData(515, 0, -10661.85)]
    [InlineData(515, 1, -10556.29)]
    [InlineData(516, 0, 11200)]
    [InlineData(599, 0, 0)]
    public void PmtFollowsTheInterestCalculationMode(int mode, int due, double expected)
    {
        // Under 515, 120,000 × 0.01 / (1 − 1.01^−12) = 10,661.85, and ÷ 1.01 = 10,556.29 when due
        // at the start; the flat 11,200 is 10,000 principal plus 1% of the full 120,000.
        Assert.Equal(expected, UserDefinedFunctions.Pmt(mode, 12, Monthly, 12, 120000, 0, due).Value, 2);
    }

    [Fact]
    public void PPmtAndIPmtSplitAPeriodsPayment()
    {
        // Period 1 interest is 1% of 120,000 = 1,200, so principal is 10,661.85 − 1,200 =
        // 9,461.85.
        Assert.Equal(-9461.85, UserDefinedFunctions.PPmt(515, 12, Monthly, 12, 1, 120000).Value, 2);
        Assert.Equal(-1200, UserDefinedFunctions.IPmt(515, 12, Monthly, 12, 1, 120000).Value, 2);
    }

    [Fact]
    public void NPerCountsThePeriodsToRepay()
    {
        // n = −ln(1 − 0.01 × 120,000 / 11,200) / ln 1.01 ≈ 11.3894.
        Assert.Equal(11.3894, UserDefinedFunctions.NPer(515, Monthly, 12, -11200, 120000).Value, 4);
    }

    [Fact]
    public void DepreciationFunctionsGiveTheYearsFigure()
    {
        Assert.Equal(1800, UserDefinedFunctions.SLN(10000, 1000, 5).Value, 2);
        Assert.Equal(3000, UserDefinedFunctions.SYD(10000, 1000, 5, 1).Value, 2);
        Assert.Equal(4000, UserDefinedFunctions.DDB(10000, 1000, 5, 1).Value, 2);
        Assert.Equal(3000, UserDefinedFunctions.VDB(10000, 1000, 5, 1, 1.5).Value, 2);
    }

    /// <summary>
    /// The unrounded rate 1 − (100,000 / 1,000,000)^(1/6) ≈ 0.3187, on 1,000,000 for 7 of 12
    /// months, gives 185,912.96.
    /// </summary>
    [Theory]
    [InlineData(1, 185912.96)]
    [InlineData(3, 176765.31)]
    [InlineData(6, 55898.10)]
    [InlineData(7, 15867.89)]
    public void DBDepreciatesTheDecliningBalanceFromAPartFirstYear(double period, double expected)
    {
        // 1,000,000 down to 100,000 over 6 years, 7 months of the first year: period 7 holds the last 5 months.
        Assert.Equal(expected, UserDefinedFunctions.DB(1000000, 100000, 6, period, 7).Value, 2);
    }

    [Fact]
    public void CreateNameBasedGuidGivesTheRfc4122Version5Guid()
    {
        Assert.Equal("c3f69a71-c9ac-50f8-9a07-a36bcba17515", UserDefinedFunctions.CreateNameBasedGuid("vfin_LoanCases").ToString());
        Assert.NotEqual(UserDefinedFunctions.CreateNameBasedGuid("vfin_LoanCases"), UserDefinedFunctions.CreateNameBasedGuid("vfin_LoanProducts"));
    }
}
