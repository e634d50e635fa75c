/*
 * Checks MonthlyCustomerTransactionValues for one customer who holds a savings, a loan and an
 * investment account, asked for by product codes 1, 2 and 3. Entries are dated from the clock, so
 * the expected keys come from the same now. Rows are read through Program.Rows and keyed by year
 * and month. Each call is asserted to sum, month by month, only its product's entries under
 * transaction code 1, leaving out one entry eight months old.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;
using static ContextDatabase;

[Collection("Context database")]
public class MonthlyCustomerTransactionValuesTests
{
    private static readonly Guid Customer = new Guid("eeeeeeee-0000-0000-0000-000000000001");

    private static string Entry(string journal, string account, string chart, decimal amount, DateTime date)
    {
        var created = date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        // The amount is written with the invariant culture, so 250.5 keeps a dot as its decimal
        // separator whatever the machine's culture.
        return $"INSERT INTO vfin_JournalEntries VALUES ('{journal}', '{account}', '{chart}', {amount.ToString(CultureInfo.InvariantCulture)}, '{created}', '{created}');";
    }

    [Fact]
    public void AMonthsValuesOfOneTransactionCodeAreSummedWithinTheCap()
    {
        // Journal ...1 has transaction code 1, ...2 code 2; each product has its own chart of account.
        var now = DateTime.Now.AddMinutes(-1);
        // AddMonths always moves to another calendar month (31 March 2026 gives 28 February), so
        // the two keys never clash.
        var lastMonth = now.AddMonths(-1);
        using (var database = new ContextDatabase())
        {
            database.Execute(@"
INSERT INTO vfin_SavingsProducts VALUES ('a1000000-0000-0000-0000-000000000001', 'Ordinary Savings', 'c1000000-0000-0000-0000-000000000001');
INSERT INTO vfin_LoanProducts VALUES ('a2000000-0000-0000-0000-000000000001', 'Business Loan', 'c2000000-0000-0000-0000-000000000001', NULL);
INSERT INTO vfin_InvestmentProducts VALUES ('a3000000-0000-0000-0000-000000000001', 'Shares', 'c3000000-0000-0000-0000-000000000001');
INSERT INTO vfin_CustomerAccounts VALUES
  ('d1000000-0000-0000-0000-000000000001', 'eeeeeeee-0000-0000-0000-000000000001', 'a1000000-0000-0000-0000-000000000001', 1, NULL),
  ('d2000000-0000-0000-0000-000000000001', 'eeeeeeee-0000-0000-0000-000000000001', 'a2000000-0000-0000-0000-000000000001', 2, NULL),
  ('d3000000-0000-0000-0000-000000000001', 'eeeeeeee-0000-0000-0000-000000000001', 'a3000000-0000-0000-0000-000000000001', 3, NULL);
INSERT INTO vfin_Journals VALUES ('f0000000-0000-0000-0000-000000000001', 1), ('f0000000-0000-0000-0000-000000000002', 2);"
                + Entry("f0000000-0000-0000-0000-000000000001", "d1000000-0000-0000-0000-000000000001", "c1000000-0000-0000-0000-000000000001", 500, now)
                + Entry("f0000000-0000-0000-0000-000000000001", "d1000000-0000-0000-0000-000000000001", "c1000000-0000-0000-0000-000000000001", 250.5m, now)
                + Entry("f0000000-0000-0000-0000-000000000001", "d1000000-0000-0000-0000-000000000001", "c1000000-0000-0000-0000-000000000001", 300, lastMonth)
                + Entry("f0000000-0000-0000-0000-000000000002", "d1000000-0000-0000-0000-000000000001", "c1000000-0000-0000-0000-000000000001", 999, now)
                + Entry("f0000000-0000-0000-0000-000000000001", "d1000000-0000-0000-0000-000000000001", "c1000000-0000-0000-0000-000000000001", 777, now.AddMonths(-8))
                + Entry("f0000000-0000-0000-0000-000000000001", "d2000000-0000-0000-0000-000000000001", "c2000000-0000-0000-0000-000000000001", 40, now)
                + Entry("f0000000-0000-0000-0000-000000000001", "d3000000-0000-0000-0000-000000000001", "c3000000-0000-0000-0000-000000000001", 60, now));

            // ToDictionary throws on a repeated (Year, Month), so it also checks that each month
            // comes back as one row.
            var savings = Program.Rows("MonthlyCustomerTransactionValues", UserDefinedFunctions.MonthlyCustomerTransactionValues(Customer, 1, 1, 6))
                .ToDictionary(row => ((int)Value(row["Year"]), (int)Value(row["Month"])), row => Value(row["Amount"]));

            // Savings under code 1 give 500 + 250.5 = 750.5 this month and 300 last month; the 999
            // under journal code 2 and the 777 from eight months back add nothing.
            Assert.Equal(2, savings.Count);
            Assert.Equal(750.5m, savings[(now.Year, now.Month)]);
            Assert.Equal(300m, savings[(lastMonth.Year, lastMonth.Month)]);

            // The loan and investment accounts each hold one code-1 entry this month, so each call
            // gives one row carrying that product's description.
            foreach (var (productCode, description, amount) in new[] { (2, "Business Loan", 40m), (3, "Shares", 60m) })
            {
                var row = Assert.Single(Program.Rows("MonthlyCustomerTransactionValues", UserDefinedFunctions.MonthlyCustomerTransactionValues(Customer, productCode, 1, 6)));
                Assert.Equal(description, Value(row["CustomerAccountProductDescription"]));
                Assert.Equal(amount, Value(row["Amount"]));
            }
        }
    }
}
