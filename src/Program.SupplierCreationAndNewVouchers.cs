/*
 * Creates a supplier record in a Visma company through the ADK wrapper, reports supplier export
 * status back to a remote API, and pulls new vouchers from that API for booking. createSupplier
 * opens the company with openVisma, fills one ADK data record field by field, adds it, reads back
 * its number, frees the record and closes the ADK session. updateSupplierForExportToERPStatus
 * posts one supplier's status as XML to the API. checkForNewVouchers downloads the voucher list,
 * turns each voucher into strings and AccountEntry objects, and hands those with status READY to
 * createVoucher. The shared apiUrl, un, pw, sSource and masterClientLogMessage members supply the
 * endpoint, credentials, event log source and accumulated log text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AdkNetWrapper;
using System.Net;
using System.IO;
using System.Xml;
using System.Diagnostics;



namespace VismaIntegration
{
    public partial class Program
    {
        /// <summary>
        /// Object type id handed to AdkCreateData so that the new data record is a supplier record;
        /// the field ids in SupplierField belong to this record type.
        /// </summary>
        private const int AdkSupplierObjectId = 12;
        /// <summary>
        /// Return code in ADKERROR.lRc that every ADK call here is compared against; any other
        /// value counts as a failure and is turned into text with AdkGetErrorText.
        /// </summary>
        private const int AdkNoError = 0;

        /// <summary>
        /// Field ids of the supplier record, cast to int for AdkSetStr and AdkGetStr. The values
        /// are the ids the ADK expects, which is why they skip numbers; they are not positions in a
        /// list.
        /// </summary>
        private enum SupplierField
        {
            Number = 0,
            Name = 1,
            MailingAddress = 3,
            MailingAddress2 = 4,
            ZipCode = 6,
            City = 7,
            Country = 8,
            OrganisationNumber = 14,
            CodeOfCurrency = 15,
            BGiro = 17,
            PGiro = 18,
            CodeOfCountry = 32
        }

        /// <summary>
        /// Returns one of four things: the text of the last failure seen, "EXPORTED|" followed by
        /// the record's number after a successful add, the openVisma message if the company could
        /// not be opened, or "ERROR" if anything throws. GUID and myID are not read here. Each
        /// optional field is written only when it is neither null nor empty, so blank inputs leave
        /// that field unset.
        /// </summary>
        public static string createSupplier(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string myID, string supNumber, string supName, string supAddress1, string supAddress2, string supZip, string supCity, string supCountryCode, string supCountry, string supOrgNumber, string supCurrencyCode, string supBGiro, string supPGiro)
        {
            // ret is overwritten by every failure, so only the last error text survives; earlier
            // failures remain visible only in the event log.
            string ret = "";
            try
            {
                String strOpen = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                // Anything other than "SUCCESS" is passed straight back to the caller, and no
                // record is created.
                if (strOpen != "SUCCESS") return strOpen;
                // pData is a handle to an empty supplier record; every field write, the add, the
                // read-back and the final delete go through this handle, and it is released with
                // AdkDeleteStruct.
                int pData = AdkNetWrapper.Api.AdkCreateData(AdkSupplierObjectId);

                if (supNumber != "" && supNumber != null)
                {
                    Api.ADKERROR Error = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.Number, ref supNumber);
                    // A failed field write is logged but does not stop the method; the remaining
                    // fields are still written and AdkAdd is still attempted.
                    if (Error.lRc != AdkNoError)
                    {
                        // The 200-space string is the buffer AdkGetErrorText writes the message
                        // into, with 200 passed as its size.
                        string ErrorText = new string(' ', 200);
                        int cbText = 0;
                        AdkNetWrapper.Api.AdkGetErrorText(ref Error, cbText, ref ErrorText, 200);

                        ret = ErrorText;
                        EventLog.WriteEntry(sSource, "ADK_SUPPLIER_NUMBER: " + ErrorText, EventLogEntryType.Error, 0);
                    }
                }

                // Name is the only field written without an emptiness check, so it is sent to the
                // ADK even when null or empty.
                Api.ADKERROR ErrorName = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.Name, ref supName);
                if (ErrorName.lRc != AdkNoError)
                {
                    string ErrorText = new string(' ', 200);
                    int cbText = 0;
                    AdkNetWrapper.Api.AdkGetErrorText(ref ErrorName, cbText, ref ErrorText, 200);

                    ret = ErrorText;
                    EventLog.WriteEntry(sSource, "ADK_SUPPLIER_NAME: " + ErrorText, EventLogEntryType.Error, 0);
                }

                if (supAddress1 != "" && supAddress1 != null)
                {
                    Api.ADKERROR Error = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.MailingAddress, ref supAddress1);
                    if (Error.lRc != AdkNoError)
                    {
                        string ErrorText = new string(' ', 200);
                        int cbText = 0;
                        AdkNetWrapper.Api.AdkGetErrorText(ref Error, cbText, ref ErrorText, 200);

                        ret = ErrorText;
                        EventLog.WriteEntry(sSource, "ADK_SUPPLIER_MAILING_ADDRESS: " + ErrorText, EventLogEntryType.Error, 0);
                    }
                }

                if (supAddress2 != "" && supAddress2 != null)
                {
                    Api.ADKERROR Error = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.MailingAddress2, ref supAddress2);
                    if (Error.lRc != AdkNoError)
                    {
                        string ErrorText = new string(' ', 200);
                        int cbText = 0;
                        AdkNetWrapper.Api.AdkGetErrorText(ref Error, cbText, ref ErrorText, 200);

                        ret = ErrorText;
                        EventLog.WriteEntry(sSource, "ADK_SUPPLIER_MAILING_ADDRESS2: " + ErrorText, EventLogEntryType.Error, 0);
                    }
                }

                if (supZip != "" && supZip != null)
                {
                    Api.ADKERROR Error = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.ZipCode, ref supZip);
                    if (Error.lRc != AdkNoError)
                    {
                        string ErrorText = new string(' ', 200);
                        int cbText = 0;
                        AdkNetWrapper.Api.AdkGetErrorText(ref Error, cbText, ref ErrorText, 200);

                        ret = ErrorText;
                        EventLog.WriteEntry(sSource, "ADK_SUPPLIER_ZIPCODE: " + ErrorText, EventLogEntryType.Error, 0);
                    }
                }

                if (supCity != "" && supCity != null)
                {
                    Api.ADKERROR Error = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.City, ref supCity);
                    if (Error.lRc != AdkNoError)
                    {
                        string ErrorText = new string(' ', 200);
                        int cbText = 0;
                        AdkNetWrapper.Api.AdkGetErrorText(ref Error, cbText, ref ErrorText, 200);

                        ret = ErrorText;
                        EventLog.WriteEntry(sSource, "ADK_SUPPLIER_CITY: " + ErrorText, EventLogEntryType.Error, 0);
                    }
                }

                if (supCountryCode != "" && supCountryCode != null)
                {
                    Api.ADKERROR Error = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.CodeOfCountry, ref supCountryCode);
                    if (Error.lRc != AdkNoError)
                    {
                        string ErrorText = new string(' ', 200);
                        int cbText = 0;
                        AdkNetWrapper.Api.AdkGetErrorText(ref Error, cbText, ref ErrorText, 200);

                        ret = ErrorText;
                        EventLog.WriteEntry(sSource, "ADK_SUPPLIER_CODE_OF_COUNTRY: " + ErrorText, EventLogEntryType.Error, 0);
                    }
                }

                if (supCountry != "" && supCountry != null)
                {
                    Api.ADKERROR Error = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.Country, ref supCountry);
                    if (Error.lRc != AdkNoError)
                    {
                        string ErrorText = new string(' ', 200);
                        int cbText = 0;
                        AdkNetWrapper.Api.AdkGetErrorText(ref Error, cbText, ref ErrorText, 200);

                        ret = ErrorText;
                        EventLog.WriteEntry(sSource, "ADK_SUPPLIER_COUNTRY: " + ErrorText, EventLogEntryType.Error, 0);
                    }
                }

                if (supOrgNumber != "" && supOrgNumber != null)
                {
                    Api.ADKERROR Error = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.OrganisationNumber, ref supOrgNumber);
                    if (Error.lRc != AdkNoError)
                    {
                        string ErrorText = new string(' ', 200);
                        int cbText = 0;
                        AdkNetWrapper.Api.AdkGetErrorText(ref Error, cbText, ref ErrorText, 200);

                        ret = ErrorText;
                        EventLog.WriteEntry(sSource, "ADK_SUPPLIER_ORGANISATION_NUMBER: " + ErrorText, EventLogEntryType.Error, 0);
                    }
                }

                if (supCurrencyCode != "" && supCurrencyCode != null)
                {
                    Api.ADKERROR Error = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.CodeOfCurrency, ref supCurrencyCode);
                    if (Error.lRc != AdkNoError)
                    {
                        string ErrorText = new string(' ', 200);
                        int cbText = 0;
                        AdkNetWrapper.Api.AdkGetErrorText(ref Error, cbText, ref ErrorText, 200);

                        ret = ErrorText;
                        EventLog.WriteEntry(sSource, "ADK_SUPPLIER_CODE_OF_CURRENCY: " + ErrorText, EventLogEntryType.Error, 0);
                    }
                }

                if (supBGiro != "" && supBGiro != null)
                {
                    Api.ADKERROR Error = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.BGiro, ref supBGiro);
                    if (Error.lRc != AdkNoError)
                    {
                        string ErrorText = new string(' ', 200);
                        int cbText = 0;
                        AdkNetWrapper.Api.AdkGetErrorText(ref Error, cbText, ref ErrorText, 200);

                        ret = ErrorText;
                        EventLog.WriteEntry(sSource, "ADK_SUPPLIER_BGIRO: " + ErrorText, EventLogEntryType.Error, 0);
                    }
                }

                if (supPGiro != "" && supPGiro != null)
                {
                    Api.ADKERROR Error = AdkNetWrapper.Api.AdkSetStr(pData, (int)SupplierField.PGiro, ref supPGiro);
                    if (Error.lRc != AdkNoError)
                    {
                        string ErrorText = new string(' ', 200);
                        int cbText = 0;
                        AdkNetWrapper.Api.AdkGetErrorText(ref Error, cbText, ref ErrorText, 200);

                        ret = ErrorText;
                        EventLog.WriteEntry(sSource, "ADK_SUPPLIER_PGIRO: " + ErrorText, EventLogEntryType.Error, 0);
                    }
                }

                // AdkAdd stores the filled record in the company. Its result is kept in Added and
                // checked twice: first to log the failure, then below to choose the return value.
                Api.ADKERROR Added = AdkNetWrapper.Api.AdkAdd(pData);

                if (Added.lRc != AdkNoError)
                {
                    string ErrorText = new string(' ', 200);
                    int cbText = 0;
                    AdkNetWrapper.Api.AdkGetErrorText(ref Added, cbText, ref ErrorText, 200);

                    ret = ErrorText;
                    EventLog.WriteEntry(sSource, "Api.AdkAdd(pData): " + ErrorText, EventLogEntryType.Error, 0);
                }

                // 16-space buffer for the number read back from the record; 16 is also passed to
                // AdkGetStr as the buffer size.
                string createdNum = new string(' ', 16);
                // The number is read from the record after the add, so the returned value is
                // whatever the record holds at this point rather than supNumber itself.
                Api.ADKERROR ErrorCreatedNum = AdkNetWrapper.Api.AdkGetStr(pData, (int)SupplierField.Number, ref createdNum, 16);
                if (ErrorCreatedNum.lRc != AdkNoError)
                {
                    string ErrorText = new string(' ', 200);
                    int cbText = 0;
                    AdkNetWrapper.Api.AdkGetErrorText(ref ErrorCreatedNum, cbText, ref ErrorText, 200);

                    ret = ErrorText;
                    EventLog.WriteEntry(sSource, "ADK_SUPPLIER_NUMBER: " + ErrorText, EventLogEntryType.Error, 0);
                }

                // Example: if the zip code write failed but AdkAdd succeeded, ret first holds the
                // zip error text and is then replaced here by "EXPORTED|" plus the number, so
                // field errors do not reach the caller when the add goes through.
                if (Added.lRc != AdkNoError)
                {
                    string ErrorText = new string(' ', 200);
                    int cbText = 0;
                    AdkNetWrapper.Api.AdkGetErrorText(ref Added, cbText, ref ErrorText, 200);

                    ret = ErrorText;
                    // This second logging of an add failure uses the Information entry type,
                    // unlike the Error entry written above.
                    EventLog.WriteEntry(sSource, "Api.ADKE_OK: " + ErrorText, EventLogEntryType.Information, 0);
                }
                else
                {
                    ret = "EXPORTED|" + createdNum;
                }

                // The record is released whether or not the add succeeded; a failure here replaces
                // ret with the error text even after a successful export.
                Api.ADKERROR Deleted = AdkNetWrapper.Api.AdkDeleteStruct(pData);

                if (Deleted.lRc != AdkNoError)
                {
                    string ErrorText = new string(' ', 200);
                    int cbText = 0;
                    AdkNetWrapper.Api.AdkGetErrorText(ref Deleted, cbText, ref ErrorText, 200);

                    ret = ErrorText;
                    EventLog.WriteEntry(sSource, "AdkDeleteStruct: " + ErrorText, EventLogEntryType.Error, 0);
                }
                // AdkClose is wrapped separately so that a failure while closing is only logged
                // and does not replace the result with "ERROR".
                try
                {

                    AdkNetWrapper.Api.AdkClose();
                }
                catch (Exception e)
                {
                    EventLog.WriteEntry(sSource, "CreateSupplier() AdkClose exception (008): " + e, EventLogEntryType.Error, 0);
                }
            }
            catch (Exception e)
            {
                // Any exception in the steps above, including from openVisma or the ADK wrapper,
                // is logged with its full text, and the session is closed before returning
                // "ERROR".
                EventLog.WriteEntry(sSource, e + "", EventLogEntryType.Error, 0);
                AdkNetWrapper.Api.AdkClose();
                return "ERROR";
            }
            return ret;
        }


        // Update suppliers export status
        public static void updateSupplierForExportToERPStatus(
            String GUID, // API GUID 
            String ID,
            String Status,
            String ErrorMessage
        )
        {
            // The XML body is built by string concatenation; SecurityElement.Escape replaces &, <,
            // >, quotes and apostrophes in each value, so IDs, statuses or messages containing
            // them cannot break the element structure.
            string body = "";
            body = body + "<ArrayOfSupplierForExportToERPSystem xmlns='https://api.invoicebridge.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";
            body = body + "    <SupplierForExportToERPSystem>";
            body = body + "        <ID>" + System.Security.SecurityElement.Escape(ID) + "</ID>";
            body = body + "        <Status>" + System.Security.SecurityElement.Escape(Status) + "</Status>";
            body = body + "        <ErrorMessage>" + System.Security.SecurityElement.Escape(ErrorMessage) + "</ErrorMessage>";
            body = body + "    </SupplierForExportToERPSystem>";
            body = body + "</ArrayOfSupplierForExportToERPSystem>";

            // These settings are process-wide on ServicePointManager, so they also apply to every
            // other request the program makes; TLS 1.2 is forced before the request is created.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = true;
            byte[] data = Encoding.UTF8.GetBytes(body);

            // The GUID is appended to the path, and the credentials come from the shared un and pw
            // members.
            WebRequest request = WebRequest.Create(apiUrl + "client/updateSupplierForExportToERPStatus/" + GUID);
            request.Credentials = new NetworkCredential(un, pw);
            request.Method = "POST";
            // ContentLength is the UTF-8 byte count rather than the string length, so non-ASCII
            // characters in an error message are counted correctly.
            request.ContentLength = data.Length;
            request.ContentType = "application/x-www-form-urlencoded";
            Stream stream = request.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Close();
            // GetResponse sends the request. An error status or network failure surfaces as a
            // WebException that this method does not catch, so the caller sees it. The response
            // body is not read.
            WebResponse response = request.GetResponse();
            response.Close();
            response.Dispose();

        }

        // Fetch new Vouchers
        public static void checkForNewVouchers(
            String GUID, // API GUID 
            String PathToVismaCommonFiles, // To be able to open the accounting database
            String PathToVismaCompany,
            String BridgeVersion,
            List<bookingYear> yearList
        )
        {

            // Request list of vouchers
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = true;
            // The voucher list is fetched in one GET for this GUID; failures here or while loading
            // the XML are not caught and end the method before any voucher is handled.
            WebRequest request = WebRequest.Create(apiUrl + "client/getVouchers/" + GUID);
            request.Credentials = new NetworkCredential(un, pw);
            request.Method = "GET";
            WebResponse response = request.GetResponse();

            XmlDocument document = new XmlDocument();
            // With no resolver, the XmlDocument does not fetch external DTDs or entities
            // referenced in the response.
            document.XmlResolver = null;
            Stream data = response.GetResponseStream();
            document.Load(data);
            XmlElement root = document.DocumentElement;

            // Counts vouchers with status READY, including those whose createVoucher call threw,
            // because the increment follows that try block.
            int newCount = 0;

            // Each child of the root element is one voucher. Its fields start empty, so a missing
            // element leaves an empty string, and a repeated element keeps the last value seen.
            foreach (XmlElement voucherElement in root.ChildNodes)
            {
                string voucherId = "";
                string voucherDocType = "";
                string voucherStatus = "";
                string voucherSuppliernum = "";
                string voucherDate = "";
                string voucherInvoiceNumber = "";

                // The try covers one voucher: a parse failure is logged and appended to
                // masterClientLogMessage, and the loop moves on to the next voucher.
                try
                {

                    List<AccountEntry> lAccountEntry = new List<AccountEntry>();

                    foreach (XmlElement accelem in voucherElement.ChildNodes)
                    {
                        if (accelem.Name == "ID")
                            voucherId = accelem.InnerText;
                        if (accelem.Name == "DocType")
                            voucherDocType = accelem.InnerText;
                        if (accelem.Name == "Status")
                            voucherStatus = accelem.InnerText;
                        if (accelem.Name == "SupplierNumber")
                            voucherSuppliernum = accelem.InnerText;
                        if (accelem.Name == "InvoiceDate")
                            voucherDate = accelem.InnerText;
                        if (accelem.Name == "InvoiceNumber")
                            voucherInvoiceNumber = accelem.InnerText;

                        // Only AccountEntry children of AccountEntries become rows, and other
                        // children are skipped. Each row is added even if none of its known fields
                        // were present.
                        if (accelem.Name == "AccountEntries")
                        {

                            foreach (XmlElement accountEntryElement in accelem.ChildNodes)
                            {
                                if (accountEntryElement.Name == "AccountEntry")
                                {
                                    AccountEntry accountEntry = new AccountEntry();
                                    foreach (XmlElement row in accountEntryElement.ChildNodes)
                                    {
                                        // Element names map onto AccountEntry members with some
                                        // renames: ProjectNum to ProjektNum, AccrNumOfMonths to
                                        // AccrNumMonths, AccrAccount to AccrPerAccount and
                                        // ArticleDescr to ArticleName. All values stay strings,
                                        // and unknown element names are ignored.
                                        if (row.Name == "AccNum")
                                        {
                                            accountEntry.AccNum = row.InnerText;
                                        }
                                        
                                        if (row.Name == "Amount")
                                            accountEntry.Amount = row.InnerText;
                                        if (row.Name == "ResultUnit")
                                            accountEntry.ResultUnit = row.InnerText;
                                        if (row.Name == "ProjectNum")
                                            accountEntry.ProjektNum = row.InnerText;
                                        if (row.Name == "AccrStartMonth")
                                            accountEntry.AccrStartMonth = row.InnerText;
                                        if (row.Name == "AccrNumOfMonths")
                                            accountEntry.AccrNumMonths = row.InnerText;
                                        if (row.Name == "AccrAccount")
                                            accountEntry.AccrPerAccount = row.InnerText;
                                        if (row.Name == "ArticleNum")
                                            accountEntry.ArticleNumber = row.InnerText;
                                        if (row.Name == "ArticleAmount")
                                            accountEntry.ArticleAmount = row.InnerText;
                                        if (row.Name == "ArticleUnit")
                                            accountEntry.ArticleUnit = row.InnerText;
                                        if (row.Name == "ArticleDescr")
                                            accountEntry.ArticleName = row.InnerText;
                                    }
                                    lAccountEntry.Add(accountEntry);
                                }
                            }
                        }
                    }

                    // Only vouchers whose Status text is exactly "READY" are booked. The
                    // comparison is case-sensitive, and vouchers with other statuses are parsed
                    // but dropped.
                    if (voucherStatus == "READY")
                    {

                        try
                        {
                            // The voucher is passed on with its account rows and the year list. A
                            // throw from createVoucher is caught here, so one failed booking does
                            // not abort the remaining vouchers.
                            createVoucher(GUID, PathToVismaCommonFiles, PathToVismaCompany, voucherId, voucherDocType, voucherSuppliernum, voucherDate, lAccountEntry, voucherInvoiceNumber, yearList);

                        }
                        catch (Exception e)
                        {
                            EventLog.WriteEntry(sSource, "Error in createVoucher() strcreateVoucher:" + e, EventLogEntryType.Error, 0);
                            masterClientLogMessage += "checkForNewVoucher()/createVoucher() error: " + e + ".<br> ";
                        }

                        newCount++;
                    }
                }
                catch (Exception e)
                {
                    EventLog.WriteEntry(sSource, "Error in createVoucher() Failed to parse xml, exemption:" + e, EventLogEntryType.Error, 0);
                    masterClientLogMessage += "checkForNewVoucher() Failed to parse xml, exemption: " + e + ".<br> ";
                }
            }

            response.Close();
            response.Dispose();

            try
            {
                // logSync records this run under "Visma" and "CheckForNewInvoices" with the bridge
                // version. It runs even when vouchers failed, and its own failure is logged rather
                // than thrown.
                logSync(GUID, "Visma", "CheckForNewInvoices", BridgeVersion);
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(sSource, "Error in checkForNewSupplierInvoices() logSync" + e, EventLogEntryType.Error, 0);
                masterClientLogMessage += "checkForNewSupplierInvoices()/logSync() error: " + e + ".<br> ";
            }
        }
    }


}
