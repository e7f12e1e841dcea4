/*
 * Named constants shared across the program: user roles, modules, table and report identifiers,
 * transaction and payment kinds, and log event types. Several enums set only their first value, so
 * the later members take their numbers by position.
 */
namespace LanneDor.MELTANIA.Common
{
    /// <summary>Three roles; the other names stand for them so that no attribute line changes.</summary>
    public enum UserRole
    {
        /// <summary>
        /// Every alias equals 1, 2 or 3, so any alias compares and parses as the same role;
        /// ToString on such a value may give any of its names, so text should not be matched
        /// against one particular alias.
        /// </summary>
        SuperAdmin = 1, administrator = SuperAdmin, Super = SuperAdmin,
        Admin = 2, Administator = Admin, Master = Admin, CorporateAdmin = Admin,
        Standard = 3, staff = Standard, Vendor = Standard, SuperUser = Standard
    }

    /// <summary>
    /// These names are what Helper.ToModules parses, case-sensitively, so a stored list that still
    /// holds a renamed name fails to parse.
    /// </summary>
    public enum Module { FOREX = 1, ANALYTICS = 2, Transactions = 3, Reports = 4, Dashboard = 5, Orders = 6 }

    public enum DTable
    {
        /// <summary>
        /// Only Company has an explicit value, so RemittancePayment comes out as 24, and inserting
        /// a name mid-list renumbers every name after it.
        /// </summary>
        Company = 1, CompanyAddress, CompanyDivision, CompanyExposure, CompanyTurnover, MarketingUser, Client, Brand, Product, BankAccount, Vessels,
        Orders, OrderUpdate, Shipments, ShipmentUpdate, Invoice, InvoiceUpdate, ForwardOption, ForwardOptionUpdate, ForwardItem, ForwardItemUpdate,
        Borrowing, BorrowingUpdate, RemittancePayment
    }

    public enum ForwardType { Nil = 0, Forward = 1, Option = 2 }

    public enum RemittancePaymentType { Nil = 0, Remittance = 1, Advance = 2, EEFC = 3, Repayment = 4 }

    public enum ContractType { Export = 1, Import = 2 }

    public enum OptionType { Call = 1, Put = 2 }

    public enum TradeType { Export = 1, Import = 2 }

    public enum TransactionType { Nil = 0, PCFC = 1, PSCFC = 2, BuyersCredit = 3, SuppliersCredit = 4, ECB = 5 }

    public enum ClientType { Buyer = 1, Supplier = 2 }

    public enum AddressType { REGISTERED = 1, CORPORATE = 2, BRANCH = 3, FACTORY = 4 }

    public enum YearType { MONTHLY = 1, QUARTERLY = 2, HALF_YEARLY = 3, YEARLY = 4 }

    public enum RateChartType { WEEK = 1, MONTH = 2, QUARTER = 3, HALF_YEAR = 4, YEAR = 5 }

    public enum UserDataType { Ticker = 1, Dashboard = 2 }

    public enum ReportType
    {
        /// <summary>
        /// Numbered 1 to 14 by position; CMFORWARD_OUTSTANDING is 2 and EEFC_OUTSTANDING is 14.
        /// </summary>
        CM_FORWARD_OUTSTANDING = 1, CMFORWARD_OUTSTANDING, CM_FORWARD_CANCELLATIONS, CM_FORWARD_UTILISED,
        ORDER_OUTSTANDING, ORDER_UTILISED, ORDER_SHIPPED, INVOICE_OUTSTANDING, INVOICE_UTILISED,
        ADVANCE_OUTSTANDING, ADVANCE_UTILISED, BORROWING_OUTSTANDING, BORROWING_UTILISED, EEFC_OUTSTANDING
    }

    public enum LogTypes
    {
        /// <summary>
        /// None is 0 and the rest count up from Unknown = 1, so TransactionDeleted is 29.
        /// </summary>
        None = 0, Unknown, Application, Security, BadRequest, InvalidSession, PopulatingDatabase,
        Login, LoginFailed, Logout, UserRegistered, AccountActivation, ChangePassword, PasswordReset, AccountLocked, AccountUnlocked,
        UserAccountAdded, UserAccountDeleted, UserAccountModified, UserSendActivationEmail, UserModulesModified,
        RolesModuleAccessModified, RolesNewRoleAdded, UserDataModified, MasterDataAdded, MasterDataModified, MasterDataDeleted,
        TransactionAdded, TransactionModified, TransactionDeleted
    }
}
