/*
 * Posts one supplier invoice or credit note into a Visma company through the ADK wrapper, then
 * records the outcome on the source document. createSupplierInvoice opens the company and reads
 * the default freight account from basic data. It then fills a supplier invoice header and its row
 * array from the parameters and account entries, folding every freight-account entry into one
 * cargo fee instead of a row. After AdkAdd it reads back the assigned number, passes any accrual
 * rows to createAccrual, and reports EXPORTED or ERROR through updateDocStatus. Field errors go to
 * the event log and the shared masterClientLogMessage without stopping the build, and the finally
 * block deletes the header struct and closes the ADK.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using AdkNetWrapper;
using System.Diagnostics;
using System.Web;
using System.Security.Cryptography;

namespace VismaIntegration
{
    public partial class Program
    {
        /// <summary>
        /// Returns "EXPORTED" when AdkAdd succeeds, otherwise the error text of the last failing
        /// ADK call. Exceptions from opening, date parsing or number parsing propagate to the
        /// caller. Dates must be three '-'-separated numbers in year, month, day order. Amounts are
        /// strings that may use '.' or ',' as the decimal mark. UsingArtKontering and
        /// UsingArtKonteringAddMissArt switch on article handling only when equal to 1.
        /// </summary>
        public static string createSupplierInvoice(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string id, string docType, string SupplierNumber, string InvoiceNumber, string OCR, string InvoiceDate, string InvoiceDueDate, string InvoiceCurrencyCode, string InvoiceCurrencyRate, double InvoiceVATAmount, double InvoiceTotalAmount, string DocLink, int IsAttested, List<AccountEntry> lstAccountEntries, int UsingArtKontering, int UsingArtKonteringAddMissArt)
        {
            var strOpen = "";
            // openVisma must return exactly "SUCCESS". Any other string becomes the exception
            // message, which is written to the event log and the shared log text and then
            // rethrown, so nothing below runs when the company could not be opened.
            try { strOpen = openVisma(PathToVismaCommonFiles, PathToVismaCompany); if (strOpen != "SUCCESS") throw new Exception(strOpen); }
            catch (Exception ex) { EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() openVisma" + ex, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() openVisma" + ex + ".<br> "; throw; }
            // Row number handed to createAccrual. It starts at 2 and gains one for a non-zero VAT
            // amount and one for a non-zero freight total, so an invoice with both reaches 4.
            double AccrualStartRowNumber = 2;
            // Default freight account
            int hInvoice;
            // Reused for the result of every ADK call; each call overwrites the previous result
            // before it is checked.
            Api.ADKERROR error;
            // A basic-data struct is created and positioned on its first record only to read the
            // default freight account. Its handle is released again before the same variable holds
            // the invoice header.
            hInvoice = Api.AdkCreateData((int)NUMSTRUCT.BASIC_DATA_STRUCTNO);
            error = Api.AdkFirst(hInvoice);
            // The buffer is pre-filled with six spaces because AdkGetStr writes into a
            // caller-sized string, and the 6 passed below is that size. If the read fails only a
            // log entry is made and processing continues with whatever the buffer then holds.
            string DefaultFreightAccountNo = new string(' ', 6);
            error = Api.AdkGetStr(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_FREIGHT_ACCOUNT_NO, ref DefaultFreightAccountNo, 6);
            if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); masterClientLogMessage = masterClientLogMessage + " Error in getting Default Supplier Invoice Freight Account No : " + sMsg; }
            masterClientLogMessage = masterClientLogMessage + " DefaultFreightAccountNo: " + DefaultFreightAccountNo + "<br>";
            // Ends as "EXPORTED" or as ADK error text; individual field failures write into it
            // along the way.
            var returnStatus = "";

            // Accumulates a readable summary of each value that was set successfully. It is
            // appended to the log text whether the add succeeds or fails.
            var createdData = "Invoice created data: ";

            // A failure to release the basic-data struct is only written to the event log and does
            // not affect returnStatus.
            error = Api.AdkDeleteStruct(hInvoice);
            if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); EventLog.WriteEntry(sSource, "createSupplierInvoice() Loop DefaultFreightAccountNo AdkDeleteStruct error: " + sMsg, EventLogEntryType.Error, 0); }

            //Invoice header
            hInvoice = Api.AdkCreateData((int)NUMSTRUCT.SUP_INV_HEAD_STRUCTNO);
            // This try has no catch. Any exception inside, such as one from a malformed date,
            // still runs the finally block that deletes the header struct and closes the ADK, then
            // reaches the caller.
            try
            {
                // Only the exact string "SupplierCreditNote" becomes "K". Every other docType,
                // including empty or differently cased text, becomes "F".
                if (docType == "SupplierCreditNote") { docType = "K"; }
                else { docType = "F"; }
                error = Api.AdkSetStr(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_TYPE_OF_INVOICE, ref docType);
                // This pattern repeats for each field. On a non-zero lRc the error text is fetched
                // into a 200-character buffer, stored as returnStatus, and written to the event
                // log and masterClientLogMessage, and the method carries on with the next field. A
                // later successful field does not clear returnStatus.
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_TYPE_OF_INVOICE: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_TYPE_OF_INVOICE: " + sMsg + "<br>"; }
                else { createdData = createdData + " docType: " + docType; }

                // SupplierNumber is passed by ref because the wrapper's string setters take ref
                // parameters; the same holds for the other string fields.
                error = Api.AdkSetStr(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_SUPPLIER_NUMBER, ref SupplierNumber);
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_SUPPLIER_NUMBER: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_SUPPLIER_NUMBER: " + sMsg + "<br>"; }
                else { createdData = createdData + " SupplierNumber: " + SupplierNumber; }

                error = Api.AdkSetStr(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_INVOICE_NUMBER, ref InvoiceNumber);
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_INVOICE_NUMBER: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_INVOICE_NUMBER: " + sMsg + "<br>"; }
                else { createdData = createdData + " InvoiceNumber: " + InvoiceNumber; }

                // An empty OCR leaves this header field unset instead of writing an empty value.
                if (OCR != "")
                {
                    error = Api.AdkSetStr(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_ORGANISATION_NUMBER, ref OCR);
                    if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_ORGANISATION_NUMBER: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_ORGANISATION_NUMBER: " + sMsg + "<br>"; }
                    else { createdData = createdData + " OCR: " + OCR; }
                }

                // Fewer than three parts throws IndexOutOfRangeException, a non-numeric part
                // throws FormatException, and an impossible month or day throws from the DateTime
                // constructor.
                var _InvoiceDate = InvoiceDate.Split('-');
                DateTime invDate = new DateTime(Convert.ToInt32(_InvoiceDate[0]), Convert.ToInt32(_InvoiceDate[1]), Convert.ToInt32(_InvoiceDate[2]));
                // The ADK date is an integer day number: the OLE Automation value of the date is
                // shifted by 2415019, so an OA value of 45000 is sent as 2460019. invDate has no
                // time part, so the double is whole and the int conversion loses nothing.
                int nDate = Convert.ToInt32(invDate.ToOADate() + 2415019);
                error = Api.AdkSetDate(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_INVOICE_DATE, nDate);
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_INVOICE_DATE: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_INVOICE_DATE: " + sMsg + "<br>"; }
                else { createdData = createdData + " invDate: " + invDate.ToString(); }

                // Same parsing and day-number conversion as the invoice date, with the same
                // exceptions on malformed input.
                var _InvoiceDueDate = InvoiceDueDate.Split('-');
                DateTime invDueDate = new DateTime(Convert.ToInt32(_InvoiceDueDate[0]), Convert.ToInt32(_InvoiceDueDate[1]), Convert.ToInt32(_InvoiceDueDate[2]));
                int nDueDate = Convert.ToInt32(invDueDate.ToOADate() + 2415019);
                error = Api.AdkSetDate(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_DUE_DATE, nDueDate);
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_DUE_DATE: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_DUE_DATE: " + sMsg + "<br>"; }
                else { createdData = createdData + " invDueDate: " + invDueDate.ToString(); }

                error = Api.AdkSetStr(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_CURRENCY_CODE, ref InvoiceCurrencyCode);
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_CURRENCY_CODE: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_CURRENCY_CODE: " + sMsg + "<br>"; }
                else { createdData = createdData + " InvoiceCurrencyCode: " + InvoiceCurrencyCode; }

                // A rate is set only for a foreign currency: the rate must be non-empty and the
                // currency code neither empty nor "SEK". For SEK invoices any supplied rate is
                // ignored.
                if (InvoiceCurrencyRate != "" && InvoiceCurrencyCode != "SEK" && InvoiceCurrencyCode != "")
                {
                    masterClientLogMessage = masterClientLogMessage + "InvoiceCurrencyCode: " + InvoiceCurrencyCode + " InvoiceCurrencyRate : " + InvoiceCurrencyRate + "<br>";
                    // Dots are turned into commas so that the sv-SE culture, whose decimal
                    // separator is a comma, parses both "10.5" and "10,5" as 10.5. A rate that
                    // does not parse throws out of the method.
                    error = Api.AdkSetDouble(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_CURRENCY_RATE, Convert.ToDouble(InvoiceCurrencyRate.Replace(".", ","), CultureInfo.GetCultureInfo("sv-SE")));
                    if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_CURRENCY_RATE: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_CURRENCY_RATE: " + sMsg + "<br>"; }
                }

                // The VAT amount is written even when it is zero; only the accrual row count below
                // depends on it being non-zero.
                error = Api.AdkSetDouble(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_VAT_AMOUNT, InvoiceVATAmount);
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_VAT_AMOUNT: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_VAT_AMOUNT: " + sMsg + "<br>"; }
                else { createdData = createdData + " InvoiceVATAmount: " + InvoiceVATAmount.ToString(); }
                // Raised only for a non-zero VAT amount; a zero VAT leaves the accrual start row
                // at 2.
                if (InvoiceVATAmount != 0) { AccrualStartRowNumber++; masterClientLogMessage = masterClientLogMessage + "VAT not 0 AccrualStartRowNumber = " + AccrualStartRowNumber + "<br>"; }

                error = Api.AdkSetDouble(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_TOTAL, InvoiceTotalAmount);
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_TOTAL: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_TOTAL: " + sMsg + "<br>"; }
                else { createdData = createdData + " InvoiceTotalAmount: " + InvoiceTotalAmount.ToString(); }

                // IsAttested is handed to the boolean setter as the int it arrived as.
                error = Api.AdkSetBool(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_CERTIFIED, IsAttested);
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_CERTIFIED: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_CERTIFIED: " + sMsg + "<br>"; }
                else { createdData = createdData + " isCertified: " + IsAttested.ToString(); }

                // An empty document link leaves the field unset.
                if (DocLink != "")
                {
                    error = Api.AdkSetStr(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_DOCUMENT, ref DocLink);
                    if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_DOCUMENT: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_DOCUMENT: " + sMsg + "<br>"; }
                    else { createdData = createdData + " DocLink: " + DocLink; }
                }

                // The row array is sized to the entries whose account differs from the default
                // freight account, because freight entries never become rows. For example, entries
                // on 4010, the freight account and 5410 give nrows 2.
                var nrows = lstAccountEntries.FindAll(entry => entry.AccNum != DefaultFreightAccountNo).Count;
                int hRowsInvoice = Api.AdkCreateDataRow((int)NUMSTRUCT.SUP_INV_HEAD_ROWS_ARRAY, nrows);
                // Advances only for non-freight entries, so it runs from 0 to nrows-1 in step with
                // the array slots. In the example above the 5410 entry fills slot 1.
                int rowIndex = 0;
                double TotalFreightAmount = 0;
                // HasAccrual becomes "Y" once any row carries an accrual and stays so.
                // rowHasAccrual is reset for each non-freight row and only feeds the log.
                string HasAccrual = "N";
                string rowHasAccrual = "";

                // Accrual descriptions, each tied to the zero-based row slot it belongs to, later
                // passed as a whole to createAccrual.
                var Accrs = new List<Accrual>();

                foreach (var row in lstAccountEntries)
                {
                    var accNum = row.AccNum;
                    // Exact string equality with the value read from basic data decides whether an
                    // entry counts as freight.
                    if (accNum == DefaultFreightAccountNo)
                    {
                        // Freight amounts are summed instead of written as rows, so "120.50" and
                        // "30" add up to 150.5. Unlike ordinary rows, where an empty amount is
                        // skipped, a freight entry must have a parseable amount or this line
                        // throws.
                        TotalFreightAmount = TotalFreightAmount + Convert.ToDouble(row.Amount.Replace(".", ","), CultureInfo.GetCultureInfo("sv-SE"));
                    }
                    else
                    {
                        masterClientLogMessage = masterClientLogMessage + "Checking for accrual. row.AccrStartMonth: " + row.AccrStartMonth;
                        // A row accrues only when AccrStartMonth is exactly four characters long
                        // and not "0". Null, empty or any other length counts as no accrual.
                        if (row.AccrStartMonth != "" && row.AccrStartMonth != null && row.AccrStartMonth != "0" && row.AccrStartMonth.Length == 4)
                        {
                            rowHasAccrual = "Y";
                            HasAccrual = "Y";

                            // Build an object of type Accrual and add it to a list
                            var accr = new Accrual();
                            // The slot index, not the position in lstAccountEntries, links the
                            // accrual to its invoice row, so freight entries earlier in the list
                            // make the two differ.
                            accr.InvoiceRowNumber = rowIndex;
                            accr.AccrStartMonth = row.AccrStartMonth;
                            accr.AccrNumMonths = row.AccrNumMonths;
                            accr.AccrPerAccount = row.AccrPerAccount;

                            masterClientLogMessage = masterClientLogMessage + "<br>accr.InvoiceRowNumber = " + rowIndex + " row.AccrStartMonth = " + row.AccrStartMonth + " row.AccrNumMonths = " + row.AccrNumMonths + " row.AccrNumMonths = " + row.AccrNumMonths + "<br>";

                            Accrs.Add(accr);
                        }
                        else
                        {
                            rowHasAccrual = "N";
                        }
                        // Logged for each non-freight row, whether or not it accrues.
                        masterClientLogMessage = masterClientLogMessage + " HasAccrual: " + rowHasAccrual + "<br>";

                        // Find pointers to row structure
                        int hRow = Api.AdkGetDataRow(hRowsInvoice, rowIndex);
                        // Set account number
                        error = Api.AdkSetStr(hRow, ADK_CONSTANTS.ADK_OOI_ROW_ACCOUNT_NUMBER, ref accNum);
                        // The account number is always set for a non-freight row. Result unit,
                        // project and amount below are set only when present.
                        if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_OOI_ROW_ACCOUNT_NUMBER: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_OOI_ROW_ACCOUNT_NUMBER: " + sMsg + "<br>"; }
                        else { createdData = createdData + " accNum: " + accNum.ToString(); }

                        // Set result unit
                        if (row.ResultUnit != null && row.ResultUnit != "")
                        {
                            // Copied to a local because the setter takes the string by ref.
                            var resultUnit = row.ResultUnit;
                            error = Api.AdkSetStr(hRow, ADK_CONSTANTS.ADK_OOI_ROW_PROFIT_CENTRE, ref resultUnit);
                            if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_OOI_ROW_PROFIT_CENTRE: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_OOI_ROW_PROFIT_CENTRE: " + sMsg + "<br>"; }
                            else { createdData = createdData + " resultUnit: " + resultUnit; }
                        }

                        // Set project number
                        if (row.ProjektNum != null && row.ProjektNum != "")
                        {
                            var projectNum = row.ProjektNum;
                            error = Api.AdkSetStr(hRow, ADK_CONSTANTS.ADK_OOI_ROW_PROJECT, ref projectNum);
                            if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_OOI_ROW_PROJECT: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_OOI_ROW_PROJECT: " + sMsg + "<br>"; }
                            else { createdData = createdData + " projectNum: " + projectNum; }
                        }

                        // Set amount
                        if (row.Amount != null && row.Amount != "")
                        {
                            // Amounts go to the domestic-currency field only when the invoice
                            // currency is exactly "SEK". Any other code, including an empty one,
                            // sends the amount to the invoice-currency field. Both branches use
                            // the same '.'-to-',' sv-SE parsing as the currency rate.
                            if (InvoiceCurrencyCode == "SEK")
                            {
                                var accAmount = Convert.ToDouble(row.Amount.Replace(".", ","), CultureInfo.GetCultureInfo("sv-SE"));
                                error = Api.AdkSetDouble(hRow, ADK_CONSTANTS.ADK_OOI_ROW_AMOUNT_DOMESTIC_CURRENCY, accAmount);
                                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_OOI_ROW_AMOUNT_DOMESTIC_CURRENCY: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_OOI_ROW_AMOUNT_DOMESTIC_CURRENCY: " + sMsg + "<br>"; }
                                else { createdData = createdData + " accAmount(SEK): " + accAmount.ToString(); }
                            }
                            else
                            {
                                var accAmount = Convert.ToDouble(row.Amount.Replace(".", ","), CultureInfo.GetCultureInfo("sv-SE"));
                                error = Api.AdkSetDouble(hRow, ADK_CONSTANTS.ADK_OOI_ROW_AMOUNT_CURRENT_CURRENCY, accAmount);
                                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_OOI_ROW_AMOUNT_CURRENT_CURRENCY: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_OOI_ROW_AMOUNT_CURRENT_CURRENCY: " + sMsg + "<br>"; }
                                else { createdData = createdData + " accAmount: " + accAmount.ToString(); }
                            }
                        }

                        // Article fields are handled only when UsingArtKontering is 1. Otherwise
                        // the row carries just account, result unit, project and amount.
                        if (UsingArtKontering == 1)
                        {
                            masterClientLogMessage += " COMP USG ARTKONT. ";
                            // Missing articles are created only when the second flag is 1 and the
                            // row has both an article number and a name.
                            if (UsingArtKonteringAddMissArt == 1 && row.ArticleNumber != null && row.ArticleNumber != "" && row.ArticleName != null && row.ArticleName != "")
                            {
                                masterClientLogMessage += " COMP USG CREATE MIS ART. ";

                                // Kolla om supplier artikel kan sökas upp
                                var foundArticle = searchForArticle(row.ArticleNumber);
                                // An empty result from searchForArticle means the article was not
                                // found. It is then created first and linked to the supplier
                                // second, because the link call needs the article to exist.
                                if (foundArticle == "")
                                {
                                    // Om inte finns, skapa
                                    masterClientLogMessage += " Artikel finns inte, skapar.";

                                    createArticle(row.ArticleNumber, row.ArticleName);
                                    updateArticleSetSupplierArtNumber(SupplierNumber, row.ArticleNumber);

                                    masterClientLogMessage += " Artikel skapad.";
                                }
                                else
                                {
                                    // Kolla om supplier artikel matchar leverantör
                                    masterClientLogMessage += " Artikel finns kontrollerar, sup art.";

                                    // For an existing article, an empty result here means no
                                    // supplier article number is registered for this supplier, so
                                    // only the link is added.
                                    var artLevNr = searchForArticleSupplierArtNo(SupplierNumber, row.ArticleNumber);
                                    if (artLevNr == "")
                                    {
                                        // Om inte finns, lägg till leverantörs-artikelnummer
                                        masterClientLogMessage += " Sup Artikel finns inte, skapar.";

                                        updateArticleSetSupplierArtNumber(SupplierNumber, row.ArticleNumber);

                                        masterClientLogMessage += " Sup Artikel skapad.";

                                    }
                                }

                            }

                            // The article values are logged whenever article handling is on, even
                            // when they are empty.
                            masterClientLogMessage = masterClientLogMessage + "row.ArticleNumber: " + row.ArticleNumber + " row.ArticleName: " + row.ArticleName + " row.ArticleUnit: " + row.ArticleUnit + " row.ArticleAmount: " + row.ArticleAmount;

                            // Set supplier article number
                            if (row.ArticleNumber != null && row.ArticleNumber != "")
                            {
                                var supplierArticleNumber = row.ArticleNumber;
                                error = Api.AdkSetStr(hRow, ADK_CONSTANTS.ADK_OOI_ROW_SUPPLIER_ARTICLE_NUMBER, ref supplierArticleNumber);
                                // Errors on the article fields go only to masterClientLogMessage,
                                // not to the event log, but they still replace returnStatus.
                                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_OOI_ROW_SUPPLIER_ARTICLE_NUMBER: " + sMsg + "<br>"; }
                                else { createdData = createdData + " supplierArticleNumber: " + supplierArticleNumber; }
                            }

                            // Set article text
                            if (row.ArticleName != null && row.ArticleName != "")
                            {
                                var articleText = row.ArticleName;
                                error = Api.AdkSetStr(hRow, ADK_CONSTANTS.ADK_OOI_ROW_TEXT, ref articleText);
                                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_OOI_ROW_TEXT: " + sMsg + "<br>"; }
                                else { createdData = createdData + " articleText: " + articleText; }
                            }

                            // Set article unit number
                            if (row.ArticleUnit != null && row.ArticleUnit != "")
                            {
                                var articleUnit = row.ArticleUnit;
                                error = Api.AdkSetStr(hRow, ADK_CONSTANTS.ADK_OOI_ROW_UNIT, ref articleUnit);
                                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_OOI_ROW_UNIT: " + sMsg + "<br>"; }
                                else { createdData = createdData + " articleUnit: " + articleUnit; }
                            }

                            // Set article amount number
                            if (row.ArticleAmount != null && row.ArticleAmount != "")
                            {
                                // The quantity uses the same sv-SE parsing as amounts; text that
                                // does not parse throws out of the method.
                                var articleAmount = Convert.ToDouble(row.ArticleAmount.Replace(".", ","), CultureInfo.GetCultureInfo("sv-SE"));
                                error = Api.AdkSetDouble(hRow, ADK_CONSTANTS.ADK_OOI_ROW_QUANTITY1, articleAmount);
                                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_OOI_ROW_QUANTITY1: " + sMsg + "<br>"; }
                                else { createdData = createdData + " articleAmount: " + articleAmount.ToString(); }
                            }
                        }
                        // Incremented only here, inside the non-freight branch, which keeps slot
                        // indices and accrual row numbers aligned.
                        rowIndex++;
                    }
                }

                // Set the rows structure in invoice header
                error = Api.AdkSetData(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_ROWS, hRowsInvoice);
                // The row array is attached to the header even when some row fields failed to set.
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_ROWS: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_ROWS: " + sMsg + "<br>"; }

                // Set number of invoice rows
                error = Api.AdkSetDouble(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_NROWS, nrows);
                // nrows is handed to AdkSetDouble, so the int count is widened to a double.
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_NROWS: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_NROWS: " + sMsg + "<br>"; }

                // The fee is set only for a non-zero total. Freight entries that cancel out, such
                // as 100 and -100, set no fee and do not raise AccrualStartRowNumber.
                if (TotalFreightAmount != 0)
                {
                    // Set cargo
                    error = Api.AdkSetDouble(hInvoice, ADK_CONSTANTS.ADK_SUP_INV_HEAD_CARGO_FEE, TotalFreightAmount);
                    if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_CARGO_FEE: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADK_SUP_INV_HEAD_CARGO_FEE: " + sMsg + "<br>"; }
                    else { createdData = createdData + " TotalFreightAmount: " + TotalFreightAmount.ToString(); }
                    AccrualStartRowNumber++;
                    masterClientLogMessage = masterClientLogMessage + "HAS Freight. AccrualStartRowNumber = " + AccrualStartRowNumber + "<br>";
                }

                // Stores the header with its rows. The result stays in error until the check after
                // the accrual step, because the number read below uses its own error variable.
                // That check, not returnStatus from earlier field failures, decides between ERROR
                // and EXPORTED.
                error = Api.AdkAdd(hInvoice);
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() AdkAdd: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() AdkAdd: " + sMsg + "<br>"; }

                // Get output number
                double lopNummer = 0;
                // Field 0 of the header is read after the add. On failure lopNummer stays 0, and
                // that 0 is what createAccrual and the EXPORTED status receive.
                Api.ADKERROR lopNummerError = Api.AdkGetDouble(hInvoice, 0, ref lopNummer);
                if (lopNummerError.lRc != 0)
                {
                    string sMsg = new string(' ', 200);
                    int nMsg = 0;
                    Api.AdkGetErrorText(ref lopNummerError, nMsg, ref sMsg, 200);
                    EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() GET LOPNUMMER AdkGetDouble: " + sMsg, EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() GET LOPNUMMER AdkGetDouble: " + sMsg + "<br>";
                }
                else
                { createdData = createdData + " lopNummer: " + lopNummer.ToString(); }

                // The strings "0" and "1" mark whether the accrual step failed. They are reported
                // through updateDocStatus in both outcomes.
                var accrualError = "0";
                var accrualErrorMessage = "";
                // createAccrual runs only when at least one row had a valid accrual start month.
                if (HasAccrual == "Y")
                {
                    try
                    {
                        // Call accrual function
                        var accrSts = createAccrual(PathToVismaCommonFiles, PathToVismaCompany, lopNummer, Accrs, AccrualStartRowNumber);
                        // Any status other than exactly "OK" counts as an accrual failure, with
                        // the returned text kept as its message. The invoice itself is still
                        // judged by the AdkAdd result.
                        if (accrSts != "OK")
                        {
                            accrualError = "1";
                            accrualErrorMessage = accrSts;
                        }
                    }
                    catch (Exception accrEx)
                    {
                        accrualError = "1";
                        accrualErrorMessage = accrEx.Message;
                        masterClientLogMessage = masterClientLogMessage + "Error in createAccrual():" + accrEx.Message + "<br>";
                        // After an accrual exception the shared log text is capped: a
                        // 300-character text keeps only its first 254 characters.
                        if (masterClientLogMessage.Length > 255) { masterClientLogMessage = masterClientLogMessage.Substring(0, 254); }
                    }
                }

                // error still holds the AdkAdd result at this point.
                if (error.lRc != 0) 
                {
                    string sMsg = new string(' ', 200);
                    int nMsg = 0;
                    Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200);
                    returnStatus = sMsg;
                    // The status message puts the current local time, formatted by the current
                    // culture, before the ADK error text. No invoice number is stored on this
                    // path.
                    updateDocStatus(GUID, id, "ERROR", DateTime.Now.ToString() + ": " + returnStatus, "", accrualError, accrualErrorMessage);
                    EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() ADKE_OK:" + sMsg, EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() ADKE_OK:" + sMsg + "<br>";

                    // The summary of successfully set values is appended even on failure, to show
                    // which fields were set.
                    masterClientLogMessage = masterClientLogMessage + createdData + "<br>";
                }
                else 
                {
                    // On success the number from the add is stored as text, or "0" if it could not
                    // be read.
                    returnStatus = "EXPORTED";
                    updateDocStatus(GUID, id, "EXPORTED", "", lopNummer.ToString(), accrualError, accrualErrorMessage);

                    masterClientLogMessage = masterClientLogMessage + createdData + "<br>";
                }
            }
            finally
            {
                // Runs on every path through the try, including exceptions. A failing delete
                // overwrites returnStatus, so the returned string can be this error text even
                // after the document was marked EXPORTED.
                error = Api.AdkDeleteStruct(hInvoice);
                if (error.lRc != 0) { string sMsg = new string(' ', 200); int nMsg = 0; Api.AdkGetErrorText(ref error, nMsg, ref sMsg, 200); returnStatus = sMsg; EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() AdkDeleteStruct: " + sMsg, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() AdkDeleteStruct: " + sMsg + "<br>"; }

                // AdkClose is wrapped so that a failure while closing is only logged. It does not
                // replace the return value or an exception already leaving the try.
                try { Api.AdkClose(); } 
                catch (Exception ex2) { EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() AdkClose (0010): " + ex2, EventLogEntryType.Error, 0); masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() AdkClose" + ex2 + "<br>"; }
            }

            // Returns "EXPORTED", the last ADK error text set during the build, or the delete
            // error from the finally block.
            return returnStatus;
        }
    }
}
