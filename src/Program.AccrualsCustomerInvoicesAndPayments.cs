/*
 * Moves documents between a remote invoice service and a Visma company opened through the ADK
 * wrapper. It creates accrual records for a supplier invoice, creates customer invoices and credit
 * notes pulled from the service, and pushes supplier payment data back. Each method that works on
 * the company calls openVisma first and Api.AdkClose at the end, so these calls are not meant to
 * nest; checkForNewCustomerInvoices calls createCustomerInvoice once per ready invoice, and each
 * of those calls opens and closes the company itself. ADK records are handled as integer struct
 * handles: create a struct, set its fields by integer field id, call AdkAdd, then AdkDeleteStruct.
 * Errors are appended to the shared masterClientLogMessage string with "<br>" separators, written
 * to the event log under sSource, or printed to the console, and most field-level failures are
 * logged without stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Data;
using AdkNetWrapper;
using System.Diagnostics;
using System.Globalization;

namespace VismaIntegration
{
    public partial class Program
    {
        // - Accruals
        public static String createAccrual(string PathToVismaCommonFiles, string PathToVismaCompany, double Lopnummer, List<Accrual> lstAccrual, double StartRadNummer)
        {
            // Creates one periodic adjustment per Accrual in lstAccrual, each linked to the
            // document Lopnummer, and returns "OK" or the ADK error text of a failed AdkAdd. The
            // constants below are the ADK identifiers for this record type and its fields.
            const Int32 ADK_PERIODIC_ADJUSTMENT = 80;
            const Int32 ADK_PERIODIC_ADJUSTMENT_TEXT = 1;
            const Int32 ADK_PERIODIC_ADJUSTMENT_ACCOUNT = 2;
            const Int32 ADK_PERIODIC_ADJUSTMENT_ACC_DATE = 6;
            const Int32 ADK_PERIODIC_ADJUSTMENT_NUMBER_OF_MONTHS = 12;
            const Int32 ADK_PERIODIC_ADJUSTMENT_VER_SERIE = 15;
            const Int32 ADK_PERIODIC_ADJUSTMENT_TYPE = 16;
            const Int32 ADK_PERIODIC_ADJUSTMENT_CONNECTED_DOCUMENT = 17;
            const Int32 ADK_PERIODIC_ADJUSTMENT_CONNECTED_ROW_NO = 21;

            String sOK;

            // The entry values are logged before the company is opened, so a failed open still
            // records which document and start row were being processed.
            masterClientLogMessage = masterClientLogMessage + "Inside createAccrual(). Lopnummer: " + Lopnummer.ToString() + " StartRadNummer: " + StartRadNummer.ToString() + "<br>";

            try
            {
                // openVisma reports failure by returning text other than "SUCCESS". Turning that
                // into an exception lets one catch block log it and rethrow it, so the caller gets
                // the exception and no accrual is attempted.
                sOK = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                if (sOK != "SUCCESS") throw new Exception(sOK);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "createAccrual() openVisma" + ex.ToString(), EventLogEntryType.Error, 0);
                masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() openVisma" + ex.ToString() + ".<br> ";
                throw;
            }
            // Returns 'OK' if Error returns the error message itself in the var 'sPassedOrFailed'
            String sPassedOrFailed = "OK";

            // Each accrual gets its own struct. When a setter fails, the failure is only logged
            // and the remaining fields are still set, so a partly filled struct can still reach
            // AdkAdd.
            foreach (Accrual OneAccrual in lstAccrual)
            {
                // AdkCreateData returns an integer handle to an empty periodic-adjustment struct.
                // Every setter below addresses the struct through this handle until
                // AdkDeleteStruct frees it.
                int iAccrual = Api.AdkCreateData(ADK_PERIODIC_ADJUSTMENT);

                String sValueAccount = OneAccrual.AccrPerAccount;
                // ADK_PERIODIC_ADJUSTMENT_ACCOUNT: The COA to which the accrual should be made
                Api.ADKERROR rc = Api.AdkSetStr(iAccrual, ADK_PERIODIC_ADJUSTMENT_ACCOUNT, ref sValueAccount);
                // A nonzero lRc marks an ADK error. AdkGetErrorText writes the message into the
                // 200-character buffer created just before the call, and the text goes into the
                // shared log.
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);

                    masterClientLogMessage = masterClientLogMessage + "Error in createAccrual() ADK_PERIODIC_ADJUSTMENT_ACCOUNT: " + strErrorText + "<br>";
                }

                // AccrStartMonth is read as YYMM: "20" is prepended to the first two characters to
                // form the year, and the next two characters are the month. For example, "1503"
                // gives year "2015" and month "03". A value shorter than four characters makes
                // Substring throw.
                String sYear = "20" + OneAccrual.AccrStartMonth.Substring(0, 2);
                String sMonth = OneAccrual.AccrStartMonth.Substring(2, 2);

                // The month's day count is the last day of that month. For year 2015 and month
                // "03" it is 31.
                String sDaysInMonth = DateTime.DaysInMonth(Convert.ToInt32(sYear), Convert.ToInt32(sMonth.Replace("0", ""))).ToString();

                // The accounting date is the last day of the start month, built at midnight from
                // the day count just computed.
                DateTime dtLastDayOfMonth = new DateTime(Convert.ToInt32(sYear), Convert.ToInt32(sMonth), Convert.ToInt32(sDaysInMonth));

                // ToOADate counts days from the OLE Automation epoch. Adding 2415019, the Julian
                // day number of that epoch, turns the count into a Julian day number, the integer
                // form passed to AdkSetDate. The date is at midnight, so the conversion has no
                // fraction to round.
                int iDate = Convert.ToInt32(dtLastDayOfMonth.ToOADate() + 2415019);

                rc = Api.AdkSetDate(iAccrual, ADK_PERIODIC_ADJUSTMENT_ACC_DATE, iDate);
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);

                    masterClientLogMessage = masterClientLogMessage + "Error in createAccrual() ADK_PERIODIC_ADJUSTMENT_ACCOUNT: " + strErrorText + "<br>";
                }

                Double dNumMonths = Convert.ToDouble(OneAccrual.AccrNumMonths);

                rc = Api.AdkSetDouble(iAccrual, ADK_PERIODIC_ADJUSTMENT_NUMBER_OF_MONTHS, dNumMonths);
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);

                    masterClientLogMessage = masterClientLogMessage + "Error in createAccrual() ADK_PERIODIC_ADJUSTMENT_NUMBER_OF_MONTHS: " + strErrorText + "<br>";
                }

                // The accrual text carries the document number Lopnummer. A whole double
                // concatenates without decimals, so 1234 appears in the text as "1234".
                String sValueText = "Periodisering av levfaktura " + Lopnummer + " (via DocUp)";
                // The text to be used in the accruals
                rc = Api.AdkSetStr(iAccrual, ADK_PERIODIC_ADJUSTMENT_TEXT, ref sValueText);
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);

                    masterClientLogMessage = masterClientLogMessage + "Error in createAccrual() ADK_PERIODIC_ADJUSTMENT_TEXT: " + strErrorText + "<br>";
                }

                // The series field gets the fixed value "A" for every accrual in the list.
                String sSerie = "A";
                rc = Api.AdkSetStr(iAccrual, ADK_PERIODIC_ADJUSTMENT_VER_SERIE, ref sSerie);
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);

                    masterClientLogMessage = masterClientLogMessage + "Error in createAccrual() ADK_PERIODIC_ADJUSTMENT_VER_SERIE: " + strErrorText + "<br>";
                }

                // The type field gets the fixed value 6 for every accrual.
                rc = Api.AdkSetDouble(iAccrual, ADK_PERIODIC_ADJUSTMENT_TYPE, 6);
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);

                    masterClientLogMessage = masterClientLogMessage + "Error in createAccrual() ADK_PERIODIC_ADJUSTMENT_TYPE: " + strErrorText + "<br>";
                }

                // The connected document is Lopnummer for every accrual, so all adjustments from
                // one call point at the same document.
                rc = Api.AdkSetDouble(iAccrual, ADK_PERIODIC_ADJUSTMENT_CONNECTED_DOCUMENT, Lopnummer);
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);

                    masterClientLogMessage = masterClientLogMessage + "Error in createAccrual() ADK_PERIODIC_ADJUSTMENT_CONNECTED_DOCUMENT: " + strErrorText + "<br>";
                }

                // The connected row is an offset into the document's rows: StartRadNummer plus the
                // accrual's InvoiceRowNumber. A start of 3 and row 2 therefore link to row 5.
                Double dRowNum = StartRadNummer + OneAccrual.InvoiceRowNumber;

                rc = Api.AdkSetDouble(iAccrual, ADK_PERIODIC_ADJUSTMENT_CONNECTED_ROW_NO, dRowNum);
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);

                    masterClientLogMessage = masterClientLogMessage + "Error in createAccrual() ADK_PERIODIC_ADJUSTMENT_NUMBER_OF_MONTHS: " + strErrorText + "<br>";
                }
                // When all the properties are set, the struct is ready for insert

                rc = Api.AdkAdd(iAccrual);
                // Only an AdkAdd failure changes the return value. Each failure overwrites
                // sPassedOrFailed, so the caller gets "OK" only when every add in the loop
                // succeeded, and otherwise gets the text of the last failure.
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);

                    masterClientLogMessage = masterClientLogMessage + "Error in createAccrual() AdkAdd: " + strErrorText + "<br>";
                    sPassedOrFailed = strErrorText;
                }
                // The struct is deleted whether or not the add succeeded, so no handle outlives
                // its pass through the loop.
                rc = Api.AdkDeleteStruct(iAccrual);
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);

                    masterClientLogMessage = masterClientLogMessage + "Error in createAccrual() AdkDeleteStruct: " + strErrorText + "<br>";
                }
                // Each processed accrual is logged as row, start month, month count and account
                // joined by underscores, for example "2_1503_12_" followed by the account.
                masterClientLogMessage = masterClientLogMessage + OneAccrual.InvoiceRowNumber + "_" + OneAccrual.AccrStartMonth + "_" + OneAccrual.AccrNumMonths + "_" + OneAccrual.AccrPerAccount + "<br>";
            }
            // Close the company
            try
            {
                // The company is closed after the loop even when adds failed. An exception from
                // closing is logged and not rethrown, so the result is still returned.
                Api.AdkClose();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "Error in createSupplierInvoice() AdkClose (0011): " + ex.ToString(), EventLogEntryType.Error, 0);
                masterClientLogMessage = masterClientLogMessage + "Error in createSupplierInvoice() AdkClose" + ex.ToString() + "<br>";
            }

            return sPassedOrFailed;
        }
        // - /Accruals        
        public static void checkForNewCustomerInvoices(String GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string BridgeVersion)
        {
            // Fetches the customer invoices the service holds for GUID and parses each one into
            // header fields and article rows. Those with Status "READY" go to
            // createCustomerInvoice, and afterwards the run is recorded with logSync.
            Console.WriteLine("checkForNewCustomerInvoices() START: " + PathToVismaCompany);


            // These ServicePointManager settings apply to the whole process, so they also affect
            // later requests; every web call in this file sets them again before it starts.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = true;

            // GetResponse throws a WebException when the request fails or the server returns an
            // HTTP error status. That exception is not caught here, so the whole check stops
            // before any invoice is handled.
            WebRequest req = WebRequest.Create(apiUrl + "client/getCustomerInvoices/" + GUID);
            req.Credentials = new NetworkCredential(un, pw);
            req.Method = "GET";
            WebResponse resp = req.GetResponse();

            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null, the document loads without fetching external resources
            // such as a referenced DTD.
            doc.XmlResolver = null;
            Stream responseStream = resp.GetResponseStream();
            doc.Load(responseStream);
            XmlElement root = doc.DocumentElement;

            Int32 iNumberOfCustomerInvoices = 0;
            // Each child of the root element is one invoice. The fields start as empty strings, so
            // a missing element passes "" on; when an element repeats, the last occurrence wins.
            foreach (XmlElement customerInvoice in root.ChildNodes)
            {
                String id = "";
                String docType = "";
                String Status = "";
                String CustomerNumber = "";
                String Comment = "";
                String YourOrderNumber = "";
                String YourReferenceName = "";

                // Added try-catch since checkForNewCustomerInvoices() failed to parse xml before.
                try
                {
                    // Parsing and creation for one invoice sit inside one try block. A child node
                    // that cannot be cast to XmlElement, or any other failure, is logged as a
                    // parse error, and the loop moves on to the next invoice.
                    List<CustomerInvoiceArticleRow> listCustomerInvoiceArticleRows = new List<CustomerInvoiceArticleRow>();
                    foreach (XmlElement customerinvoiceelementtagname in customerInvoice.ChildNodes)
                    {
                        if (customerinvoiceelementtagname.Name == "ID")
                        {
                            id = customerinvoiceelementtagname.InnerText;
                        }
                        if (customerinvoiceelementtagname.Name == "DocType")
                        {
                            docType = customerinvoiceelementtagname.InnerText;
                        }
                        if (customerinvoiceelementtagname.Name == "Status")
                        {
                            Status = customerinvoiceelementtagname.InnerText;
                        }
                        if (customerinvoiceelementtagname.Name == "CustomerNumber")
                        {
                            CustomerNumber = customerinvoiceelementtagname.InnerText;
                        }
                        if (customerinvoiceelementtagname.Name == "Comment")
                        {
                            Comment = customerinvoiceelementtagname.InnerText;
                        }
                        if (customerinvoiceelementtagname.Name == "YourOrderNumber")
                        {
                            YourOrderNumber = customerinvoiceelementtagname.InnerText;
                        }
                        if (customerinvoiceelementtagname.Name == "YourReferenceName")
                        {
                            YourReferenceName = customerinvoiceelementtagname.InnerText;
                        }
                        // Article rows are nested one level deeper. Only children named
                        // CustomerInvoiceArticleRow become rows, and each keeps its values as raw
                        // text for createCustomerInvoice to convert. A row element with no
                        // recognised children still produces a row whose fields are unset.
                        if (customerinvoiceelementtagname.Name == "CustomerInvoiceArticleRows")
                        {
                            foreach (XmlElement ChildNode in customerinvoiceelementtagname.ChildNodes)
                            {
                                if (ChildNode.Name == "CustomerInvoiceArticleRow")
                                {
                                    CustomerInvoiceArticleRow ciar = new CustomerInvoiceArticleRow();
                                    foreach (XmlElement ChildNode1 in ChildNode.ChildNodes)
                                    {
                                        if (ChildNode1.Name == "ArticleNumber")
                                        {
                                            ciar.ArticleNumber = ChildNode1.InnerText;
                                        }
                                        if (ChildNode1.Name == "UnitsOrdered")
                                        {
                                            ciar.UnitsOrdered = ChildNode1.InnerText;
                                        }
                                        if (ChildNode1.Name == "UnitsDelivered")
                                        {
                                            ciar.UnitsDelivered = ChildNode1.InnerText;
                                        }
                                        if (ChildNode1.Name == "UnitPrice")
                                        {
                                            ciar.UnitPrice = ChildNode1.InnerText;
                                        }
                                        if (ChildNode1.Name == "DiscountPercentage")
                                        {
                                            ciar.DiscountPercentage = ChildNode1.InnerText;
                                        }
                                        if (ChildNode1.Name == "Description")
                                        {
                                            ciar.Description = ChildNode1.InnerText;
                                        }
                                    }
                                    listCustomerInvoiceArticleRows.Add(ciar);
                                }
                            }
                        }
                    }
                    // This is only implemented to create customer invoices while checkForNewSupplierInvoicesCustomerInvoices() is not working
                    if (Status == "READY")
                    {
                        // A failure inside createCustomerInvoice, including a failed open of the
                        // company, is logged and the loop continues with the next invoice.
                        try
                        {
                            Console.WriteLine("About to start createCustomerInvoice()");
                            createCustomerInvoice(GUID, PathToVismaCommonFiles, PathToVismaCompany, id, docType, CustomerNumber, Comment, YourOrderNumber, YourReferenceName, listCustomerInvoiceArticleRows);
                        }
                        catch (Exception ex)
                        {
                            EventLog.WriteEntry(sSource, "Error in checkForNewCustomerInvoices():" + ex.ToString(), EventLogEntryType.Error, 0);
                            masterClientLogMessage = masterClientLogMessage + "checkForNewCustomerInvoices()/createCustomerInvoice() error: " + ex.ToString() + ".<br> ";
                        }
                        // The counter counts READY invoices attempted, whether or not creation
                        // succeeded.
                        iNumberOfCustomerInvoices++;
                    }




                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry(sSource, "Error in checkForNewCustomerInvoices() Failed to parse xml, exemption:" + ex.ToString(), EventLogEntryType.Error, 0);
                    masterClientLogMessage = masterClientLogMessage + "checkForNewCustomerInvoices() Failed to parse xml, exemption: " + ex.ToString() + ".<br> ";
                }



            }

            // doc.Load has already read the whole response, so closing the response only after the
            // loop has no effect on parsing.
            resp.Close();
            resp.Dispose();

            // 2015-04-24: Log web service synchronization
            try
            {
                // A logSync failure is only logged, so it does not turn a finished run into an
                // error for the caller.
                logSync(GUID, "Visma", "CheckForNewCustomerInvoices", BridgeVersion);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "Error in checkForNewCustomerInvoices() logSync" + ex.ToString(), EventLogEntryType.Error, 0);
                masterClientLogMessage = masterClientLogMessage + "checkForNewCustomerInvoices()/logSync() error: " + ex.ToString() + ".<br> ";
            }



        }
        /// <summary>
        /// Builds one Visma customer invoice or credit note from the parsed fields, adds it, and
        /// reports the outcome to the service through updateCustomerInvoiceStatus. It returns
        /// "EXPORTED" or the error text. The constants are ADK identifiers for the header struct,
        /// the row struct and their fields.
        /// </summary>
        public static String createCustomerInvoice(String GUID, string PathToVismaCommonFiles, string PathToVismaCompany, String id, String docType, String CustomerNumber, String Comment, String YourOrderNumber, String YourReferenceName, List<CustomerInvoiceArticleRow> listCustomerInvoiceArticleRows)
        {
            const Int32 ADK_AR_H = 6;
            const Int32 ADK_AR_B = 7;
            const Int32 ADK_AR_H_INV_CRE_TYPE = 13;
            const Int32 ADK_AR_H_CUST_NO = 14;
            const Int32 ADK_AR_H_YOUR_REFERENCE = 27;
            const Int32 ADK_AR_H_YOUR_ORDER_NO = 28;
            const Int32 ADK_AR_H_LIST_B = 103;
            const Int32 ADK_AR_H_NO_OF_B = 104;
            const Int32 ADK_AR_H_COMMENT = 105;
            const Int32 ADK_AR_B_ART_NO = 0;
            const Int32 ADK_AR_B_QUANTITY = 2;
            const Int32 ADK_AR_B_DEL_QUANTITY = 3;
            const Int32 ADK_AR_B_PRICE = 5;
            const Int32 ADK_AR_B_DISCOUNT = 7;
            const Int32 ADK_AR_B_NO_DISCOUNT = 8;
            const Int32 ADK_AR_B_TEXT = 14;
            const Int32 ADK_AR_B_ROW_TYPE = 19;

            int iHead;
            String sResult = "";

            String sOk;

            // Open Visma
            try
            {
                // A failed open rethrows before any struct exists, so the service status for this
                // invoice is left unchanged.
                sOk = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                if (sOk != "SUCCESS") throw new Exception(sOk);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "Error in createCustomerInvoice() openVisma" + ex.ToString(), EventLogEntryType.Error, 0);
                masterClientLogMessage = masterClientLogMessage + "Error in createCustomerInvoice() openVisma" + ex.ToString() + ".<br> ";
                throw;

            }
            // Constructing header-struct
            iHead = Api.AdkCreateData(ADK_AR_H);
            // Everything after the header is created sits inside try/finally. The header struct is
            // therefore deleted and the company closed on every path, including the early return
            // when AdkAdd throws.
            try
            {
                // Only the exact docType "CustomerCreditNote" becomes "K"; any other value,
                // including "", becomes "F".
                if (docType == "CustomerCreditNote")
                {
                    docType = "K";
                }
                else
                {
                    docType = "F";
                }

            
                Api.ADKERROR rc = Api.AdkSetStr(iHead, ADK_AR_H_INV_CRE_TYPE, ref docType);
                rc = Api.AdkSetStr(iHead, ADK_AR_H_CUST_NO, ref CustomerNumber);
                rc = Api.AdkSetStr(iHead, ADK_AR_H_COMMENT, ref Comment);
                rc = Api.AdkSetStr(iHead, ADK_AR_H_YOUR_ORDER_NO, ref YourOrderNumber);
                rc = Api.AdkSetStr(iHead, ADK_AR_H_YOUR_REFERENCE, ref YourReferenceName);

                // Every article with a non-empty Description needs one extra text row after it, so
                // those articles are counted first to size the row block.
                int iNumberOfTextRows = 0;
                foreach(CustomerInvoiceArticleRow ciar in listCustomerInvoiceArticleRows)
                {
                    if ((ciar.Description != "") && (ciar.Description != null))
                    {
                        iNumberOfTextRows++;
                    }
                
                }

                // For example, three articles where the first and third have descriptions give 3 +
                // 2 = 5 rows, filled in the order article, text, article, article, text.
                Int32 NumRows = listCustomerInvoiceArticleRows.Count + iNumberOfTextRows; // Article rows plus text rows
                // AdkCreateDataRow allocates all NumRows row structs at once, and AdkGetDataRow
                // returns one of them by zero-based index. The counting above keeps iRowIdx below
                // NumRows.
                Int32 iDataRows = Api.AdkCreateDataRow(ADK_AR_B, NumRows);

                // Row-index
                Int32 iRowIdx = 0;
                foreach (CustomerInvoiceArticleRow ciar in listCustomerInvoiceArticleRows)
                {
                    // Row datastructure
                    Int32 iRowStruct;

                    iRowStruct = Api.AdkGetDataRow(iDataRows, iRowIdx);

                    String sArticleNumber = ciar.ArticleNumber;

                    // The artikelnummer
                    rc = Api.AdkSetStr(iRowStruct, ADK_AR_B_ART_NO, ref sArticleNumber);
                    if (rc.lRc != 0)
                    {
                        String strErrorText = new String(' ', 200);
                        Int32 iDepth = 0;

                        Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                        Console.WriteLine("1: " + strErrorText);
                    }

                    // Quantities default to 0 when the text is missing or empty. The delivered
                    // count goes to the ADK_AR_B_QUANTITY field, and the ordered count, below,
                    // goes to ADK_AR_B_DEL_QUANTITY.
                    Double dUnitsDelivered = 0;
                    if ((ciar.UnitsDelivered != null) && (ciar.UnitsDelivered != ""))
                    {
                        // Dots are replaced with commas and the text is parsed with sv-SE, whose
                        // decimal separator is a comma, so "2.5" and "2,5" both give 2.5. Text
                        // that is not a number throws FormatException; the finally block runs and
                        // the exception reaches the caller's catch.
                        dUnitsDelivered = Convert.ToDouble(ciar.UnitsDelivered.Replace(".", ","), CultureInfo.GetCultureInfo("sv-SE"));
                    }
                    rc = Api.AdkSetDouble(iRowStruct, ADK_AR_B_QUANTITY, dUnitsDelivered);
                    if (rc.lRc != 0)
                    {
                        String strErrorText = new String(' ', 200);
                        Int32 iDepth = 0;

                        Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                        Console.WriteLine("1: " + strErrorText);
                    }

                    Double dUnitsOrdered = 0;
                    if ((ciar.UnitsOrdered != null) && (ciar.UnitsOrdered != ""))
                    {
                        dUnitsOrdered = Convert.ToDouble(ciar.UnitsOrdered.Replace(".", ","), CultureInfo.GetCultureInfo("sv-SE"));
                    }
                
                    rc = Api.AdkSetDouble(iRowStruct, ADK_AR_B_DEL_QUANTITY, dUnitsOrdered);
                    if (rc.lRc != 0)
                    {
                        String strErrorText = new String(' ', 200);
                        Int32 iDepth = 0;

                        Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                        Console.WriteLine("1: " + strErrorText);
                    }

                    // Price and discount are set only when their text is present; otherwise those
                    // fields are not set at all.
                    if ((ciar.UnitPrice != "") && (ciar.UnitPrice != null))
                    {
                        Double dUnitPrice = Convert.ToDouble(ciar.UnitPrice.Replace(".", ","), CultureInfo.GetCultureInfo("sv-SE"));

                        rc = Api.AdkSetDouble(iRowStruct, ADK_AR_B_PRICE, dUnitPrice);
                        if (rc.lRc != 0)
                        {
                            String strErrorText = new String(' ', 200);
                            Int32 iDepth = 0;

                            Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                            Console.WriteLine("1: " + strErrorText);
                        }
                    }

                    if ((ciar.DiscountPercentage != "") && (ciar.DiscountPercentage != null))
                    {
                        Double dDiscount = Convert.ToDouble(ciar.DiscountPercentage.Replace(".", ","), CultureInfo.GetCultureInfo("sv-SE"));

                        rc = Api.AdkSetDouble(iRowStruct, ADK_AR_B_DISCOUNT, dDiscount);
                        if (rc.lRc != 0)
                        {
                            String strErrorText = new String(' ', 200);
                            Int32 iDepth = 0;

                            Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                            Console.WriteLine("1: " + strErrorText);
                        }

                        // Whenever a discount is set, the no-discount flag is also set to 0
                        // alongside it.
                        rc = Api.AdkSetBool(iRowStruct, ADK_AR_B_NO_DISCOUNT, 0);

                        if (rc.lRc != 0)
                        {
                            String strErrorText = new String(' ', 200);
                            Int32 iDepth = 0;

                            Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                            Console.WriteLine("1: " + strErrorText);
                        }
                    }

                    // The index moves past the article row first, so the optional text row takes
                    // the very next slot.
                    iRowIdx++;
                    if ((ciar.Description != "") && (ciar.Description != null))
                    {
                        iRowStruct = Api.AdkGetDataRow(iDataRows, iRowIdx);

                        // A text row is marked with row type "T" and carries only the description.
                        String sRowType = "T";

                        rc = Api.AdkSetStr(iRowStruct, ADK_AR_B_ROW_TYPE, ref sRowType);
                        if (rc.lRc != 0)
                        {
                            String strErrorText = new String(' ', 200);
                            Int32 iDepth = 0;

                            Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                            Console.WriteLine("1: " + strErrorText);
                        }
                    
                        String sDescription = ciar.Description;

                        rc = Api.AdkSetStr(iRowStruct, ADK_AR_B_TEXT, ref sDescription);
                        if (rc.lRc != 0)
                        {
                            String strErrorText = new String(' ', 200);
                            Int32 iDepth = 0;

                            Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                            Console.WriteLine("1: " + strErrorText);
                        }
                    
                        iRowIdx++;

                    }
                }

                // Setting the iDataRows-struct into the header
                rc = Api.AdkSetData(iHead, ADK_AR_H_LIST_B, iDataRows);
                // If attaching the rows fails, the error is printed and processing still continues
                // to AdkAdd.
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                    Console.WriteLine("2: " + strErrorText);
                }
                else
                {
                    Console.WriteLine("OK 2");
                }
                // Set total number of Rows
                rc = Api.AdkSetDouble(iHead, ADK_AR_H_NO_OF_B, NumRows);
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                    Console.WriteLine("3: " + strErrorText);
                }
                else
                {
                    Console.WriteLine("OK 3");
                }

                try
                {
                    // AdkAdd reports ordinary failures through lRc; only a thrown exception takes
                    // the early-return path below.
                    rc = Api.AdkAdd(iHead);

                    if (rc.lRc != 0)
                    {
                        String strErrorText = new String(' ', 200);
                        Int32 iDepth = 0;

                        Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                        Console.WriteLine("Error in Api.AdkAdd(pData): " + strErrorText);
                    }
                    else
                    {
                        Console.WriteLine("Api.AdkAdd(pData) OK");
                    }
                }
                catch (Exception ex)
                {
                    // When AdkAdd throws, the service gets status ERROR with a local timestamp and
                    // the message, and the finally block still closes the company before the value
                    // is returned.
                    sResult = ex.Message;
                    updateCustomerInvoiceStatus(GUID, id, "ERROR", System.DateTime.Now.ToString() + ": " + sResult, "");
                    return sResult;
                }

                Double dInvoiceNumber = 0;

                // After the add, the header field with id 0 is read into dInvoiceNumber, which is
                // sent to the service as AccountingSystemID.
                Api.ADKERROR rc1 = Api.AdkGetDouble(iHead, 0, ref dInvoiceNumber);

                if (rc1.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);
                }

                // The outcome is judged on rc, which still holds the AdkAdd result. A failed add
                // sends ERROR with the timestamped ADK text; a successful one sends EXPORTED with
                // the number read above, for example 1042 sent as "1042". If the status call
                // itself throws, that exception leaves this method once the finally block has run.
                if (rc.lRc != 0)
                {
                    String strErrorText = new String(' ', 200);
                    Int32 iDepth = 0;

                    Api.AdkGetErrorText(ref rc, iDepth, ref strErrorText, 200);

                    sResult = strErrorText;
                    updateCustomerInvoiceStatus(GUID, id, "ERROR", System.DateTime.Now.ToString() + ": " + sResult, "");
                }
                else
                {
                    sResult = "EXPORTED";
                    updateCustomerInvoiceStatus(GUID, id, "EXPORTED", "", dInvoiceNumber.ToString());
                }
            }
            finally
            {
                // Only the header struct is deleted here; the row block was attached to it earlier
                // with AdkSetData.
                Api.AdkDeleteStruct(iHead);
            
                // Close the company
                Console.WriteLine("About to Api.AdkClose");
                try
                {
                    // An exception from closing is logged and not rethrown, so it neither replaces
                    // the result nor hides an exception that is already in flight.
                    Api.AdkClose();
                }
                catch (Exception ex1)
                {
                    Console.WriteLine("Error in Api.AdkClose(0012): " + ex1.ToString());
                    EventLog.WriteEntry(sSource, "CreateCustomerInvoice() AdkClose exception (0012): " + ex1.ToString(), EventLogEntryType.Error, 0);
                }
            }

            return sResult;
        } // End of function into Visma

        // Updates customer invoice status

        public static void updateCustomerInvoiceStatus(String GUID, String docID, String Status, String ErrorMessage, String lopNummer)
        {

            // Sends one status record for invoice docID to the service. Each value goes through
            // SecurityElement.Escape, which replaces the XML special characters, so an ADK error
            // text containing "<" or "&" keeps the body well-formed. lopNummer carries the Visma
            // number on success and is "" on error.
            String sXMLOutput = "";

            sXMLOutput = sXMLOutput + "<ArrayOfCustomerInvoice xmlns='https://api.invoicehub.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";

            sXMLOutput = sXMLOutput + "    <CustomerInvoice>";
            sXMLOutput = sXMLOutput + "        <ID>" + System.Security.SecurityElement.Escape(docID) + "</ID>";
            sXMLOutput = sXMLOutput + "        <Status>" + System.Security.SecurityElement.Escape(Status) + "</Status>";
            sXMLOutput = sXMLOutput + "        <AccountingSystemID>" + System.Security.SecurityElement.Escape(lopNummer) + "</AccountingSystemID>";
            sXMLOutput = sXMLOutput + "        <ErrorMessage>" + System.Security.SecurityElement.Escape(ErrorMessage) + "</ErrorMessage>";
            sXMLOutput = sXMLOutput + "    </CustomerInvoice>";

            sXMLOutput = sXMLOutput + "</ArrayOfCustomerInvoice>";

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = true;

            byte[] data = System.Text.Encoding.UTF8.GetBytes(sXMLOutput);
            WebRequest request = WebRequest.Create(apiUrl + "client/updateCustomerInvoicesStatus/" + GUID);
            request.Credentials = new NetworkCredential(un, pw);
            request.Method = "POST";
            request.ContentLength = data.Length;
            request.ContentType = "application/x-www-form-urlencoded";
            Stream stream = request.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Close();
            // GetResponse sends the request and throws a WebException on an HTTP error status. The
            // response body is closed without being read.
            WebResponse response = request.GetResponse();
            response.Close();
            response.Dispose();
        }
        public static int updateSupplierInvoicePayment(String GUID, string PathToVismaCommonFiles, string PathToVismaCompany)
        {
            // Gets from the service the supplier invoices that need a payment update and looks
            // them up in the open Visma company. For each invoice that searchForSupplierInvoices
            // returns, it posts the ID, payment status, balance and payment date back to the
            // service, and returns how many invoices were sent.
            int iNumberAffected = 0; // Counter

            // Open Visma
            try
            {
                // A failed open is written to the event log and rethrown, and the service is not
                // contacted.
                String sOk = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                if (sOk != "SUCCESS") throw new Exception(sOk);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "updateSupplierInvoicePayment() openVisma error: " + ex.ToString(), EventLogEntryType.Error, 0);
                throw;
            }

            // The company stays open while both lists are built and is closed only at the end of
            // this method.
            List<Invoice> lstInvoicesFromBridge = getSupplierInvoicesThatNeedsPaymentUpdate(GUID);
            List<Invoice> lstInvoicesFromVisma = searchForSupplierInvoices(lstInvoicesFromBridge, PathToVismaCommonFiles, PathToVismaCompany);


            String sXMLOutput = "";

            sXMLOutput = sXMLOutput + "<ArrayOfInvoice xmlns='https://api.invoicehub.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";

            Int32 iNumberOfInvoices = 0;
            foreach (Invoice invoice in lstInvoicesFromVisma)
            {
                sXMLOutput = sXMLOutput + "    <Invoice>";
                sXMLOutput = sXMLOutput + "        <ID>" + invoice.ID + "</ID>";
                sXMLOutput = sXMLOutput + "        <PaymentStatus>" + invoice.PaymentStatus + "</PaymentStatus>";
                sXMLOutput = sXMLOutput + "        <Balance>" + invoice.Balance + "</Balance>";
                sXMLOutput = sXMLOutput + "        <PaymentDate>" + invoice.PaymentDate + "</PaymentDate>";

                System.Console.WriteLine("ID: " + invoice.ID + " AccSysID: " + invoice.AccountingSystemID + " PaymentStatus: " + invoice.PaymentStatus + " Balance: " + invoice.Balance + " PaymentDate: " + invoice.PaymentDate);

                sXMLOutput = sXMLOutput + "    </Invoice>";

                // Both counters rise together, so the returned count equals the number of invoices
                // in the posted body.
                iNumberOfInvoices++;
                iNumberAffected++;
            }

            sXMLOutput = sXMLOutput + "</ArrayOfInvoice>";

            // With no invoices, nothing is posted, but the company is still closed below.
            if (iNumberOfInvoices > 0)
            {
                System.Console.WriteLine(sXMLOutput);

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = true;

                byte[] data = System.Text.Encoding.UTF8.GetBytes(sXMLOutput);
                WebRequest request = WebRequest.Create(apiUrl + "client/updateSupplierInvoicePaymentInfo/" + GUID);
                request.Credentials = new NetworkCredential(un, pw);
                request.Method = "POST";
                request.ContentLength = data.Length;
                request.ContentType = "application/x-www-form-urlencoded";
                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
                WebResponse response = request.GetResponse();

                // The service's reply is read in full and only printed; it does not change the
                // returned count.
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string responseText = reader.ReadToEnd();
                System.Console.WriteLine(responseText);

                response.Close();
                response.Dispose();
            }

            // Close the company
            try
            {
                // A closing failure is logged and swallowed, so the count is still returned.
                Api.AdkClose();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "getChartOfAccounts() AdkClose error (0013): " + ex.ToString(), EventLogEntryType.Error, 0);
            }

            return iNumberAffected;
        }
    }
}
