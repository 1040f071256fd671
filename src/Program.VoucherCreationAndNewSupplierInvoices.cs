/*
 * Pushes accounting documents from a web service into a Visma company through the ADK API.
 * checkForNewSupplierInvoices fetches an XML list of supplier invoices for one GUID over HTTP. It
 * turns each invoice element and its account entries into local values and AccountEntry objects,
 * hands each invoice whose status is READY to createSupplierInvoice, and then records the run
 * through logSync. createVoucher opens the company, fills a verification head plus one row per
 * account entry, and adds it. It then reports EXPORTED or ERROR through updateDocStatus before
 * freeing the struct and closing the connection. Both methods append "<br>"-terminated lines to
 * the shared masterClientLogMessage and write errors to the event log under sSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
// Visma specific
using AdkNetWrapper;
using static AdkNetWrapper.Api;
using System.IO;
using System.Net;
using System.Xml;
using System.Diagnostics;
using System.Globalization;

namespace VismaIntegration
{
    public partial class Program
    {
        /// <summary>
        /// Returns "EXPORTED" when AdkAdd succeeds, otherwise the ADK error text of the last
        /// failing call; a failing AdkDeleteStruct in the finally overwrites either value. Failures
        /// of individual setters are logged but do not stop the build, and only AdkAdd's result
        /// decides the status sent to updateDocStatus. Exceptions from openVisma, or from parsing
        /// the date and amounts, propagate to the caller; the parsing ones do so after cleanup.
        /// </summary>
        public static string createVoucher(
            string GUID,
            string PathToVismaCommonFiles,
            string PathToVismaCompany,
            string id,
            string docType,
            string SupplierNumber,
            string InvoiceDate,
            List<AccountEntry> lstAccountEntries,
            string verSerie,
            List<bookingYear> yearList
        )
        {
            // Open Visma connection
            string strOpen;

            try
            {
                // openVisma reports success only through the exact string "SUCCESS"; any other
                // text is turned into an exception so that one catch handles both a returned error
                // and a thrown one.
                strOpen = openVisma(PathToVismaCommonFiles,
                    PathToVismaCompany);
                if (strOpen != "SUCCESS") throw new Exception(strOpen);
            }
            catch (Exception Ex)
            {
                // Log exception to eventlog
                EventLog.WriteEntry(sSource, "Error in createVoucher() openVisma" + Ex, EventLogEntryType.Error, 0);
                // masterClientLogMessage is shared across the class and accumulates across calls;
                // each entry ends with "<br>" so the collected log reads as HTML lines.
                masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() openVisma" + Ex + ".<br> ";
                // Rethrowing leaves the method before any ADK struct exists, so the finally below
                // is not entered on this path and AdkClose is not called here.
                throw;
            }

            // Main data
            string strResult = "";
            // strLogResult collects each value that was set successfully; it is appended to the
            // master log only at the end, once the export status has been decided.
            string strLogResult = "Voucher created data: ";

            // Create ADK_VERIFICATION_HEAD
            int nTrans = Api.AdkCreateData((int)ADK_STRUCT_TYPES.ADK_VERIFICATION_HEAD);
            // The head handle nTrans must be released with AdkDeleteStruct, which is why all later
            // work sits inside the try whose finally deletes it. The series set here is also the
            // prefix of the voucher reference reported on success.
            ADKERROR adkError = Api.AdkSetStr(nTrans, (int)ADK_VERIFICATION_HEAD.ADK_VERIFICATION_HEAD_VER_SERIE, ref verSerie);
            try
            {
                if (adkError.lRc != (int)ADK.ADKE_OK)
                {
                    // AdkGetErrorText writes into a caller-supplied buffer, so a 200-character
                    // string is allocated and that length is passed with it; the error text ends
                    // up in buffer.
                    var buffer = new string(' ', 200);
                    int nFind = 0;
                    Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                    // Each failure overwrites strResult, so at the end it holds the message of the
                    // last failing call, not the first.
                    strResult = buffer;
                    EventLog.WriteEntry(sSource, "Error in createVoucher() ADK_VERIFICATION_HEAD_VER_SERIE: "
                        + buffer,
                        EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() ADK_VERIFICATION_HEAD_VER_SERIE: "
                        + buffer + "<br>";
                }
                else
                {
                    strLogResult = strLogResult + " Ver Serie: " + verSerie;
                }

                // Fetch BOOKYEARID from list
                string BOOKYEARID = getYearIDFromListOfBookingYears(Convert.ToDateTime(InvoiceDate), yearList);
                // The year ID is picked from yearList by the invoice date; here Convert.ToDateTime
                // parses InvoiceDate with the current culture, while the date below is parsed by
                // splitting on '-'.
                adkError = Api.AdkSetStr(nTrans, (int)ADK_VERIFICATION_HEAD.ADK_VERIFICATION_HEAD_YEAR_ID, ref BOOKYEARID);
                if (adkError.lRc != (int)ADK.ADKE_OK)
                {
                    var buffer = new string(' ', 200);
                    int nFind = 0;
                    Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                    strResult = buffer;
                    EventLog.WriteEntry(sSource, "Error in createVoucher() ADK_VERIFICATION_HEAD_INFO: "
                        + buffer,
                        EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() ADK_VERIFICATION_HEAD_INFO: "
                        + buffer + "<br>";
                }
                else
                {
                    strLogResult = strLogResult + " BOOKYEARID: " + BOOKYEARID;
                }
            
                // Specifies date for purchase 
                string[] arrInvDate = InvoiceDate.Split('-');
                // InvoiceDate must be year-month-day separated by '-': part 0 is read as the year,
                // part 1 as the month and part 2 as the day. Fewer than three parts, or
                // non-numeric parts, throw here; the finally runs and the exception then
                // propagates.
                DateTime dtInvDate = new DateTime(Convert.ToInt32(arrInvDate[0]), Convert.ToInt32(arrInvDate[1]), Convert.ToInt32(arrInvDate[2]));
                // Number (not date) for some reason
                int inInvDate = Convert.ToInt32(dtInvDate.ToOADate() + 2415019);
                // AdkSetDate takes the date as an integer day count. ToOADate gives whole days
                // since the OLE Automation epoch for a midnight value, and 2415019 is added to
                // that, so an OADate of 45000 is passed as 2460019.
                adkError = Api.AdkSetDate(nTrans, (int)ADK_VERIFICATION_HEAD.ADK_VERIFICATION_HEAD_DATE1, inInvDate);
                if (adkError.lRc != (int)ADK.ADKE_OK)
                {
                    var buffer = new string(' ', 200);
                    int nFind = 0;
                    Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                    strResult = buffer;
                    EventLog.WriteEntry(sSource, "Error in createVoucher() ADK_VERIFICATION_HEAD_DATE1: "
                        + buffer,
                        EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() ADK_VERIFICATION_HEAD_DATE1: "
                        + buffer + "<br>";
                }
                else
                {
                    strLogResult = strLogResult + " invDate: " + dtInvDate.ToString();
                }

                // The supplier number is stored in the verification's INFO field, which the log
                // labels as the voucher text.
                adkError = Api.AdkSetStr(nTrans, (int)ADK_VERIFICATION_HEAD.ADK_VERIFICATION_HEAD_INFO, ref SupplierNumber);
                if (adkError.lRc != (int)ADK.ADKE_OK)
                {
                    var buffer = new string(' ', 200);
                    int nFind = 0;
                    Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                    strResult = buffer;
                    EventLog.WriteEntry(sSource, "Error in createVoucher() ADK_VERIFICATION_HEAD_INFO: "
                        + buffer,
                        EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() ADK_VERIFICATION_HEAD_INFO: "
                        + buffer + "<br>";
                }
                else
                {
                    strLogResult = strLogResult + " Verifikatoinstext: " + SupplierNumber;
                }

                // Create accountentry
                int rows = lstAccountEntries.Count();
                // One ADK row block is allocated for all entries at once. rowno indexes into it
                // from 0 to rows − 1, so rows must equal the number of loop iterations. An empty
                // list gives a block of zero rows.
                int resRow = Api.AdkCreateDataRow((int)ADK_STRUCT_TYPES.ADK_VERIFICATION_ROW, rows);
                int rowno = 0;

                string accInvoiceHasAccrual = "";

                // For each row carrying accrual data, lstAccruals records the row's zero-based
                // index and its accrual settings. accInvoiceHasAccrual is reset on every row and
                // only feeds the log.
                List<Accrual> lstAccruals = new List<Accrual>();

                foreach (AccountEntry row in lstAccountEntries)
                {
                    //assumes at least one AccNum is present
                    string AccNum = row.AccNum;

                    masterClientLogMessage = masterClientLogMessage + "Checking for accrual. row.AccrStartMonth: " + row.AccrStartMonth;

                    // A row counts as accrued only when AccrStartMonth is exactly four characters
                    // long and not "0". A null, an empty value or any other length marks the row
                    // "N". The null test comes first, so Length is never read on null.
                    if (row.AccrStartMonth != null && row.AccrStartMonth != "" && row.AccrStartMonth != "0" && row.AccrStartMonth.Length == 4)
                    {
                        accInvoiceHasAccrual = "Y";
                        Accrual accr = new Accrual();
                        // InvoiceRowNumber uses the same zero-based position that AdkGetDataRow
                        // receives below, so accruals can be matched to voucher rows.
                        accr.InvoiceRowNumber = rowno;
                        accr.AccrStartMonth = row.AccrStartMonth;
                        accr.AccrNumMonths = row.AccrNumMonths;
                        accr.AccrPerAccount = row.AccrPerAccount;

                        masterClientLogMessage = masterClientLogMessage + "<br>accr.InvoiceRowNumber = " + rowno + " row.AccrStartMonth = " + row.AccrStartMonth + " row.AccrNumMonths = " + row.AccrNumMonths + " row.AccrNumMonths = " + row.AccrNumMonths + "<br>";

                        lstAccruals.Add(accr);
                    }
                    else
                    {
                        accInvoiceHasAccrual = "N";
                    }

                    masterClientLogMessage = masterClientLogMessage + " HasAccrual: " + accInvoiceHasAccrual + "<br>";

                    // AdkGetDataRow returns the handle of the row at rowno inside the block. The
                    // account is written for every row without an emptiness check, unlike the
                    // optional fields below.
                    int data = Api.AdkGetDataRow(resRow, rowno);
                    adkError = Api.AdkSetStr(data, (int)ADK_VERIFICATION_ROW.ADK_VERIFICATION_ROW_ACCOUNT, ref AccNum);
                    if (adkError.lRc != (int)ADK.ADKE_OK)
                    {
                        var buffer = new string(' ', 200);
                        int nFind = 0;
                        Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                        strResult = buffer;
                        EventLog.WriteEntry(sSource, "Error in createVoucher() ADK_VERIFICATION_ROW_ACCOUNT: "
                            + buffer,
                            EventLogEntryType.Error, 0);
                        masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() ADK_VERIFICATION_ROW_ACCOUNT: "
                            + buffer + "<br>";
                    }
                    else
                    {
                        strLogResult = strLogResult + " accNum: " + AccNum.ToString();
                    }

                    // Profit centre and project are optional: a null or empty value leaves the
                    // field unset in the row instead of writing an empty string.
                    if (row.ResultUnit != null && row.ResultUnit != "")
                    {
                        string ResUnit = row.ResultUnit;
                        adkError = Api.AdkSetStr(data, (int)ADK_VERIFICATION_ROW.ADK_VERIFICATION_ROW_PROFIT_CENTRE, ref ResUnit);
                        if (adkError.lRc != (int)ADK.ADKE_OK)
                        {
                            var buffer = new string(' ', 200);
                            int nFind = 0;
                            Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                            strResult = buffer;
                            EventLog.WriteEntry(sSource, "Error in createVoucher() ADK_VERIFICATION_ROW_PROFIT_CENTRE: "
                                + buffer,
                                EventLogEntryType.Error, 0);
                            masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() ADK_VERIFICATION_ROW_PROFIT_CENTRE: "
                                + buffer + "<br>";
                        }
                        else
                        {
                            strLogResult = strLogResult + " resultUnit: " + ResUnit;
                        }
                    }

                    if (row.ProjektNum != null && row.ProjektNum != "")
                    {
                        string ProjectNum = row.ProjektNum;
                        adkError = Api.AdkSetStr(data, (int)ADK_VERIFICATION_ROW.ADK_VERIFICATION_ROW_PROJECT, ref ProjectNum);
                        if (adkError.lRc != (int)ADK.ADKE_OK)
                        {
                            var buffer = new string(' ', 200);
                            int nFind = 0;
                            Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                            strResult = buffer;
                            EventLog.WriteEntry(sSource, "Error in createVoucher() ADK_VERIFICATION_ROW_PROJECT: "
                                + buffer,
                                EventLogEntryType.Error, 0);
                            masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() ADK_VERIFICATION_ROW_PROJECT: "
                                + buffer + "<br>";
                        }
                        else
                        {
                            strLogResult = strLogResult + " projectNum: " + ProjectNum;
                        }
                    }

                    if (row.Amount != null && row.Amount != "")
                    {
                        // Amounts may arrive with a '.' decimal point, which is swapped to ',' so
                        // that the sv-SE culture, whose decimal separator is a comma, reads it.
                        // For example "1234.50" becomes "1234,50" and is read as 1234.5. A missing
                        // amount leaves the row's amount unset.
                        double rowAmount = Convert.ToDouble(row.Amount.Replace(".", ","), CultureInfo.GetCultureInfo("sv-SE"));
                        adkError = Api.AdkSetDouble(data, (int)ADK_VERIFICATION_ROW.ADK_VERIFICATION_ROW_AMOUNT, rowAmount);
                        if (adkError.lRc != (int)ADK.ADKE_OK)
                        {
                            var buffer = new string(' ', 200);
                            int nFind = 0;
                            Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                            strResult = buffer;
                            EventLog.WriteEntry(sSource, "Error in createVoucher() ADK_VERIFICATION_ROW_AMOUNT: "
                                + buffer,
                                EventLogEntryType.Error, 0);
                            masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() ADK_VERIFICATION_ROW_AMOUNT: "
                                + buffer + "<br>";
                        }
                        else
                        {
                            strLogResult = strLogResult + " accAmount: " + rowAmount.ToString();
                        }
                    }

                    // rowno advances for every entry, including rows whose setters failed, so each
                    // later entry still lands on its own row.
                    rowno++;
                }

                // The filled row block is attached to the head only after every row has been
                // written.
                adkError = Api.AdkSetData(nTrans, (int)ADK_VERIFICATION_HEAD.ADK_VERIFICATION_HEAD_ROWS, resRow);
                if (adkError.lRc != (int)ADK.ADKE_OK)
                {
                    var buffer = new string(' ', 200);
                    int nFind = 0;
                    Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                    strResult = buffer;
                    EventLog.WriteEntry(sSource, "Error in createVoucher() ADK_VERIFICATION_HEAD_ROWS: "
                        + buffer,
                        EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_VERIFICATION_HEAD_ROWS: "
                        + buffer + "<br>";
                }

                // ROWS_COUNT receives the same rows value used to size the block, so the head's
                // count and the block agree.
                adkError = Api.AdkSetDouble(nTrans, (int)ADK_VERIFICATION_HEAD.ADK_VERIFICATION_HEAD_ROWS_COUNT, rows);
                if (adkError.lRc != (int)ADK.ADKE_OK)
                {
                    var buffer = new string(' ', 200);
                    int nFind = 0;
                    Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                    strResult = buffer;
                    EventLog.WriteEntry(sSource, "Error in createVoucher() ADK_VERIFICATION_HEAD_ROWS: "
                        + buffer,
                        EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() ADK_VERIFICATION_HEAD_ROWS: "
                        + buffer + "<br>";
                }

                // Add data
                adkError = Api.AdkAdd(nTrans);
                // adkError is not reassigned after this until the status check below, so AdkAdd's
                // result alone decides between ERROR and EXPORTED.
                if (adkError.lRc != (int)ADK.ADKE_OK)
                {
                    var buffer = new string(' ', 200);
                    int nFind = 0;
                    Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                    strResult = buffer;
                    EventLog.WriteEntry(sSource, "Error in createVoucher() AdkAdd: "
                        + buffer,
                        EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() AdkAdd: "
                        + buffer + "<br>";
                }

                // Get lopnummer
                double lopnummer = 0;
                // The serial number is read back from the head after AdkAdd, into its own error
                // variable so that adkError still holds the AdkAdd result. A failure here is only
                // logged.
                ADKERROR lopnummerError = Api.AdkGetDouble(nTrans, (int)ADK_VERIFICATION_HEAD.ADK_VERIFICATION_HEAD_LOPNUMMER, ref lopnummer);
                if (lopnummerError.lRc != (int)ADK.ADKE_OK)
                {
                    var buffer = new string(' ', 200);
                    int nFind = 0;
                    Api.AdkGetErrorText(ref lopnummerError, nFind, ref buffer, 200);
                    EventLog.WriteEntry(sSource, "Error in createVoucher() GET LOPNUMMER AdkGetDouble: "
                    + buffer,
                    EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() GET LOPNUMMER AdkGetDouble: "
                        + buffer + "<br>";
                }
                else
                {
                    strLogResult = strLogResult + " lopNummer: " + lopnummer.ToString();
                }

                // No accrual error for vouchers
                string accrualError = "0";

                // No accrual error message for vouchers
                string accrualErrorMessage = "";

                // Update status to Visma
                if (adkError.lRc != (int)ADK.ADKE_OK)
                {
                    // Reached when AdkAdd failed. The document is marked ERROR with the current
                    // time prepended to the ADK text, and an empty voucher reference is sent.
                    var buffer = new string(' ', 200);
                    int nFind = 0;
                    Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);

                    strResult = buffer;
                    updateDocStatus(GUID, id, "ERROR", DateTime.Now.ToString() + ": " + strResult, "",
                        accrualError, accrualErrorMessage);
                    EventLog.WriteEntry(sSource, "Error in createVoucher() ADKE_OK:"
                        + buffer,
                        EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() ADKE_OK:"
                        + buffer + "<br>";
                    masterClientLogMessage = masterClientLogMessage + strLogResult + "<br>";
                }
                else
                {
                    // On success the reference sent back is the series followed by the serial
                    // number, so series "A" with lopnummer 123 gives "A123".
                    strResult = "EXPORTED";
                    updateDocStatus(GUID, id, "EXPORTED", "", verSerie + lopnummer.ToString(),
                        accrualError, accrualErrorMessage);
                    masterClientLogMessage = masterClientLogMessage + strLogResult + "<br>";

                }
            }
            finally
            {
                // Delete ADK struct
                adkError = Api.AdkDeleteStruct(nTrans);
                // The finally runs after success, after logged failures and after exceptions such
                // as a bad date or amount, so the head struct is released in each of these cases.
                // A failure here overwrites strResult even after a successful export.
                if (adkError.lRc != (int)ADK.ADKE_OK)
                {
                    var buffer = new string(' ', 200);
                    int nFind = 0;
                    Api.AdkGetErrorText(ref adkError, nFind, ref buffer, 200);
                    strResult = buffer;
                    EventLog.WriteEntry(sSource, "Error in createVoucher() AdkDeleteStruct: "
                        + buffer,
                        EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() AdkDeleteStruct: "
                        + buffer + "<br>";
                }

                // Close Visma connection
                try
                {
                    // AdkClose sits in its own try so that a failure to close is logged instead of
                    // replacing an exception already propagating from the main try.
                    Api.AdkClose();
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry(sSource, "Error in createVoucher() AdkClose (009): " + ex, EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createVoucher() AdkClose" + ex + "<br>";
                }
            }

            // Return
            return strResult;
        }

        /// <summary>
        /// Fetches and processes the pending supplier invoices for one GUID. A parse error in one
        /// invoice, or a failure in createSupplierInvoice, is logged and the loop moves on to the
        /// next invoice. A failing HTTP request or an unreadable XML body throws out of the method
        /// before logSync is reached. IsUsgArtKont and AddMissArt are passed through unchanged to
        /// each createSupplierInvoice call.
        /// </summary>
        public static void checkForNewSupplierInvoices(string GUID, 
            string PathToVismaCommonFiles, string PathToVismaCompany, 
            string BridgeVersion, 
            int IsUsgArtKont, int AddMissArt)
        {
            // TLS 1.2 is set process-wide through ServicePointManager before the request is made,
            // so it also applies to any later requests from this process.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = true;

            WebRequest request = WebRequest.Create(apiUrl + "client/getSupplierInvoices/" + GUID);
            // The URL ends with the GUID, so each call fetches only that GUID's invoices,
            // authenticated with the shared un and pw values.
            request.Credentials = new NetworkCredential(un, pw);
            request.Method = "GET";

            WebResponse response = request.GetResponse();

            XmlDocument doc = new XmlDocument();
            // A null XmlResolver stops the parser from fetching external resources, such as DTDs
            // or entities, that the response refers to.
            doc.XmlResolver = null;
            Stream strm = response.GetResponseStream();
            doc.Load(strm);

            // Each child of the root is treated as one invoice and parsed independently inside its
            // own try.
            XmlElement root = doc.DocumentElement;

            // xml structure
            foreach (XmlElement element in root.ChildNodes)
            {
                // All fields are reset for every invoice, so values never carry over from the
                // previous element; anything the XML lacks stays empty or zero.
                string id = "", docType = "", status = "", SupplierNumber = "", InvoiceNumber = "",
                OCR = "", InvoiceDate = "", InvoiceDueDate = "", InvoiceCurrencyCode = "",
                InvoiceCurrencyRate = "", docLink = "";
                double InvoiceVATAmount = 0, InvoiceTotalAmount = 0;

                // An invoice without a VismaAdminIsAttested element is passed on as attested, with
                // the value 1.
                int IsVismaAdminAttested = 1;
                int isUsgArtKont = 0, IsAddMissArt = 0;

                try
                {
                    List<AccountEntry> lstAccountEntry = new List<AccountEntry>();
                    foreach (XmlElement el in element.ChildNodes)
                    {
                        // Matching is by exact, case-sensitive element name. Unknown elements are
                        // ignored, and a repeated element overwrites the earlier value.
                        if (el.Name == "ID")
                        {
                            id = el.InnerText;
                        }

                        if (el.Name == "DocType")
                        {
                            docType = el.InnerText;
                        }

                        if (el.Name == "Status")
                        {
                            status = el.InnerText;
                        }

                        if (el.Name == "SupplierNumber")
                        {
                            SupplierNumber = el.InnerText;
                        }

                        if (el.Name == "InvoiceNumber")
                        {
                            InvoiceNumber = el.InnerText;
                        }

                        if (el.Name == "OCR")
                        {
                            OCR = el.InnerText;
                        }

                        if (el.Name == "InvoiceDate")
                        {
                            InvoiceDate = el.InnerText;
                        }

                        if (el.Name == "InvoiceDueDate")
                        {
                            InvoiceDueDate = el.InnerText;
                        }

                        if (el.Name == "InvoiceCurrencyCode")
                        {
                            InvoiceCurrencyCode = el.InnerText;
                        }

                        if (el.Name == "InvoiceCurrencyRate")
                        {
                            InvoiceCurrencyRate = el.InnerText;
                        }

                        if (el.Name == "InvoiceVATAmount")
                        {
                            // Unlike row amounts, these totals are parsed with sv-SE directly,
                            // with no '.' to ',' swap, so "12,50" reads as 12.5. A malformed value
                            // throws and skips the whole invoice through the catch below.
                            InvoiceVATAmount = Convert.ToDouble(el.InnerText, CultureInfo.GetCultureInfo("sv-SE"));
                        }

                        if (el.Name == "InvoiceTotalAmount")
                        {
                            InvoiceTotalAmount = Convert.ToDouble(el.InnerText, CultureInfo.GetCultureInfo("sv-SE"));
                        }

                        if (el.Name == "DocLink")
                        {
                            docLink = el.InnerText;
                        }

                        if (el.Name == "VismaAdminIsAttested")
                        {
                            // A non-numeric value throws here, and the invoice is skipped through
                            // the parse catch.
                            IsVismaAdminAttested = Convert.ToInt32(el.InnerText);
                        }

                        // assigned from parameters coming from driver
                        isUsgArtKont = IsUsgArtKont;
                        // These are copied on every child element, so they hold the parameter
                        // values once the invoice has at least one child element.
                        IsAddMissArt = AddMissArt;

                        if (el.Name == "AccountEntries")
                        {                            
                            // Only AccountEntry children become entries; each is a fresh object
                            // added in document order, which becomes the row order handed on in
                            // lstAccountEntry.
                            foreach (XmlElement accel in el.ChildNodes)
                            {                                
                                if (accel.Name == "AccountEntry")
                                {
                                    AccountEntry acc = new AccountEntry();
                                    foreach (XmlElement ael in accel.ChildNodes)
                                    {

                                        // Values are kept as raw strings and parsed later by the
                                        // consumer. The XML name ProjectNum maps to ProjektNum,
                                        // and AccrNumOfMonths maps to AccrNumMonths.
                                        if (ael.Name == "AccNum")
                                        {
                                            acc.AccNum = ael.InnerText;
                                        }

                                        if (ael.Name == "Amount")
                                        {
                                            acc.Amount = ael.InnerText;
                                        }

                                        if (ael.Name == "ResultUnit")
                                        {
                                            acc.ResultUnit = ael.InnerText;
                                        }

                                        if (ael.Name == "ProjectNum")
                                        {
                                            acc.ProjektNum = ael.InnerText;
                                        }

                                        if (ael.Name == "AccrStartMonth")
                                        {
                                            acc.AccrStartMonth = ael.InnerText;
                                        }

                                        if (ael.Name == "AccrNumOfMonths")
                                        {
                                            acc.AccrNumMonths = ael.InnerText;
                                        }

                                        if (ael.Name == "AccrAccount")
                                        {
                                            acc.AccrPerAccount = ael.InnerText;
                                        }

                                        if (ael.Name == "ArticleNum")
                                        {
                                            acc.ArticleNumber = ael.InnerText;
                                        }

                                        if (ael.Name == "ArticleAmount")
                                        {
                                            acc.ArticleAmount = ael.InnerText;
                                        }

                                        if (ael.Name == "ArticleUnit")
                                        {
                                            acc.ArticleUnit = ael.InnerText;
                                        }

                                        if (ael.Name == "ArticleDescr")
                                        {
                                            acc.ArticleName = ael.InnerText;
                                        }
                                    }
                                    lstAccountEntry.Add(acc);
                                }
                            }

                        }

                    }
                    // Only invoices whose status is exactly "READY" are sent on; all others are
                    // parsed and then dropped.
                    if (status == "READY")
                    {                        

                        // createSupplierInvoice()
                        try
                        {
                            // createSupplierInvoice has its own try so that its failure is logged
                            // with its own message rather than as an XML parse error.
                            createSupplierInvoice(GUID,
                            PathToVismaCommonFiles, PathToVismaCompany,
                            id, docType, SupplierNumber, InvoiceNumber, OCR,
                            InvoiceDate, InvoiceDueDate, InvoiceCurrencyCode,
                            InvoiceCurrencyRate, InvoiceVATAmount, InvoiceTotalAmount, docLink,
                            IsVismaAdminAttested,                            
                            lstAccountEntry, isUsgArtKont, IsAddMissArt);
                        }
                        catch (Exception Ex)
                        {
                            EventLog.WriteEntry(sSource, "Error in checkForNewSupplierInvoices() strcreateSupplierInvoice:" + Ex, EventLogEntryType.Error, 0);
                            masterClientLogMessage = masterClientLogMessage + "checkForNewSupplierInvoices()/createSupplierInvoice() error: " + Ex + ".<br> ";
                        }
                    }

                }
                catch (Exception Ex)
                {
                    // A failure while parsing one invoice is logged, and the loop continues with
                    // the next invoice.
                    EventLog.WriteEntry(sSource, "Error in checkForNewSupplierInvoices() Failed to parse xml, exemption:" + Ex, EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "checkForNewSupplierInvoices() Failed to parse xml, exemption: " + Ex + ".<br> ";
                }

            }


            // doc.Load read the whole body earlier, so the response is closed here, after every
            // invoice has been handled.
            response.Close();
            response.Dispose();

            try
            {
                // logSync records the run as "Visma"/"CheckForNewInvoices" with the bridge
                // version. It runs even when individual invoices failed, and its own failure is
                // only logged.
                logSync(GUID, "Visma", "CheckForNewInvoices", BridgeVersion);
            }
            catch (Exception Ex)
            {
                EventLog.WriteEntry(sSource, "Error in checkForNewSupplierInvoices() logSync" + Ex, EventLogEntryType.Error, 0);
                masterClientLogMessage = masterClientLogMessage + "checkForNewSupplierInvoices()/logSync() error: " + Ex + ".<br> ";
            }

        }

    }
}
