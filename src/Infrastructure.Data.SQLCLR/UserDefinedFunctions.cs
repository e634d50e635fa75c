/*
 * Exposes loan, depreciation, audit and journal-statistics routines to T-SQL as SQL Server CLR
 * functions. Each table-valued function gathers result objects into a list. SQL Server walks that
 * list and calls the FillRow method named in the function's attribute to split each object into
 * the declared columns. RepaymentSchedule picks a schedule builder by calculation mode, and every
 * builder uses SeedDueDate, GetLastDayOfMonth and AdjustTimeSpan for due dates.
 * LoanArrearsPosition first reads accounts, risk bands and journal balances over the context
 * connection, then rebuilds each loan's schedule through RepaymentSchedule and compares expected
 * with actual balances. The audit functions share XML deserializers that turn one stored change
 * record into one row per changed column.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Infrastructure.Data.SQLCLR;
using Microsoft.SqlServer.Server;
using Microsoft.VisualBasic;

/// <summary>
/// Holds every CLR entry point as a static method. Nested DTO, result and enum types carry data
/// between the query phase, the calculations and the FillRow methods. Nothing is kept between
/// calls: each function builds its own lists and opens its own connections.
/// </summary>
public class UserDefinedFunctions
{
    /// <summary>
    /// Table-valued function. SQL Server enumerates the returned list and passes each
    /// AmortizationTableResult to RepaymentSchedule_FillRow, whose out parameters must stay in the
    /// same order and SQL types as the TableDefinition columns. LoanArrearsPosition also calls this
    /// method directly as ordinary C# to rebuild a loan's expected schedule.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "RepaymentSchedule_FillRow", TableDefinition = "Period int, DueDate datetime, StartingBalance decimal(18,2), Payment decimal(18,2), InterestPayment decimal(18,2), PrincipalPayment decimal(18,2), EndingBalance decimal(18,2)")]
    public static IEnumerable RepaymentSchedule(
        int termInMonths,
        int paymentFrequencyPerYear,
        int gracePeriod,
        int interestCalculationMode,
        double APR,
        double PV,
        int roundingType = 0,
        DateTime? dtDate = null,
        bool rebaseDueDate = false)
    {
        // Starts empty, so a calculation mode outside the enum matches no case and the caller gets
        // zero rows rather than an error.
        var amortizationTable = new List<AmortizationTableResult>();
        // A missing start date means the schedule is counted from today's date.
        dtDate = dtDate ?? DateTime.Today;
        // The grace period is in days and shifts the start before the first period is added. For
        // example, a 1 March start with a 30-day grace becomes 31 March, and a monthly SeedDueDate
        // then gives a first due date of 30 April, because AddMonths clamps to the shorter month.
        dtDate = dtDate.Value.AddDays(gracePeriod);
    
        // The integer is cast straight to the enum, whose members run from 512 (ReducingBalance)
        // to 516 (FixedInterest). Callers must pass those stored values, not 0 to 4.
        switch ((InterestCalculationMode)interestCalculationMode)
        {
            case InterestCalculationMode.ReducingBalance:
                // Equal principal each period plus interest on the balance still outstanding, so
                // the instalments shrink over time.
                amortizationTable = ReducingBalanceSchedule(paymentFrequencyPerYear : paymentFrequencyPerYear, termInMonths: termInMonths, APR: APR, PV: PV, roundingType: roundingType, dtDate: dtDate, rebaseDueDate: rebaseDueDate);
                break;
            case InterestCalculationMode.StraightLine:
                // Equal principal plus interest always charged on the original amount, so every
                // instalment is the same.
                amortizationTable = StraightLineSchedule(paymentFrequencyPerYear: paymentFrequencyPerYear, termInMonths: termInMonths, APR: APR, PV: PV, roundingType: roundingType, dtDate: dtDate, rebaseDueDate: rebaseDueDate);
                break;
            case InterestCalculationMode.StraightLineAmortization:
                // Builds an annuity schedule first, then spreads its total interest and total
                // principal evenly across the periods.
                amortizationTable = StraightLineAmortizationSchedule(paymentFrequencyPerYear: paymentFrequencyPerYear, termInMonths: termInMonths, APR: APR, PV: PV, roundingType: roundingType, dtDate: dtDate, rebaseDueDate: rebaseDueDate);
                break;
            case InterestCalculationMode.DiminishingBalanceAmortization:
                // Annuity schedule: a constant instalment split into interest and principal
                // through the Visual Basic Financial functions.
                amortizationTable = DiminishingBalanceAmortizationSchedule(paymentFrequencyPerYear: paymentFrequencyPerYear, termInMonths: termInMonths, APR: APR, PV: PV, roundingType: roundingType, dtDate: dtDate, rebaseDueDate: rebaseDueDate);
                break;
            case InterestCalculationMode.FixedInterest:
                // Unlike the other builders, this one produces one row per month of the term
                // (termInMonths rows), whatever the payment frequency.
                amortizationTable = FixedInterestSchedule(paymentFrequencyPerYear, termInMonths, APR, PV, roundingType, dtDate, rebaseDueDate);
                break;
        }
        
        // The concrete List is returned behind IEnumerable. LoanArrearsPosition casts the result
        // back to List<AmortizationTableResult>, so the returned type must stay a List.
        return amortizationTable;
    }

    /// <summary>
    /// Table-valued function that returns one arrears row per disbursed loan case linked to the
    /// given account. LoanArrearsPosition_FillRow must emit its 26 out parameters in the same order
    /// as these columns. The work runs in two phases: all reads happen first on one context
    /// connection, then the calculations run with that connection closed, and a second connection
    /// is opened only for interest balances.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "LoanArrearsPosition_FillRow", TableDefinition = "CustomerId uniqueidentifier, CustomerAccountId uniqueidentifier, LoanProductDescription nvarchar(256), LoanCaseId uniqueidentifier, LoanCaseNumber int, LoanDisbursedDate datetime, LoanAmount decimal(18,2), LoanTermInMonths int, LoanAnnualPercentageRate float, LoanInterestCalculationMode int, LoanInterestCalculationModeDescription nvarchar(256), LoanPaymentFrequencyPerYear int, LoanPaymentFrequencyPerYearDescription nvarchar(256), LoanGracePeriod int, LoanLastPaymentDueDate datetime, LoanBalance decimal(18,2), LoanBalanceExpected decimal(18,2), LoanDefaultAmount decimal(18,2), LoanPrepaidAmount decimal(18,2), LoanDefaultTimeline int, LoanClassification int, LoanClassificationDescription nvarchar(256), LoanLossProvisionPercentage float, LoanLossProvisionAmount float, LoanInterestDefaultAmount decimal(18,2), LoanClassificationMode nvarchar(256)")]
    public static IEnumerable LoanArrearsPosition(
        Guid customerAccountId,
        DateTime cutOffDate,
        DateTime loanClassificationDate,
        int transactionDateFilter,
        int loanInterestArrearsGracePeriod)
    {
        // Holds LoanArrearsPositionResult objects; SQL Server hands each one to
        // LoanArrearsPosition_FillRow.
        var results = new ArrayList();
        // Filled in the first phase, while the connection is open, and consumed in the second
        // phase.
        var loanCases = new List<LoanCaseDTO>();
        // The risk bands are loaded once and reused for every loan case in the call.
        var riskClassificationSchedules = new List<RiskClassificationScheduleDTO>();
        
        // AdjustTimeSpan turns a midnight value into 23:59:59 of that day, or into the current
        // time when the day is today. This way the strict '< @CutOffDate' test in the balance
        // query still includes entries made during the cut-off day. A value that already carries a
        // time of day is left unchanged.
        cutOffDate = AdjustTimeSpan(cutOffDate);
        // Same adjustment. Schedule due dates also end at 23:59:59, so a due date on the
        // classification day compares as not later than the classification date.
        loanClassificationDate = AdjustTimeSpan(loanClassificationDate);
        
        // The context connection reuses the calling T-SQL session, so these reads see the same
        // data and transaction as the statement that invoked the function.
        using (var sourceConnection = new SqlConnection("context connection=true"))
        {
            sourceConnection.Open();
            
            // Reads the account together with its loan product. The product supplies the chart of
            // accounts used for principal, the one used for interest receivable, the product
            // description and the linked loan case id.
            var customerAccountsCommand = new SqlCommand("SELECT a.[Id],[CustomerId],[CustomerAccountType_TargetProductId],[CustomerAccountType_ProductCode],l.[ChartOfAccountId],l.[InterestReceivableChartOfAccountId],l.[Description],[LoanCaseId] FROM [dbo].[vfin_CustomerAccounts] a INNER JOIN [dbo].[vfin_LoanProducts] l on a.[CustomerAccountType_TargetProductId] = l.[Id] WHERE a.[Id] = @Id", sourceConnection);
            var loanAccountIdParam = customerAccountsCommand.Parameters.Add("@Id", SqlDbType.UniqueIdentifier);
            // The id is bound as a parameter rather than concatenated into the SQL text.
            loanAccountIdParam.Value = customerAccountId;
            
            var customerAccounts = new List<CustomerAccountDTO>();
            
            using (var customerAccountsCommandReader = customerAccountsCommand.ExecuteReader())
            {
                while (customerAccountsCommandReader.Read())
                {
                    // NULL columns become Guid.Empty, 0 or a null string. Later code can then test
                    // for Guid.Empty instead of checking IsNull on each field.
                    customerAccounts.Add(new CustomerAccountDTO
                    {
                        Id = customerAccountsCommandReader.IsDBNull(0) ? (SqlGuid)Guid.Empty : customerAccountsCommandReader.GetSqlGuid(0),
                        CustomerId = customerAccountsCommandReader.IsDBNull(1) ? (SqlGuid)Guid.Empty : customerAccountsCommandReader.GetSqlGuid(1),
                        CustomerAccountTypeTargetProductId = customerAccountsCommandReader.IsDBNull(2) ? (SqlGuid)Guid.Empty : customerAccountsCommandReader.GetSqlGuid(2),
                        CustomerAccountTypeProductCode = customerAccountsCommandReader.IsDBNull(3) ? (SqlByte)0 : customerAccountsCommandReader.GetSqlByte(3),
                        CustomerAccountTypeTargetProductChartOfAccountId = customerAccountsCommandReader.IsDBNull(4) ? (SqlGuid)Guid.Empty : customerAccountsCommandReader.GetSqlGuid(4),
                        CustomerAccountTypeTargetProductInterestReceivableChartOfAccountId = customerAccountsCommandReader.IsDBNull(5) ? (SqlGuid)Guid.Empty : customerAccountsCommandReader.GetSqlGuid(5),
                        CustomerAccountTypeTargetProductDescription = customerAccountsCommandReader.IsDBNull(6) ? null : customerAccountsCommandReader.GetString(6),
                        LoanCaseId = (customerAccountsCommandReader.IsDBNull(7) ? Guid.Empty : customerAccountsCommandReader.GetGuid(7))
                    });
                }
            }
            
            // Loads the days-past-due bands of every active classification mode. Through the join,
            // each row also carries its mode's NegligibleBalance and Description. No ORDER BY is
            // given, so "first row" later means whichever row the server returns first.
            var riskClassificationSchedulesCommand = new SqlCommand("SELECT [DaysPastDue_LowerLimit],[DaysPastDue_UpperLimit],[Classification],[Provisioning],M.[NegligibleBalance],M.[Description] FROM [dbo].[vfin_RiskClassificationSchedules] S INNER JOIN [dbo].[vfin_RiskClassificationModes] M ON S.[RiskClassificationModeId] = M.[Id] WHERE M.[IsActive] = 1", sourceConnection);
            
            using (var riskClassificationSchedulesCommandReader = riskClassificationSchedulesCommand.ExecuteReader())
            {
                while (riskClassificationSchedulesCommandReader.Read())
                {
                    // NULL limits become 0, so a missing upper limit makes that band end at day 0.
                    riskClassificationSchedules.Add(new RiskClassificationScheduleDTO
                    {
                        DaysPastDueLowerLimit = riskClassificationSchedulesCommandReader.IsDBNull(0) ? 0 : riskClassificationSchedulesCommandReader.GetSqlInt32(0),
                        DaysPastDueUpperLimit = riskClassificationSchedulesCommandReader.IsDBNull(1) ? 0 : riskClassificationSchedulesCommandReader.GetSqlInt32(1),
                        Classification = riskClassificationSchedulesCommandReader.IsDBNull(2) ? (SqlByte)0 : riskClassificationSchedulesCommandReader.GetSqlByte(2),
                        Provisioning = riskClassificationSchedulesCommandReader.IsDBNull(3) ? 0 : riskClassificationSchedulesCommandReader.GetSqlDouble(3),
                        NegligibleBalance = riskClassificationSchedulesCommandReader.IsDBNull(4) ? 0 : riskClassificationSchedulesCommandReader.GetSqlDecimal(4),
                        Description = riskClassificationSchedulesCommandReader.IsDBNull(5) ? null : riskClassificationSchedulesCommandReader.GetString(5),

                    });
                }
            }
            
            // Only accounts with a linked loan case produce work. Each such account contributes
            // its principal balance and the loan case rows found for that id.
            foreach (var customerAccount in customerAccounts)
            {
                // The reader always fills LoanCaseId, using Guid.Empty for NULL. The Guid.Empty
                // test is therefore what actually filters out accounts without a loan case.
                if (customerAccount.LoanCaseId != null && customerAccount.LoanCaseId.Value != Guid.Empty)
                {
                    // Any exception while reading this account's balance or loan case is caught
                    // and ignored. That account then yields no loan case and no output row, while
                    // accounts already processed keep theirs.
                    try
                    {
                        // Obtain Principal balance.
                        using (var principalBalanceCommand = new SqlCommand("SELECT ISNULL(SUM([dbo].[vfin_JournalEntries].[Amount]),0) AS Balance FROM [dbo].[vfin_JournalEntries] WHERE [dbo].[vfin_JournalEntries].[CustomerAccountId] = @CustomerAccountId AND [dbo].[vfin_JournalEntries].[ChartOfAccountId] = @ChartOfAccountId AND CASE WHEN @TransactionDateFilter = 1 THEN [dbo].[vfin_JournalEntries].ValueDate WHEN @TransactionDateFilter = 2 THEN [dbo].[vfin_JournalEntries].[CreatedDate] END < @CutOffDate", sourceConnection))
                        {
                            // All four values are bound as typed parameters. The same query text
                            // is reused later for the interest receivable balances, with a
                            // different chart of accounts.
                            var customerAccountIdParam = principalBalanceCommand.Parameters.Add("@CustomerAccountId", SqlDbType.UniqueIdentifier);
                            customerAccountIdParam.Value = customerAccount.Id;

                            var chartOfAccountIdParam = principalBalanceCommand.Parameters.Add("@ChartOfAccountId", SqlDbType.UniqueIdentifier);
                            // Principal is summed only on the product's principal chart of
                            // accounts, so interest postings on the same customer account do not
                            // affect this balance.
                            chartOfAccountIdParam.Value = customerAccount.CustomerAccountTypeTargetProductChartOfAccountId;

                            var cutOffDateParam = principalBalanceCommand.Parameters.Add("@CutOffDate", SqlDbType.DateTime);
                            // Uses the adjusted cut-off, so entries dated on the cut-off day are
                            // included.
                            cutOffDateParam.Value = cutOffDate;

                            var transactionDateFilterParam = principalBalanceCommand.Parameters.Add("@TransactionDateFilter", SqlDbType.Int);
                            // 1 compares ValueDate and 2 compares CreatedDate. Any other value
                            // makes the CASE return NULL, so no row passes the '<' test and ISNULL
                            // turns the empty sum into 0.
                            transactionDateFilterParam.Value = transactionDateFilter;

                            using (var principalBalanceCommandReader = principalBalanceCommand.ExecuteReader())
                            {
                                // The aggregate always returns exactly one row. The sum keeps its
                                // ledger sign; the second phase multiplies it by -1 before
                                // comparing it with the schedule's positive balances.
                                while (principalBalanceCommandReader.Read())
                                {
                                    // GetSqlDecimal keeps full precision; no rounding happens
                                    // until principalBalance is derived in the second phase.
                                    customerAccount.PrincipalBalance = principalBalanceCommandReader.GetSqlDecimal(0);
                                }
                            }
                        }
                        
                        // Now we obtain Case
                        using (var loanCasesCommand = new SqlCommand("SELECT [Id],[SerialNumber],[ApprovedAmount],[AuditTopUpAmount],[DisbursedDate],[Status],[LoanInterest_AnnualPercentageRate],[LoanInterest_CalculationMode],[LoanRegistration_TermInMonths],[LoanRegistration_GracePeriod],[LoanRegistration_PaymentFrequencyPerYear],[LoanRegistration_RebasePaymentDueDate],[LoanRegistration_RoundingType] FROM [dbo].[vfin_LoanCases] WHERE [Id] = @LoanCaseId", sourceConnection))
                        {
                            // Looks up the loan case by the id taken from the customer account
                            // row.
                            var loanCaseIdParam = loanCasesCommand.Parameters.Add("@LoanCaseId", SqlDbType.UniqueIdentifier);
                            loanCaseIdParam.Value = customerAccount.LoanCaseId.Value;

                            using (var loanCasesCommandReader = loanCasesCommand.ExecuteReader())
                            {
                                // Each matching case row becomes one LoanCaseDTO that carries both
                                // its own terms and the account-level fields read above.
                                while (loanCasesCommandReader.Read())
                                {
                                    // GetSql* accessors return the SqlType's Null for a NULL
                                    // column instead of throwing. A NULL here only surfaces in the
                                    // second phase when .Value is read, and that exception is
                                    // rethrown and ends the whole query.
                                    var loanCaseDTO = new LoanCaseDTO()
                                    {
                                        Id = loanCasesCommandReader.GetSqlGuid(0),
                                        CaseNumber = loanCasesCommandReader.GetSqlInt32(1),
                                        ApprovedAmount = loanCasesCommandReader.GetSqlDecimal(2),
                                        AuditTopUpAmount = loanCasesCommandReader.GetSqlDecimal(3),
                                        Status = loanCasesCommandReader.GetSqlInt32(5),
                                        LoanInterest_AnnualPercentageRate = loanCasesCommandReader.GetSqlDouble(6),
                                        LoanInterest_CalculationMode = loanCasesCommandReader.GetSqlInt16(7),
                                        LoanRegistration_TermInMonths = loanCasesCommandReader.GetSqlInt16(8),
                                        LoanRegistration_GracePeriod = loanCasesCommandReader.GetSqlInt16(9),
                                        LoanRegistration_PaymentFrequencyPerYear = loanCasesCommandReader.GetSqlInt16(10),
                                        LoanRegistration_RebasePaymentDueDate = loanCasesCommandReader.GetSqlBoolean(11),
                                        LoanRegistration_RoundingType = loanCasesCommandReader.GetSqlByte(12),
                                        CustomerAccountId = customerAccount.Id,
                                        CustomerId = customerAccount.CustomerId,
                                        LoanProductId = customerAccount.CustomerAccountTypeTargetProductId,
                                        LoanProductChartOfAccountId = customerAccount.CustomerAccountTypeTargetProductChartOfAccountId,
                                        LoanProductInterestReceivableChartOfAccountId = customerAccount.CustomerAccountTypeTargetProductInterestReceivableChartOfAccountId,
                                        LoanProductDescription = customerAccount.CustomerAccountTypeTargetProductDescription,
                                        PrincipalBalance = customerAccount.PrincipalBalance
                                    };
                                    
                                    // DisbursedDate is a Nullable<SqlDateTime> and is set only
                                    // when the column is not NULL. A case left without it is
                                    // skipped in the second phase.
                                    if (!loanCasesCommandReader.IsDBNull(4)) loanCaseDTO.DisbursedDate = loanCasesCommandReader.GetSqlDateTime(4);
                                    
                                    loanCases.Add(loanCaseDTO);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                }
            }
        }
        
        // Second phase. The context connection is already closed, so each case is evaluated from
        // the cached DTOs and the shared risk bands.
        foreach (var loanCase in loanCases)
        {
            // Unlike in the first phase, errors here are rethrown, so one failing case aborts the
            // whole function call.
            try
            {
                // All DTO fields start null. A field that is never set becomes 0 in
                // LoanArrearsPositionResult, except LastPaymentDueDate, which becomes SQL NULL.
                var loanArrearsPositionDTO = new LoanArrearsPositionDTO();
                AmortizationTableResult amortizationTableResult = null;
                
                // Loan amount as a negative present value: for example, 100,000 approved plus a
                // 5,000 top-up gives -105,000. Most schedule builders take the absolute value, so
                // only the magnitude matters.
                var principalAmount = -(double)(loanCase.ApprovedAmount.Value + loanCase.AuditTopUpAmount.Value);
                // Flips the ledger sign and rounds to whole units, so it can be compared with
                // expected balances rounded the same way. A journal sum of -52,340.60 becomes
                // 52,341. Math.Round sends exact halves to the even neighbour.
                decimal principalBalance = Math.Round(loanCase.PrincipalBalance.Value * decimal.MinusOne, 0);

                DateTime loanCaseDisbursedDate;
                DateTime? loanDisbursedDate = null;
                
                // The SqlDateTime is converted to its string form and parsed back into a DateTime.
                // When the case has no disbursement date, or the text does not parse, the case is
                // skipped and produces no row.
                if (loanCase.DisbursedDate.HasValue && DateTime.TryParse(loanCase.DisbursedDate.ToString(), out loanCaseDisbursedDate))
                {
                    loanDisbursedDate = loanCaseDisbursedDate;
                }
                else
                    continue;
                
                // The loan's registration terms are read with .Value, which throws on a NULL
                // column and aborts the call through the rethrow below.
                var termInMonths = loanCase.LoanRegistration_TermInMonths.Value;
                var paymentFrequencyPerYear = loanCase.LoanRegistration_PaymentFrequencyPerYear.Value;
                var loanGracePeriod = loanCase.LoanRegistration_GracePeriod.Value;
                var loanInterestCalculationMode = loanCase.LoanInterest_CalculationMode.Value;
                var loanAnnualPercentageRate = loanCase.LoanInterest_AnnualPercentageRate.Value;
                var PV = principalAmount;
                var roundingType = loanCase.LoanRegistration_RoundingType.Value;
                // The schedule starts from the disbursement date; RepaymentSchedule adds the grace
                // days and SeedDueDate adds the first period.
                var dueDate = loanDisbursedDate;
                var rebasePaymentDueDate = loanCase.LoanRegistration_RebasePaymentDueDate.Value;
                
                // Rebuilds the expected schedule exactly as RepaymentSchedule would for T-SQL,
                // then casts the IEnumerable back to the List it actually is.
                var amortizationTable = (List<AmortizationTableResult>)RepaymentSchedule(termInMonths, paymentFrequencyPerYear, loanGracePeriod, loanInterestCalculationMode, loanAnnualPercentageRate, PV, roundingType, dueDate, rebasePaymentDueDate);
                
                // The final row supplies the last due date that is reported as
                // LoanLastPaymentDueDate; an empty schedule leaves it null.
                if (amortizationTable.Count != 0)
                {
                    var lastAmortizationTable = amortizationTable.LastOrDefault();
                    if (lastAmortizationTable != null)
                    {
                        loanArrearsPositionDTO.LastPayment = lastAmortizationTable.Payment.Value;
                        loanArrearsPositionDTO.LastPrincipalPayment = lastAmortizationTable.PrincipalPayment.Value;
                        loanArrearsPositionDTO.LastInterestPayment = lastAmortizationTable.InterestPayment.Value;
                        loanArrearsPositionDTO.LastPaymentDueDate = lastAmortizationTable.DueDate.Value;
                    }
                }
                
                // Picks the latest row due on or before the classification date. For example, with
                // monthly rows due 30 April, 31 May and 30 June and a classification date of 15
                // June, the 31 May row is chosen. If no row is due yet, the result is null and the
                // else branch below applies.
                amortizationTableResult = amortizationTable
                    .Where(x => x.DueDate.Value <= loanClassificationDate)
                    .TakeLast(1)
                    .FirstOrDefault();

                if (amortizationTableResult != null)
                {
                    // Expected figures come from the row just chosen; its ending balance is what
                    // should be outstanding by now.
                    loanArrearsPositionDTO.ExpectedPaymentDueDate = amortizationTableResult.DueDate.Value;
                    loanArrearsPositionDTO.ExpectedPrincipalPayment = Math.Round(amortizationTableResult.PrincipalPayment.Value, 2);
                    loanArrearsPositionDTO.ExpectedInterestPayment = Math.Round(amortizationTableResult.InterestPayment.Value, 2);
                    // Rounded to whole units, like principalBalance, so differences of a few cents
                    // do not register as arrears or prepayment.
                    loanArrearsPositionDTO.ExpectedLoanBalance = Math.Round(amortizationTableResult.EndingBalance.Value, 0);
                    
                    // Only FixedInterestSchedule stores balances without Math.Abs, so it is the
                    // only source of a negative expected balance. With a non-zero rounding type,
                    // such a value is clamped to 0.
                    if ((loanCase.LoanRegistration_RoundingType != (SqlByte)0))
                    {
                        if (loanArrearsPositionDTO.ExpectedLoanBalance < 0) loanArrearsPositionDTO.ExpectedLoanBalance = Math.Max(0, loanArrearsPositionDTO.ExpectedLoanBalance.Value);
                    }
                    
                    // The borrower owes more than the schedule expects by now, so the code looks
                    // for the period that the actual balance corresponds to.
                    if (principalBalance > loanArrearsPositionDTO.ExpectedLoanBalance)
                    {
                        // The linked copy gives access to each row's neighbours. Find compares by
                        // reference because AmortizationTableResult does not override Equals, so
                        // it returns the node holding that exact row.
                        var aList = new LinkedList<AmortizationTableResult>(amortizationTable);
                        
                        AmortizationTableResult currentRow = null;
                        
                        // Balances in the table fall from period to period. The first row whose
                        // rounded ending balance is at or below the actual balance is therefore
                        // the earliest period the borrower has not yet paid off. For example, with
                        // ending balances of 90,000, 80,000 and 70,000 and an actual balance of
                        // 85,000, the 80,000 row (period 2) is chosen.
                        foreach (var currentRowTemp in amortizationTable)
                        {
                            if (Math.Round(currentRowTemp.EndingBalance.Value, 0) <= principalBalance)
                            {
                                // An exact match means the borrower has paid exactly through this
                                // period.
                                if (Math.Round(currentRowTemp.EndingBalance.Value, 0) == principalBalance)
                                {
                                    // When due dates are rebased to month ends, the following row
                                    // is taken; otherwise the matching row itself is used.
                                    if (loanCase.LoanRegistration_RebasePaymentDueDate)
                                    {
                                        var node = aList.Find(currentRowTemp);
                                        currentRow = node.Next.Value;
                                    }
                                    else
                                    {
                                        currentRow = currentRowTemp;
                                    }
                                }
                                else
                                {
                                    // The actual balance falls between two scheduled balances. The
                                    // previous row is taken only if its rounded ending balance is
                                    // also at or below the actual balance; otherwise this row is
                                    // kept.
                                    var node = aList.Find(currentRowTemp);
                                    var prevNode = node.Previous;
                                    
                                    if (prevNode != null && Math.Round(prevNode.Value.EndingBalance.Value, 0) <= principalBalance)
                                    {
                                        currentRow = prevNode.Value;
                                    }
                                    else
                                    {
                                        currentRow = currentRowTemp;
                                    }
                                }
                                
                                // Stops at the first qualifying row. If the actual balance is
                                // above every scheduled ending balance, currentRow stays null and
                                // neither a default nor a prepayment is recorded, so FreqDays
                                // stays null.
                                break;
                            }
                        }
                        
                        if (currentRow != null)
                        {
                            // Compares SqlDateTime values first, then also accepts a due date on
                            // the same calendar day as the classification date.
                            if ((currentRow.DueDate > (SqlDateTime)loanClassificationDate) || ((DateTime)currentRow.DueDate).Date == loanClassificationDate.Date)
                            {
                                if (principalBalance > loanArrearsPositionDTO.ExpectedLoanBalance)
                                {
                                    // Expected minus actual is negative here: for example, 70,000
                                    // - 85,000 = -15,000. The sign is removed further down with
                                    // Math.Abs.
                                    loanArrearsPositionDTO.DefaultedAmount = (loanArrearsPositionDTO.ExpectedLoanBalance - principalBalance);
                                    // Days past due are the whole days between the row's due date
                                    // and the classification date. TimeSpan.Days truncates, so 14
                                    // days and 23 hours counts as 14. A due date later than the
                                    // classification date gives a negative count.
                                    loanArrearsPositionDTO.FreqDays = loanClassificationDate.Subtract((DateTime)currentRow.DueDate).Days;
                                }
                                else
                                {
                                    // Not behind on the matched row, so no days past due are
                                    // counted.
                                    loanArrearsPositionDTO.FreqDays = 0;
                                }
                            }
                            else if (((currentRow.DueDate < (SqlDateTime)loanClassificationDate) || (principalBalance > Math.Round(currentRow.EndingBalance.Value, 0))))
                            {
                                // Same calculation as above: a negative shortfall that Math.Abs
                                // later makes positive.
                                loanArrearsPositionDTO.DefaultedAmount = (loanArrearsPositionDTO.ExpectedLoanBalance - principalBalance);
                                loanArrearsPositionDTO.FreqDays = loanClassificationDate.Subtract((DateTime)currentRow.DueDate).Days;
                            }
                            else
                            {
                                // Remaining case: the actual balance minus the expected balance is
                                // recorded as the prepaid amount, with no days past due.
                                loanArrearsPositionDTO.PrepaidAmount = principalBalance - loanArrearsPositionDTO.ExpectedLoanBalance;
                                loanArrearsPositionDTO.FreqDays = 0;
                            }
                        }
                    }
                    else
                    {
                        // The actual balance is at or below the expected one, so the difference is
                        // a prepayment. An exact match gives a prepaid amount of 0.
                        loanArrearsPositionDTO.PrepaidAmount = loanArrearsPositionDTO.ExpectedLoanBalance - principalBalance;
                        loanArrearsPositionDTO.FreqDays = 0;
                    }
                }
                else
                {
                    // No instalment is due yet by the classification date, so the first row of the
                    // schedule is examined instead.
                    amortizationTableResult = amortizationTable.FirstOrDefault();
                    
                    // If the first instalment is still ahead, the whole starting balance is
                    // expected and anything already repaid counts as prepaid: for example, 105,000
                    // expected and 100,000 outstanding gives 5,000. An empty schedule leaves every
                    // figure null.
                    if (amortizationTableResult != null && amortizationTableResult.DueDate >= (SqlDateTime)loanClassificationDate)
                    {
                        loanArrearsPositionDTO.ExpectedPaymentDueDate = amortizationTableResult.DueDate.Value;
                        loanArrearsPositionDTO.ExpectedLoanBalance = Math.Round(amortizationTableResult.StartingBalance.Value, 0);
                        loanArrearsPositionDTO.PrepaidAmount = loanArrearsPositionDTO.ExpectedLoanBalance - principalBalance;
                        loanArrearsPositionDTO.FreqDays = 0;
                    }
                }
                
                if (loanArrearsPositionDTO.ExpectedLoanBalance.HasValue)
                {
                    // Output balances follow the ledger sign convention, so the expected balance
                    // is reported as a negative number, like LoanAmount.
                    loanArrearsPositionDTO.ExpectedLoanBalance = -loanArrearsPositionDTO.ExpectedLoanBalance.Value;
                }
                
                if (loanArrearsPositionDTO.DefaultedAmount.HasValue)
                {
                    // The shortfall computed above is negative, so Math.Abs turns it into a
                    // positive default amount.
                    loanArrearsPositionDTO.DefaultedAmount = Math.Abs(loanArrearsPositionDTO.DefaultedAmount.Value);
                    
                    // A real shortfall with no counted days is treated as one day past due, so the
                    // band lookup below uses day 1 rather than day 0.
                    if (loanArrearsPositionDTO.DefaultedAmount > 0 && loanArrearsPositionDTO.FreqDays == 0)
                    {
                        loanArrearsPositionDTO.FreqDays = 1;
                    }
                    
                    // NegligibleBalance belongs to the classification mode and is repeated on
                    // every band row by the join, so the first band row supplies it.
                    var negligibleLoanBalance = riskClassificationSchedules.FirstOrDefault();
                    
                    if (negligibleLoanBalance != null)
                    {
                        // A default at or below the negligible balance resets days past due to 0,
                        // while DefaultedAmount keeps its value. For example, with a negligible
                        // balance of 100, a default of 80 is classified as 0 days. A NULL
                        // negligible balance was read as 0, so in that case only a zero default
                        // counts as negligible.
                        if (loanArrearsPositionDTO.DefaultedAmount <= negligibleLoanBalance.NegligibleBalance.Value)
                        {
                            loanArrearsPositionDTO.FreqDays = 0;
                        }
                    }
                }
                
                // FreqDays stays null only when no branch above could place the balance. In that
                // case no classification or provision is produced.
                if (loanArrearsPositionDTO.FreqDays != null)
                {
                    // Bands include both limits: with bands 0-30 and 31-90, 45 days selects the
                    // second. SingleOrDefault returns null when no band matches. It throws when
                    // two bands both contain the day count, and the rethrow turns that into a
                    // failed call.
                    var riskClassification = riskClassificationSchedules
                        .Where(x => (loanArrearsPositionDTO.FreqDays.Value >= x.DaysPastDueLowerLimit.Value) && (loanArrearsPositionDTO.FreqDays.Value <= x.DaysPastDueUpperLimit.Value))
                        .SingleOrDefault();
                    
                    if (riskClassification != null)
                    {
                        loanArrearsPositionDTO.ClassificationMode = riskClassification.Description.Value;
                        // The stored byte becomes the int sent out as LoanClassification.
                        loanArrearsPositionDTO.Classification = (int)riskClassification.Classification;
                        // Formatting the enum prints its member name, so 2 becomes 'Substandard'.
                        // A number outside 0-4 is printed as digits.
                        loanArrearsPositionDTO.ClassificationDescription = $"{(LoanClassification)loanArrearsPositionDTO.Classification}";
                        loanArrearsPositionDTO.Provision = riskClassification.Provisioning.Value;
                        // The provision is a percentage of the actual outstanding balance: 25
                        // percent of 85,000 gives 21,250.
                        loanArrearsPositionDTO.ProvisionAmount = (loanArrearsPositionDTO.Provision.Value / 100.0) * (double)principalBalance;
                    }
                }
                
                // Interest arrears are looked up only for loans with a positive default whose
                // expected due date has already passed on the server clock.
                if (loanArrearsPositionDTO.DefaultedAmount.HasValue && loanArrearsPositionDTO.DefaultedAmount.Value > 0M)
                {
                    if (loanArrearsPositionDTO.ExpectedPaymentDueDate.HasValue && loanArrearsPositionDTO.ExpectedPaymentDueDate.Value < DateTime.Now)
                    {
                        // Both balances start at 0, so if a query fails, the minimum taken in the
                        // finally block is 0.
                        var accruedInterestReceivable = (SqlDecimal)0M; // Debit
                        var defaultInterestReceivable = (SqlDecimal)0M; // Debit
                        
                        try
                        {
                            // A fresh context connection is opened because the first one was
                            // closed when the read phase ended.
                            using (var sourceConnection = new SqlConnection("context connection=true"))
                            {
                                sourceConnection.Open();
                                
                                // Accrued Interest Receivable
                                using (var accruedBalanceCommand = new SqlCommand("SELECT ISNULL(SUM([dbo].[vfin_JournalEntries].[Amount]),0) AS Balance FROM [dbo].[vfin_JournalEntries] WHERE [dbo].[vfin_JournalEntries].[CustomerAccountId] = @CustomerAccountId AND [dbo].[vfin_JournalEntries].[ChartOfAccountId] = @ChartOfAccountId AND CASE WHEN @TransactionDateFilter = 1 THEN [dbo].[vfin_JournalEntries].ValueDate WHEN @TransactionDateFilter = 2 THEN [dbo].[vfin_JournalEntries].[CreatedDate] END < @CutOffDate", sourceConnection))
                                {
                                    var customerAccountIdParam = accruedBalanceCommand.Parameters.Add("@CustomerAccountId", SqlDbType.UniqueIdentifier);
                                    // Both balances are taken for this customer account on the
                                    // loan product's interest receivable chart of accounts.
                                    customerAccountIdParam.Value = loanCase.CustomerAccountId;

                                    var chartOfAccountIdParam = accruedBalanceCommand.Parameters.Add("@ChartOfAccountId", SqlDbType.UniqueIdentifier);
                                    chartOfAccountIdParam.Value = loanCase.LoanProductInterestReceivableChartOfAccountId;

                                    var cutOffDateParam = accruedBalanceCommand.Parameters.Add("@CutOffDate", SqlDbType.DateTime);
                                    // DateAndTime.Now is the Visual Basic equivalent of
                                    // DateTime.Now, so this balance covers every entry valued
                                    // before the current moment.
                                    cutOffDateParam.Value = DateAndTime.Now;

                                    var transactionDateFilterParam = accruedBalanceCommand.Parameters.Add("@TransactionDateFilter", SqlDbType.Int);
                                    // Value date is used here regardless of the
                                    // transactionDateFilter the caller passed.
                                    transactionDateFilterParam.Value = (int)TransactionDateFilter.ValueDate; // 1 = Value Date; 2= Created Date

                                    using (var accruedBalanceCommandReader = accruedBalanceCommand.ExecuteReader())
                                    {
                                    while (accruedBalanceCommandReader.Read())
                                    {
                                    // Single aggregate row. The ledger-signed sum is flipped and
                                    // clamped to a non-negative amount right after this block.
                                    accruedInterestReceivable = accruedBalanceCommandReader.GetSqlDecimal(0);
                                    }
                                    }
                                }
                                
                                // Accrued Interest Receivable
                                accruedInterestReceivable = (accruedInterestReceivable * -1 > 0) ? (SqlDecimal)(accruedInterestReceivable * -1): (SqlDecimal)0M;
                                
                                // Default Interest Receivable
                                using (var defaultBalanceCommand = new SqlCommand("SELECT ISNULL(SUM([dbo].[vfin_JournalEntries].[Amount]),0) AS Balance FROM [dbo].[vfin_JournalEntries] WHERE [dbo].[vfin_JournalEntries].[CustomerAccountId] = @CustomerAccountId AND [dbo].[vfin_JournalEntries].[ChartOfAccountId] = @ChartOfAccountId AND CASE WHEN @TransactionDateFilter = 1 THEN [dbo].[vfin_JournalEntries].ValueDate WHEN @TransactionDateFilter = 2 THEN [dbo].[vfin_JournalEntries].[CreatedDate] END < @CutOffDate", sourceConnection))
                                {
                                    var customerAccountIdParam = defaultBalanceCommand.Parameters.Add("@CustomerAccountId", SqlDbType.UniqueIdentifier);
                                    customerAccountIdParam.Value = loanCase.CustomerAccountId;

                                    var chartOfAccountIdParam = defaultBalanceCommand.Parameters.Add("@ChartOfAccountId", SqlDbType.UniqueIdentifier);
                                    chartOfAccountIdParam.Value = loanCase.LoanProductInterestReceivableChartOfAccountId;

                                    var cutOffDateParam = defaultBalanceCommand.Parameters.Add("@CutOffDate", SqlDbType.DateTime);
                                    // Counts interest receivable booked by the end of the grace
                                    // window after the expected due date. For example, with a due
                                    // date of 31 May 23:59:59 and a 5-day grace, the cut-off is 5
                                    // June 23:59:59. A negative grace is treated as 0, and
                                    // AdjustTimeSpan only changes a value that falls at midnight.
                                    cutOffDateParam.Value = AdjustTimeSpan(loanArrearsPositionDTO.ExpectedPaymentDueDate.Value.AddDays(Math.Max(0, loanInterestArrearsGracePeriod)));

                                    var transactionDateFilterParam = defaultBalanceCommand.Parameters.Add("@TransactionDateFilter", SqlDbType.Int);
                                    transactionDateFilterParam.Value = (int)TransactionDateFilter.ValueDate; // 1 = Value Date; 2= Created Date

                                    using (var defaultBalanceCommandReader = defaultBalanceCommand.ExecuteReader())
                                    {
                                    while (defaultBalanceCommandReader.Read())
                                    {
                                    defaultInterestReceivable = defaultBalanceCommandReader.GetSqlDecimal(0);
                                    }
                                    }
                                }
                                
                                // Default Interest Receivable
                                defaultInterestReceivable = (defaultInterestReceivable * -1 > 0) ? (SqlDecimal)(defaultInterestReceivable * -1) : (SqlDecimal)0M;
                            }
                        }
                        catch (Exception)
                        {
                            // do nothing
                        }
                        finally
                        {
                            // Runs even after a failed query. The smaller of the two non-negative
                            // balances is reported, so interest already owed at the grace cut-off
                            // is capped by what is still owed now. For example, accrued 3,000 and
                            // default 2,000 gives 2,000.
                            loanArrearsPositionDTO.InterestDefaultAmount = Math.Min(accruedInterestReceivable.Value, defaultInterestReceivable.Value);
                        }
                    }
                }
                
                // Packs the case and the computed figures into the output row. Null DTO values are
                // passed as null, and the constructor turns them into 0 or SQL NULL.
                var loanArrearsPositionResult = new LoanArrearsPositionResult((SqlGuid)loanCase.CustomerId,
                (SqlGuid)loanCase.CustomerAccountId,
                (SqlString)loanCase.LoanProductDescription,
                (SqlGuid)loanCase.Id,
                (SqlInt32)loanCase.CaseNumber,
                (SqlDateTime)loanCase.DisbursedDate,
                (SqlDecimal)((loanCase.ApprovedAmount + loanCase.AuditTopUpAmount) * -1),
                (SqlInt32)loanCase.LoanRegistration_TermInMonths,
                (SqlDouble)loanCase.LoanInterest_AnnualPercentageRate,
                (SqlInt32)loanCase.LoanInterest_CalculationMode,
                (SqlString)$"{(InterestCalculationMode)loanCase.LoanInterest_CalculationMode.Value}",
                (SqlInt32)loanCase.LoanRegistration_PaymentFrequencyPerYear,
                (SqlString)$"{(PaymentFrequencyPerYear)loanCase.LoanRegistration_PaymentFrequencyPerYear.Value}",
                (SqlInt32)loanCase.LoanRegistration_GracePeriod,
                (loanArrearsPositionDTO.LastPaymentDueDate == null ? (SqlDateTime?)null : (SqlDateTime)loanArrearsPositionDTO.LastPaymentDueDate),
                (SqlDecimal)loanCase.PrincipalBalance,
                (loanArrearsPositionDTO.ExpectedLoanBalance == null ? (SqlDecimal?)null : (SqlDecimal)loanArrearsPositionDTO.ExpectedLoanBalance),
                (loanArrearsPositionDTO.DefaultedAmount == null ? (SqlDecimal?)null : (SqlDecimal)loanArrearsPositionDTO.DefaultedAmount),
                (loanArrearsPositionDTO.PrepaidAmount == null ? (SqlDecimal?)null : (SqlDecimal)loanArrearsPositionDTO.PrepaidAmount),
                (loanArrearsPositionDTO.FreqDays == null ? (SqlInt32?)null : (SqlInt32)loanArrearsPositionDTO.FreqDays.Value),
                (loanArrearsPositionDTO.Classification == null ? (SqlInt32?)null : (SqlInt32)loanArrearsPositionDTO.Classification),
                (SqlString)loanArrearsPositionDTO.ClassificationDescription,
                (loanArrearsPositionDTO.Provision == null ? (SqlDouble?)null : (SqlDouble)loanArrearsPositionDTO.Provision),
                (loanArrearsPositionDTO.ProvisionAmount == null ? (SqlDouble?)null : (SqlDouble)loanArrearsPositionDTO.ProvisionAmount),
                (loanArrearsPositionDTO.InterestDefaultAmount == null ? (SqlDecimal?)null : (SqlDecimal)loanArrearsPositionDTO.InterestDefaultAmount),
                (SqlString)loanArrearsPositionDTO.ClassificationMode);
                
                results.Add(loanArrearsPositionResult);
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        // The whole list is returned at once; SQL Server then calls LoanArrearsPosition_FillRow
        // for each element.
        return results;
    }

    /// <summary>
    /// Called by SQL Server once for each element returned by RepaymentSchedule. The object must be
    /// an AmortizationTableResult, and the out parameters map one-to-one, in order, to the
    /// TableDefinition columns.
    /// </summary>
    public static void RepaymentSchedule_FillRow(
        Object amortizationTableResultObj,
        out SqlInt32 period,
        out SqlDateTime dueDate,
        out SqlDecimal startingBalance,
        out SqlDecimal payment,
        out SqlDecimal interestPayment,
        out SqlDecimal principalPayment,
        out SqlDecimal endingBalance)
    {
        var amortizationTableResult = (AmortizationTableResult)amortizationTableResultObj;

        period = amortizationTableResult.Period;
        dueDate = amortizationTableResult.DueDate;
        startingBalance = amortizationTableResult.StartingBalance;
        payment = amortizationTableResult.Payment;
        interestPayment = amortizationTableResult.InterestPayment;
        principalPayment = amortizationTableResult.PrincipalPayment;
        endingBalance = amortizationTableResult.EndingBalance;
    }

    /// <summary>
    /// Per-row callback for LoanArrearsPosition. It copies each property of a
    /// LoanArrearsPositionResult into the out parameter for the matching column, and those
    /// parameters must stay in the same order as the TableDefinition.
    /// </summary>
    public static void LoanArrearsPosition_FillRow(
        Object loanArrearsPositionResultObj,
        out SqlGuid customerId,
        out SqlGuid customerAccountId,
        out SqlString loanProductDescription,
        out SqlGuid loanCaseId,
        out SqlInt32 loanCaseNumber,
        out SqlDateTime loanDisbursedDate,
        out SqlDecimal loanAmount,
        out SqlInt32 loanTermInMonths,
        out SqlDouble loanAnnualPercentageRate,
        out SqlInt32 loanInterestCalculationMode,
        out SqlString loanInterestCalculationModeDescription,
        out SqlInt32 loanPaymentFrequencyPerYear,
        out SqlString loanPaymentFrequencyPerYearDescription,
        out SqlInt32 loanGracePeriod,
        out SqlDateTime loanLastPaymentDueDate,
        out SqlDecimal loanBalance,
        out SqlDecimal loanBalanceExpected,
        out SqlDecimal loanDefaultAmount,
        out SqlDecimal loanPrepaidAmount,
        out SqlInt32 loanDefaultTimeline,
        out SqlInt32 loanClassification,
        out SqlString loanClassificationDescription,
        out SqlDouble loanLossProvisionPercentage,
        out SqlDouble loanLossProvisionAmount,
        out SqlDecimal loanInterestDefaultAmount,
        out SqlString loanClassificationMode)
    {
        var loanArrearsPositionResult = (LoanArrearsPositionResult)loanArrearsPositionResultObj;
        
        customerId = loanArrearsPositionResult.CustomerId;
        customerAccountId = loanArrearsPositionResult.CustomerAccountId;
        loanProductDescription = loanArrearsPositionResult.LoanProductDescription;
        loanCaseId = loanArrearsPositionResult.LoanCaseId;
        loanCaseNumber = loanArrearsPositionResult.LoanCaseNumber;
        loanDisbursedDate = loanArrearsPositionResult.LoanDisbursedDate;
        loanAmount = loanArrearsPositionResult.LoanAmount;
        loanTermInMonths = loanArrearsPositionResult.LoanTermInMonths;
        loanAnnualPercentageRate = loanArrearsPositionResult.LoanAnnualPercentageRate;
        loanInterestCalculationMode = loanArrearsPositionResult.LoanInterestCalculationMode;
        loanInterestCalculationModeDescription = loanArrearsPositionResult.LoanInterestCalculationModeDescription;
        loanPaymentFrequencyPerYear = loanArrearsPositionResult.LoanPaymentFrequencyPerYear;
        loanPaymentFrequencyPerYearDescription = loanArrearsPositionResult.LoanPaymentFrequencyPerYearDescription;
        loanGracePeriod = loanArrearsPositionResult.LoanGracePeriod;
        loanLastPaymentDueDate = loanArrearsPositionResult.LoanLastPaymentDueDate;
        loanBalance = loanArrearsPositionResult.LoanBalance;
        loanBalanceExpected = loanArrearsPositionResult.LoanBalanceExpected;
        loanDefaultAmount = loanArrearsPositionResult.LoanDefaultAmount;
        loanPrepaidAmount = loanArrearsPositionResult.LoanPrepaidAmount;
        loanDefaultTimeline = loanArrearsPositionResult.LoanDefaultTimeline;
        loanClassification = loanArrearsPositionResult.LoanClassification;
        loanClassificationDescription = loanArrearsPositionResult.LoanClassificationDescription;
        loanLossProvisionPercentage = loanArrearsPositionResult.LoanLossProvisionPercentage;
        loanLossProvisionAmount = loanArrearsPositionResult.LoanLossProvisionAmount;
        loanInterestDefaultAmount = loanArrearsPositionResult.LoanInterestDefaultAmount;
        loanClassificationMode = loanArrearsPositionResult.LoanClassificationMode;
    }

    /// <summary>
    /// Future value. Converts an annual percentage and a term in months into a per-period rate and
    /// a number of periods, then defers to Financial.FV. For example, with APR 12 and a frequency
    /// of 12, the rate is 0.01 per period, and a 24-month term gives 24 periods.
    /// </summary>
    [SqlFunction]
    public static SqlDouble FV(
        int interestCalculationMode,
        int termInMonths,
        int paymentFrequencyPerYear,
        double APR,
        double Pmt,
        double PV = 0,
        int Due = 0)
    {
        var rate = APR / 100 / paymentFrequencyPerYear;
        // Dividing by 12.0 forces floating-point division, so terms that are not whole years still
        // work: 18 months at a frequency of 12 gives 18 periods, and 10 months at a frequency of 4
        // gives about 3.33.
        var nper = (termInMonths / 12.0) * paymentFrequencyPerYear;

        // Due 0 means payments at the end of each period and 1 means at the beginning.
        // Financial.FV follows the cash-flow sign convention, so a positive present value or
        // payment produces a negative future value.
        return (SqlDouble)Microsoft.VisualBasic.Financial.FV(rate, nper, Pmt, PV, (DueDate)Due);
    }

    /// <summary>
    /// Present value from a payment. For ReducingBalance and StraightLine, the loan amount is
    /// rebuilt with KFactor, a schedule is generated, and the sum of its principal column is
    /// returned. The annuity and fixed modes use Financial.PV directly.
    /// </summary>
    [SqlFunction]
    public static SqlDouble PV(
        int interestCalculationMode,
        int termInMonths,
        int paymentFrequencyPerYear,
        double APR,
        double Pmt,
        int roundingType = 0,
        double FV = 0,
        int Due = 0)
    {
        double result = 0;
        List<AmortizationTableResult> amortizationTable;
        
        switch ((InterestCalculationMode)interestCalculationMode)
        {
            case InterestCalculationMode.ReducingBalance:
                amortizationTable = ReducingBalanceScheduleGivenPmt(paymentFrequencyPerYear: paymentFrequencyPerYear, termInMonths: termInMonths, APR: APR, Pmt: Pmt, roundingType: roundingType);
                // Summing principal, rather than returning the KFactor amount directly, makes the
                // result reflect the schedule's rounded principal instalments.
                if (amortizationTable != null) foreach (var item in amortizationTable) result += (double)item.PrincipalPayment.Value;
                break;
            case InterestCalculationMode.StraightLine:
                amortizationTable = StraightLineScheduleGivenPmt(paymentFrequencyPerYear : paymentFrequencyPerYear, termInMonths : termInMonths, APR : APR, Pmt : Pmt, roundingType : roundingType);
                if (amortizationTable != null) foreach (var item in amortizationTable) result += (double)item.PrincipalPayment.Value;
                break;
            case InterestCalculationMode.StraightLineAmortization:
            case InterestCalculationMode.DiminishingBalanceAmortization:
            case InterestCalculationMode.FixedInterest:
                // Same rate and period conversion as in FV.
                var rate = APR / 100 / paymentFrequencyPerYear;
                var nper = (termInMonths / 12.0) * paymentFrequencyPerYear;
                // FV and Due pass through to Financial.PV, whose result has the opposite sign to
                // the payment.
                result = Microsoft.VisualBasic.Financial.PV(rate, nper, Pmt, FV, (DueDate)Due);
                break;
        }

        return (SqlDouble)result;
    }

    /// <summary>
    /// Instalment for a given loan amount. For ReducingBalance and StraightLine, this is the first
    /// instalment: equal principal plus one period's interest on the full amount.
    /// </summary>
    [SqlFunction]
    public static SqlDouble Pmt(
        int interestCalculationMode,
        int termInMonths,
        int paymentFrequencyPerYear,
        double APR,
        double PV,
        double FV = 0,
        int Due = 0)
    {
        double result = 0;
        var rate = APR / 100 / paymentFrequencyPerYear;
        var nper = (termInMonths / 12.0) * paymentFrequencyPerYear;
        
        switch ((InterestCalculationMode)interestCalculationMode)
        {
            case InterestCalculationMode.ReducingBalance:
            case InterestCalculationMode.StraightLine:
                // Example: PV 12,000, APR 12, monthly, 12 months gives 1,000 principal plus 120
                // interest, or 1,120. For ReducingBalance the later instalments are smaller, so
                // this is only the first one.
                var principal = PV / nper;
                var interest = PV * rate;
                result = principal + interest;
                break;
            case InterestCalculationMode.StraightLineAmortization:
            case InterestCalculationMode.DiminishingBalanceAmortization:
                // Annuity payment from Financial.Pmt, with the opposite sign to PV. For example,
                // PV 12,000 at 1 percent for 12 periods returns about -1,066.19.
                result = Microsoft.VisualBasic.Financial.Pmt(rate, nper, PV, FV, (DueDate)Due);
                break;
            case InterestCalculationMode.FixedInterest:
                // Principal is divided by termInMonths, matching FixedInterestSchedule, which has
                // one row per month of the term.
                var principal2 = PV / termInMonths;
                // Per-period interest on the full amount: APR 12 with a frequency of 12 gives 1
                // percent, so 12,000 yields 120.
                var interest2 = PV * (APR / (paymentFrequencyPerYear * 100));
                result = principal2 + interest2;
                break;
        }
        
        return (SqlDouble)result;
    }

    /// <summary>
    /// Principal part of payment number Per in an annuity, computed by Financial.PPmt with the same
    /// rate and period conversion as FV.
    /// </summary>
    [SqlFunction]
    public static SqlDouble PPmt(
        int interestCalculationMode,
        int termInMonths,
        int paymentFrequencyPerYear,
        double APR,
        double Per,
        double PV,
        double FV = 0,
        int Due = 0)
    {
        var rate = APR / 100 / paymentFrequencyPerYear;
        var nper = (termInMonths / 12.0) * paymentFrequencyPerYear;
        return (SqlDouble)Microsoft.VisualBasic.Financial.PPmt(rate, Per, nper, PV, FV, (DueDate)Due);
    }

    /// <summary>
    /// Interest part of payment number Per, computed by Financial.IPmt with the same conversion.
    /// </summary>
    [SqlFunction]
    public static SqlDouble IPmt(
        int interestCalculationMode,
        int termInMonths,
        int paymentFrequencyPerYear,
        double APR,
        double Per,
        double PV,
        double FV = 0,
        int Due = 0)
    {
        var rate = APR / 100 / paymentFrequencyPerYear;
        var nper = (termInMonths / 12.0) * paymentFrequencyPerYear;
        return (SqlDouble)Microsoft.VisualBasic.Financial.IPmt(rate, Per, nper, PV, FV, (DueDate)Due);
    }

    /// <summary>
    /// Number of payment periods (not months) needed to pay off PV at Pmt per period. The result is
    /// whatever Financial.NPer returns for the converted rate, which can be fractional when the
    /// payment does not divide evenly.
    /// </summary>
    [SqlFunction]
    public static SqlDouble NPer(
        int interestCalculationMode,
        int paymentFrequencyPerYear,
        double APR,
        double Pmt,
        double PV,
        double FV = 0,
        int Due = 0)
    {
        var rate = APR / 100 / paymentFrequencyPerYear;
        return (SqlDouble)Microsoft.VisualBasic.Financial.NPer(rate, Pmt, PV, FV, (DueDate)Due);
    }

    /// <summary>
    /// Straight-line depreciation per period, (initialCost - residualValue) / usefulLife. For
    /// example, (10,000 - 1,000) / 5 = 1,800.
    /// </summary>
    [SqlFunction]
    public static SqlDouble SLN(double initialCost, double residualValue, double usefulLife)
    {
        return (SqlDouble)Microsoft.VisualBasic.Financial.SLN(initialCost, residualValue, usefulLife);
    }
    
    /// <summary>
    /// Sum-of-years-digits depreciation for the given period. For a 5-period life the weights are
    /// 5, 4, 3, 2 and 1 out of 15, so period 1 of a 9,000 depreciable amount gives 3,000.
    /// </summary>
    [SqlFunction]
    public static SqlDouble SYD(double initialCost, double residualValue, double usefulLife, double period)
    {
        return (SqlDouble)Microsoft.VisualBasic.Financial.SYD(initialCost, residualValue, usefulLife, period);
    }
    
    /// <summary>
    /// Fixed-declining-balance depreciation, computed by hand. The rate makes the cost fall to the
    /// residual value over usefulLife periods, and month is the number of months of use in the
    /// first period. The rate is not rounded.
    /// </summary>
    [SqlFunction]
    public static SqlDouble DB(double initialCost, double residualValue, double usefulLife, double period, int month)
    {
        // Cost 10,000, residual 1,000, life 5: rate = 1 - 0.1^(1/5), which is about 0.369.
        var rate = 1 - Math.Pow(residualValue / initialCost, 1.0 / usefulLife);
        double depreciation = 0;
        double remainingBalance = initialCost;
        // The first period is prorated by months in service: with month 6, 10,000 × 0.369 × 0.5
        // gives about 1,845.
        var depreciationForPeriodOne = initialCost * rate * (month / 12.0);
        remainingBalance = remainingBalance - depreciationForPeriodOne;
        depreciation = depreciationForPeriodOne;
        
        // i counts the periods already done, and each pass depreciates the remaining balance. For
        // period 2 in the example, (10,000 - 1,845) × 0.369 gives about 3,009.
        for (var i = 1; i < period; i++)
        {
            // Reached only when period is beyond usefulLife. The extra period takes the part of
            // the first year not yet used, (12 - month)/12 of a full charge, and returns at once.
            if (i == usefulLife)
            {
                depreciation = remainingBalance * rate * (12 - month) / 12;
                remainingBalance = remainingBalance - depreciation;
                return (SqlDouble)depreciation;
            }
            
            depreciation = remainingBalance * rate;
            remainingBalance = remainingBalance - depreciation;
        }
        
        // A period of 1 or less returns the first, prorated charge.
        return (SqlDouble)depreciation;
    }
    
    /// <summary>
    /// Double-declining-balance depreciation from Financial.DDB, using its default factor.
    /// </summary>
    [SqlFunction]
    public static SqlDouble DDB(double initialCost, double residualValue, double usefulLife, double period)
    {
        return (SqlDouble)Microsoft.VisualBasic.Financial.DDB(initialCost, residualValue, usefulLife, period);
    }
    
    /// <summary>
    /// Passes factor to Financial.DDB, so the declining rate is factor / usefulLife for the given
    /// period. A factor of 1.5 gives 150 percent declining balance.
    /// </summary>
    [SqlFunction]
    public static SqlDouble VDB(double initialCost, double residualValue, double usefulLife, double period, double factor)
    {
        return (SqlDouble)Microsoft.VisualBasic.Financial.DDB(initialCost, residualValue, usefulLife, period, factor);
    }

    /// <summary>
    /// Equal principal each period plus interest on the balance left after the previous period.
    /// Example with PV 12,000, APR 12, monthly, 12 months: principal is 1,000; period 1 interest is
    /// 120 (payment 1,120, ending balance 11,000); period 2 interest is 110 (payment 1,110); and so
    /// on.
    /// </summary>
    private static List<AmortizationTableResult> ReducingBalanceSchedule(int paymentFrequencyPerYear, int termInMonths, double APR, double PV, int roundingType, DateTime? dtDate = null, bool rebaseDueDate = false)
    {
        var amortizationTable = new List<AmortizationTableResult>();
        
        // The first due date is one period after the start, or the end of the start month when
        // monthly dates are rebased.
        var dueDate = SeedDueDate(paymentFrequencyPerYear, dtDate, rebaseDueDate);
        // Converts the annual percentage to a per-period fraction: 12 percent with a frequency of
        // 12 gives 0.01.
        var rate = APR / 100 / paymentFrequencyPerYear;
        var nper = (termInMonths / 12.0) * paymentFrequencyPerYear;
        
        // Takes the magnitude of PV, so callers may pass the loan amount with either sign.
        var PV2 = PV * -1 > 0 ? PV * -1 : PV;
        // The principal per period is fixed once, rounded by ApplyRounding with the given rounding
        // type and two decimals.
        var principal = (PV2 / nper).ApplyRounding(roundingType, 2);
        
        // The loop runs while i is below nper, so a fractional period count rounds up: nper 2.5
        // produces 3 rows.
        for (var i = 0; i < nper; i++)
        {
            var period = i + 1;
            
            if (i != 0)
            {
                // Steps the due date by one period. SemiMonthly is a fixed 15 days, not the 1st
                // and 15th. A frequency value outside the enum leaves the date unchanged, so those
                // rows repeat the same date.
                switch ((PaymentFrequencyPerYear)paymentFrequencyPerYear)
                {
                    case PaymentFrequencyPerYear.Annual: dueDate = dueDate.AddYears(1); break;
                    case PaymentFrequencyPerYear.SemiAnnual: dueDate = dueDate.AddMonths(6); break;
                    case PaymentFrequencyPerYear.TriAnnual: dueDate = dueDate.AddMonths(4); break;
                    case PaymentFrequencyPerYear.Quarterly: dueDate = dueDate.AddMonths(3); break;
                    case PaymentFrequencyPerYear.BiMonthly: dueDate = dueDate.AddMonths(2); break;
                    case PaymentFrequencyPerYear.Monthly: dueDate = dueDate.AddMonths(1); break;
                    case PaymentFrequencyPerYear.SemiMonthly: dueDate = dueDate.AddDays(15); break;
                    case PaymentFrequencyPerYear.BiWeekly: dueDate = dueDate.AddDays(14); break;
                    case PaymentFrequencyPerYear.Weekly: dueDate = dueDate.AddDays(7); break;
                    case PaymentFrequencyPerYear.Daily: dueDate = dueDate.AddDays(1); break;
                }
                // When monthly dates are rebased, each stepped date is pushed to its month end: 30
                // April plus one month is 30 May, which becomes 31 May. The time of day set by
                // SeedDueDate is kept.
                if (rebaseDueDate && paymentFrequencyPerYear == (int)PaymentFrequencyPerYear.Monthly) dueDate = GetLastDayOfMonth(dueDate);
            }
            
            // Interest is charged on this period's opening balance, which is why the instalments
            // decline.
            var interest = (PV2 * rate).ApplyRounding(roundingType, 2);
            // The balance falls by the rounded principal, so after the last row a few cents may
            // remain or be overpaid. Math.Abs hides the sign of any such remainder.
            var endingBalance = PV2 - principal;

            // Every monetary column is stored as an absolute value.
            amortizationTable.Add(new AmortizationTableResult(
                (SqlInt32)period,
                (SqlDateTime)dueDate,
                (SqlDecimal)(decimal)System.Math.Abs(PV2),
                (SqlDecimal)(decimal)System.Math.Abs(principal + interest),
                (SqlDecimal)(decimal)System.Math.Abs(interest),
                (SqlDecimal)(decimal)System.Math.Abs(principal),
                (SqlDecimal)(decimal)System.Math.Abs(endingBalance)));

            // The ending balance becomes the next row's starting balance.
            PV2 = endingBalance;
        }
        
        return amortizationTable;
    }

    /// <summary>
    /// Flat-rate schedule: principal and interest are both computed once from the original amount,
    /// so every instalment is identical. With PV 12,000, APR 12, monthly, 12 months, each row has
    /// principal 1,000, interest 120 and payment 1,120. Total interest is 1,440, compared with 780
    /// under ReducingBalance.
    /// </summary>
    private static List<AmortizationTableResult> StraightLineSchedule(int paymentFrequencyPerYear, int termInMonths, double APR, double PV, int roundingType, DateTime? dtDate = null, bool rebaseDueDate = false)
    {
        var amortizationTable = new List<AmortizationTableResult>();
        
        var dueDate = SeedDueDate(paymentFrequencyPerYear, dtDate, rebaseDueDate);
        var rate = APR / 100 / paymentFrequencyPerYear;
        var nper = (termInMonths / 12.0) * paymentFrequencyPerYear;
        
        var PV2 = PV * -1 > 0 ? PV * -1 : PV;
        var principal = (PV2 / nper).ApplyRounding(roundingType, 2);
        // Interest is fixed on the full original amount and is not recomputed inside the loop.
        var interest = (PV2 * rate).ApplyRounding(roundingType, 2);
        
        for (var i = 0; i < nper; i++)
        {
            var period = i + 1;
            
            if (i != 0)
            {
                switch ((PaymentFrequencyPerYear)paymentFrequencyPerYear)
                {
                    case PaymentFrequencyPerYear.Annual: dueDate = dueDate.AddYears(1); break;
                    case PaymentFrequencyPerYear.SemiAnnual: dueDate = dueDate.AddMonths(6); break;
                    case PaymentFrequencyPerYear.TriAnnual: dueDate = dueDate.AddMonths(4); break;
                    case PaymentFrequencyPerYear.Quarterly: dueDate = dueDate.AddMonths(3); break;
                    case PaymentFrequencyPerYear.BiMonthly: dueDate = dueDate.AddMonths(2); break;
                    case PaymentFrequencyPerYear.Monthly: dueDate = dueDate.AddMonths(1); break;
                    case PaymentFrequencyPerYear.SemiMonthly: dueDate = dueDate.AddDays(15); break;
                    case PaymentFrequencyPerYear.BiWeekly: dueDate = dueDate.AddDays(14); break;
                    case PaymentFrequencyPerYear.Weekly: dueDate = dueDate.AddDays(7); break;
                    case PaymentFrequencyPerYear.Daily: dueDate = dueDate.AddDays(1); break;
                }
                if (rebaseDueDate && paymentFrequencyPerYear == (int)PaymentFrequencyPerYear.Monthly) dueDate = GetLastDayOfMonth(dueDate);
            }
            
            // Only the balance changes from row to row; the split of the payment stays the same.
            var endingBalance = PV2 - principal;
            
            amortizationTable.Add(new AmortizationTableResult(
                (SqlInt32)period,
                (SqlDateTime)dueDate,
                (SqlDecimal)(decimal)System.Math.Abs(PV2),
                (SqlDecimal)(decimal)System.Math.Abs(principal + interest),
                (SqlDecimal)(decimal)System.Math.Abs(interest),
                (SqlDecimal)(decimal)System.Math.Abs(principal),
                (SqlDecimal)(decimal)System.Math.Abs(endingBalance)));
            
            PV2 = endingBalance;
        }
        
        return amortizationTable;
    }

    /// <summary>
    /// Runs an annuity schedule, totals its interest and principal, and divides each total evenly
    /// over the periods. The result is a constant instalment with the annuity's total cost. For
    /// 12,000 at 1 percent a month over 12 months, the annuity interest is about 794, so each row
    /// carries about 66.19 interest and 1,000 principal.
    /// </summary>
    private static List<AmortizationTableResult> StraightLineAmortizationSchedule(int paymentFrequencyPerYear, int termInMonths, double APR, double PV, int roundingType, DateTime? dtDate = null, bool rebaseDueDate = false)
    {
        var amortizationTable = new List<AmortizationTableResult>();
        
        var dueDate = SeedDueDate(paymentFrequencyPerYear, dtDate, rebaseDueDate);
        // Uses the same period count as the other builders.
        var nper = (termInMonths / 12.0) * paymentFrequencyPerYear;
        
        // Magnitude of the loan, used only for the running balances below.
        var PV2 = PV * -1 > 0 ? PV * -1 : PV;
        
        // Rebasing is not passed on. Only the totals of this inner schedule are used, so its dates
        // do not matter.
        var amortizationTable2 = DiminishingBalanceAmortizationSchedule(paymentFrequencyPerYear: paymentFrequencyPerYear, termInMonths: termInMonths, APR: APR, PV: PV, roundingType: roundingType, dtDate: dtDate);
        var interestTable = 0.0;
        var principalTable = 0.0;
        
        foreach (var result in amortizationTable2)
        {
            interestTable += (double)result.InterestPayment.Value;
            principalTable += (double)result.PrincipalPayment.Value;
        }
        
        // Per-period shares: each row carries one nper-th of the annuity's total interest and
        // total principal.
        var interest = interestTable / nper;
        var principal = principalTable / nper;
        
        for (var i = 0; i < nper; i++)
        {
            var period = i + 1;
            
            if (i != 0)
            {
                switch ((PaymentFrequencyPerYear)paymentFrequencyPerYear)
                {
                    case PaymentFrequencyPerYear.Annual: dueDate = dueDate.AddYears(1); break;
                    case PaymentFrequencyPerYear.SemiAnnual: dueDate = dueDate.AddMonths(6); break;
                    case PaymentFrequencyPerYear.TriAnnual: dueDate = dueDate.AddMonths(4); break;
                    case PaymentFrequencyPerYear.Quarterly: dueDate = dueDate.AddMonths(3); break;
                    case PaymentFrequencyPerYear.BiMonthly: dueDate = dueDate.AddMonths(2); break;
                    case PaymentFrequencyPerYear.Monthly: dueDate = dueDate.AddMonths(1); break;
                    case PaymentFrequencyPerYear.SemiMonthly: dueDate = dueDate.AddDays(15); break;
                    case PaymentFrequencyPerYear.BiWeekly: dueDate = dueDate.AddDays(14); break;
                    case PaymentFrequencyPerYear.Weekly: dueDate = dueDate.AddDays(7); break;
                    case PaymentFrequencyPerYear.Daily: dueDate = dueDate.AddDays(1); break;
                }
                if (rebaseDueDate && paymentFrequencyPerYear == (int)PaymentFrequencyPerYear.Monthly) dueDate = GetLastDayOfMonth(dueDate);
            }
            
            // The balance decreases by the same principal share every period.
            var endingBalance = PV2 - principal;
            
            amortizationTable.Add(new AmortizationTableResult(
                (SqlInt32)period,
                (SqlDateTime)dueDate,
                (SqlDecimal)(decimal)System.Math.Abs(PV2),
                (SqlDecimal)(decimal)System.Math.Abs(principal + interest),
                (SqlDecimal)(decimal)System.Math.Abs(interest),
                (SqlDecimal)(decimal)System.Math.Abs(principal),
                (SqlDecimal)(decimal)System.Math.Abs(endingBalance)));
            
            PV2 = endingBalance;
        }
        
        return amortizationTable;
    }

    /// <summary>
    /// Annuity schedule in which every row comes from closed-form Financial functions instead of a
    /// running balance. The payment is constant, and each period's interest, principal and balances
    /// are derived from the period number. For 12,000 at 1 percent over 12 periods: payment about
    /// 1,066.19; period 1 interest 120, principal 946.19, ending balance about 11,053.81.
    /// </summary>
    private static List<AmortizationTableResult> DiminishingBalanceAmortizationSchedule(int paymentFrequencyPerYear, int termInMonths, double APR, double PV, int roundingType, DateTime? dtDate = null, bool rebaseDueDate = false)
    {
        var amortizationTable = new List<AmortizationTableResult>();
        
        var dueDate = SeedDueDate(paymentFrequencyPerYear, dtDate, rebaseDueDate);
        var rate = APR / 100 / paymentFrequencyPerYear;
        var nper = (termInMonths / 12.0) * paymentFrequencyPerYear;
        
        // PV2 is never updated in the loop, so every row is computed from the original amount and
        // the period number.
        var PV2 = PV;
        
        for (var i = 0; i < nper; i++)
        {
            var period = i + 1;
            
            if (i != 0)
            {
                switch ((PaymentFrequencyPerYear)paymentFrequencyPerYear)
                {
                    case PaymentFrequencyPerYear.Annual: dueDate = dueDate.AddYears(1); break;
                    case PaymentFrequencyPerYear.SemiAnnual: dueDate = dueDate.AddMonths(6); break;
                    case PaymentFrequencyPerYear.TriAnnual: dueDate = dueDate.AddMonths(4); break;
                    case PaymentFrequencyPerYear.Quarterly: dueDate = dueDate.AddMonths(3); break;
                    case PaymentFrequencyPerYear.BiMonthly: dueDate = dueDate.AddMonths(2); break;
                    case PaymentFrequencyPerYear.Monthly: dueDate = dueDate.AddMonths(1); break;
                    case PaymentFrequencyPerYear.SemiMonthly: dueDate = dueDate.AddDays(15); break;
                    case PaymentFrequencyPerYear.BiWeekly: dueDate = dueDate.AddDays(14); break;
                    case PaymentFrequencyPerYear.Weekly: dueDate = dueDate.AddDays(7); break;
                    case PaymentFrequencyPerYear.Daily: dueDate = dueDate.AddDays(1); break;
                }
                if (rebaseDueDate && paymentFrequencyPerYear == (int)PaymentFrequencyPerYear.Monthly) dueDate = GetLastDayOfMonth(dueDate);
            }
            
            // The starting balance is the present value of the payments still remaining, including
            // this one. Member access binds before the unary minus, so ApplyRounding runs first
            // and then the sign is flipped.
            var startingBalance = -Microsoft.VisualBasic.Financial.PV(rate, nper - (period - 1), Microsoft.VisualBasic.Financial.Pmt(rate, nper, PV2, 0, 0), 0, 0).ApplyRounding(roundingType, 2);
            // The constant instalment, recomputed identically on every row.
            var payment = Microsoft.VisualBasic.Financial.Pmt(rate, nper, PV2, 0, 0).ApplyRounding(roundingType, 2);
            // IPmt and PPmt take the 1-based period number; before rounding, their sum equals the
            // payment.
            var interest = Microsoft.VisualBasic.Financial.IPmt(rate, period, nper, PV2, 0, 0).ApplyRounding(roundingType, 2);
            var principal = Microsoft.VisualBasic.Financial.PPmt(rate, period, nper, PV2, 0, 0).ApplyRounding(roundingType, 2);
            // The ending balance is the present value of the payments left after this one, so the
            // last row ends at 0 apart from rounding.
            var endingBalance = -Microsoft.VisualBasic.Financial.PV(rate, nper - period, Microsoft.VisualBasic.Financial.Pmt(rate, nper, PV2, 0, 0), 0, 0).ApplyRounding(roundingType, 2);
            
            // Financial results carry cash-flow signs opposite to PV, so Math.Abs makes every
            // column positive.
            amortizationTable.Add(new AmortizationTableResult(
                (SqlInt32)period,
                (SqlDateTime)dueDate,
                (SqlDecimal)(decimal)System.Math.Abs(startingBalance),
                (SqlDecimal)(decimal)System.Math.Abs(payment),
                (SqlDecimal)(decimal)System.Math.Abs(interest),
                (SqlDecimal)(decimal)System.Math.Abs(principal),
                (SqlDecimal)(decimal)System.Math.Abs(endingBalance)));
        }
        
        return amortizationTable;
    }

    /// <summary>
    /// Builds one row per month of the term. Each row has equal principal, PV / termInMonths, and
    /// interest at APR / (frequency × 100) on the balance carried from the previous row. Values are
    /// stored as computed, without Math.Abs.
    /// </summary>
    private static List<AmortizationTableResult> FixedInterestSchedule(int paymentFrequencyPerYear, int termInMonths, double APR, double PV, int roundingType, DateTime? dtDate = null, bool rebaseDueDate = false)
    {
        var amortizationTable = new List<AmortizationTableResult>();
        
        var dueDate = SeedDueDate(paymentFrequencyPerYear, dtDate, rebaseDueDate);
        // With APR 12 and a frequency of 12, this is 0.01 per row. The rate is per payment period,
        // while the row count follows termInMonths.
        var rate = APR / (paymentFrequencyPerYear * 100);
        
        var PV2 = PV * -1 > 0 ? PV * -1 : PV;
        // Divides by the month count, not by nper: 12,000 over 12 months gives 1,000 per row.
        var principal = (PV2 / termInMonths).ApplyRounding(roundingType, 2);
        
        // The row count equals termInMonths; the due-date step still follows the frequency.
        for (var i = 0; i < termInMonths; i++)
        {
            var period = i + 1;
            
            if (i != 0)
            {
                switch ((PaymentFrequencyPerYear)paymentFrequencyPerYear)
                {
                    case PaymentFrequencyPerYear.Annual: dueDate = dueDate.AddYears(1); break;
                    case PaymentFrequencyPerYear.SemiAnnual: dueDate = dueDate.AddMonths(6); break;
                    case PaymentFrequencyPerYear.TriAnnual: dueDate = dueDate.AddMonths(4); break;
                    case PaymentFrequencyPerYear.Quarterly: dueDate = dueDate.AddMonths(3); break;
                    case PaymentFrequencyPerYear.BiMonthly: dueDate = dueDate.AddMonths(2); break;
                    case PaymentFrequencyPerYear.Monthly: dueDate = dueDate.AddMonths(1); break;
                    case PaymentFrequencyPerYear.SemiMonthly: dueDate = dueDate.AddDays(15); break;
                    case PaymentFrequencyPerYear.BiWeekly: dueDate = dueDate.AddDays(14); break;
                    case PaymentFrequencyPerYear.Weekly: dueDate = dueDate.AddDays(7); break;
                    case PaymentFrequencyPerYear.Daily: dueDate = dueDate.AddDays(1); break;
                }
                if (rebaseDueDate && paymentFrequencyPerYear == (int)PaymentFrequencyPerYear.Monthly) dueDate = GetLastDayOfMonth(dueDate);
            }
            
            // Interest is recomputed on each row from the carried balance. For monthly loans the
            // figures therefore match ReducingBalanceSchedule: for 12,000 at APR 12, interest is
            // 120, then 110, and so on.
            var interest = (PV2 * rate).ApplyRounding(roundingType, 2);
            var endingBalance = PV2 - principal;

            amortizationTable.Add(new AmortizationTableResult(
                (SqlInt32)period,
                (SqlDateTime)dueDate,
                (SqlDecimal)(decimal)PV2,
                (SqlDecimal)(decimal)(principal + interest),
                (SqlDecimal)(decimal)interest,
                (SqlDecimal)(decimal)principal,
                (SqlDecimal)(decimal)endingBalance));
            
            PV2 = endingBalance;
        }
        
        return amortizationTable;
    }
    
    /// <summary>
    /// Builds a ReducingBalance schedule for the loan amount implied by a given first instalment.
    /// The schedule starts from today because no date is passed.
    /// </summary>
    private static List<AmortizationTableResult> ReducingBalanceScheduleGivenPmt(int paymentFrequencyPerYear, int termInMonths, double APR, double Pmt, int roundingType)
    {
        var amortizationTable = new List<AmortizationTableResult>();
        var kFactor = KFactor(paymentFrequencyPerYear, termInMonths, APR, Pmt);
        // A NaN factor (for example Pmt 0, which gives 0/0) yields an empty schedule, and PV then
        // returns 0.
        if (double.IsNaN(kFactor)) return amortizationTable;
        // Pmt × KFactor is the loan whose first instalment equals Pmt: 1,120 × 10.714 is about
        // 12,000 for APR 12, monthly, 12 months.
        var amount = Pmt * kFactor;
        amortizationTable = ReducingBalanceSchedule(paymentFrequencyPerYear: paymentFrequencyPerYear, termInMonths: termInMonths, APR: APR, PV: amount, roundingType: roundingType, dtDate: null);
        return amortizationTable;
    }

    /// <summary>
    /// Same reconstruction for the StraightLine schedule, whose instalments all equal the first.
    /// </summary>
    private static List<AmortizationTableResult> StraightLineScheduleGivenPmt(int paymentFrequencyPerYear, int termInMonths, double APR, double Pmt, int roundingType)
    {
        var amortizationTable = new List<AmortizationTableResult>();
        var kFactor = KFactor(paymentFrequencyPerYear, termInMonths, APR, Pmt);
        if (double.IsNaN(kFactor)) return amortizationTable;
        var amount = Pmt * kFactor;
        amortizationTable = StraightLineSchedule(paymentFrequencyPerYear: paymentFrequencyPerYear, termInMonths: termInMonths, APR: APR, PV: amount, roundingType: roundingType, dtDate: null);
        return amortizationTable;
    }

    /// <summary>
    /// Ratio of a loan amount to its first equal-principal instalment. Pmt cancels out, so the
    /// factor is 1 / (1/nper + rate): with nper 12 and rate 0.01 it is 1 / (0.0833 + 0.01), about
    /// 10.714. Pmt matters only when it is 0, where the ratio becomes 0/0, which is NaN.
    /// </summary>
    private static double KFactor(int paymentFrequencyPerYear, int termInMonths, double APR, double Pmt)
    {
        var rate = APR / 100 / paymentFrequencyPerYear;
        var nper = (termInMonths / 12.0) * paymentFrequencyPerYear;
        var principal = Pmt / nper;
        var interest = Pmt * rate;
        var kFactor = Pmt / (principal + interest);
        return kFactor;
    }
    
    /// <summary>
    /// Computes the first due date of a schedule. With monthly rebasing it is the last day of the
    /// start date's own month, so a 10 March start gives 31 March. Otherwise it is one period after
    /// the start, so the same start with monthly payments gives 10 April.
    /// </summary>
    private static DateTime SeedDueDate(int paymentFrequencyPerYear, DateTime? dtDate = null, bool rebaseDueDate = false)
    {
        var dueDate = dtDate ?? DateTime.Today;
        
        // Only the Monthly frequency is rebased; for all other frequencies rebaseDueDate has no
        // effect here.
        if (rebaseDueDate && paymentFrequencyPerYear == (int)PaymentFrequencyPerYear.Monthly) dueDate = GetLastDayOfMonth(dueDate);
        else
        {
            // Same step table as in the schedule loops. An unknown frequency leaves the start date
            // as the first due date.
            switch ((PaymentFrequencyPerYear)paymentFrequencyPerYear)
            {
                case PaymentFrequencyPerYear.Annual: dueDate = dueDate.AddYears(1); break;
                case PaymentFrequencyPerYear.SemiAnnual: dueDate = dueDate.AddMonths(6); break;
                case PaymentFrequencyPerYear.TriAnnual: dueDate = dueDate.AddMonths(4); break;
                case PaymentFrequencyPerYear.Quarterly: dueDate = dueDate.AddMonths(3); break;
                case PaymentFrequencyPerYear.BiMonthly: dueDate = dueDate.AddMonths(2); break;
                case PaymentFrequencyPerYear.Monthly: dueDate = dueDate.AddMonths(1); break;
                case PaymentFrequencyPerYear.SemiMonthly: dueDate = dueDate.AddDays(15); break;
                case PaymentFrequencyPerYear.BiWeekly: dueDate = dueDate.AddDays(14); break;
                case PaymentFrequencyPerYear.Weekly: dueDate = dueDate.AddDays(7); break;
                case PaymentFrequencyPerYear.Daily: dueDate = dueDate.AddDays(1); break;
            }
        }
        
        // The time of day is discarded and replaced by 23:59:59, or by the current time when the
        // due date is today. Later steps keep this time, so every due date in a schedule shares
        // it.
        dueDate = AdjustTimeSpan(dueDate.Date);
        
        return dueDate;
    }

    /// <summary>
    /// Moves a value that sits exactly at midnight to the end of its day, so that strict 'less
    /// than' and 'on or before' comparisons include the whole day. Values with any time of day are
    /// returned unchanged.
    /// </summary>
    private static DateTime AdjustTimeSpan(DateTime value)
    {
        if (value.TimeOfDay == TimeSpan.Zero)
        {
            // For today, the current moment is used instead of 23:59:59, so entries made later
            // today are not yet counted. A midnight value on any other day becomes 23:59:59 of
            // that day.
            return value.Date == DateTime.Today ? DateTime.Now : value.Add(new TimeSpan(23, 59, 59));
        }
        
        return value;
    }
    
    /// <summary>
    /// Returns the last day of the month containing dtDate by adding a month and then stepping back
    /// by the new day-of-month. 10 March becomes 10 April and then 31 March. 31 January becomes 28
    /// February (AddMonths clamps) and then 31 January. The time of day is preserved.
    /// </summary>
    private static DateTime GetLastDayOfMonth(DateTime dtDate)
    {
        var dt = dtDate;
        dt = dt.AddMonths(1);
        dt = dt.AddDays(-dt.Day);
        
        return dt;
    }
    
    #region Audit Logs
    
    /// <summary>
    /// Turns an XML audit payload into readable text, one line per changed column, each in the form
    /// 'ColumnName: x, OriginalValue: y, NewValue: z,'. Null, blank or non-XML content gives an
    /// empty string. So does any deserialization error, because result is assigned only once the
    /// text is complete.
    /// </summary>
    private static string FlattenAuditInfo(SqlString content)
    {
        var result = string.Empty;
        try
        {
            if (!content.IsNull)
            {
                if (!string.IsNullOrWhiteSpace(content.ToString()))
                {
                    // Only content that begins with an XML declaration is parsed; free-text
                    // narration comes back as an empty string.
                    if (content.ToString().StartsWith("<?xml"))
                    {
                        var serializer = new XmlSerializer(typeof(AuditInfoWrapper));
                        // The reader prohibits DTDs and has no resolver, so no external entities
                        // or documents are fetched during deserialization.
                        var auditInfoWrapper = (AuditInfoWrapper)serializer.Deserialize(XmlReader.Create(new StringReader(content.ToString()), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                        
                        var sb = new StringBuilder();
                        
                        // A payload without an AuditInfoCollection element yields an empty string.
                        if (auditInfoWrapper.AuditInfoCollection != null)
                        {
                            foreach (var auditInfo in auditInfoWrapper.AuditInfoCollection)
                                sb.AppendLine($"ColumnName: {auditInfo.ColumnName}, OriginalValue: {auditInfo.OriginalValue}, NewValue: {auditInfo.NewValue},");
                        }
                        
                        result = $"{sb}";
                    }
                }
            }
            
            return result;
        }
        catch
        {
            return result;
        }
    
    }

    /// <summary>
    /// Returns the audit log rows of one application user whose CreatedDate lies in the inclusive
    /// range. All three FindAuditLogs functions share FindAuditLogs_FillRow and the AuditLogResult
    /// shape.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "FindAuditLogs_FillRow", TableDefinition = "AuditLogId uniqueidentifier, EventType nvarchar(256), TableName nvarchar(256), AdditionalNarration nvarchar(MAX), CreatedBy nvarchar(256), CreatedDate datetime")]
    public static IEnumerable FindAuditLogsByUserName(string applicationUserName, DateTime startDate, DateTime endDate)
    {
        var results = new ArrayList();
        
        using (var connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            
            using (var selectCommand = new SqlCommand("SELECT [Id], [EventType], [TableName], [AdditionalNarration], [CreatedBy], [CreatedDate] FROM [dbo].[vfin_AuditLogs] WHERE [ApplicationUserName] = @applicationUserName AND [CreatedDate] >= @startDate AND [CreatedDate] <= @endDate", connection))
            {
                var @applicationUserNameParam = selectCommand.Parameters.Add("@applicationUserName", SqlDbType.NVarChar);
                // Bound as NVarChar, so the user name is compared as Unicode text.
                @applicationUserNameParam.Value = applicationUserName;
                
                var @startDateParam = selectCommand.Parameters.Add("@startDate", SqlDbType.DateTime);
                @startDateParam.Value = startDate;
                
                var @endDateParam = selectCommand.Parameters.Add("@endDate", SqlDbType.DateTime);
                // Both ends are inclusive, and no AdjustTimeSpan is applied here, so an endDate at
                // midnight stops at the very start of that day.
                @endDateParam.Value = endDate;
                
                using (var selectCommandReader = selectCommand.ExecuteReader())
                {
                    while (selectCommandReader.Read())
                    {
                        // The Id is formatted as text and parsed back into a Guid, and the
                        // narration column is flattened into text. The other columns are passed on
                        // as SqlTypes, so NULL values stay SQL NULL.
                        results.Add(new AuditLogResult(
                            (SqlGuid)new Guid($"{selectCommandReader[0]}"),
                            (SqlString)selectCommandReader.GetSqlString(1),
                            (SqlString)selectCommandReader.GetSqlString(2),
                            (SqlString)FlattenAuditInfo(selectCommandReader.GetSqlString(3)),
                            (SqlString)selectCommandReader.GetSqlString(4),
                            (SqlDateTime)selectCommandReader.GetSqlDateTime(5)));
                    }
                }
            }
        }
        
        return results;
    }
    
    /// <summary>
    /// Same as FindAuditLogsByUserName, but covers all users in the inclusive date range.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "FindAuditLogs_FillRow", TableDefinition = "AuditLogId uniqueidentifier, EventType nvarchar(256), TableName nvarchar(256), AdditionalNarration nvarchar(MAX), CreatedBy nvarchar(256), CreatedDate datetime")]
    public static IEnumerable FindAuditLogs(DateTime startDate, DateTime endDate)
    {
        var results = new ArrayList();
        
        using (var connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            
            using (var selectCommand = new SqlCommand("SELECT [Id], [EventType], [TableName], [AdditionalNarration], [CreatedBy], [CreatedDate] FROM [dbo].[vfin_AuditLogs] WHERE [CreatedDate] >= @startDate AND [CreatedDate] <= @endDate", connection))
            {
                var @startDateParam = selectCommand.Parameters.Add("@startDate", SqlDbType.DateTime);
                @startDateParam.Value = startDate;
                
                var @endDateParam = selectCommand.Parameters.Add("@endDate", SqlDbType.DateTime);
                @endDateParam.Value = endDate;
                
                using (var selectCommandReader = selectCommand.ExecuteReader())
                {
                    while (selectCommandReader.Read())
                    {
                        results.Add(new AuditLogResult(
                            (SqlGuid)new Guid($"{selectCommandReader[0]}"),
                            (SqlString)selectCommandReader.GetSqlString(1),
                            (SqlString)selectCommandReader.GetSqlString(2),
                            (SqlString)FlattenAuditInfo(selectCommandReader.GetSqlString(3)),
                            (SqlString)selectCommandReader.GetSqlString(4),
                            (SqlDateTime)selectCommandReader.GetSqlDateTime(5)));
                    }
                }
            }
        }
        
        return results;
    }

    /// <summary>
    /// Returns the single audit log with the given id, or no rows if it does not exist.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "FindAuditLogs_FillRow", TableDefinition = "AuditLogId uniqueidentifier, EventType nvarchar(256), TableName nvarchar(256), AdditionalNarration nvarchar(MAX), CreatedBy nvarchar(256), CreatedDate datetime")]
    public static IEnumerable FindAuditLogsById(Guid id)
    {
        var results = new ArrayList();
        
        using (var connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            
            using (var selectCommand = new SqlCommand("SELECT [Id], [EventType], [TableName], [AdditionalNarration], [CreatedBy], [CreatedDate] FROM [dbo].[vfin_AuditLogs] WHERE [Id] = @id", connection))
            {
                var @idParam = selectCommand.Parameters.Add("@id", SqlDbType.UniqueIdentifier);
                @idParam.Value = id;
                
                using (var selectCommandReader = selectCommand.ExecuteReader())
                {
                    while (selectCommandReader.Read())
                    {
                        results.Add(new AuditLogResult(
                            (SqlGuid)new Guid($"{selectCommandReader[0]}"),
                            (SqlString)selectCommandReader.GetSqlString(1),
                            (SqlString)selectCommandReader.GetSqlString(2),
                            (SqlString)FlattenAuditInfo(selectCommandReader.GetSqlString(3)),
                            (SqlString)selectCommandReader.GetSqlString(4),
                            (SqlDateTime)selectCommandReader.GetSqlDateTime(5)));
                    }
                }
            }
        }
        
        return results;
    }
    
    /// <summary>
    /// Per-row callback for the three FindAuditLogs functions; the out parameters must follow their
    /// shared TableDefinition in order.
    /// </summary>
    public static void FindAuditLogs_FillRow(
        Object auditLogResultObj,
        out SqlGuid auditLogId,
        out SqlString eventType,
        out SqlString tableName,
        out SqlString additionalNarration,
        out SqlString createdBy,
        out SqlDateTime createdDate)
    {
        var auditLogResult = (AuditLogResult)auditLogResultObj;
        
        auditLogId = auditLogResult.AuditLogId;
        eventType = auditLogResult.EventType;
        tableName = auditLogResult.TableName;
        additionalNarration = auditLogResult.AdditionalNarration;
        createdBy = auditLogResult.CreatedBy;
        createdDate = auditLogResult.CreatedDate;
    }
    
    /// <summary>
    /// Splits an XML audit payload into one (ColumnName, OriginalValue, NewValue) tuple per changed
    /// column. Null, blank, non-XML or undeserializable content gives an empty list, and the
    /// flattened functions then emit no rows for that audit record.
    /// </summary>
    private static List<Tuple<SqlString, SqlString, SqlString>> DeserializeAdditionalNarration(SqlString content)
    {
        // Placeholders; each is replaced for every entry before a tuple is added.
        var ColumnName = new SqlString(string.Empty);
        var OriginalValue = new SqlString(string.Empty);
        var NewValue = new SqlString(string.Empty);
        
        var result = new List<Tuple<SqlString, SqlString, SqlString>>();
        
        try
        {
            if (!content.IsNull)
            {
                if (!string.IsNullOrWhiteSpace(content.ToString()))
                {
                    if (content.ToString().StartsWith("<?xml"))
                    {
                        var serializer = new XmlSerializer(typeof(AuditInfoWrapper));
                        var auditInfoWrapper = (AuditInfoWrapper)serializer.Deserialize(XmlReader.Create(new StringReader(content.ToString()), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));

                        if (auditInfoWrapper.AuditInfoCollection != null)
                        {
                            foreach (var auditInfo in auditInfoWrapper.AuditInfoCollection)
                            {
                                ColumnName = new SqlString(auditInfo.ColumnName);
                                OriginalValue = new SqlString(auditInfo.OriginalValue);
                                NewValue = new SqlString(auditInfo.NewValue);
                                
                                // Entries keep the order they have in the XML.
                                result.Add(new Tuple<SqlString, SqlString, SqlString>(ColumnName, OriginalValue, NewValue));
                            }
                        }
                    }
                }
            }
            
            return result;
        }
        catch
        {
            return result;
        }
    
    }

    /// <summary>
    /// Returns one output row per changed column of each audit log for the user in the inclusive
    /// date range. An audit log with three changed columns produces three rows, and one without a
    /// parseable payload produces none.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "FindFlattenedAuditLogs_FillRow", TableDefinition = "AuditLogId uniqueidentifier, EventType nvarchar(256), TableName nvarchar(256), RecordID uniqueidentifier, ColumnName nvarchar(Max), OriginalValue nvarchar(Max), NewValue nvarchar(Max), CreatedBy nvarchar(256), CreatedDate datetime")]
    public static IEnumerable FindFlattenedAuditLogsByUserName(string applicationUserName, DateTime startDate, DateTime endDate)
    {
        var results = new ArrayList();
        
        using (var connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            
            using (var selectCommand = new SqlCommand("SELECT [Id], [EventType], [TableName], [RecordID], [AdditionalNarration], [CreatedBy], [CreatedDate] FROM [dbo].[vfin_AuditLogs] WHERE [ApplicationUserName] = @applicationUserName AND [CreatedDate] >= @startDate AND [CreatedDate] <= @endDate", connection))
            {
                var @applicationUserNameParam = selectCommand.Parameters.Add("@applicationUserName", SqlDbType.NVarChar);
                @applicationUserNameParam.Value = applicationUserName;
                
                var @startDateParam = selectCommand.Parameters.Add("@startDate", SqlDbType.DateTime);
                @startDateParam.Value = startDate;
                
                var @endDateParam = selectCommand.Parameters.Add("@endDate", SqlDbType.DateTime);
                @endDateParam.Value = endDate;
                
                using (var selectCommandReader = selectCommand.ExecuteReader())
                {
                    while (selectCommandReader.Read())
                    {
                        // Column 4 is AdditionalNarration here, because RecordID occupies column 3
                        // in this query.
                        var AdditionalNarration = DeserializeAdditionalNarration(selectCommandReader.GetSqlString(4));
                        
                        foreach (var Tuple in AdditionalNarration)
                        {
                            // The audit log's own columns are repeated on each of its per-column
                            // rows. RecordID is parsed from its text form into a Guid.
                            results.Add(new FlattenedAuditLogResult(
                                (SqlGuid)new Guid($"{selectCommandReader[0]}"),
                                (SqlString)selectCommandReader.GetSqlString(1),
                                (SqlString)selectCommandReader.GetSqlString(2),
                                (SqlGuid)new Guid($"{selectCommandReader[3]}"),
                                (SqlString)Tuple.Item1,
                                (SqlString)Tuple.Item2,
                                (SqlString)Tuple.Item3,
                                (SqlString)selectCommandReader.GetSqlString(5),
                                (SqlDateTime)selectCommandReader.GetSqlDateTime(6)));
                        }
                    }
                }
            }
        }
        
        return results;
    }

    /// <summary>
    /// Covers all users in the inclusive date range, flattened to one row per changed column.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "FindFlattenedAuditLogs_FillRow", TableDefinition = "AuditLogId uniqueidentifier, EventType nvarchar(256), TableName nvarchar(256), RecordID uniqueidentifier, ColumnName nvarchar(Max), OriginalValue nvarchar(Max), NewValue nvarchar(Max), CreatedBy nvarchar(256), CreatedDate datetime")]
    public static IEnumerable FindFlattenedAuditLogs(DateTime startDate, DateTime endDate)
    {
        var results = new ArrayList();
        
        using (var connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            
            using (var selectCommand = new SqlCommand("SELECT [Id], [EventType], [TableName], [RecordID], [AdditionalNarration], [CreatedBy], [CreatedDate] FROM [dbo].[vfin_AuditLogs] WHERE [CreatedDate] >= @startDate AND [CreatedDate] <= @endDate", connection))
            {
                var @startDateParam = selectCommand.Parameters.Add("@startDate", SqlDbType.DateTime);
                @startDateParam.Value = startDate;
                
                var @endDateParam = selectCommand.Parameters.Add("@endDate", SqlDbType.DateTime);
                @endDateParam.Value = endDate;
                
                using (var selectCommandReader = selectCommand.ExecuteReader())
                {
                    while (selectCommandReader.Read())
                    {
                        var AdditionalNarration = DeserializeAdditionalNarration(selectCommandReader.GetSqlString(4));
                        
                        foreach (var Tuple in AdditionalNarration)
                        {
                            results.Add(new FlattenedAuditLogResult(
                                (SqlGuid)new Guid($"{selectCommandReader[0]}"),
                                (SqlString)selectCommandReader.GetSqlString(1),
                                (SqlString)selectCommandReader.GetSqlString(2),
                                (SqlGuid)new Guid($"{selectCommandReader[3]}"),
                                (SqlString)Tuple.Item1,
                                (SqlString)Tuple.Item2,
                                (SqlString)Tuple.Item3,
                                (SqlString)selectCommandReader.GetSqlString(5),
                                (SqlDateTime)selectCommandReader.GetSqlDateTime(6)));
                        }
                    }
                }
            }
        }
        
        return results;
    }

    /// <summary>
    /// Returns a single audit log by id, flattened to one row per changed column.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "FindFlattenedAuditLogs_FillRow", TableDefinition = "AuditLogId uniqueidentifier, EventType nvarchar(256), TableName nvarchar(256), RecordID uniqueidentifier, ColumnName nvarchar(Max), OriginalValue nvarchar(Max), NewValue nvarchar(Max), CreatedBy nvarchar(256), CreatedDate datetime")]
    public static IEnumerable FindFlattenedAuditLogsById(Guid id)
    {
        var results = new ArrayList();
        
        using (var connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            
            using (var selectCommand = new SqlCommand("SELECT [Id], [EventType], [TableName], [RecordID], [AdditionalNarration], [CreatedBy], [CreatedDate] FROM [dbo].[vfin_AuditLogs] WHERE [Id] = @id", connection))
            {
                var @idParam = selectCommand.Parameters.Add("@id", SqlDbType.UniqueIdentifier);
                @idParam.Value = id;
                
                using (var selectCommandReader = selectCommand.ExecuteReader())
                {
                    while (selectCommandReader.Read())
                    {
                        var AdditionalNarration = DeserializeAdditionalNarration(selectCommandReader.GetSqlString(4));
                        
                        foreach (var Tuple in AdditionalNarration)
                        {
                            results.Add(new FlattenedAuditLogResult(
                                (SqlGuid)new Guid($"{selectCommandReader[0]}"),
                                (SqlString)selectCommandReader.GetSqlString(1),
                                (SqlString)selectCommandReader.GetSqlString(2),
                                (SqlGuid)new Guid($"{selectCommandReader[3]}"),
                                (SqlString)Tuple.Item1,
                                (SqlString)Tuple.Item2,
                                (SqlString)Tuple.Item3,
                                (SqlString)selectCommandReader.GetSqlString(5),
                                (SqlDateTime)selectCommandReader.GetSqlDateTime(6)));
                        }
                    }
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Per-row callback for the three FindFlattenedAuditLogs functions; its nine out parameters
    /// follow TableDefinition order.
    /// </summary>
    public static void FindFlattenedAuditLogs_FillRow(
        Object auditLogResultObj,
        out SqlGuid auditLogId,
        out SqlString eventType,
        out SqlString tableName,
        out SqlGuid recordId,
        out SqlString columnName,
        out SqlString originalValue,
        out SqlString newValue,
        out SqlString createdBy,
        out SqlDateTime createdDate)
    {
        var auditLogResult = (FlattenedAuditLogResult)auditLogResultObj;
        
        auditLogId = auditLogResult.AuditLogId;
        eventType = auditLogResult.EventType;
        tableName = auditLogResult.TableName;
        recordId = auditLogResult.RecordID;
        columnName = auditLogResult.ColumnName;
        originalValue = auditLogResult.OriginalValue;
        newValue = auditLogResult.NewValue;
        createdBy = auditLogResult.CreatedBy;
        createdDate = auditLogResult.CreatedDate;
    }
    
    #endregion

    #region Audit Trails
    
    /// <summary>
    /// Scalar function that returns GuidUtility.Create for the given name within
    /// GuidUtility.IsoOidNamespace, so T-SQL can derive a Guid from a name.
    /// </summary>
    [SqlFunction]
    public static SqlGuid CreateNameBasedGuid(string name)
    {
        return GuidUtility.Create(GuidUtility.IsoOidNamespace, name);
    }

    /// <summary>
    /// Same XML-to-tuples conversion as DeserializeAdditionalNarration, applied to the XmlPayload
    /// column of audit trails. Failures likewise give an empty list.
    /// </summary>
    private static List<Tuple<SqlString, SqlString, SqlString>> DeserializeXmlPayload(SqlString content)
    {
        var ColumnName = new SqlString(string.Empty);
        var OriginalValue = new SqlString(string.Empty);
        var NewValue = new SqlString(string.Empty);
        
        var result = new List<Tuple<SqlString, SqlString, SqlString>>();
        
        try
        {
            if (!content.IsNull)
            {
                if (!string.IsNullOrWhiteSpace(content.ToString()))
                {
                    if (content.ToString().StartsWith("<?xml"))
                    {
                        var serializer = new XmlSerializer(typeof(AuditInfoWrapper));
                        var auditInfoWrapper = (AuditInfoWrapper)serializer.Deserialize(XmlReader.Create(new StringReader(content.ToString()), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                        
                        if (auditInfoWrapper.AuditInfoCollection != null)
                        {
                            foreach (var auditInfo in auditInfoWrapper.AuditInfoCollection)
                            {
                                ColumnName = new SqlString(auditInfo.ColumnName);
                                OriginalValue = new SqlString(auditInfo.OriginalValue);
                                NewValue = new SqlString(auditInfo.NewValue);
                                
                                result.Add(new Tuple<SqlString, SqlString, SqlString>(ColumnName, OriginalValue, NewValue));
                            }
                        }
                    }
                }
            }
            
            return result;
        }
        catch
        {
            return result;
        }
        
    }

    /// <summary>
    /// Returns the audit trails of one user in the inclusive date range, one row per changed column
    /// of each trail's XML payload. Trail rows carry no table name or record id.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "FindFlattenedAuditTrails_FillRow", TableDefinition = "AuditTrailId uniqueidentifier, EventType nvarchar(Max), ColumnName nvarchar(Max), OriginalValue nvarchar(Max), NewValue nvarchar(Max), CreatedBy nvarchar(Max), CreatedDate datetime")]
    public static IEnumerable FindFlattenedAuditTrailsByUserName(string applicationUserName, DateTime startDate, DateTime endDate)
    {
        var results = new ArrayList();
        
        using (var connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            
            using (var selectCommand = new SqlCommand("SELECT [Id], [EventType], [XmlPayload], [CreatedBy], [CreatedDate] FROM [dbo].[vfin_AuditTrails] WHERE [ApplicationUserName] = @applicationUserName AND [CreatedDate] >= @startDate AND [CreatedDate] <= @endDate", connection))
            {
                var @applicationUserNameParam = selectCommand.Parameters.Add("@applicationUserName", SqlDbType.NVarChar);
                @applicationUserNameParam.Value = applicationUserName;
                
                var @startDateParam = selectCommand.Parameters.Add("@startDate", SqlDbType.DateTime);
                @startDateParam.Value = startDate;
                
                var @endDateParam = selectCommand.Parameters.Add("@endDate", SqlDbType.DateTime);
                @endDateParam.Value = endDate;
                
                using (var selectCommandReader = selectCommand.ExecuteReader())
                {
                    while (selectCommandReader.Read())
                    {
                        // Column 2 is XmlPayload; CreatedBy and CreatedDate follow at columns 3
                        // and 4.
                        var XmlPayload = DeserializeXmlPayload(selectCommandReader.GetSqlString(2));
                        
                        foreach (var Tuple in XmlPayload)
                        {
                            results.Add(new FlattenedAuditTrailResult(
                                (SqlGuid)new Guid($"{selectCommandReader[0]}"),
                                (SqlString)selectCommandReader.GetSqlString(1),
                                (SqlString)Tuple.Item1,
                                (SqlString)Tuple.Item2,
                                (SqlString)Tuple.Item3,
                                (SqlString)selectCommandReader.GetSqlString(3),
                                (SqlDateTime)selectCommandReader.GetSqlDateTime(4)));
                        }
                    }
                }
            }
        }
        
        return results;
    }

    /// <summary>
    /// Covers all users' audit trails in the inclusive date range, flattened to one row per changed
    /// column.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "FindFlattenedAuditTrails_FillRow",TableDefinition = "AuditTrailId uniqueidentifier, EventType nvarchar(Max), ColumnName nvarchar(Max), OriginalValue nvarchar(Max), NewValue nvarchar(Max), CreatedBy nvarchar(Max), CreatedDate datetime")]
    public static IEnumerable FindFlattenedAuditTrails(DateTime startDate, DateTime endDate)
    {
        var results = new ArrayList();
        
        using (var connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            
            using (var selectCommand = new SqlCommand("SELECT [Id], [EventType], [XmlPayload], [CreatedBy], [CreatedDate] FROM [dbo].[vfin_AuditTrails] WHERE [CreatedDate] >= @startDate AND [CreatedDate] <= @endDate", connection))
            {
                var @startDateParam = selectCommand.Parameters.Add("@startDate", SqlDbType.DateTime);
                @startDateParam.Value = startDate;
                
                var @endDateParam = selectCommand.Parameters.Add("@endDate", SqlDbType.DateTime);
                @endDateParam.Value = endDate;
                
                using (var selectCommandReader = selectCommand.ExecuteReader())
                {
                    while (selectCommandReader.Read())
                    {
                        var XmlPayload = DeserializeXmlPayload(selectCommandReader.GetSqlString(2));
                        
                        foreach (var Tuple in XmlPayload)
                        {
                            results.Add(new FlattenedAuditTrailResult(
                                (SqlGuid)new Guid($"{selectCommandReader[0]}"),
                                (SqlString)selectCommandReader.GetSqlString(1),
                                (SqlString)Tuple.Item1,
                                (SqlString)Tuple.Item2,
                                (SqlString)Tuple.Item3,
                                (SqlString)selectCommandReader.GetSqlString(3),
                                (SqlDateTime)selectCommandReader.GetSqlDateTime(4)));
                        }
                    }
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Returns a single audit trail by id, flattened to one row per changed column.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "FindFlattenedAuditTrails_FillRow", TableDefinition = "AuditTrailId uniqueidentifier, EventType nvarchar(Max), ColumnName nvarchar(Max), OriginalValue nvarchar(Max), NewValue nvarchar(Max), CreatedBy nvarchar(Max), CreatedDate datetime")]
    public static IEnumerable FindFlattenedAuditTrailsById(Guid id)
    {
        var results = new ArrayList();
        
        using (var connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            
            using (var selectCommand = new SqlCommand("SELECT [Id], [EventType], [XmlPayload], [CreatedBy], [CreatedDate] FROM [dbo].[vfin_AuditTrails] WHERE [Id] = @id", connection))
            {
                var @idParam = selectCommand.Parameters.Add("@id", SqlDbType.UniqueIdentifier);
                @idParam.Value = id;
                
                using (var selectCommandReader = selectCommand.ExecuteReader())
                {
                    while (selectCommandReader.Read())
                    {
                        var XmlPayload = DeserializeXmlPayload(selectCommandReader.GetSqlString(2));
                        
                        foreach (var Tuple in XmlPayload)
                        {
                            results.Add(new FlattenedAuditTrailResult(
                                (SqlGuid)new Guid($"{selectCommandReader[0]}"),
                                (SqlString)selectCommandReader.GetSqlString(1),
                                (SqlString)Tuple.Item1,
                                (SqlString)Tuple.Item2,
                                (SqlString)Tuple.Item3,
                                (SqlString)selectCommandReader.GetSqlString(3),
                                (SqlDateTime)selectCommandReader.GetSqlDateTime(4)));
                        }
                    }
                }
            }
        }

        return results;
    }
    
    /// <summary>
    /// Per-row callback for the three FindFlattenedAuditTrails functions; its seven out parameters
    /// follow TableDefinition order.
    /// </summary>
    public static void FindFlattenedAuditTrails_FillRow(
        Object auditTrailResultObj,
        out SqlGuid auditTrailId,
        out SqlString eventType,
        out SqlString columnName,
        out SqlString originalValue,
        out SqlString newValue,
        out SqlString createdBy,
        out SqlDateTime createdDate)
    {
        var auditTrailResult = (FlattenedAuditTrailResult)auditTrailResultObj;
        
        auditTrailId = auditTrailResult.AuditTrailId;
        eventType = auditTrailResult.EventType;
        columnName = auditTrailResult.ColumnName;
        originalValue = auditTrailResult.OriginalValue;
        newValue = auditTrailResult.NewValue;
        createdBy = auditTrailResult.CreatedBy;
        createdDate = auditTrailResult.CreatedDate;
    }
    
    #endregion

    #region Monthly Values
    
    /// <summary>
    /// Computes monthly totals of journal entries for every account of one customer and product
    /// type, limited to one system transaction code and a recent window of months. It returns one
    /// row per account and calendar month that has entries.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read, FillRowMethodName = "MonthlyCustomerTransactionValues_FillRow", TableDefinition = "CustomerId uniqueidentifier, CustomerAccountId uniqueidentifier, CustomerAccountProductDescription nvarchar(256), Year int, Month int, Amount decimal(18,2)")]
    public static IEnumerable MonthlyCustomerTransactionValues(
        Guid customerId,
        int productCode,
        int systemTransactionCode,
        int monthsCap)
    {
        var results = new ArrayList();
        
        using (var sourceConnection = new SqlConnection("context connection=true"))
        {
            sourceConnection.Open();
            
            // The product code picks which product table supplies the chart of accounts and the
            // description. A code outside Savings, Loan and Investment leaves the text empty, and
            // executing an empty command raises an exception.
            var customerAccountsCommandText = string.Empty;
            
            switch ((ProductCode)productCode)
            {
                case ProductCode.Savings:
                    customerAccountsCommandText = "SELECT a.[Id],[CustomerId],[CustomerAccountType_TargetProductId],[CustomerAccountType_ProductCode],p.[ChartOfAccountId],p.[Description] FROM [dbo].[vfin_CustomerAccounts] a INNER JOIN [dbo].[vfin_SavingsProducts] p on a.[CustomerAccountType_TargetProductId] = p.[Id]" +
                                                  "WHERE a.[CustomerId] = @CustomerId AND a.[CustomerAccountType_ProductCode] = @ProductCode";
                    break;
                case ProductCode.Loan:
                    customerAccountsCommandText = "SELECT a.[Id],[CustomerId],[CustomerAccountType_TargetProductId],[CustomerAccountType_ProductCode],p.[ChartOfAccountId],p.[Description] FROM [dbo].[vfin_CustomerAccounts] a INNER JOIN [dbo].[vfin_LoanProducts] p on a.[CustomerAccountType_TargetProductId] = p.[Id]" +
                                                  "WHERE a.[CustomerId] = @CustomerId AND a.[CustomerAccountType_ProductCode] = @ProductCode";
                    break;
                case ProductCode.Investment:
                    customerAccountsCommandText = "SELECT a.[Id],[CustomerId],[CustomerAccountType_TargetProductId],[CustomerAccountType_ProductCode],p.[ChartOfAccountId],p.[Description] FROM [dbo].[vfin_CustomerAccounts] a INNER JOIN [dbo].[vfin_InvestmentProducts] p on a.[CustomerAccountType_TargetProductId] = p.[Id]" +
                                                  "WHERE a.[CustomerId] = @CustomerId AND a.[CustomerAccountType_ProductCode] = @ProductCode";
                    break;
            }
            
            var customerAccounts = new List<CustomerAccountDTO>();
            
            using (var customerAccountsCommand = new SqlCommand(customerAccountsCommandText, sourceConnection))
            {
                var customerIdParam = customerAccountsCommand.Parameters.Add("@CustomerId", SqlDbType.UniqueIdentifier);
                customerIdParam.Value = customerId;

                var productCodeParam = customerAccountsCommand.Parameters.Add("@ProductCode", SqlDbType.Int);
                // The product code also filters on the account type, so only accounts of that type
                // are joined to the chosen product table.
                productCodeParam.Value = productCode;
                
                using (var customerAccountsCommandReader = customerAccountsCommand.ExecuteReader())
                {
                    while (customerAccountsCommandReader.Read())
                    {
                        // There are no NULL checks here: GetString throws on a NULL description,
                        // while the GetSql* calls return Null values that are passed on.
                        customerAccounts.Add(new CustomerAccountDTO
                        {
                            Id = customerAccountsCommandReader.GetSqlGuid(0),
                            CustomerId = customerAccountsCommandReader.GetSqlGuid(1),
                            CustomerAccountTypeTargetProductId = customerAccountsCommandReader.GetSqlGuid(2),
                            CustomerAccountTypeProductCode = customerAccountsCommandReader.GetSqlByte(3),
                            CustomerAccountTypeTargetProductChartOfAccountId = customerAccountsCommandReader.GetSqlGuid(4),
                            CustomerAccountTypeTargetProductDescription = (SqlString)customerAccountsCommandReader.GetString(5)
                        });
                    }
                }
            }
            
            foreach (var customerAccount in customerAccounts)
            {
                // Sums Amount per calendar year and month of CreatedDate, for entries posted to
                // the account's product chart of accounts under journals with the given
                // transaction code. The window starts @MonthsCap months before the server's
                // current time, so with a value of 6 the oldest month is usually partial. Without
                // ORDER BY, the months come back in no guaranteed order.
                var selectMonthlyValuesCommandText = ";WITH MonthlyValues_CTE(Year, Month, Amount)" +
                    " AS (" +
                    "     SELECT YEAR(je.[CreatedDate]) Year, MONTH(je.[CreatedDate]) Month, SUM(Amount) Amount" +
                    "     FROM[dbo].[vfin_JournalEntries] je" +
                    "     INNER JOIN[dbo].[vfin_Journals] j ON je.[JournalId] = j.[Id]" +
                    "     WHERE je.[CreatedDate] >= DATEADD(MM, -@MonthsCap, GETDATE())" +
                    "     AND j.[TransactionCode] = @TransactionCode AND je.[CustomerAccountId] = @CustomerAccountId AND je.[ChartOfAccountId] = @ChartOfAccountId" +
                    "     GROUP BY YEAR(je.[CreatedDate]), MONTH(je.[CreatedDate])" +
                    " )" +
                    " SELECT Year, Month, Amount FROM MonthlyValues_CTE;";
                
                // Runs one command per account on the shared connection; each reader is closed by
                // its using block before the next command runs.
                using (var selectCommand = new SqlCommand(selectMonthlyValuesCommandText, sourceConnection))
                {
                    var monthsCapParam = selectCommand.Parameters.Add("@MonthsCap", SqlDbType.Int);
                    monthsCapParam.Value = monthsCap;
                    
                    var customerAccountIdParam = selectCommand.Parameters.Add("@CustomerAccountId", SqlDbType.UniqueIdentifier);
                    customerAccountIdParam.Value = customerAccount.Id;
                    
                    var chartOfAccountIdParam = selectCommand.Parameters.Add("@ChartOfAccountId", SqlDbType.UniqueIdentifier);
                    chartOfAccountIdParam.Value = customerAccount.CustomerAccountTypeTargetProductChartOfAccountId;
                    
                    var transactionCodeParam = selectCommand.Parameters.Add("@TransactionCode", SqlDbType.Int);
                    transactionCodeParam.Value = systemTransactionCode;
                    
                    using (var selectCommandReader = selectCommand.ExecuteReader())
                    {
                        while (selectCommandReader.Read())
                        {
                            // The account identity and product description are repeated on every
                            // monthly row.
                            var customerTransactionStatisticsResult = new CustomerTransactionStatisticsResult(
                            customerAccount.CustomerId,
                            customerAccount.Id,
                            customerAccount.CustomerAccountTypeTargetProductDescription,
                            selectCommandReader.GetSqlInt32(0),
                            selectCommandReader.GetSqlInt32(1), // Month   
                            selectCommandReader.GetSqlDecimal(2)); // Amount
                            
                            results.Add(customerTransactionStatisticsResult);
                        }
                    }
                }
            }
        }
        
        return results;
    }
    
    /// <summary>
    /// Per-row callback for MonthlyCustomerTransactionValues; its six out parameters follow
    /// TableDefinition order.
    /// </summary>
    public static void MonthlyCustomerTransactionValues_FillRow(
        Object customerTransactionStatisticsResultObj,
        out SqlGuid customerId,
        out SqlGuid customerAccountId,
        out SqlString customerAccountProductDescription,
        out SqlInt32 year,
        out SqlInt32 month,
        out SqlDecimal amount)
    {
        var customerTransactionStatisticsResult = (CustomerTransactionStatisticsResult)customerTransactionStatisticsResultObj;
        
        customerId = customerTransactionStatisticsResult.CustomerId;
        customerAccountId = customerTransactionStatisticsResult.CustomerAccountId;
        customerAccountProductDescription = customerTransactionStatisticsResult.CustomerAccountProductDescription;
        year = customerTransactionStatisticsResult.Year;
        month = customerTransactionStatisticsResult.Month;
        amount = customerTransactionStatisticsResult.Amount;
    }
    
    #endregion
    
    #region Result Wrappers
    
    /// <summary>
    /// Output row of LoanArrearsPosition, holding SQL types ready for LoanArrearsPosition_FillRow.
    /// </summary>
    public class LoanArrearsPositionResult
    {
        public SqlGuid CustomerId { get; set; }
        public SqlGuid CustomerAccountId { get; set; }
        public SqlString LoanProductDescription { get; set; }
        public SqlGuid LoanCaseId { get; set; }
        public SqlInt32 LoanCaseNumber { get; set; }
        public SqlDateTime LoanDisbursedDate { get; set; }
        public SqlDecimal LoanAmount { get; set; }
        public SqlInt32 LoanTermInMonths { get; set; }
        public SqlDouble LoanAnnualPercentageRate { get; set; }
        public SqlInt32 LoanInterestCalculationMode { get; set; }
        public SqlString LoanInterestCalculationModeDescription { get; set; }
        public SqlInt32 LoanPaymentFrequencyPerYear { get; set; }
        public SqlString LoanPaymentFrequencyPerYearDescription { get; set; }
        public SqlInt32 LoanGracePeriod { get; set; }
        public SqlDateTime LoanLastPaymentDueDate { get; set; }
        public SqlDecimal LoanBalance { get; set; }
        public SqlDecimal LoanBalanceExpected { get; set; }
        public SqlDecimal LoanDefaultAmount { get; set; }
        public SqlDecimal LoanPrepaidAmount { get; set; }
        public SqlInt32 LoanDefaultTimeline { get; set; }
        public SqlInt32 LoanClassification { get; set; }
        public SqlString LoanClassificationDescription { get; set; }
        public SqlDouble LoanLossProvisionPercentage { get; set; }
        public SqlDouble LoanLossProvisionAmount { get; set; }
        public SqlDecimal LoanInterestDefaultAmount { get; set; }
        public SqlString LoanClassificationMode { get; set; }

        /// <summary>
        /// Null inputs become 0, so a 0 in the output can mean either a real zero or a figure that
        /// was never computed. Only the last due date keeps SQL NULL.
        /// </summary>
        public LoanArrearsPositionResult(
            SqlGuid customerId,
            SqlGuid customerAccountId,
            SqlString loanProductDescription,
            SqlGuid loanCaseId,
            SqlInt32 loanCaseNumber,
            SqlDateTime loanDisbursedDate,
            SqlDecimal loanAmount,
            SqlInt32 loanTermInMonths,
            SqlDouble loanAnnualPercentageRate,
            SqlInt32 loanInterestCalculationMode,
            SqlString loanInterestCalculationModeDescription,
            SqlInt32 loanPaymentFrequencyPerYear,
            SqlString loanPaymentFrequencyPerYearDescription,
            SqlInt32 loanGracePeriod,
            SqlDateTime? loanLastPaymentDueDate,
            SqlDecimal loanBalance,
            SqlDecimal? loanBalanceExpected,
            SqlDecimal? loanDefaultAmount,
            SqlDecimal? loanPrepaidAmount,
            SqlInt32? loanDefaultTimeline,
            SqlInt32? loanClassification,
            SqlString loanClassificationDescription,
            SqlDouble? loanLossProvisionPercentage,
            SqlDouble? loanLossProvisionAmount,
            SqlDecimal? loanInterestDefaultAmount, SqlString loanClassificationMode)
        {
            CustomerId = customerId;
            CustomerAccountId = customerAccountId;
            LoanProductDescription = loanProductDescription;
            LoanCaseId = loanCaseId;
            LoanCaseNumber = loanCaseNumber;
            LoanDisbursedDate = loanDisbursedDate;
            LoanAmount = loanAmount;
            LoanTermInMonths = loanTermInMonths;
            LoanAnnualPercentageRate = loanAnnualPercentageRate;
            LoanInterestCalculationMode = loanInterestCalculationMode;
            LoanInterestCalculationModeDescription = loanInterestCalculationModeDescription;
            LoanPaymentFrequencyPerYear = loanPaymentFrequencyPerYear;
            LoanPaymentFrequencyPerYearDescription = loanPaymentFrequencyPerYearDescription;
            LoanGracePeriod = loanGracePeriod;
            // A null SqlDateTime? maps to SqlDateTime.Null, not to a default date.
            LoanLastPaymentDueDate = loanLastPaymentDueDate == null ? SqlDateTime.Null : (SqlDateTime)loanLastPaymentDueDate;
            LoanBalance = loanBalance;
            LoanBalanceExpected = loanBalanceExpected == null ? (SqlDecimal)0 : (SqlDecimal)loanBalanceExpected;
            LoanDefaultAmount = loanDefaultAmount == null ? (SqlDecimal)0 : (SqlDecimal)loanDefaultAmount;
            LoanPrepaidAmount = loanPrepaidAmount == null ? (SqlDecimal)0 : (SqlDecimal)loanPrepaidAmount;
            LoanDefaultTimeline = loanDefaultTimeline == null ? (SqlInt32)0 : (SqlInt32)loanDefaultTimeline;
            LoanClassification = loanClassification == null ? (SqlInt32)0 : (SqlInt32)loanClassification;
            LoanClassificationDescription = loanClassificationDescription;
            LoanLossProvisionPercentage = loanLossProvisionPercentage == null ? (SqlDouble)0 : (SqlDouble)loanLossProvisionPercentage;
            LoanLossProvisionAmount = loanLossProvisionAmount == null ? (SqlDouble)0 : (SqlDouble)loanLossProvisionAmount;
            LoanInterestDefaultAmount = loanInterestDefaultAmount == null ? (SqlDecimal)0 : (SqlDecimal)loanInterestDefaultAmount;
            LoanClassificationMode = loanClassificationMode;
        }
    }
    
    /// <summary>
    /// Working values for one loan case, filled during the arrears calculation; only some of them
    /// reach the output row.
    /// </summary>
    public class LoanArrearsPositionDTO
    {
        public decimal? LastPayment { get; set; }
        public decimal? LastPrincipalPayment { get; set; }
        public decimal? LastInterestPayment { get; set; }
        public DateTime? ExpectedPaymentDueDate { get; set; }
        public DateTime? LastPaymentDueDate { get; set; }
        public decimal? Balance { get; set; }
        public decimal? ExpectedPrincipalPayment { get; set; }
        public decimal? ExpectedInterestPayment { get; set; }
        /// <summary>
        /// The expected balance, positive during the calculation and negated just before output.
        /// </summary>
        public decimal? ExpectedLoanBalance { get; set; }
        /// <summary>
        /// A negative shortfall during the calculation; Math.Abs makes it positive before
        /// classification.
        /// </summary>
        public decimal? DefaultedAmount { get; set; }
        public decimal? PrepaidAmount { get; set; }
        public decimal? InterestDefaultAmount { get; set; }
        /// <summary>
        /// Days past due. Null means no position was determined; the value becomes
        /// LoanDefaultTimeline in the output.
        /// </summary>
        public int? FreqDays { get; set; }
        public int? Classification { get; set; }
        public string ClassificationDescription { get; set; }
        public double? Provision { get; set; }
        public double? ProvisionAmount { get; set; }
        public string ClassificationMode { get; set; }
    }
    
    /// <summary>
    /// An account row joined with its product. LoanArrearsPosition and
    /// MonthlyCustomerTransactionValues each fill only the fields their own query returns.
    /// </summary>
    public class CustomerAccountDTO
    {
        public SqlGuid Id { get; set; }
        public SqlGuid CustomerId { get; set; }
        /// <summary>
        /// Nullable, but the arrears query fills it with Guid.Empty when the column is NULL, and
        /// the monthly query never sets it.
        /// </summary>
        public Guid? LoanCaseId { get; set; }
        public SqlByte CustomerAccountTypeProductCode { get; set; }
        public SqlGuid CustomerAccountTypeTargetProductId { get; set; }
        public SqlGuid CustomerAccountTypeTargetProductChartOfAccountId { get; set; }
        public SqlGuid CustomerAccountTypeTargetProductInterestReceivableChartOfAccountId { get; set; }
        public SqlString CustomerAccountTypeTargetProductDescription { get; set; }
        /// <summary>
        /// Journal sum on the principal chart of accounts, with its ledger sign; it is copied into
        /// the loan case DTO.
        /// </summary>
        public SqlDecimal PrincipalBalance { get; set; }
    }
    
    /// <summary>
    /// Loan case terms plus the account and product fields needed to evaluate the case after the
    /// connection is closed.
    /// </summary>
    public class LoanCaseDTO
    {
        public SqlGuid Id { get; set; }
        public SqlInt32 CaseNumber { get; set; }
        public SqlDecimal ApprovedAmount { get; set; }
        public SqlDecimal AuditTopUpAmount { get; set; }
        /// <summary>
        /// Nullable, so a case read with a NULL disbursement date can be told apart and skipped.
        /// </summary>
        public SqlDateTime? DisbursedDate { get; set; }
        public SqlInt32 Status { get; set; }
        public SqlDouble LoanInterest_AnnualPercentageRate { get; set; }
        public SqlInt16 LoanInterest_CalculationMode { get; set; }
        public SqlInt16 LoanRegistration_TermInMonths { get; set; }
        public SqlInt16 LoanRegistration_GracePeriod { get; set; }
        public SqlInt16 LoanRegistration_PaymentFrequencyPerYear { get; set; }
        public SqlByte LoanRegistration_RoundingType { get; set; }
        public SqlBoolean LoanRegistration_RebasePaymentDueDate { get; set; }
        public SqlGuid CustomerId { get; set; }
        public SqlGuid CustomerAccountId { get; set; }
        public SqlGuid LoanProductId { get; set; }
        public SqlGuid LoanProductChartOfAccountId { get; set; }
        public SqlGuid LoanProductInterestReceivableChartOfAccountId { get; set; }
        public SqlString LoanProductDescription { get; set; }
        public SqlDecimal PrincipalBalance { get; set; }
    }
    
    /// <summary>
    /// One days-past-due band of an active classification mode; the lookup treats both limits as
    /// inclusive.
    /// </summary>
    public class RiskClassificationScheduleDTO
    {
        public SqlString Description { get; set; }
        /// <summary>
        /// A mode-level threshold repeated on every band row. Defaults at or below it count as zero
        /// days past due.
        /// </summary>
        public SqlDecimal NegligibleBalance { get; set; }
        public SqlInt32 DaysPastDueLowerLimit { get; set; }
        public SqlInt32 DaysPastDueUpperLimit { get; set; }
        public SqlByte Classification { get; set; }
        public SqlDouble Provisioning { get; set; }
    }

    /// <summary>
    /// One schedule row. Every builder except FixedInterestSchedule stores absolute values, so
    /// balances and payments are positive regardless of the sign of the loan amount.
    /// </summary>
    public class AmortizationTableResult
    {
        public SqlInt32 Period { get; set; }
        public SqlDateTime DueDate { get; set; }
        public SqlDecimal StartingBalance { get; set; }
        public SqlDecimal Payment { get; set; }
        public SqlDecimal InterestPayment { get; set; }
        public SqlDecimal PrincipalPayment { get; set; }
        public SqlDecimal EndingBalance { get; set; }

        public AmortizationTableResult(
            SqlInt32 period,
            SqlDateTime dueDate,
            SqlDecimal startingBalance,
            SqlDecimal payment,
            SqlDecimal interestPayment,
            SqlDecimal principalPayment,
            SqlDecimal endingBalance)
        {
            Period = period;
            DueDate = dueDate;
            StartingBalance = startingBalance;
            Payment = payment;
            InterestPayment = interestPayment;
            PrincipalPayment = principalPayment;
            EndingBalance = endingBalance;
        }
    }
    
    /// <summary>
    /// Output row of the FindAuditLogs functions; AdditionalNarration already holds the flattened
    /// text.
    /// </summary>
    public class AuditLogResult
    {
        public SqlGuid AuditLogId;
        public SqlString EventType;
        public SqlString TableName;
        public SqlString AdditionalNarration;
        public SqlString CreatedBy;
        public SqlDateTime CreatedDate { get; set; }

        public AuditLogResult(
            SqlGuid auditLogId,
            SqlString eventType,
            SqlString tableName,
            SqlString additionalNarration,
            SqlString createdBy,
            SqlDateTime createdDate)
        {
            AuditLogId = auditLogId;
            EventType = eventType;
            TableName = tableName;
            AdditionalNarration = additionalNarration;
            CreatedBy = createdBy;
            CreatedDate = createdDate;
        }
    }
    
    /// <summary>
    /// One changed column inside an audit payload. XmlAttribute makes XmlSerializer read each value
    /// from an attribute of the element rather than from a child element.
    /// </summary>
    [Serializable]
    public class AuditInfo
    {
        [XmlAttribute]
        public string ColumnName { get; set; }
        
        [XmlAttribute]
        public string OriginalValue { get; set; }
        
        [XmlAttribute]
        public string NewValue { get; set; }
    }

    /// <summary>
    /// Root type that XmlSerializer expects: by default, an element named AuditInfoWrapper with
    /// TableName, EventType and RecordID attributes, and a child AuditInfoCollection element
    /// holding AuditInfo elements.
    /// </summary>
    [Serializable]
    public class AuditInfoWrapper
    {
        [XmlAttribute]
        public string TableName { get; set; }
        
        [XmlAttribute]
        public string EventType { get; set; }
        
        [XmlAttribute]
        public string RecordID { get; set; }
        
        /// <summary>
        /// Null when the payload has no AuditInfoCollection element; the deserializers check for
        /// this before iterating.
        /// </summary>
        public List<AuditInfo> AuditInfoCollection { get; set; }
    }

    /// <summary>
    /// Output row of the FindFlattenedAuditLogs functions, one per changed column.
    /// </summary>
    public class FlattenedAuditLogResult
    {
        public SqlGuid AuditLogId;
        public SqlString EventType;
        public SqlString TableName;
        public SqlGuid RecordID;
        public SqlString ColumnName;
        public SqlString OriginalValue;
        public SqlString NewValue;
        public SqlString CreatedBy;
        public SqlDateTime CreatedDate { get; set; }
        
        public FlattenedAuditLogResult(
            SqlGuid auditLogId,
            SqlString eventType,
            SqlString tableName,
            SqlGuid recordID,
            SqlString columnName,
            SqlString originalValue,
            SqlString newValue,
            SqlString createdBy,
            SqlDateTime createdDate)
        {
            AuditLogId = auditLogId;
            EventType = eventType;
            TableName = tableName;
            RecordID = recordID;
            ColumnName = columnName;
            OriginalValue = originalValue;
            NewValue = newValue;
            CreatedBy = createdBy;
            CreatedDate = createdDate;
        }
    }

    /// <summary>
    /// Output row of the FindFlattenedAuditTrails functions, one per changed column.
    /// </summary>
    public class FlattenedAuditTrailResult
    {
        public SqlGuid AuditTrailId;
        public SqlString EventType;
        public SqlString ColumnName;
        public SqlString OriginalValue;
        public SqlString NewValue;
        public SqlString CreatedBy;
        public SqlDateTime CreatedDate { get; set; }

        public FlattenedAuditTrailResult(
            SqlGuid auditTrailId,
            SqlString eventType,
            SqlString columnName,
            SqlString originalValue,
            SqlString newValue,
            SqlString createdBy,
            SqlDateTime createdDate)
        {
            AuditTrailId = auditTrailId;
            EventType = eventType;
            ColumnName = columnName;
            OriginalValue = originalValue;
            NewValue = newValue;
            CreatedBy = createdBy;
            CreatedDate = createdDate;
        }
    }
    
    /// <summary>
    /// Output row of MonthlyCustomerTransactionValues: one account's total for one calendar month.
    /// </summary>
    public class CustomerTransactionStatisticsResult
    {
        public SqlGuid CustomerId { get; set; }
        public SqlGuid CustomerAccountId { get; set; }
        public SqlString CustomerAccountProductDescription { get; set; }
        public SqlInt32 Year { get; set; }
        public SqlInt32 Month { get; set; }
        public SqlDecimal Amount { get; set; }
        
        public CustomerTransactionStatisticsResult(
            SqlGuid customerId,
            SqlGuid customerAccountId,
            SqlString customerAccountProductDescription,
            SqlInt32 year,
            SqlInt32 month,
            SqlDecimal amount)
        {
            CustomerId = customerId;
            CustomerAccountId = customerAccountId;
            CustomerAccountProductDescription = customerAccountProductDescription;
            Year = year;
            Month = month;
            Amount = amount;
        }
    }
    
    #endregion
    
    #region Enums
    
    /// <summary>
    /// Values 0 to 4 must match the Classification byte stored on the risk bands. The output text
    /// uses the member name, not the Description attribute.
    /// </summary>
    public enum LoanClassification
    {
        [Description("Performing")]
        Performing = 0,
        [Description("Watch")]
        Watch,
        [Description("Substandard")]
        Substandard,
        [Description("Doubtful")]
        Doubtful,
        [Description("Loss")]
        Loss
    }
    
    /// <summary>
    /// The numeric value is used as payments per year in the rate and period calculations, while
    /// the member chosen decides how far each due date steps. Formatting the value prints the
    /// member name, such as SemiAnnual, not the Description text.
    /// </summary>
    public enum PaymentFrequencyPerYear
    {
        [Description("Annual")]
        Annual = 1,
        
        [Description("Semi-Annual (every 6 months)")]
        SemiAnnual = 2,
        
        [Description("Quarterly (every 3 months)")]
        Quarterly = 3,
        
        [Description("Tri-Annual (every 4 months)")]
        TriAnnual = 4,
        
        [Description("Bi-Monthly (every 2 months)")]
        BiMonthly = 6,
        
        [Description("Monthly")]
        Monthly = 12,
        
        [Description("Semi-Monthly (twice a month)")]
        SemiMonthly = 24,
        
        [Description("Bi-Weekly (every 2 weeks)")]
        BiWeekly = 26,
        
        [Description("Weekly")]
        Weekly = 52,
        
        [Description("Daily")]
        Daily = 365
    }
    
    /// <summary>
    /// Values start at 512 and continue one by one to 516 for FixedInterest; stored calculation
    /// modes must use these numbers.
    /// </summary>
    public enum InterestCalculationMode
    {
        [Description("Reducing Balance")]
        ReducingBalance = 512,
         
        [Description("Straight-Line")]
        StraightLine,
         
        [Description("Amortization (Straight-Line)")]
        StraightLineAmortization,
         
        [Description("Amortization (Diminishing Balance)")]
        DiminishingBalanceAmortization,
         
        [Description("Fixed Interest")]
        FixedInterest
    }
    
    /// <summary>
    /// The numbers match the CASE in the journal balance query: 1 selects ValueDate and 2 selects
    /// CreatedDate.
    /// </summary>
    public enum TransactionDateFilter
    {
        [Description("Value Date")]
        ValueDate = 1,
        
        [Description("Created Date")]
        CreatedDate = 2
    }
    
    /// <summary>
    /// The numbers are compared with CustomerAccountType_ProductCode when selecting a customer's
    /// accounts.
    /// </summary>
    public enum ProductCode
    {
        [Description("Savings")]
        Savings = 1,
         
        [Description("Loan")]
        Loan = 2,
         
        [Description("Investment")]
        Investment = 3
    }
    
    #endregion
}
