/*
 * Drives the program's server jobs end to end. Each test gets new temp folders from Company and a
 * listener on its own port from Cloud, which also repoints the static Program.apiUrl. A test lays
 * out tables with Company.Table and answers with Cloud.Serve, then calls one Program job. It then
 * reads back the tables and the bodies the server kept. When a status or payment update is posted,
 * the server also rewrites the elements with the same <ID> in that id's other files, so a job run
 * twice sees its own earlier results.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace VismaIntegration.Tests
{
    // Jobs that talk to the iERP server: its stand-in runs in the test process, and the program
    // works on a Visma company laid out in the ADK stand-in's format.
    public class ServerTests : IDisposable
    {
        readonly Company company = new Company();
        /// <summary>
        /// Fields start in declaration order: the company folders are made first, then Cloud picks
        /// a free loopback port and sets Program.apiUrl, so every Program call in this test reaches
        /// this server and not one from an earlier test.
        /// </summary>
        readonly Cloud cloud = new Cloud();

        /// <summary>
        /// xUnit calls this after each test; closing the listener ends its accept thread, which
        /// returns on the exception GetContext throws once the listener is closed.
        /// </summary>
        public void Dispose()
        {
            cloud.Dispose();
        }

        // The run

        [Fact]
        public void MainPostsItsMasterLogAndStopsAtTheRefusedLicence()
        {
            // An empty id puts the company list in the data folder itself; company g points at
            // this test's folders, so the run could reach it if the licence were accepted.
            cloud.Serve("", "getCustomerCompanies", "<ArrayOfCompany><Company><GUID>g</GUID><PathToVismaCommonFiles>" + company.Common
                + "</PathToVismaCommonFiles><PathToVismaCompany>" + company.Folder + "</PathToVismaCompany></Company></ArrayOfCompany>");

            // With no arguments Main runs against the server set up above, and verifyLicenseKey
            // answers NOTVERIFIED for any key.
            Program.Main(new string[0]);

            // Single() requires exactly one log entry to have been posted; its Message is
            // URL-decoded before the text checks.
            var log = WebUtility.UrlDecode(Cloud.Value(cloud.Kept("", "masterLog", "ClientMasterLogEntry").Single(), "Message"));
            Assert.Contains("Version: 1.", log);
            Assert.Contains("Verify license key failed", log);
            Assert.DoesNotContain("Getting Array of companies", log);
            // The server creates an id's folder only on a POST, so no folder g means nothing was
            // posted for that company.
            Assert.False(Directory.Exists(Path.Combine(cloud.Data, "g")));
        }

        // The requests

        [Fact]
        public void AGetAnswersTheServedFileAndAPostIsKeptAsSent()
        {
            cloud.Serve("g", "getVouchers", "<ArrayOfVoucher />");

            // A plain GET answers the served file as it stands, with no wrapping.
            using (var response = Program.webRequestGET(Program.apiUrl + "client/getVouchers/g"))
                Assert.Equal("<ArrayOfVoucher />", new StreamReader(response.GetResponseStream()).ReadToEnd());
            // addSuppliers is not an update...Status call, so the server keeps this non-XML form
            // body without parsing it; an update call would answer 500 for it.
            using (var response = (HttpWebResponse)Program.webRequestPOST(Program.apiUrl + "client/addSuppliers/g", "a=1&b=2"))
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            // The kept file equals the sent string exactly.
            Assert.Equal("a=1&b=2", File.ReadAllText(Path.Combine(cloud.Data, "g", "addSuppliers.xml")));
        }

        // Imports into Visma

        [Fact]
        public void AReadyVoucherIsBookedInTheYearOfItsDateAndGoesBackExported()
        {
            // Booking year A spans all of 2026, with start and end as day numbers in fields 1 and
            // 2 of table 67.
            company.Table(67, Company.Record(0, "A", 1, Company.Day(2026, 1, 1), 2, Company.Day(2026, 12, 31)));
            // Only v2 is READY; v1 is DRAFT and must be neither booked nor reported.
            cloud.Serve("g", "getVouchers", "<ArrayOfVoucher>" + Voucher("v1", "DRAFT") + Voucher("v2", "READY") + "</ArrayOfVoucher>");

            // The year list read from table 67 is what lets the voucher date 2026-03-05 find year
            // A.
            Program.checkForNewVouchers("g", company.Common, company.Folder, "1", Program.getListOfBookKeepingYears(company.Common, company.Folder));

            // Single() shows the DRAFT voucher left nothing in table 65.
            var verification = company.Records(65).Single();
            Assert.Equal("A", Company.Field(verification, 0));
            // Field 2 holds the voucher's invoice date as a day number, so Day(2026, 3, 5) is the
            // expected text.
            Assert.Equal(Company.Day(2026, 3, 5).ToString(), Company.Field(verification, 2));
            // Rows as account|amount|project: -100.50 comes back as -100.5, and only the second
            // entry carries a project.
            Assert.Equal(new[] { "1910|-100.5|", "4010|100.5|P1" }, Company.Rows(verification).Select(r => Company.Field(r, 8) + "|" + Company.Field(r, 5) + "|" + Company.Field(r, 10)));
            // One status post, for v2 alone; as the call matches update...Status, the server also
            // marks v2 in getVouchers.xml.
            var status = cloud.Kept("g", "updateSupplierInvoicesStatus", "Invoice").Single();
            Assert.Equal("v2 EXPORTED B1", Cloud.Value(status, "ID") + " " + Cloud.Value(status, "Status") + " " + Cloud.Value(status, "AccountingSystemID"));
            var sync = cloud.Kept("g", "logSync", "SyncLogEntry").Single();
            // BridgeVersion repeats the fourth argument passed to checkForNewVouchers, 1.
            Assert.Equal("Visma|CheckForNewInvoices|1", Cloud.Value(sync, "Source") + "|" + Cloud.Value(sync, "Type") + "|" + Cloud.Value(sync, "BridgeVersion"));
        }

        /// <summary>
        /// Each voucher balances, -100.50 on 1910 against 100.50 on 4010, and all share supplier,
        /// date and invoice number.
        /// </summary>
        static string Voucher(string id, string status)
        {
            return "<Voucher><ID>" + id + "</ID><Status>" + status + "</Status><SupplierNumber>1001</SupplierNumber><InvoiceDate>2026-03-05</InvoiceDate>"
                + "<InvoiceNumber>B</InvoiceNumber><AccountEntries><AccountEntry><AccNum>1910</AccNum><Amount>-100.50</Amount></AccountEntry>"
                + "<AccountEntry><AccNum>4010</AccNum><Amount>100.50</Amount><ProjectNum>P1</ProjectNum></AccountEntry></AccountEntries></Voucher>";
        }

        [Fact]
        public void ReadySupplierInvoicesAreCreatedOnceWithFreightCreditNoteAndAccrual()
        {
            // Field 60 of table 58 names account 4950; s1's 25 on that account is expected in the
            // head's field 17, not as a row.
            company.Table(58, Company.Record(60, "4950"));
            // s1 is an invoice with an accrual (AccrStartMonth 2604, three months, account 1790),
            // s4 has no Status element at all, s2 is a READY credit note and s3 is already
            // EXPORTED.
            cloud.Serve("g", "getSupplierInvoices", "<ArrayOfInvoice>"
                + SupplierInvoice("s1", "SupplierInvoice", "READY", Entry("4010", "100", "<AccrStartMonth>2604</AccrStartMonth><AccrNumOfMonths>3</AccrNumOfMonths><AccrAccount>1790</AccrAccount>") + Entry("4950", "25", ""))
                + SupplierInvoice("s4", "SupplierInvoice", "READY", Entry("4010", "30", "")).Replace("<Status>READY</Status>", "")
                + SupplierInvoice("s2", "SupplierCreditNote", "READY", Entry("4010", "-40", ""))
                + SupplierInvoice("s3", "SupplierInvoice", "EXPORTED", Entry("4010", "10", ""))
                + "</ArrayOfInvoice>");

            // Run twice: the first run's status post makes the server mark s1 and s2 EXPORTED in
            // getSupplierInvoices.xml, so the second run finds nothing READY and table 8 keeps two
            // heads.
            Program.checkForNewSupplierInvoices("g", company.Common, company.Folder, "1", 0, 0);
            Program.checkForNewSupplierInvoices("g", company.Common, company.Folder, "1", 0, 0);

            var invoices = company.Records(8);
            // Number|type|field 17: head 1 is type F with 25, credit note 2 is type K with it
            // empty; s4 and s3 made no head.
            Assert.Equal(new[] { "1|F|25", "2|K|" }, invoices.Select(i => Company.Field(i, 0) + "|" + Company.Field(i, 12) + "|" + Company.Field(i, 17)));
            // The 4950 entry is not among the first head's rows; only the 4010 row of 100 is.
            Assert.Equal(new[] { "4010|100" }, Company.Rows(invoices[0]).Select(r => Company.Field(r, 11) + "|" + Company.Field(r, 10)));
            Assert.Equal("1", Company.Field(invoices[0], 37));
            Assert.Equal(new[] { "4010|-40" }, Company.Rows(invoices[1]).Select(r => Company.Field(r, 11) + "|" + Company.Field(r, 10)));
            // The one accrual record takes AccrAccount 1790 in field 2 and AccrNumOfMonths 3 in
            // field 12.
            var accrual = company.Records(80).Single();
            Assert.Equal("1790|3", Company.Field(accrual, 2) + "|" + Company.Field(accrual, 12));
            // Read from getSupplierInvoices.xml after the server's updates: each
            // AccountingSystemID equals the number of the head made for it, s4 stays without a
            // status and s3 keeps EXPORTED with no number.
            Assert.Equal(new[] { "s1 EXPORTED 1", "s4  ", "s2 EXPORTED 2", "s3 EXPORTED " },
                cloud.Kept("g", "getSupplierInvoices", "Invoice").Select(i => Cloud.Value(i, "ID") + " " + Cloud.Value(i, "Status") + " " + Cloud.Value(i, "AccountingSystemID")));
        }

        [Fact]
        public void WithArticleCodingAMissingArticleIsCreatedAndLinkedToTheSupplier()
        {
            // A-1 is already in the article table; A-9 is not.
            company.Table(1, Company.Record(0, "A-1", 1, "Bult M8"));
            // The first entry brings a new article with description, unit and amount 2.5; the
            // second names the existing A-1.
            cloud.Serve("g", "getSupplierInvoices", "<ArrayOfInvoice>" + SupplierInvoice("s1", "SupplierInvoice", "READY",
                Entry("4010", "100", "<ArticleNum>A-9</ArticleNum><ArticleDescr>Mutter M8</ArticleDescr><ArticleUnit>st</ArticleUnit><ArticleAmount>2.5</ArticleAmount>")
                + Entry("4010", "20", "<ArticleNum>A-1</ArticleNum><ArticleDescr>Bult M8</ArticleDescr>")) + "</ArrayOfInvoice>");

            // en-US gives a decimal point; the last two arguments are 1, 1 here, against 0, 0 in
            // the test above.
            Company.InCulture("en-US", () => Program.checkForNewSupplierInvoices("g", company.Common, company.Folder, "1", 1, 1));

            // The new article is appended after the existing one.
            Assert.Equal(new[] { "A-1|Bult M8", "A-9|Mutter M8" }, company.Records(1).Select(a => Company.Field(a, 0) + "|" + Company.Field(a, 1)));
            // Table 38 links both articles to supplier 1001 in the order of the entries, the
            // existing A-1 included.
            Assert.Equal(new[] { "A-9|1001", "A-1|1001" }, company.Records(38).Select(a => Company.Field(a, 0) + "|" + Company.Field(a, 1)));
            var row = Company.Rows(company.Records(8).Single())[0];
            // Row fields 1, 14, 15 and 2 carry the article number, description, unit and the 2.5
            // from ArticleAmount.
            Assert.Equal("A-9|Mutter M8|st|2.5", Company.Field(row, 1) + "|" + Company.Field(row, 14) + "|" + Company.Field(row, 15) + "|" + Company.Field(row, 2));
        }

        /// <summary>
        /// Every invoice shares supplier, dates, currency and a total of 125, whatever its entries
        /// sum to; its number is F- plus the id and OCR is empty.
        /// </summary>
        static string SupplierInvoice(string id, string docType, string status, string entries)
        {
            return "<Invoice><ID>" + id + "</ID><DocType>" + docType + "</DocType><Status>" + status + "</Status><SupplierNumber>1001</SupplierNumber>"
                + "<InvoiceNumber>F-" + id + "</InvoiceNumber><OCR></OCR><InvoiceDate>2026-03-05</InvoiceDate><InvoiceDueDate>2026-04-05</InvoiceDueDate>"
                + "<InvoiceCurrencyCode>SEK</InvoiceCurrencyCode><InvoiceVATAmount>0</InvoiceVATAmount><InvoiceTotalAmount>125</InvoiceTotalAmount>"
                + "<AccountEntries>" + entries + "</AccountEntries></Invoice>";
        }

        /// <summary>
        /// more is inserted raw after Amount, so extra elements sit inside the same AccountEntry.
        /// </summary>
        static string Entry(string account, string amount, string more)
        {
            return "<AccountEntry><AccNum>" + account + "</AccNum><Amount>" + amount + "</Amount>" + more + "</AccountEntry>";
        }

        [Fact]
        public void AReadyCustomerInvoiceGetsItsArticleAndTextRowsAndGoesBackExported()
        {
            // c1 is complete; c2 has no DocType and a delivered quantity of 2 st, which is not a
            // number.
            cloud.Serve("g", "getCustomerInvoices", "<ArrayOfCustomerInvoice><CustomerInvoice><ID>c1</ID><DocType>CustomerInvoice</DocType><Status>READY</Status>"
                + "<CustomerNumber>1</CustomerNumber><CustomerInvoiceArticleRows><CustomerInvoiceArticleRow><ArticleNumber>A-1</ArticleNumber><UnitsOrdered>2</UnitsOrdered>"
                + "<UnitsDelivered>2</UnitsDelivered><UnitPrice>10.50</UnitPrice><Description>Levererat i mars</Description></CustomerInvoiceArticleRow>"
                + "</CustomerInvoiceArticleRows></CustomerInvoice><CustomerInvoice><ID>c2</ID><Status>READY</Status><CustomerNumber>1</CustomerNumber><CustomerInvoiceArticleRows>"
                + "<CustomerInvoiceArticleRow><ArticleNumber>A-1</ArticleNumber><UnitsDelivered>2 st</UnitsDelivered></CustomerInvoiceArticleRow></CustomerInvoiceArticleRows></CustomerInvoice></ArrayOfCustomerInvoice>");

            // sv-SE uses a decimal comma, yet the row price expected below is 10.5, read from
            // 10.50.
            Company.InCulture("sv-SE", () => Program.checkForNewCustomerInvoices("g", company.Common, company.Folder, "1"));

            // Single(): only c1 became an invoice in table 6, with customer number 1 in field 14.
            var invoice = company.Records(6).Single();
            Assert.Equal("1", Company.Field(invoice, 14));
            var rows = Company.Rows(invoice);
            Assert.Equal("A-1|2|10.5", Company.Field(rows[0], 0) + "|" + Company.Field(rows[0], 2) + "|" + Company.Field(rows[0], 5));
            // The Description becomes a second row marked T in field 19, with the text in field
            // 14.
            Assert.Equal("T|Levererat i mars", Company.Field(rows[1], 19) + "|" + Company.Field(rows[1], 14));
            // c2's quantity cannot be read: its import stops and leaves the company closed.
            Assert.NotEqual(0, AdkNetWrapper.Api.AdkFirst(AdkNetWrapper.Api.AdkCreateData(6)).lRc);
            // Only c1 is reported; c2 sends no status.
            var status = cloud.Kept("g", "updateCustomerInvoicesStatus", "CustomerInvoice").Single();
            Assert.Equal("c1 EXPORTED 1", Cloud.Value(status, "ID") + " " + Cloud.Value(status, "Status") + " " + Cloud.Value(status, "AccountingSystemID"));
        }

        [Fact]
        public void AReadySupplierIsCreatedAndOneWithATakenNumberGoesBackAsError()
        {
            // Supplier number 1001 is taken before the run.
            company.Table(12, Company.Record(0, "1001", 1, "Acme AB"));
            // n1 asks for no number, n2 asks for the taken 1001, and n3 is already EXPORTED.
            cloud.Serve("g", "getSuppliersForExportToERPSystem", "<ArrayOfSupplierForExportToERPSystem>"
                + NewSupplier("n1", "", "Nya Bolaget AB", "READY") + NewSupplier("n2", "1001", "Other AB", "READY") + NewSupplier("n3", "", "Old AB", "EXPORTED")
                + "</ArrayOfSupplierForExportToERPSystem>");

            Program.checkForNewSuppliers("g", company.Common, company.Folder, "1");
            cloud.Serve("h", "getSuppliersForExportToERPSystem", "<ArrayOfSupplierForExportToERPSystem>" + NewSupplier("n4", "", "Ny AB", "READY") + "</ArrayOfSupplierForExportToERPSystem>");
            // Id h points at a folder that does not exist and whose name holds an ampersand; the
            // error text must carry it intact.
            Program.checkForNewSuppliers("h", company.Common, Path.Combine(company.Folder, "Bygg & Co"), "1");

            var suppliers = company.Records(12);
            // n1 got 1002, n2 added no record, and nothing for h landed here.
            Assert.Equal(new[] { "1001|Acme AB", "1002|Nya Bolaget AB" }, suppliers.Select(s => Company.Field(s, 0) + "|" + Company.Field(s, 1)));
            // City in field 7 and BGiro in field 17.
            Assert.Equal("Stockholm|123-4567", Company.Field(suppliers[1], 7) + "|" + Company.Field(suppliers[1], 17));
            var statuses = cloud.Kept("g", "updateSupplierForExportToERPStatus", "SupplierForExportToERPSystem");
            // n2's Number comes back empty beside its ERROR.
            Assert.Equal(new[] { "n1 EXPORTED 1002", "n2 ERROR " }, statuses.Select(s => Cloud.Value(s, "ID") + " " + Cloud.Value(s, "Status") + " " + Cloud.Value(s, "Number")));
            Assert.Contains("1001 is already in use", Cloud.Value(statuses[1], "ErrorMessage"));
            // The server parsed this body, since the call matches update...Status, and Kept loads
            // it, so the & in the path had to be escaped in the posted XML.
            var unopened = cloud.Kept("h", "updateSupplierForExportToERPStatus", "SupplierForExportToERPSystem").Single();
            Assert.Equal("n4 ERROR", Cloud.Value(unopened, "ID") + " " + Cloud.Value(unopened, "Status"));
            Assert.Contains("Bygg & Co' does not exist", Cloud.Value(unopened, "ErrorMessage"));
        }

        static string NewSupplier(string id, string number, string name, string status)
        {
            return "<SupplierForExportToERPSystem><ID>" + id + "</ID><Number>" + number + "</Number><Name>" + name + "</Name><City>Stockholm</City>"
                + "<CurrencyCode>SEK</CurrencyCode><BGiro>123-4567</BGiro><Status>" + status + "</Status></SupplierForExportToERPSystem>";
        }

        // Registers sent to the server

        [Fact]
        public void TheSupplierReachesTheServerOnceWithTheDefaultAccountOfItsRemark()
        {
            // The remark in field 29 holds {DefAccNum=4010}, which must reach the server as the
            // DefAccNum element.
            company.Table(12, Company.Record(0, "1001", 1, "Acme AB", 29, "Konto {DefAccNum=4010}"));

            // A company folder that does not exist makes getSuppliers throw before anything is
            // posted.
            Assert.ThrowsAny<Exception>(() => Program.getSuppliers("g", company.Common, company.Folder + "-missing", "1"));
            Assert.False(File.Exists(Path.Combine(cloud.Data, "g", "addSuppliers.xml")));
            // getSuppliers returns how many suppliers it sent.
            Assert.Equal(1, Program.getSuppliers("g", company.Common, company.Folder, "1"));

            var supplier = cloud.Kept("g", "addSuppliers", "Supplier").Single();
            Assert.Equal("1001|Acme AB|4010", Cloud.Value(supplier, "Number") + "|" + Cloud.Value(supplier, "Name") + "|" + Cloud.Value(supplier, "DefAccNum"));
        }

        [Fact]
        public void EveryCustomerReachesTheServerOnce()
        {
            // The å in Två must survive the UTF-8 body the server reads.
            company.Table(0, Company.Record(0, "1", 1, "Kund Ett AB"), Company.Record(0, "2", 1, "Kund Två AB"));

            Assert.Equal(2, Program.getCustomers("g", company.Common, company.Folder, "1"));

            Assert.Equal(new[] { "1|Kund Ett AB", "2|Kund Två AB" }, cloud.Kept("g", "addCustomers", "Customer").Select(c => Cloud.Value(c, "Number") + "|" + Cloud.Value(c, "Name")));
        }

        [Fact]
        public void EveryArticleReachesTheServerOnce()
        {
            company.Table(1, Company.Record(0, "A-1", 1, "Bult M8"), Company.Record(0, "A-2", 1, "Mutter M8"));

            Assert.Equal(2, Program.getArticles("g", company.Common, company.Folder, "1"));

            Assert.Equal(new[] { "A-1|Bult M8", "A-2|Mutter M8" }, cloud.Kept("g", "addArticles", "Article").Select(a => Cloud.Value(a, "Number") + "|" + Cloud.Value(a, "Name")));
        }

        [Fact]
        public void EveryAccountReachesTheServerOnce()
        {
            // Table 11 keeps number and name in fields 1 and 2, not 0 and 1.
            company.Table(11, Company.Record(1, "1910", 2, "Kassa"), Company.Record(1, "4010", 2, "Inköp"));

            Assert.Equal(2, Program.getChartOfAccounts("g", company.Common, company.Folder, "1"));

            Assert.Equal(new[] { "1910|Kassa", "4010|Inköp" }, cloud.Kept("g", "addChartOfAccounts", "Account").Select(a => Cloud.Value(a, "Number") + "|" + Cloud.Value(a, "Name")));
        }

        [Fact]
        public void EveryProjectReachesTheServerOnceAndIsCountedOnce()
        {
            // P2 sets field 20 to 1; P1 has no field 20.
            company.Table(10, Company.Record(0, "P1", 1, "Bygget"), Company.Record(0, "P2", 1, "Rivningen", 20, 1));

            Assert.Equal(2, Program.syncProjects("g", company.Common, company.Folder, "1"));

            // IsClosed follows field 20: 1 for P2, 0 for P1, whose field is absent.
            Assert.Equal(new[] { "P1|Bygget|0", "P2|Rivningen|1" }, cloud.Kept("g", "addListOfProjects", "Project").Select(p => Cloud.Value(p, "Code") + "|" + Cloud.Value(p, "Name") + "|" + Cloud.Value(p, "IsClosed")));

            // A company folder that does not exist throws, and nothing is posted for h.
            Assert.ThrowsAny<Exception>(() => Program.syncProjects("h", company.Common, company.Folder + "-missing", "1"));
            Assert.False(File.Exists(Path.Combine(cloud.Data, "h", "addListOfProjects.xml")));
            // Table with no records rewrites table 10 as an empty table.
            company.Table(10);
            // Zero projects still post a list: the kept file for g then holds no Project elements,
            // where before it held two.
            Assert.Equal(0, Program.syncProjects("g", company.Common, company.Folder, "1"));
            Assert.Empty(cloud.Kept("g", "addListOfProjects", "Project"));
        }

        [Fact]
        public void TheResultUnitReachesTheServerOnce()
        {
            // Code and name sit in fields 1 and 2.
            company.Table(25, Company.Record(1, "R1", 2, "Försäljning"));

            Assert.Equal(1, Program.syncResultUnits("g", company.Common, company.Folder, "1"));

            Assert.Equal(new[] { "R1|Försäljning" }, cloud.Kept("g", "addListOfResultUnits", "ResultUnit").Select(r => Cloud.Value(r, "Code") + "|" + Cloud.Value(r, "Name")));
        }

        [Fact]
        public void TheCurrencyReachesTheServerOnce()
        {
            // Record writes 11.5 and 11.25 with invariant formatting, so the table holds decimal
            // points.
            company.Table(17, Company.Record(0, "EUR", 1, "EMU", 2, 1, 4, 11.5, 5, 11.25));

            Assert.ThrowsAny<Exception>(() => Program.syncCurrencies("g", company.Common, company.Folder + "-missing", "1"));
            Assert.False(File.Exists(Path.Combine(cloud.Data, "g", "addListOfCurrency.xml")));
            // Under sv-SE the sent rates must still read 11.5 and 11.25, with a point.
            Company.InCulture("sv-SE", () => Assert.Equal(1, Program.syncCurrencies("g", company.Common, company.Folder, "1")));

            Assert.Equal(new[] { "EUR|EMU|1|11.5|11.25" }, cloud.Kept("g", "addListOfCurrency", "Currency").Select(c => Cloud.Value(c, "CurrencyCode") + "|" + Cloud.Value(c, "CurrencyCountryName") + "|" + Cloud.Value(c, "CurrencyUnit") + "|" + Cloud.Value(c, "CurrencySell") + "|" + Cloud.Value(c, "CurrencyBuy")));
        }

        [Fact]
        public void APartlyPaidInvoiceGoesBackWithItsBalanceAndPaymentDateAndAnUnpaidOneWithout()
        {
            // Invoice 7 has a balance of 49.5 against 150 in field 13; invoice 8's balance equals
            // its 80, so nothing of it is paid.
            company.Table(8, Company.Record(0, 7, 12, "F", 13, 150, 14, 49.5), Company.Record(0, 8, 12, "F", 13, 80, 14, 80));
            // The payment record names invoice 7 in field 5 and its date in field 6.
            company.Table(64, Company.Record(5, 7, 6, Company.Day(2026, 4, 1)));
            // s3's AccountingSystemID 9 has no head in table 8.
            cloud.Serve("g", "getSupplierInvoicesThatNeedsPaymentUpdate", "<ArrayOfInvoice><Invoice><ID>s1</ID><AccountingSystemID>7</AccountingSystemID></Invoice>"
                + "<Invoice><ID>s2</ID><AccountingSystemID>8</AccountingSystemID></Invoice><Invoice><ID>s3</ID><AccountingSystemID>9</AccountingSystemID></Invoice></ArrayOfInvoice>");

            // The return counts the two invoices found, leaving out s3.
            Company.InCulture("sv-SE", () => Assert.Equal(2, Program.updateSupplierInvoicePayment("g", company.Common, company.Folder)));

            // s1 gets balance 49.5 and the payment date as yyyy-MM-dd; s2 gets its balance of 80
            // and no date.
            Assert.Equal(new[] { "s1|49.5|2026-04-01", "s2|80|" },
                cloud.Kept("g", "updateSupplierInvoicePaymentInfo", "Invoice").Select(i => Cloud.Value(i, "ID") + "|" + Cloud.Value(i, "Balance") + "|" + Cloud.Value(i, "PaymentDate")));
        }

        // What to sync

        [Fact]
        public void TheRegisterFlagsAreReadAndAManualSyncSetTo0ReadsBackAs0()
        {
            // One flag set: 1 for suppliers and supplier invoices, 0 for currency and customer
            // invoices.
            cloud.Serve("g", "getRegistersToSync", "<ArrayOfRegistersToSync><RegistersToSync><Suppliers>1</Suppliers><Currency>0</Currency>"
                + "<SupplierInvoices>1</SupplierInvoices><CustomerInvoices>0</CustomerInvoices></RegistersToSync></ArrayOfRegistersToSync>");
            cloud.Serve("g", "getManuallyAskedForRegisterSync", "<string xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\">1</string>");

            var flags = Program.clientGetRegistersToSync("g").Single();
            // Element and property names differ: Suppliers maps to SUPPLIERS and SupplierInvoices
            // to SUPINVOICES.
            Assert.Equal("1 0 1 0", flags.SUPPLIERS + " " + flags.CURRENCY + " " + flags.SUPINVOICES + " " + flags.CUSTINVOICES);
            Assert.Equal("1", Program.clientGetManuallyAskedForRegisterSync("g"));

            // The server copies the posted SetSync value into the getManuallyAskedForRegisterSync
            // file, so this post must carry SetSync for the next read to give 0.
            Program.clientSetManuallyAskedForRegisterSync("g", "0");

            Assert.Equal("0", Program.clientGetManuallyAskedForRegisterSync("g"));
        }
    }
}
