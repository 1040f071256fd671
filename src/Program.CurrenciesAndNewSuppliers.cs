/*
 * Synchronizes data in two directions between the local Visma company, reached through the ADK
 * wrapper, and the cloud API. syncCurrencies opens the company and walks the currency register one
 * record at a time with AdkFirst and AdkNext. It builds an ArrayOfCurrency XML string by hand,
 * frees the ADK data structure, POSTs the XML, closes ADK and records the run with logSync.
 * checkForNewSuppliers goes the other way: it GETs the suppliers queued in the cloud, calls
 * createSupplier for each one whose Status is READY, and POSTs a list of EXPORTED or ERROR results
 * back. Both methods use the static apiUrl, un, pw and sSource, and the second also appends a
 * summary to masterClientLogMessage.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Collections.Generic;
using Adk = AdkNetWrapper.Api;
using System.Text;
using System.Diagnostics;
using System.Globalization;


namespace VismaIntegration
{
    
    public partial class Program
    {

        /// <summary>
        /// Returns the number of Currency elements written into the XML. That is a count of records
        /// read, not of records the server accepted, and it is returned even when the POST fails.
        /// Only a failure to open the company escapes as an exception. Errors while reading,
        /// posting or closing are written to the event log and the method carries on. On that
        /// normal path the method opens the company itself and calls AdkClose before returning.
        /// </summary>
        public static int syncCurrencies(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string BridgeVersion)
        {
            int nCurrencies = 0;

            try
            {
                // openVisma signals success only by returning the exact string SUCCESS. Any other
                // text is the error message, and turning it into an exception keeps every ADK call
                // below from running against a company that is not open.
                string errorMessage = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                if (errorMessage != "SUCCESS") throw new Exception(errorMessage);
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(sSource, "syncCurrencies() open visma failed with exeption" + e, EventLogEntryType.Error);
                // The bare throw keeps the original stack trace and passes the failure to the
                // caller, where Main's catch records CUR Sync as failed.
                throw;
            }

            //built the xml for currencies
            int currencyStruct = Adk.AdkCreateData(17);
            // One error record is reused for every ADK call, and each call overwrites it, so lRc
            // must be checked straight after the call that produced it.
            Adk.ADKERROR e0;
            string xmlCurrencies = "";
            // lastCode carries the previous record's code into the loop. It starts as four blanks,
            // the same width as the code buffer.
            string lastCode = new string(' ', 4);

            try
            {
                //fields of a currency
                string code = new string(' ', 4);
                // Each buffer is pre-filled with spaces to the same length that is passed as the
                // maximum to AdkGetStr or AdkLongToDate below: 4 for the code, 20 for the name and
                // the two date texts.
                string name = new string(' ', 20);
                double currencyUnit = 0.0;
                int registrationDate = 0;
                string dateOfRegistration = new string(' ', 20);
                double sell = 0.0;
                double buy = 0.0;
                int timeStamp = 0;
                string timeStampReadable = new string(' ', 20);

                //get the currency
                e0 = Adk.AdkFirst(currencyStruct);
                // hasFirstCurrency is captured before e0 is reused, and it alone decides whether
                // the first record goes into the XML. When AdkFirst fails, the field reads below
                // still run and only log their errors, and no first Currency element is written.
                bool hasFirstCurrency = e0.lRc == 0;
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() AdkFirst error: " + errorText01, EventLogEntryType.Error);
                }

                // Field numbers 0 to 6 are read in the order code, country name, unit,
                // registration date, sell, buy and timestamp, as the logged field names show. The
                // loop below uses the same numbering.
                e0 = Adk.AdkGetStr(currencyStruct, 0, ref code, 4);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_CODE error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkGetStr(currencyStruct, 1, ref name, 20);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_COUNTRY error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkGetDouble(currencyStruct, 2, ref currencyUnit);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_UNIT error: " + errorText01, EventLogEntryType.Error);
                }


                // AdkGetDate returns the date as an int. AdkLongToDate then turns it into text in
                // a 20-character buffer, and only that text form is sent.
                e0 = Adk.AdkGetDate(currencyStruct, 3, ref registrationDate);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_DATE_OF_REGISTRATION error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkLongToDate(registrationDate, ref dateOfRegistration, 20);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() dateOfRegistration error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkGetDouble(currencyStruct, 4, ref sell);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_SELL error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkGetDouble(currencyStruct, 5, ref buy);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_BUY error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkGetDate(currencyStruct, 6, ref timeStamp);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_TIMESTAMP error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkLongToDate(timeStamp, ref timeStampReadable, 20);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() timeStamp error: " + errorText01, EventLogEntryType.Error);
                }

                // The root element and its namespaces are written even when no currency was read,
                // so an empty register still posts a well-formed but empty ArrayOfCurrency.
                xmlCurrencies = xmlCurrencies + "<ArrayOfCurrency xmlns='https://api.erpcloud.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";
                if (hasFirstCurrency)
                {
                    xmlCurrencies = xmlCurrencies + "    <Currency>";
                    // Each value is XML-escaped with & replaced first, because replacing it later
                    // would escape again the entities added by the other replacements. Example:
                    // A<B&C becomes A<B&amp;C after the first step and A&lt;B&amp;C after the
                    // second.
                    xmlCurrencies = xmlCurrencies + "        <CurrencyCode>" + code.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyCode>";
                    xmlCurrencies = xmlCurrencies + "        <CurrencyCountryName>" + name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyCountryName>";
                    // Numbers are formatted with the invariant culture, so the decimal separator
                    // is always a point. A unit of 10.5 is written as 10.5 even on a machine whose
                    // culture would print 10,5, and the escaping that follows finds nothing to
                    // replace in such text.
                    xmlCurrencies = xmlCurrencies + "        <CurrencyUnit>" + currencyUnit.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyUnit>";
                    xmlCurrencies = xmlCurrencies + "        <DateOfRegistration>" + dateOfRegistration.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</DateOfRegistration>";
                    xmlCurrencies = xmlCurrencies + "        <CurrencySell>" + sell.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencySell>";
                    xmlCurrencies = xmlCurrencies + "        <CurrencyBuy>" + buy.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyBuy>";
                    xmlCurrencies = xmlCurrencies + "        <TimeStamp>" + timeStampReadable.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</TimeStamp>";
                    xmlCurrencies = xmlCurrencies + "    </Currency>";

                    nCurrencies = nCurrencies + 1;
                }
                // Storing the first code here is what lets the loop notice when the record stops
                // changing.
                lastCode = code;
            }
            catch (Exception e1)
            {
                EventLog.WriteEntry(sSource, "syncCurrencies() ex1 " + e1, EventLogEntryType.Error);
            }


            // The loop ends only when a read yields the same code as the previous record, or when
            // any exception is thrown inside the body. It has no iteration limit.
            bool done = false;
            do
            {
                try
                {
                    //fields of a currency
                    string code = new string(' ', 4);
                    string name = new string(' ', 20);
                    double currencyUnit = 0.0;
                    int registrationDate = 0;
                    string dateOfRegistration = new string(' ', 20);
                    double sell = 0.0;
                    double buy = 0.0;
                    int timeStamp = 0;
                    string timeStampReadable = new string(' ', 20);

                    // The result of AdkNext is overwritten by the next call without being checked.
                    // The end of the register is detected only by the repeated-code test further
                    // down.
                    e0 = Adk.AdkNext(currencyStruct);

                    //get the currency
                    e0 = Adk.AdkGetStr(currencyStruct, 0, ref code, 4);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_CODE error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkGetStr(currencyStruct, 1, ref name, 20);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_COUNTRY error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkGetDouble(currencyStruct, 2, ref currencyUnit);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_UNIT error:" + errorText01, EventLogEntryType.Error);
                    }


                    e0 = Adk.AdkGetDate(currencyStruct, 3, ref registrationDate);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_DATE_OF_REGISTRATION error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkLongToDate(registrationDate, ref dateOfRegistration, 20);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop dateOfRegistration error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkGetDouble(currencyStruct, 4, ref sell);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_SELL error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkGetDouble(currencyStruct, 5, ref buy);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_BUY error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkGetDate(currencyStruct, 6, ref timeStamp);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_TIMESTAMP error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkLongToDate(timeStamp, ref timeStampReadable, 20);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop timeStamp error:" + errorText01, EventLogEntryType.Error);
                    }

                        // Example: for currencies EUR, SEK and USD, the reads give EUR before the
                        // loop, then SEK and USD, which differ from lastCode and are added, then
                        // USD again, which matches and sets done without adding it twice. Two
                        // neighbouring records with the same code would also stop the loop at that
                        // point.
                        if (lastCode == code)
                        {
                            done = true;
                        }
                        else
                        {
                            xmlCurrencies = xmlCurrencies + "    <Currency>";
                            xmlCurrencies = xmlCurrencies + "        <CurrencyCode>" + code.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyCode>";
                            xmlCurrencies = xmlCurrencies + "        <CurrencyCountryName>" + name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyCountryName>";
                            xmlCurrencies = xmlCurrencies + "        <CurrencyUnit>" + currencyUnit.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyUnit>";
                            xmlCurrencies = xmlCurrencies + "        <DateOfRegistration>" + dateOfRegistration.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</DateOfRegistration>";
                            xmlCurrencies = xmlCurrencies + "        <CurrencySell>" + sell.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencySell>";
                            xmlCurrencies = xmlCurrencies + "        <CurrencyBuy>" + buy.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyBuy>";
                            xmlCurrencies = xmlCurrencies + "        <TimeStamp>" + timeStampReadable.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</TimeStamp>";
                            xmlCurrencies = xmlCurrencies + "    </Currency>";

                            nCurrencies = nCurrencies + 1;
                        }
                        // lastCode is updated on both branches; on the stopping branch the value
                        // does not change.
                        lastCode = code;

                }
                catch (Exception e2)
                {
                    EventLog.WriteEntry(sSource, "syncCurrencies() Loop exception " + e2, EventLogEntryType.Error);
                    // An exception ends the whole walk instead of skipping one record. The
                    // currencies gathered so far are still closed off below and posted.
                    done = true;
                }

            } while (!done);

            xmlCurrencies = xmlCurrencies + "</ArrayOfCurrency>";


            // The structure from AdkCreateData is freed before the web request, so it is released
            // whether or not the POST succeeds. A failure here is only logged.
            e0 = Adk.AdkDeleteStruct(currencyStruct);
            if (e0.lRc != 0)
            {
                string errorText01 = new string(' ', 200);
                int iLang = 0;
                Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                EventLog.WriteEntry(sSource, errorText01, EventLogEntryType.Error);
            }


            try
            {
                // These ServicePointManager settings apply to the whole process, and this program
                // sets them again before each request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;
                // ContentLength comes from the UTF-8 byte array, not the string length, so a name
                // containing a letter such as Å, which takes two bytes in UTF-8, is still measured
                // correctly.
                byte[] data = Encoding.UTF8.GetBytes(xmlCurrencies);

                WebRequest request = WebRequest.Create(apiUrl + "client/addListOfCurrency/" + GUID);
                request.Credentials = new NetworkCredential(un, pw);
                request.Method = "POST";
                request.ContentLength = data.Length;
                request.ContentType = "application/x-www-form-urlencoded";
                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                // GetResponse throws a WebException for an HTTP error status, which lands in the
                // catch below. The body of a successful reply is not read.
                WebResponse webResponse = request.GetResponse();
                webResponse.Close();
                webResponse.Dispose();
                  
            }
            catch (Exception e3)
            {
                EventLog.WriteEntry(sSource, "syncCurrencies() WebRequest addListOfCurrency exception: " + e3, EventLogEntryType.Error);
            }

            try
            {
                // AdkClose ends the session opened at the start, and it runs even when the POST
                // failed.
                Adk.AdkClose();
            }
            catch (Exception e4)
            {
                EventLog.WriteEntry(sSource, "syncCurrencies() AdkClose exception (007): " + e4, EventLogEntryType.Error);
            }

            // logSync runs after every run that got past opening, whatever happened to the upload.
            // It is not wrapped in a try, so a failure there reaches the caller after AdkClose has
            // already run.
            logSync(GUID, "Visma", "ListOfCurrency", BridgeVersion);
            return nCurrencies;
        }






        /// <summary>
        /// Creates in Visma the suppliers the cloud marks READY for this company, then reports
        /// every outcome back in a single POST. Failures in the GET, in loading its XML or in the
        /// status POST are not caught here and reach the caller. Failures for a single supplier
        /// become ERROR entries instead.
        /// </summary>
        public static void checkForNewSuppliers(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string BridgeVersion)
        {

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = true;



            WebRequest request = WebRequest.Create(apiUrl + "client/getSuppliersForExportToERPSystem/" + GUID);
            request.Credentials = new NetworkCredential(un, pw);
            request.Method = "GET";
            WebResponse response = request.GetResponse();

            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null, external DTDs or entities referenced in the reply are
            // not fetched while the document loads.
            doc.XmlResolver = null;
            Stream responseStream = response.GetResponseStream();
            doc.Load(responseStream);

            XmlElement xRoot = doc.DocumentElement;

            int suppliersFound = 0;
            int suppliersProcessed = 0;

            // The reply is built in the same hand-written style as the currency XML and with the
            // same namespace. Its root is closed only after all suppliers are handled.
            string excportXML = "<ArrayOfSupplierForExportToERPSystem xmlns='https://api.erpcloud.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";

            // Each child element of the root is one supplier. Its children are matched by element
            // name: unknown names are ignored, missing ones leave the field empty, and a repeated
            // name keeps its last value.
            foreach (XmlElement xnode in xRoot)
            {
                string ID = "";
                string Number = "";
                string IsActive = "";
                string Name = "";
                string Address = "";
                string Address2 = "";
                string ZipCode = "";
                string City = "";
                string Country = "";
                string CountryCode = "";
                string CurrencyCode = "";
                string OrgNo = "";
                string BGiro = "";
                string PGiro = "";
                string Status = "";
                string ErrorMessage = "";


                try
                {
                    foreach (XmlElement childnode in xnode.ChildNodes)
                    {
                        if (childnode.Name == "ID")
                        {
                            ID = childnode.InnerText;
                        }
                        if (childnode.Name == "Number")
                        {
                            Number = childnode.InnerText;
                        }
                        if (childnode.Name == "IsActive")
                        {
                            IsActive = childnode.InnerText;
                        }
                        if (childnode.Name == "Name")
                        {
                            Name = childnode.InnerText;
                        }
                        if (childnode.Name == "Address")
                        {
                            Address = childnode.InnerText;
                        }
                        if (childnode.Name == "Address2")
                        {
                            Address2 = childnode.InnerText;
                        }
                        if (childnode.Name == "ZipCode")
                        {
                            ZipCode = childnode.InnerText;
                        }
                        if (childnode.Name == "City")
                        {
                            City = childnode.InnerText;
                        }
                        if (childnode.Name == "Country")
                        {
                            Country = childnode.InnerText;
                        }
                        if (childnode.Name == "CountryCode")
                        {
                            CountryCode = childnode.InnerText;
                        }
                        if (childnode.Name == "CurrencyCode")
                        {
                            CurrencyCode = childnode.InnerText;
                        }
                        if (childnode.Name == "OrgNo")
                        {
                            OrgNo = childnode.InnerText;
                        }
                        if (childnode.Name == "BGiro")
                        {
                            BGiro = childnode.InnerText;
                        }
                        if (childnode.Name == "PGiro")
                        {
                            PGiro = childnode.InnerText;
                        }
                        if (childnode.Name == "Status")
                        {
                            Status = childnode.InnerText;
                        }
                        if (childnode.Name == "ErrorMessage")
                        {
                            ErrorMessage = childnode.InnerText;
                        }
                    }

                    // Only Status READY triggers creation. Other suppliers are counted in
                    // suppliersFound but get no entry in the reply.
                    if (Status == "READY")
                    {
                        try
                        {
                            // createSupplier receives the company paths and all the parsed fields.
                            // Its reply is a pipe-separated string whose first part decides the
                            // outcome.
                            string createResponse = createSupplier(GUID, PathToVismaCommonFiles, PathToVismaCompany, ID, Number, Name, Address, Address2, ZipCode, City, CountryCode, Country, OrgNo, CurrencyCode, BGiro, PGiro);

                            // Example: the reply EXPORTED|1042 splits into EXPORTED and 1042, and
                            // 1042 is sent back as the supplier's Number. A reply whose first part
                            // is not EXPORTED is sent whole as the error message. A bare EXPORTED
                            // with no pipe makes the index 1 lookup throw, which the catch below
                            // turns into an ERROR entry.
                            string[] responseWithNumber = createResponse.Split('|');

                            if (responseWithNumber[0] == "EXPORTED")
                            {
                                excportXML += "    <SupplierForExportToERPSystem>";
                                excportXML += "        <ID>" + ID + "</ID>";
                                excportXML += "        <Status>EXPORTED</Status>";
                                excportXML += "        <Number>" + responseWithNumber[1] + "</Number>";
                                excportXML += "        <ErrorMessage></ErrorMessage>";
                                excportXML += "    </SupplierForExportToERPSystem>";
                            }
                            else
                            {
                                excportXML += "    <SupplierForExportToERPSystem>";
                                excportXML += "        <ID>" + ID + "</ID>";
                                excportXML += "        <Status>ERROR</Status>";
                                // SecurityElement.Escape replaces the five XML special characters,
                                // so an error text containing < or & keeps the reply document
                                // well-formed.
                                excportXML += "        <ErrorMessage>" + System.Security.SecurityElement.Escape(createResponse) + "</ErrorMessage>";
                                excportXML += "    </SupplierForExportToERPSystem>";
                            }

                        }
                        catch (Exception ex)
                        {
                            // An exception from createSupplier, or from reading its reply, becomes
                            // an ERROR entry that carries the full exception text, and the loop
                            // moves on to the next supplier.
                            excportXML += "    <SupplierForExportToERPSystem>";
                            excportXML += "        <ID>" + ID + "</ID>";
                            excportXML += "        <Status>ERROR</Status>";
                            excportXML += "        <ErrorMessage>" + System.Security.SecurityElement.Escape(ex.ToString()) + "</ErrorMessage>";
                            excportXML += "    </SupplierForExportToERPSystem>";
                        }
                        // suppliersProcessed counts READY suppliers whether they ended as EXPORTED
                        // or ERROR.
                        suppliersProcessed++;
                    }

                    // suppliersFound counts only those elements whose handling finished without an
                    // exception reaching the catch below.
                    suppliersFound++;
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry(sSource, "CheckForNewSuppliers failed to parse xml with exception:" + ex, System.Diagnostics.EventLogEntryType.Error);
                    // masterClientLogMessage is the shared static run log that Main sends to the
                    // server at the end. A failure on one supplier is recorded there, and the loop
                    // continues with the next.
                    masterClientLogMessage += "checkForNewSuppliers Failed to parse xml, exemption: " + ex;
                }

            }

            // The response is closed only after the loop; doc.Load has already read the whole
            // stream by then.
            response.Close();
            response.Dispose();



            excportXML += "</ArrayOfSupplierForExportToERPSystem>";

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = true;

            // The status list is posted even when no supplier was READY, in which case it holds
            // only the empty root element.
            byte[] data = Encoding.UTF8.GetBytes(excportXML);

            WebRequest requestStatus = WebRequest.Create(apiUrl + "client/updateSupplierForExportToERPStatus/" + GUID);
            requestStatus.Credentials = new NetworkCredential(un, pw);
            requestStatus.Method = "POST";
            requestStatus.ContentLength = data.Length;
            requestStatus.ContentType = "application/x-www-form-urlencoded";
            Stream datastreamStatus = requestStatus.GetRequestStream();
            datastreamStatus.Write(data, 0, data.Length);
            datastreamStatus.Close();


            // As with the GET, an error status here throws out of the method, which skips logSync
            // and the summary line below.
            WebResponse responseStatus = requestStatus.GetResponse();
            responseStatus.Close();
            responseStatus.Dispose();

            try
            {
                // Unlike in syncCurrencies, a logSync failure here is caught and recorded, so the
                // summary line below is still appended.
                logSync(GUID, "Visma", "checkForNewSuppliers", BridgeVersion);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "checkForNewSuppliers/logSync() exeption:" + ex, System.Diagnostics.EventLogEntryType.Error);
                masterClientLogMessage += "checkForNewSuppliers/logSync() error: " + ex;
            }

            // Example: a reply with three suppliers, one of them READY, is summarized as 3
            // suppliers found and 1 processed.
            masterClientLogMessage += " checkForNewSuppliers synchronization complete.  " + suppliersFound + " suppliers found. " + suppliersProcessed + " suppliers ready for import to Visma found and processed.";
        }
    }
}
