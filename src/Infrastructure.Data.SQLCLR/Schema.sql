-- The tables that UserDefinedFunctions reads, with just the columns it reads.
-- Runs on SQL Server (default schema dbo) and on sqlite3 for the stand-in in stubs/SqlServer.

CREATE TABLE vfin_LoanProducts (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    Description nvarchar(256),
    ChartOfAccountId uniqueidentifier,
    InterestReceivableChartOfAccountId uniqueidentifier
);

CREATE TABLE vfin_SavingsProducts (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    Description nvarchar(256),
    ChartOfAccountId uniqueidentifier
);

CREATE TABLE vfin_InvestmentProducts (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    Description nvarchar(256),
    ChartOfAccountId uniqueidentifier
);

CREATE TABLE vfin_LoanCases (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    SerialNumber int,
    ApprovedAmount decimal(18,2),
    AuditTopUpAmount decimal(18,2),
    DisbursedDate datetime,
    Status int,
    LoanInterest_AnnualPercentageRate float,
    LoanInterest_CalculationMode smallint,
    LoanRegistration_TermInMonths smallint,
    LoanRegistration_GracePeriod smallint,
    LoanRegistration_PaymentFrequencyPerYear smallint,
    LoanRegistration_RebasePaymentDueDate bit,
    LoanRegistration_RoundingType tinyint
);

CREATE TABLE vfin_CustomerAccounts (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    CustomerId uniqueidentifier,
    CustomerAccountType_TargetProductId uniqueidentifier,
    CustomerAccountType_ProductCode tinyint,
    LoanCaseId uniqueidentifier
);

CREATE TABLE vfin_Journals (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    TransactionCode int
);

CREATE TABLE vfin_JournalEntries (
    JournalId uniqueidentifier,
    CustomerAccountId uniqueidentifier,
    ChartOfAccountId uniqueidentifier,
    Amount decimal(18,2),
    ValueDate datetime,
    CreatedDate datetime
);

CREATE TABLE vfin_RiskClassificationModes (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    Description nvarchar(256),
    NegligibleBalance decimal(18,2),
    IsActive bit
);

CREATE TABLE vfin_RiskClassificationSchedules (
    RiskClassificationModeId uniqueidentifier,
    DaysPastDue_LowerLimit int,
    DaysPastDue_UpperLimit int,
    Classification tinyint,
    Provisioning float
);

CREATE TABLE vfin_AuditLogs (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    EventType nvarchar(256),
    TableName nvarchar(256),
    RecordID uniqueidentifier,
    AdditionalNarration nvarchar(4000),
    ApplicationUserName nvarchar(256),
    CreatedBy nvarchar(256),
    CreatedDate datetime
);

CREATE TABLE vfin_AuditTrails (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    EventType nvarchar(256),
    XmlPayload nvarchar(4000),
    ApplicationUserName nvarchar(256),
    CreatedBy nvarchar(256),
    CreatedDate datetime
);
