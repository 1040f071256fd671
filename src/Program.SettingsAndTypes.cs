/*
 * Holds process-wide settings as public static fields and declares plain data-holder classes
 * nested in Program, whose partial declarations all share these fields. Every field is mutable and
 * shared across the process, so an assignment anywhere is seen everywhere. The nested classes
 * carry no logic, only auto-properties, almost all typed as strings.
 */
using System;

namespace VismaIntegration
{
    public partial class Program
    {
      
        #region Configuration Variables
        public static string un = "iERPIntegrationClnt";
        public static string pw = "<PASSWORD>";
        public static string sSource = "iERP Synchronization System";
        /// <summary>
        /// Read once, when Program's static fields are initialized.
        /// ConfigurationManager.AppSettings yields null if the ApiUrl key is absent from the
        /// application configuration, and later edits to the config file are not picked up.
        /// </summary>
        public static string apiUrl = System.Configuration.ConfigurationManager.AppSettings["ApiUrl"];
        public static string sSource2 = "iERP Notification System";
        public static string sSourceNotificationSys = "iERP Notification";
        public static string sLog = "iERP Integration Service";
        public static string licenseKey = "";
        public static string licenseKeyVerified = "";

         public static string version = "";

        public static string SystemPath = "";
        public static string FtgPath = "";
        public static string partnerID = "";
       
        public static string customerID = "";

        public static string masterClientLogMessage = "";
        /// <summary>
        /// A string flag rather than a bool, starting as "NO", so any check against it must compare
        /// the text exactly, including case.
        /// </summary>
        public static string masterClientLogMessageHasError = "NO";
        #endregion
        /// <summary>
        /// Every value is stored as text, including the amount and the accrual month count, so
        /// callers must parse and format numbers themselves.
        /// </summary>
        public class AccountEntry
        {
            public string AccNum { get; set; }
            public string Amount { get; set; }
            public string ProjektNum { get; set; }
            public string ResultUnit { get; set; }
            public string AccrStartMonth { get; set; }
            public string AccrNumMonths { get; set; }
            public string AccrPerAccount { get; set; }

            public string ArticleNumber { get; set; }
            public string ArticleName { get; set; }
            public string ArticleUnit { get; set; }
            public string ArticleAmount { get; set; }
        }

        public class Accrual
        {
            /// <summary>
            /// Typed as int, unlike the string accrual fields beside it.
            /// </summary>
            public int InvoiceRowNumber { get; set; }
            public string AccrStartMonth { get; set; }
            public string AccrNumMonths { get; set; }
            public string AccrPerAccount { get; set; }
        }

        public class CustomerInvoiceArticleRow
        {
            public string ArticleNumber { get; set; }
            public string UnitsOrdered { get; set; }
            public string UnitsDelivered { get; set; }
            public string UnitPrice { get; set; }
            public string DiscountPercentage { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Status and ErrorMessage sit alongside the supplier's own data, giving a place to record
        /// a result for each supplier.
        /// </summary>
        public class Supplier
        {
            public string Number { get; set; }
            public string IsActive { get; set; }
            public string Name { get; set; }
            public string Address { get; set; }
            public string Address2 { get; set; }
            public string ZipCode { get; set; }
            public string City { get; set; }
            public string Country { get; set; }
            public string CountryCode { get; set; }
            public string CurrencyCode { get; set; }
            public string OrgNo { get; set; }
            public string BGiro { get; set; }
            public string PGiro { get; set; }
            public string Status { get; set; }
            public string ErrorMessage { get; set; }
        }

        public class Invoice
        {
            public string ID { get; set; }
            public string AccountingSystemID { get; set; }
            public string PaymentStatus { get; set; }
            public string Balance { get; set; }
            public string PaymentDate { get; set; }
        }

        /// <summary>
        /// yearFrom and yearTo are DateTime values, so a booking year is held as a date range
        /// rather than as text.
        /// </summary>
        public class bookingYear
        {
            public string ID { get; set; }
            public DateTime yearFrom { get; set; }
            public DateTime yearTo { get; set; }
        }

        /// <summary>
        /// One string property per register name. The class sets no defaults, so each property
        /// stays null until it is assigned.
        /// </summary>
        public class RegToSync
        {
            public string SUPPLIERS { get; set; }
            public string CHARTOFACCOUNTS { get; set; }
            public string CURRENCY { get; set; }
            public string PROJECTS { get; set; }
            public string RESULTUNITS { get; set; }
            public string CUSTOMERS { get; set; }
            public string ARTICLES { get; set; }
            public string SUPINVPAYMENTS { get; set; }
            public string CUSTINVOICES { get; set; }
            public string SUPINVOICES { get; set; }
        }
    }
}
