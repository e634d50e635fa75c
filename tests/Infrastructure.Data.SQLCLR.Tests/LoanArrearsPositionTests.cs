/*
 * Checks LoanArrearsPosition for one loan account as at 30 June 2026. The account is seeded with a
 * 120,000 loan, a five-row risk schedule, and monthly entries on the product's second chart:
 * charges from February to July and two payments. Each test then varies the repayments posted.
 * Position reads the function's rows through Program.Rows inside the test's using block, and
 * AssertColumns compares only the columns a test names. The cases cover a loan behind schedule,
 * one ahead of it, one short by a small amount, one without a disbursed loan case, and one whose
 * term is missing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using Xunit;
using static ContextDatabase;

[Collection("Context database")]
public class LoanArrearsPositionTests
{
    private static readonly Guid Account = new Guid("dddddddd-0000-0000-0000-000000000001");

    // 120,000 disbursed 2026-01-15 at 12% over 12 months, reducing balance: 10,000 principal due on the 15th from February.
    private const string Loan = @"
INSERT INTO vfin_LoanProducts VALUES ('aaaaaaaa-0000-0000-0000-000000000001', 'Business Loan', 'cccccccc-0000-0000-0000-000000000001', 'cccccccc-0000-0000-0000-000000000002');
INSERT INTO vfin_LoanCases VALUES ('bbbbbbbb-0000-0000-0000-000000000001', 1001, 120000, 0, '2026-01-15 00:00:00.000', 1, 12, 512, 12, 0, 12, 0, 0);
INSERT INTO vfin_CustomerAccounts VALUES ('dddddddd-0000-0000-0000-000000000001', 'eeeeeeee-0000-0000-0000-000000000001', 'aaaaaaaa-0000-0000-0000-000000000001', 2, 'bbbbbbbb-0000-0000-0000-000000000001');
INSERT INTO vfin_RiskClassificationModes VALUES ('ffffffff-0000-0000-0000-000000000001', 'Standard', 100, 1);
INSERT INTO vfin_RiskClassificationSchedules VALUES
  ('ffffffff-0000-0000-0000-000000000001', 0, 0, 0, 1), ('ffffffff-0000-0000-0000-000000000001', 1, 30, 1, 5),
  ('ffffffff-0000-0000-0000-000000000001', 31, 90, 2, 25), ('ffffffff-0000-0000-0000-000000000001', 91, 180, 3, 50),
  ('ffffffff-0000-0000-0000-000000000001', 181, 99999, 4, 100);
INSERT INTO vfin_JournalEntries (CustomerAccountId, ChartOfAccountId, Amount, ValueDate, CreatedDate) VALUES
  ('dddddddd-0000-0000-0000-000000000001', 'cccccccc-0000-0000-0000-000000000001', -120000, '2026-01-15 10:00:00.000', '2026-01-15 10:00:00.000'),
  ('dddddddd-0000-0000-0000-000000000001', 'cccccccc-0000-0000-0000-000000000002', -1200, '2026-02-15 10:00:00.000', '2026-02-15 10:00:00.000'),
  ('dddddddd-0000-0000-0000-000000000001', 'cccccccc-0000-0000-0000-000000000002', -1100, '2026-03-15 10:00:00.000', '2026-03-15 10:00:00.000'),
  ('dddddddd-0000-0000-0000-000000000001', 'cccccccc-0000-0000-0000-000000000002', -1000, '2026-04-15 10:00:00.000', '2026-04-15 10:00:00.000'),
  ('dddddddd-0000-0000-0000-000000000001', 'cccccccc-0000-0000-0000-000000000002', -900, '2026-05-15 10:00:00.000', '2026-05-15 10:00:00.000'),
  ('dddddddd-0000-0000-0000-000000000001', 'cccccccc-0000-0000-0000-000000000002', -800, '2026-06-15 10:00:00.000', '2026-06-15 10:00:00.000'),
  ('dddddddd-0000-0000-0000-000000000001', 'cccccccc-0000-0000-0000-000000000002', -700, '2026-07-15 10:00:00.000', '2026-07-15 10:00:00.000'),
  ('dddddddd-0000-0000-0000-000000000001', 'cccccccc-0000-0000-0000-000000000002', 1200, '2026-02-15 10:00:00.000', '2026-02-15 10:00:00.000'),
  ('dddddddd-0000-0000-0000-000000000001', 'cccccccc-0000-0000-0000-000000000002', 1100, '2026-03-15 10:00:00.000', '2026-03-15 10:00:00.000');";

    /// <summary>
    /// A repayment is a positive entry on the chart that the −120,000 disbursement was posted to,
    /// so each one brings the balance toward zero.
    /// </summary>
    private static string Repayment(decimal amount, string date) =>
        $"INSERT INTO vfin_JournalEntries (CustomerAccountId, ChartOfAccountId, Amount, ValueDate, CreatedDate) VALUES ('{Account}', 'cccccccc-0000-0000-0000-000000000001', {amount}, '{date} 10:00:00.000', '{date} 10:00:00.000');";

    private static List<Dictionary<string, object>> Position(Guid account)
    {
        var juneEnd = new DateTime(2026, 6, 30);
        return Program.Rows("LoanArrearsPosition", UserDefinedFunctions.LoanArrearsPosition(account, juneEnd, juneEnd, 1, 0));
    }

    private static void AssertColumns(Dictionary<string, object> row, Dictionary<string, object> expected)
    {
        foreach (var column in expected)
            Assert.Equal((column.Key, column.Value), (column.Key, Value(row[column.Key])));
    }

    [Fact]
    public void ALoanBehindItsScheduleIsClassifiedByItsDaysPastDue()
    {
        using (var database = new ContextDatabase())
        {
            database.Execute(Loan + Repayment(10000, "2026-02-15") + Repayment(10000, "2026-03-15"));

            var row = Assert.Single(Position(Account));

            // Five 10,000 instalments fall due from 15 Feb to 15 Jun, so 120,000 − 50,000 gives
            // the expected −70,000; 20,000 paid leaves −100,000, a default of 30,000. The 107 days
            // fall in the seeded 91–180 row, which holds class 3 and 50, and 50% of the 100,000
            // balance is 50,000. Second-chart charges up to June total 1,200 + 1,100 + 1,000 + 900
            // + 800 = 5,000, less 2,300 paid, which gives 2,700. The last due date is 12 months
            // after 15 Jan 2026, at the end of that day.
            AssertColumns(row, new Dictionary<string, object>
            {
                ["LoanAmount"] = -120000m, ["LoanBalance"] = -100000m, ["LoanBalanceExpected"] = -70000m,
                ["LoanDefaultAmount"] = 30000m, ["LoanPrepaidAmount"] = 0m, ["LoanDefaultTimeline"] = 107,
                ["LoanClassification"] = 3, ["LoanClassificationDescription"] = "Doubtful",
                ["LoanLossProvisionPercentage"] = 50.0, ["LoanLossProvisionAmount"] = 50000.0,
                ["LoanInterestDefaultAmount"] = 2700m, ["LoanClassificationMode"] = "Standard",
                ["LoanLastPaymentDueDate"] = new DateTime(2027, 1, 15, 23, 59, 59),
            });
        }
    }

    [Fact]
    public void ALoanAheadOfItsScheduleIsPrepaidAndPerforming()
    {
        using (var database = new ContextDatabase())
        {
            database.Execute(Loan + Repayment(60000, "2026-02-15"));

            // 60,000 paid against 50,000 due leaves −60,000, which is 10,000 ahead of the expected
            // −70,000, so nothing is in default and the loan sits in the 0-day row.
            AssertColumns(Assert.Single(Position(Account)), new Dictionary<string, object>
            {
                ["LoanBalanceExpected"] = -70000m, ["LoanDefaultAmount"] = 0m, ["LoanPrepaidAmount"] = 10000m,
                ["LoanDefaultTimeline"] = 0, ["LoanClassification"] = 0, ["LoanClassificationDescription"] = "Performing",
                ["LoanInterestDefaultAmount"] = 0m,
            });
        }
    }

    [Fact]
    public void ADefaultAtOrUnderTheNegligibleBalanceIsNotPastDue()
    {
        using (var database = new ContextDatabase())
        {
            database.Execute(Loan + Repayment(49900, "2026-02-15"));

            // 49,900 paid leaves −70,100, a default of 100 that is still asserted as 0 days and
            // Performing; this pins where the negligible-balance boundary lies.
            AssertColumns(Assert.Single(Position(Account)), new Dictionary<string, object>
            {
                ["LoanDefaultAmount"] = 100m, ["LoanDefaultTimeline"] = 0, ["LoanClassificationDescription"] = "Performing",
            });
        }
    }

    [Fact]
    public void AnAccountWithoutADisbursedLoanCaseGivesNoRow()
    {
        using (var database = new ContextDatabase())
        {
            // The seeded account keeps its loan case but loses the disbursed date, and the second
            // account has no loan case at all; both are asserted to give no row.
            database.Execute(Loan + @"
UPDATE vfin_LoanCases SET DisbursedDate = NULL;
INSERT INTO vfin_CustomerAccounts VALUES ('dddddddd-0000-0000-0000-000000000002', 'eeeeeeee-0000-0000-0000-000000000001', 'aaaaaaaa-0000-0000-0000-000000000001', 2, NULL);");

            Assert.Empty(Position(Account));
            Assert.Empty(Position(new Guid("dddddddd-0000-0000-0000-000000000002")));
        }
    }

    [Fact]
    public void ALoanThatCannotBeWorkedOutFailsTheQueryInsteadOfDroppingItsRow()
    {
        using (var database = new ContextDatabase())
        {
            // With no term, reading the rows is asserted to throw SqlNullValueException, so the
            // loan fails the query rather than dropping out of the results.
            database.Execute(Loan + "UPDATE vfin_LoanCases SET LoanRegistration_TermInMonths = NULL;");

            Assert.Throws<SqlNullValueException>(() => Position(Account));
        }
    }
}
