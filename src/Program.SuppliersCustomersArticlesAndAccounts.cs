/*
 * Reads four kinds of records from an accounting company database through the Api wrapper and
 * posts each set to a web endpoint as one XML document. Suppliers carry address, payment and
 * account fields, while customers, articles and accounts carry only a number and a name. Every
 * method follows the same order: openVisma, create a data handle, read the first record, step with
 * AdkNext until a record number repeats, append escaped XML per record, free the handle, POST the
 * body, run Api.AdkClose in a finally block, then call logSync. The methods share only the
 * class-level sSource, apiUrl, un and pw, and each returns how many records it put in the body.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

using AdkNetWrapper;


using System.Web;

namespace VismaIntegration {
    public partial class Program {

        /// <summary>
        /// Exports the supplier register and returns the number of Supplier elements written to the
        /// posted body. GUID is appended to the upload URL and passed to logSync. The two paths go
        /// only to openVisma, and BridgeVersion goes only to logSync. A failed field read never
        /// stops the export: it is logged, and the element gets whatever the buffer holds after the
        /// call. An exception from the upload leaves the method after AdkClose, so logSync and the
        /// return are skipped.
        /// </summary>
        public static int getSuppliers(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string BridgeVersion) {
            int counter = 0;
            string response;
            try {
                // openVisma reports success only by returning the exact text SUCCESS. Any other
                // text becomes the exception message, so both the event log and the caller see
                // what openVisma returned.
                response = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                if (response != "SUCCESS") throw new Exception(response);
            } catch (Exception e) {
                // The bare throw keeps the original stack trace. On this path no data handle has
                // been created and the finally block further down is never entered, so AdkClose is
                // not called here.
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() openVisma failed. " +  e, System.Diagnostics.EventLogEntryType.Error, 0);
                throw;
            }

            Api.ADKERROR err;
            // AdkCreateData gives an integer handle for a supplier record buffer. AdkFirst, every
            // field read, AdkNext and AdkDeleteStruct all address the current record through this
            // handle, so it must stay valid until AdkDeleteStruct near the end.
            int iSuppliers = Api.AdkCreateData((int)ADK_SYSDEF.ADK_SUPPLIER);
            err = Api.AdkFirst(iSuppliers);
            // The first-record result is saved here because err is overwritten by every read
            // below. The first supplier's fields are still read when this is false, but they reach
            // the XML only when it is true.
            bool hasFirstSupplier = err.lRc == (int)STDDEF.ADKE_OK;

            // Hämta supplier.SUPPLIERNO
            string str_supplier_number = (new string(' ', 16));
            // Each string read passes a buffer prefilled with spaces and a limit argument, 16
            // here. The value is later escaped and written as it comes back; nothing in this
            // method trims it.
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_NUMBER, ref str_supplier_number, 16);
            // This error pattern follows every read in the file. A 200-character buffer receives
            // the Api's error text for err, which is logged as an Error entry under the method and
            // field name. Processing then continues with the next field rather than stopping the
            // export.
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_NUMBER, error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.INACTIVE
            int int_supplier_inactive = 0;
            // The inactive flag comes back as an int through AdkGetBool. It is set to 0 before the
            // call, so if the read does not change it the supplier is exported as active.
            err = Api.AdkGetBool(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_INACTIVE, ref int_supplier_inactive);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_INACTIVE error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // IsActive is the inverse of the flag: only the value 1 produces "0", and 0 or any
            // other value produces "1". For example, an inactive flag of 1 gives IsActive 0.
            string str_supplier_active = "1";
            if (int_supplier_inactive == 1) {
                str_supplier_active = "0";
            }

            // Hämta supplier.NAME
            string str_supplier_name = (new string(' ', 50));
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_NAME, ref str_supplier_name, 50);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_NAME error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.EANLOC GLN
            string str_supplier_gln = (new string(' ', 35));
            // EANLOC is read into the GLN variable and written to the GLN element near the end of
            // the record. The order of elements in the XML comes from the output block, not from
            // the order of these reads.
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_EANLOC, ref str_supplier_gln, 35);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_EANLOC error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.ADDRESS1
            string str_supplier_address = (new string(' ', 35));
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_MAILING_ADDRESS, ref str_supplier_address, 35);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_MAILING_ADDRESS error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.ADDRESS2
            string str_supplier_address2 = (new string(' ', 35));
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_MAILING_ADDRESS2, ref str_supplier_address2, 35);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_MAILING_ADDRESS2 error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.ZIPCODE
            string str_supplier_zipcode = (new string(' ', 6));
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_ZIPCODE, ref str_supplier_zipcode, 6);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_ZIPCODE error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.CITY
            string str_supplier_city = (new string(' ', 24));
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_CITY, ref str_supplier_city, 24);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_CITY error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.COUNTRY
            string str_supplier_country = (new string(' ', 24));
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_COUNTRY, ref str_supplier_country, 24);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_COUNTRY error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.CODE_OF_COUNTRY
            string str_supplier_country_code = (new string(' ', 3));
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_CODE_OF_COUNTRY, ref str_supplier_country_code, 3);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_CODE_OF_COUNTRY error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.CURRENCY
            string str_supplier_currency = (new string(' ', 4));
            // The currency code uses a 4-character limit. It is upper-cased later when written, so
            // the case stored in the register does not affect the output.
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_CODE_OF_CURRENCY, ref str_supplier_currency, 4);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_CODE_OF_CURRENCY error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.ORGNO
            string str_supplier_organisation = (new string(' ', 14));
            // The organisation number is read with a 14-character limit into a buffer of the same
            // length and sent in the OrgNo element.
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_ORGANISATION_NUMBER, ref str_supplier_organisation, 14);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_ORGANISATION_NUMBER error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.BGACCOUNTNO
            string str_supplier_bgiro = (new string(' ', 34));
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_BGIRO, ref str_supplier_bgiro, 34);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_BGIRO error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.PGACCOUNTNO
            string str_supplier_pgiro = (new string(' ', 34));
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_PGIRO, ref str_supplier_pgiro, 13);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_PGIRO error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta supplier.DefAccNum
            string str_supplier_DefAccNum = "";
            // DefAccNum is not read as a field of its own. It is taken from a {DefAccNum= marker
            // that may appear in REMARK1, REMARK2 or the notes, so all three texts are read first.
            // It starts empty and stays empty when none of them holds the marker.
            string str_supplier_REMARK1 = (new string(' ', 60));
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_REMARK1, ref str_supplier_REMARK1, 60);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_REMARK1 error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }
            string str_supplier_REMARK2 = (new string(' ', 60));
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_REMARK2, ref str_supplier_REMARK2, 60);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_REMARK2 error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }
            string str_supplier_notes = (new string(' ', 1000));
            // The notes use a 1000-character buffer, much larger than the 60 used for each remark,
            // so a marker placed further into a long note can still be found.
            err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_NOTES, ref str_supplier_notes, 1000);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_NOTES error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }
            // The marker {DefAccNum= is 11 characters long, so ind1 + 11 points at the first
            // character after the equals sign, and the next four characters are taken. For
            // example, REMARK1 "Pay {DefAccNum=4010} now" finds the brace at index 4 and takes
            // indexes 15 to 18, giving 4010. Only the first occurrence in each text is used.
            int ind1 = str_supplier_REMARK1.IndexOf("{DefAccNum=");
            if (ind1 > -1) {
                try {
                    // Substring throws when fewer than four characters follow the marker. The
                    // empty catch swallows that, so the value from an earlier text, or the empty
                    // string, stays in place.
                    str_supplier_DefAccNum = str_supplier_REMARK1.Substring(ind1 + 11, 4);
                } catch { }
            }
            // The texts are checked in the order REMARK1, REMARK2, notes, and each match
            // overwrites the previous one. When several texts carry the marker, the notes win over
            // REMARK2, and REMARK2 wins over REMARK1.
            int ind2 = str_supplier_REMARK2.IndexOf("{DefAccNum=");
            if (ind2 > -1) {
                try {
                    str_supplier_DefAccNum = str_supplier_REMARK2.Substring(ind2 + 11, 4);
                } catch { }
            }
            int ind3 = str_supplier_notes.IndexOf("{DefAccNum=");
            if (ind3 > -1) {
                try {
                    str_supplier_DefAccNum = str_supplier_notes.Substring(ind3 + 11, 4);
                } catch { }
            }

            // At this point err still holds the result of the notes read, because the marker
            // parsing between them does not touch err. A failed notes read is therefore logged
            // here a second time, under a different text.
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADKE_OK error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // The body is built by repeated string concatenation into a single document whose root
            // element names the record type. The indentation spaces inside the literals become
            // text between the elements.
            string VismaXML = "";
            VismaXML += "<ArrayOfSupplier xmlns='https://api.ledgerhub.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";

            // The first record is written outside the loop because the loop always calls AdkNext
            // before reading. When AdkFirst failed, the root element is still written and posted,
            // and the loop can still add entries if its reads return a number different from the
            // one read here.
            if (hasFirstSupplier) {
                VismaXML += "    <Supplier>";
                // The escaping replaces & first so that the ampersands added by the later
                // replacements are not escaped again; with & last, &lt; would turn into &amp;lt;.
                // For example, A&B <x> becomes A&amp;B &lt;x&gt;. The same five-step chain is
                // applied to every element value in this file.
                VismaXML += "        <Number>" + str_supplier_number.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Number>";
                VismaXML += "        <IsActive>" + str_supplier_active.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</IsActive>";
                VismaXML += "        <Name>" + str_supplier_name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                VismaXML += "        <Address>" + str_supplier_address.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Address>";
                VismaXML += "        <Address2>" + str_supplier_address2.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Address2>";
                VismaXML += "        <ZipCode>" + str_supplier_zipcode.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</ZipCode>";
                VismaXML += "        <City>" + str_supplier_city.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</City>";
                VismaXML += "        <Country>" + str_supplier_country.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Country>";
                VismaXML += "        <CountryCode>" + str_supplier_country_code.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CountryCode>";
                // The currency code is upper-cased after escaping, so a value read as sek is sent
                // as SEK.
                VismaXML += "        <CurrencyCode>" + str_supplier_currency.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;").ToUpper() + "</CurrencyCode>";
                VismaXML += "        <OrgNo>" + str_supplier_organisation.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</OrgNo>";
                VismaXML += "        <BGiro>" + str_supplier_bgiro.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</BGiro>";
                VismaXML += "        <PGiro>" + str_supplier_pgiro.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</PGiro>";
                VismaXML += "        <GLN>" + str_supplier_gln.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</GLN>";
                VismaXML += "        <DefAccNum>" + str_supplier_DefAccNum.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</DefAccNum>";
                VismaXML += "    </Supplier>";
                // counter is raised only where a Supplier element is actually appended, so the
                // returned count matches the records in the posted body.
                counter++;
            }

            // The loop's only exit is a repeated number. Each pass compares the newly read number
            // with the previous pass's number, and this variable carries that previous value,
            // starting with the first record's number.
            string old_str_supplier_number = str_supplier_number;
            bool complete = false;
            do {
                // The return code of AdkNext is replaced by the next read's result before it is
                // checked. The end of the data is therefore never detected from this call, only
                // through the number comparison further down.
                err = Api.AdkNext(iSuppliers);

                // Hämta supplier.SUPPLIERNO
                str_supplier_number = (new string(' ', 16));
                // The loop repeats the first block's reads with the same limits and logging. Every
                // buffer is reallocated with spaces before its read, so each call starts from a
                // fresh buffer instead of the previous supplier's text.
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_NUMBER, ref str_supplier_number, 16);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_NUMBER error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.INACTIVE
                int_supplier_inactive = 0;
                err = Api.AdkGetBool(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_INACTIVE, ref int_supplier_inactive);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_INACTIVE error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                str_supplier_active = "1";
                if (int_supplier_inactive == 1) {
                    str_supplier_active = "0";
                }

                // Hämta supplier.NAME
                str_supplier_name = (new string(' ', 50));
                // The name limit of 50 matches the first-record read, so names come out the same
                // whether a supplier is first in the register or not.
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_NAME, ref str_supplier_name, 50);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_NAME error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                str_supplier_gln = (new string(' ', 35));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_EANLOC, ref str_supplier_gln, 35);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_EANLOC error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.ADDRESS1
                str_supplier_address = (new string(' ', 35));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_MAILING_ADDRESS, ref str_supplier_address, 35);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_MAILING_ADDRESS error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.ADDRESS2
                str_supplier_address2 = (new string(' ', 35));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_MAILING_ADDRESS2, ref str_supplier_address2, 35);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_MAILING_ADDRESS2 error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.ZIPCODE
                str_supplier_zipcode = (new string(' ', 6));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_ZIPCODE, ref str_supplier_zipcode, 6);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_ZIPCODE error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.CITY
                str_supplier_city = (new string(' ', 24));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_CITY, ref str_supplier_city, 24);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_CITY error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.COUNTRY
                str_supplier_country = (new string(' ', 24));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_COUNTRY, ref str_supplier_country, 24);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_COUNTRY error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.CODE_OF_COUNTRY
                str_supplier_country_code = (new string(' ', 3));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_CODE_OF_COUNTRY, ref str_supplier_country_code, 3);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_CODE_OF_COUNTRY error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.CURRENCY
                str_supplier_currency = (new string(' ', 4));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_CODE_OF_CURRENCY, ref str_supplier_currency, 4);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_CODE_OF_CURRENCY error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.ORGNO
                str_supplier_organisation = (new string(' ', 14));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_ORGANISATION_NUMBER, ref str_supplier_organisation, 14);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_ORGANISATION_NUMBER error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.BGACCOUNTNO
                str_supplier_bgiro = (new string(' ', 34));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_BGIRO, ref str_supplier_bgiro, 34);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_BGIRO error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.PGACCOUNTNO
                str_supplier_pgiro = (new string(' ', 34));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_PGIRO, ref str_supplier_pgiro, 13);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop ADK_SUPPLIER_PGIRO error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta supplier.DefAccNum
                str_supplier_DefAccNum = "";
                // DefAccNum is cleared for every supplier. A supplier without a marker is
                // therefore sent with an empty element rather than the previous supplier's
                // account.
                str_supplier_REMARK1 = (new string(' ', 60));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_REMARK1, ref str_supplier_REMARK1, 60);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_REMARK1 error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }
                str_supplier_REMARK2 = (new string(' ', 60));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_REMARK2, ref str_supplier_REMARK2, 60);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_REMARK2 error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }
                str_supplier_notes = (new string(' ', 1000));
                err = Api.AdkGetStr(iSuppliers, (int)ADK_FIELDDEF.ADK_SUPPLIER_NOTES, ref str_supplier_notes, 1000);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() ADK_SUPPLIER_NOTES error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }
                // This is the same marker extraction as for the first record: later texts override
                // earlier ones, and a marker with fewer than four characters after it is ignored.
                ind1 = str_supplier_REMARK1.IndexOf("{DefAccNum=");
                if (ind1 > -1) {
                    try {
                        str_supplier_DefAccNum = str_supplier_REMARK1.Substring(ind1 + 11, 4);
                    } catch { }
                }
                ind2 = str_supplier_REMARK2.IndexOf("{DefAccNum=");
                if (ind2 > -1) {
                    try {
                        str_supplier_DefAccNum = str_supplier_REMARK2.Substring(ind2 + 11, 4);
                    } catch { }
                }
                ind3 = str_supplier_notes.IndexOf("{DefAccNum=");
                if (ind3 > -1) {
                    try {
                        str_supplier_DefAccNum = str_supplier_notes.Substring(ind3 + 11, 4);
                    } catch { }
                }

                // A number equal to the one from the previous pass ends the loop without writing
                // that record. For example, reads of 100 before the loop, then 200, then 200 again
                // give two Supplier elements and a counter of 2. Any two neighbouring records with
                // the same number likewise end the walk at that point.
                if (str_supplier_number == old_str_supplier_number) {
                    complete = true;
                } else {
                    VismaXML += "    <Supplier>";
                    VismaXML += "        <Number>" + str_supplier_number.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Number>";
                    VismaXML += "        <IsActive>" + str_supplier_active.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</IsActive>";
                    VismaXML += "        <Name>" + str_supplier_name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                    VismaXML += "        <Address>" + str_supplier_address.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Address>";
                    VismaXML += "        <Address2>" + str_supplier_address2.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Address2>";
                    VismaXML += "        <ZipCode>" + str_supplier_zipcode.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</ZipCode>";
                    VismaXML += "        <City>" + str_supplier_city.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</City>";
                    VismaXML += "        <Country>" + str_supplier_country.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Country>";
                    VismaXML += "        <CountryCode>" + str_supplier_country_code.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CountryCode>";
                    VismaXML += "        <CurrencyCode>" + str_supplier_currency.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;").ToUpper() + "</CurrencyCode>";
                    VismaXML += "        <OrgNo>" + str_supplier_organisation.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</OrgNo>";
                    VismaXML += "        <BGiro>" + str_supplier_bgiro.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</BGiro>";
                    VismaXML += "        <PGiro>" + str_supplier_pgiro.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</PGiro>";
                    VismaXML += "        <GLN>" + str_supplier_gln.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</GLN>";
                    VismaXML += "        <DefAccNum>" + str_supplier_DefAccNum.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</DefAccNum>";
                    VismaXML += "    </Supplier>";

                    counter++;
                }
                // Updated on every pass, including the last one, so each comparison is always
                // against the read just before it.
                old_str_supplier_number = str_supplier_number;
            } while (!complete);

            // The root is closed only after the loop. With no records written, the body is just
            // the opening and closing root tags.
            VismaXML += "</ArrayOfSupplier>";

            // The record handle is freed before the HTTP call, and a failure here is only logged.
            // The connection opened by openVisma stays open until AdkClose in the finally block
            // below.
            err = Api.AdkDeleteStruct(iSuppliers);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() Loop AdkDeleteStruct error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            try {
                // This assignment replaces the whole process-wide protocol setting with TLS 1.2
                // alone. It affects every later request in the process made through
                // ServicePointManager, not only this upload.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; //TLS 1.2

                // This is also a process-wide setting. With it on, a POST first sends an Expect:
                // 100-continue header and waits briefly for the server's go-ahead before sending
                // the body.
                System.Net.ServicePointManager.Expect100Continue = true;

                // ContentLength must equal the number of bytes, not characters. UTF-8 uses two
                // bytes for a letter such as å, so a name containing one å adds one byte beyond
                // its character count.
                byte[] byteArray = Encoding.UTF8.GetBytes(VismaXML);
                // The target is apiUrl followed by the resource path and the GUID. The GUID is
                // concatenated as given, with no URL encoding.
                WebRequest requestSuppliers = WebRequest.Create(apiUrl + "client/addSuppliers/" + GUID);
                // The credential is built from the class-level un and pw values and is attached to
                // this request only.
                requestSuppliers.Credentials = new NetworkCredential(un, pw);
                requestSuppliers.Method = "POST";
                requestSuppliers.ContentLength = byteArray.Length;
                requestSuppliers.ContentType = "application/x-www-form-urlencoded";
                // get a reference to the request stream
                Stream dataStreamSuppliers = requestSuppliers.GetRequestStream();
                // send the data
                dataStreamSuppliers.Write(byteArray, 0, byteArray.Length);
                // close the stream
                dataStreamSuppliers.Close();
                // get the response
                WebResponse responseSuppliers = requestSuppliers.GetResponse();
                // close the response
                responseSuppliers.Close();
                // The response body is never read; reaching this point without an exception is
                // what counts as success. Any exception thrown by GetRequestStream, Write or
                // GetResponse passes through the finally block to the caller.
                responseSuppliers.Dispose();
            } finally {
                // AdkClose runs whether the upload succeeded or threw. Its own exception is caught
                // and logged, so it cannot replace an exception already leaving the try block.
                try {
                    Api.AdkClose();
                } catch (Exception closeE) {
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() AdkClose error (001): " + closeE, System.Diagnostics.EventLogEntryType.Error, 0);
                }
            }

            try {
                // logSync is reached only after a successful upload. Its failure is logged and
                // swallowed, so the count is still returned.
                logSync(GUID, "Visma", "Suppliers", BridgeVersion);
            } catch (Exception logE) {
                System.Diagnostics.EventLog.WriteEntry(sSource, "getSuppliers() logSync error: " + logE, System.Diagnostics.EventLogEntryType.Error, 0);
            }


            // The count is the number of suppliers placed in the body. It is returned only when
            // the upload finished without an exception.
            return counter;
        }

        /// <summary>
        /// Exports the customer register the same way as getSuppliers, but with only a number and a
        /// name per record, posted to the addCustomers path. Returns the number of Customer
        /// elements sent. A failed open is logged and rethrown, and an upload failure propagates
        /// after AdkClose.
        /// </summary>
        public static int getCustomers(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string BridgeVersion) {
            int counter = 0;
            string response;
            try {
                response = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                // Any text other than SUCCESS from openVisma becomes the exception message that is
                // logged and rethrown below.
                if (response != "SUCCESS") throw new Exception(response);
            } catch (Exception e) {
                System.Diagnostics.EventLog.WriteEntry(sSource, "getCustomers() openVisma failed. " +  e, System.Diagnostics.EventLogEntryType.Error, 0);
                throw;
            }

            Api.ADKERROR err;
            // Handle for customer records, used by AdkFirst, both field reads, AdkNext and finally
            // AdkDeleteStruct.
            int iCustomers = Api.AdkCreateData((int)ADK_SYSDEF.ADK_CUSTOMER);
            err = Api.AdkFirst(iCustomers);
            // The result is kept before err is reused by the reads. It decides only whether the
            // first customer is written, not whether the loop below runs.
            bool hasFirstCustomer = err.lRc == (int)STDDEF.ADKE_OK;

            // Hämta customer.NUMBER
            string str_customer_number = (new string(' ', 16));
            // The number read also feeds the loop's end test, so the read in the loop must stay
            // ahead of the comparison.
            err = Api.AdkGetStr(iCustomers, (int)ADK_FIELDDEF.ADK_CUSTOMER_NUMBER, ref str_customer_number, 16);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getCustomers() ADK_CUSTOMER_NUMBER error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta customer.NAME
            string str_customer_name = (new string(' ', 50));
            err = Api.AdkGetStr(iCustomers, (int)ADK_FIELDDEF.ADK_CUSTOMER_NAME, ref str_customer_name, 50);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getCustomers() ADK_CUSTOMER_NAME error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            string VismaXML = "";
            VismaXML += "<ArrayOfCustomer xmlns='https://api.ledgerhub.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";

            // The do-while below runs at least once even when this is false, because its test
            // comes after the body.
            if (hasFirstCustomer) {
                VismaXML += "    <Customer>";
                VismaXML += "        <Number>" + str_customer_number.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Number>";
                VismaXML += "        <Name>" + str_customer_name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                VismaXML += "    </Customer>";
                counter++;
            }

            // The previous number starts as the first customer's number; the loop stops when a new
            // read matches it.
            string old_str_customer_number = str_customer_number;
            bool complete = false;
            do {
                // As with suppliers, AdkNext's return code is overwritten by the next read, so
                // only the repeated number ends the loop.
                err = Api.AdkNext(iCustomers);

                // Hämta customer.NUMBER
                str_customer_number = (new string(' ', 16));
                // The buffer is reallocated with 16 spaces before each read, the same limit used
                // for the first record.
                err = Api.AdkGetStr(iCustomers, (int)ADK_FIELDDEF.ADK_CUSTOMER_NUMBER, ref str_customer_number, 16);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getCustomers() Loop ADK_CUSTOMER_NUMBER error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta customer.NAME
                str_customer_name = (new string(' ', 50));
                err = Api.AdkGetStr(iCustomers, (int)ADK_FIELDDEF.ADK_CUSTOMER_NAME, ref str_customer_name, 50);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getCustomers() Loop ADK_CUSTOMER_NAME error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // For customers 10, 11 and 12, with a fourth read returning 12 again: the first
                // block writes 10, the loop writes 11 and 12, and the fourth pass ends it, giving
                // a counter of 3.
                if (str_customer_number == old_str_customer_number) {
                    complete = true;
                } else {
                    VismaXML += "    <Customer>";
                    VismaXML += "        <Number>" + str_customer_number.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Number>";
                    VismaXML += "        <Name>" + str_customer_name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                    VismaXML += "    </Customer>";

                    counter++;
                }
                // Carried into the next pass so that the comparison is always with the read just
                // before.
                old_str_customer_number = str_customer_number;
            } while (!complete);

            // Closing the root after the loop keeps the document well-formed even with no Customer
            // elements.
            VismaXML += "</ArrayOfCustomer>";

            // Freed before the upload, so a failing HTTP call does not leave this handle
            // allocated. A failure to free it is only logged.
            err = Api.AdkDeleteStruct(iCustomers);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getCustomers() Loop AdkDeleteStruct error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            try {
                // Replaces the process-wide protocol setting with TLS 1.2, as the other uploads in
                // this file do.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; //TLS 1.2

                System.Net.ServicePointManager.Expect100Continue = true;

                // ContentLength below is taken from this byte array, so it counts UTF-8 bytes
                // rather than characters.
                byte[] byteArray = Encoding.UTF8.GetBytes(VismaXML);
                // Same URL shape as the supplier upload, with the addCustomers path and the GUID
                // appended unencoded.
                WebRequest requestCustomers = WebRequest.Create(apiUrl + "client/addCustomers/" + GUID);
                requestCustomers.Credentials = new NetworkCredential(un, pw);
                requestCustomers.Method = "POST";
                requestCustomers.ContentLength = byteArray.Length;
                requestCustomers.ContentType = "application/x-www-form-urlencoded";
                // get a reference to the request stream
                Stream dataStreamCustomers = requestCustomers.GetRequestStream();
                // send the data
                dataStreamCustomers.Write(byteArray, 0, byteArray.Length);
                // close the stream
                dataStreamCustomers.Close();
                // get the response
                WebResponse responseCustomers = requestCustomers.GetResponse();
                // close the response
                responseCustomers.Close();
                // Success is simply getting a response without an exception; the response content
                // is not examined.
                responseCustomers.Dispose();
            } finally {
                try {
                    // Runs after the upload whether it succeeded or not. Code (002) in the log
                    // text tells this method's close failure apart from the other three, which use
                    // 001, 003 and 004.
                    Api.AdkClose();
                } catch (Exception closeE) {
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getCustomers() AdkClose error (002): " + closeE, System.Diagnostics.EventLogEntryType.Error, 0);
                }
            }

            try {
                // The resource name Customers passed to logSync distinguishes this sync from the
                // other three exports.
                logSync(GUID, "Visma", "Customers", BridgeVersion);
            } catch (Exception logE) {
                System.Diagnostics.EventLog.WriteEntry(sSource, "getCustomers() logSync error: " + logE, System.Diagnostics.EventLogEntryType.Error, 0);
            }


            // The count of Customer elements placed in the body, returned only after an upload
            // that threw no exception.
            return counter;
        }

        /// <summary>
        /// Exports the article register with number and name per record to the addArticles path,
        /// using the same open, walk, post and close sequence as the other methods. Returns the
        /// number of Article elements sent.
        /// </summary>
        public static int getArticles(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string BridgeVersion) {
            int counter = 0;
            string response;
            try {
                response = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                // A result other than SUCCESS from openVisma is turned into an exception, logged
                // under getArticles and rethrown.
                if (response != "SUCCESS") throw new Exception(response);
            } catch (Exception e) {
                System.Diagnostics.EventLog.WriteEntry(sSource, "getArticles() openVisma failed. " +  e, System.Diagnostics.EventLogEntryType.Error, 0);
                throw;
            }

            Api.ADKERROR err;
            // Handle for article records. It is freed by AdkDeleteStruct after the walk and before
            // the upload.
            int iArticles = Api.AdkCreateData((int)ADK_SYSDEF.ADK_ARTICLE);
            err = Api.AdkFirst(iArticles);
            // The result is kept because the reads below overwrite err. It gates only the first
            // Article element.
            bool hasFirstArticle = err.lRc == (int)STDDEF.ADKE_OK;

            // Hämta article.NUMBER
            string str_article_number = (new string(' ', 16));
            // Article numbers use a 16-character limit, and the value read here is also the
            // starting point of the loop's repeat test.
            err = Api.AdkGetStr(iArticles, (int)ADK_FIELDDEF.ADK_ARTICLE_NUMBER, ref str_article_number, 16);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getArticles() ADK_ARTICLE_NUMBER error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta article.NAME
            string str_article_name = (new string(' ', 50));
            err = Api.AdkGetStr(iArticles, (int)ADK_FIELDDEF.ADK_ARTICLE_NAME, ref str_article_name, 50);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getArticles() ADK_ARTICLE_NAME error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            string VismaXML = "";
            VismaXML += "<ArrayOfArticle xmlns='https://api.ledgerhub.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";

            // The first article is written outside the loop because the loop always advances with
            // AdkNext before reading.
            if (hasFirstArticle) {
                VismaXML += "    <Article>";
                VismaXML += "        <Number>" + str_article_number.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Number>";
                VismaXML += "        <Name>" + str_article_name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                VismaXML += "    </Article>";
                counter++;
            }

            // The walk ends when a read returns the same article number as the pass before; no
            // other exit exists.
            string old_str_article_number = str_article_number;
            bool complete = false;
            do {
                // The code returned here is overwritten by the next read before it is checked.
                err = Api.AdkNext(iArticles);

                // Hämta article.NUMBER
                str_article_number = (new string(' ', 16));
                err = Api.AdkGetStr(iArticles, (int)ADK_FIELDDEF.ADK_ARTICLE_NUMBER, ref str_article_number, 16);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getArticles() Loop ADK_ARTICLE_NUMBER error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta article.NAME
                str_article_name = (new string(' ', 50));
                err = Api.AdkGetStr(iArticles, (int)ADK_FIELDDEF.ADK_ARTICLE_NAME, ref str_article_name, 50);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getArticles() Loop ADK_ARTICLE_NAME error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // A repeated number ends the loop without writing that record. For example, reads
                // of A1, A2 and then A2 again give two Article elements and a counter of 2.
                if (str_article_number == old_str_article_number) {
                    complete = true;
                } else {
                    VismaXML += "    <Article>";
                    VismaXML += "        <Number>" + str_article_number.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Number>";
                    VismaXML += "        <Name>" + str_article_name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                    VismaXML += "    </Article>";

                    counter++;
                }
                // Kept for the next pass's comparison.
                old_str_article_number = str_article_number;
            } while (!complete);

            VismaXML += "</ArrayOfArticle>";

            // A failure to free the article handle is logged, and the upload still proceeds.
            err = Api.AdkDeleteStruct(iArticles);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getArticles() Loop AdkDeleteStruct error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            try {
                // This process-wide TLS 1.2 setting stays in effect after this method returns.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; //TLS 1.2

                System.Net.ServicePointManager.Expect100Continue = true;

                byte[] byteArray = Encoding.UTF8.GetBytes(VismaXML);
                // The addArticles path plus the GUID, appended as given.
                WebRequest requestArticles = WebRequest.Create(apiUrl + "client/addArticles/" + GUID);
                requestArticles.Credentials = new NetworkCredential(un, pw);
                requestArticles.Method = "POST";
                requestArticles.ContentLength = byteArray.Length;
                requestArticles.ContentType = "application/x-www-form-urlencoded";
                // get a reference to the request stream
                Stream dataStreamArticles = requestArticles.GetRequestStream();
                // send the data
                dataStreamArticles.Write(byteArray, 0, byteArray.Length);
                // close the stream
                dataStreamArticles.Close();
                // get the response
                WebResponse responseArticles = requestArticles.GetResponse();
                // close the response
                responseArticles.Close();
                responseArticles.Dispose();
            } finally {
                try {
                    // Closes the Api after the upload attempt. Close errors are logged with code
                    // (003) and do not mask an upload exception.
                    Api.AdkClose();
                } catch (Exception closeE) {
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getArticles() AdkClose error (003): " + closeE, System.Diagnostics.EventLogEntryType.Error, 0);
                }
            }

            try {
                // Logged under the resource name Articles. A logging failure does not change the
                // returned count.
                logSync(GUID, "Visma", "Articles", BridgeVersion);
            } catch (Exception logE) {
                System.Diagnostics.EventLog.WriteEntry(sSource, "getArticles() logSync error: " + logE, System.Diagnostics.EventLogEntryType.Error, 0);
            }


            return counter;
        }

        /// <summary>
        /// Exports the chart of accounts, number and account text per account, to the
        /// addChartOfAccounts path, following the same sequence as the other exports. Returns the
        /// number of Account elements sent.
        /// </summary>
        public static int getChartOfAccounts(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string BridgeVersion) {
            int counter = 0;
            string response;
            try {
                response = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                // A result other than SUCCESS from openVisma is logged under getChartOfAccounts
                // and rethrown before any handle exists.
                if (response != "SUCCESS") throw new Exception(response);
            } catch (Exception e) {
                System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() openVisma failed. " +  e, System.Diagnostics.EventLogEntryType.Error, 0);
                throw;
            }

            Api.ADKERROR err;
            // Handle for account records, used by AdkFirst, the reads, AdkNext and
            // AdkDeleteStruct.
            int iAccounts = Api.AdkCreateData((int)ADK_SYSDEF.ADK_ACCOUNT);
            err = Api.AdkFirst(iAccounts);
            bool hasFirstAccount = err.lRc == (int)STDDEF.ADKE_OK;

            // Hämta account.NUMBER
            string str_account_number = (new string(' ', 6));
            // Account numbers use a 6-character limit, shorter than the 16 used for the other
            // registers. The value read here starts the loop's repeat test.
            err = Api.AdkGetStr(iAccounts, (int)ADK_FIELDDEF.ADK_ACCOUNT_NUMBER, ref str_account_number, 6);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() ADK_ACCOUNT_NUMBER error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Hämta account.NAME
            string str_account_name = (new string(' ', 50));
            // The account's name comes from the ADK_ACCOUNT_TEXT field and is sent in a Name
            // element, the same element name the other exports use.
            err = Api.AdkGetStr(iAccounts, (int)ADK_FIELDDEF.ADK_ACCOUNT_TEXT, ref str_account_name, 50);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() ADK_ACCOUNT_TEXT error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            string VismaXML = "";
            VismaXML += "<ArrayOfAccount xmlns='https://api.ledgerhub.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";

            // Written only when AdkFirst succeeded. The loop below still runs once either way.
            if (hasFirstAccount) {
                VismaXML += "    <Account>";
                VismaXML += "        <Number>" + str_account_number.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Number>";
                VismaXML += "        <Name>" + str_account_name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                VismaXML += "    </Account>";
                counter++;
            }

            string old_str_account_number = str_account_number;
            bool complete = false;
            do {
                // As in the other walks, this return code is replaced by the next read, so only a
                // repeated account number ends the loop.
                err = Api.AdkNext(iAccounts);

                // Hämta account.NUMBER
                str_account_number = (new string(' ', 6));
                err = Api.AdkGetStr(iAccounts, (int)ADK_FIELDDEF.ADK_ACCOUNT_NUMBER, ref str_account_number, 6);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() Loop ADK_ACCOUNT_NUMBER error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // Hämta account.NAME
                str_account_name = (new string(' ', 50));
                err = Api.AdkGetStr(iAccounts, (int)ADK_FIELDDEF.ADK_ACCOUNT_TEXT, ref str_account_name, 50);
                if (err.lRc != (int)STDDEF.ADKE_OK) {
                    string sBuffer = new string(' ', 200);
                    int iReserved = 0;
                    Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() Loop ADK_ACCOUNT_TEXT error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // For accounts 1910, 1920 and then 1920 read again, the first block writes 1910,
                // the loop writes 1920, and the repeat ends it, giving a counter of 2.
                if (str_account_number == old_str_account_number) {
                    complete = true;
                } else {
                    VismaXML += "    <Account>";
                    VismaXML += "        <Number>" + str_account_number.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Number>";
                    VismaXML += "        <Name>" + str_account_name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                    VismaXML += "    </Account>";

                    counter++;
                }
                old_str_account_number = str_account_number;
            } while (!complete);

            VismaXML += "</ArrayOfAccount>";

            // The account handle is freed before the upload, and a failure here is only logged.
            err = Api.AdkDeleteStruct(iAccounts);
            if (err.lRc != (int)STDDEF.ADKE_OK) {
                string sBuffer = new string(' ', 200);
                int iReserved = 0;
                Api.AdkGetErrorText(ref err, iReserved, ref sBuffer, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() Loop AdkDeleteStruct error: " + sBuffer, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            try {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; //TLS 1.2

                System.Net.ServicePointManager.Expect100Continue = true;

                byte[] byteArray = Encoding.UTF8.GetBytes(VismaXML);
                // The addChartOfAccounts path plus the GUID, appended as given.
                WebRequest requestAccounts = WebRequest.Create(apiUrl + "client/addChartOfAccounts/" + GUID);
                requestAccounts.Credentials = new NetworkCredential(un, pw);
                requestAccounts.Method = "POST";
                requestAccounts.ContentLength = byteArray.Length;
                requestAccounts.ContentType = "application/x-www-form-urlencoded";
                // get a reference to the request stream
                Stream dataStreamAccounts = requestAccounts.GetRequestStream();
                // send the data
                dataStreamAccounts.Write(byteArray, 0, byteArray.Length);
                // close the stream
                dataStreamAccounts.Close();
                // get the response
                WebResponse responseAccounts = requestAccounts.GetResponse();
                // close the response
                responseAccounts.Close();
                responseAccounts.Dispose();
            } finally {
                try {
                    // Closes the Api after the upload attempt. A close failure is logged with code
                    // (004) and swallowed.
                    Api.AdkClose();
                } catch (Exception closeE) {
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() AdkClose error (004): " + closeE, System.Diagnostics.EventLogEntryType.Error, 0);
                }
            }

            try {
                // Logged under the resource name ChartOfAccounts, after a successful upload only.
                logSync(GUID, "Visma", "ChartOfAccounts", BridgeVersion);
            } catch (Exception logE) {
                System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() logSync error: " + logE, System.Diagnostics.EventLogEntryType.Error, 0);
            }


            // The number of Account elements in the body, returned only when the upload threw no
            // exception.
            return counter;
        }
    }
}
