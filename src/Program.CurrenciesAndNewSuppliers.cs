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

        public static int syncCurrencies(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string BridgeVersion)
        {
            int nLine = 0;

            try
            {
                string errorMessage = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                if (errorMessage != "SUCCESS") throw new Exception(errorMessage);
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(sSource, "syncCurrencies() open visma failed with exeption" + e, EventLogEntryType.Error);
                throw;
            }

            //built the xml for currencies
            int structIdLabel = Adk.AdkCreateData(17);
            Adk.ADKERROR e0;
            string xmlLabel = "";
            string lastRow = new string(' ', 4);

            try
            {
                //fields for labels
                string code = new string(' ', 4);
                string name = new string(' ', 20);
                double currencyUnit = 0.0;
                int registrationDate = 0;
                string dateOfRegisration = new string(' ', 20);
                double sell = 0.0;
                double buy = 0.0;
                int timeStamp = 0;
                string timeStampReadable = new string(' ', 20);

                //get all labels
                e0 = Adk.AdkFirst(structIdLabel);
                bool hasFirstCurrency = e0.lRc == 0;
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() AdkFirst error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkGetStr(structIdLabel, 0, ref code, 4);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_CODE error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkGetStr(structIdLabel, 1, ref name, 20);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_COUNTRY error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkGetDouble(structIdLabel, 2, ref currencyUnit);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_UNIT error: " + errorText01, EventLogEntryType.Error);
                }


                e0 = Adk.AdkGetDate(structIdLabel, 3, ref registrationDate);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_DATE_OF_REGISTRATION error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkLongToDate(registrationDate, ref dateOfRegisration, 20);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() dateOfRegistration error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkGetDouble(structIdLabel, 4, ref sell);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_SELL error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkGetDouble(structIdLabel, 5, ref buy);
                if (e0.lRc != 0)
                {
                    string errorText01 = new string(' ', 200);
                    int iLang = 0;
                    Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                    EventLog.WriteEntry(sSource, "syncCurrencies() ADK_CODE_OF_CURRENCY_BUY error: " + errorText01, EventLogEntryType.Error);
                }

                e0 = Adk.AdkGetDate(structIdLabel, 6, ref timeStamp);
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

                xmlLabel = xmlLabel + "<ArrayOfCurrency xmlns='https://api.erpcloud.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";
                if (hasFirstCurrency)
                {
                    xmlLabel = xmlLabel + "    <Currency>";
                    xmlLabel = xmlLabel + "        <CurrencyCode>" + code.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyCode>";
                    xmlLabel = xmlLabel + "        <CurrencyCountryName>" + name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyCountryName>";
                    xmlLabel = xmlLabel + "        <CurrencyUnit>" + currencyUnit.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyUnit>";
                    xmlLabel = xmlLabel + "        <DateOfRegistration>" + dateOfRegisration.ToString().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</DateOfRegistration>";
                    xmlLabel = xmlLabel + "        <CurrencySell>" + sell.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencySell>";
                    xmlLabel = xmlLabel + "        <CurrencyBuy>" + buy.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyBuy>";
                    xmlLabel = xmlLabel + "        <TimeStamp>" + timeStampReadable.ToString().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</TimeStamp>";
                    xmlLabel = xmlLabel + "    </Currency>";

                    nLine = nLine + 1;
                }
                lastRow = code;
            }
            catch (Exception e1)
            {
                EventLog.WriteEntry(sSource, "syncCurrencies() ex1 " + e1, EventLogEntryType.Error);
            }


            bool done = false;
            do
            {
                try
                {
                    //fields for labels
                    string code = new string(' ', 4);
                    string name = new string(' ', 20);
                    double currencyUnit = 0.0;
                    int registrationDate = 0;
                    string dateOfRegisration = new string(' ', 20);
                    double sell = 0.0;
                    double buy = 0.0;
                    int timeStamp = 0;
                    string timeStampReadable = new string(' ', 20);

                    e0 = Adk.AdkNext(structIdLabel);

                    //get all labels
                    e0 = Adk.AdkGetStr(structIdLabel, 0, ref code, 4);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_CODE error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkGetStr(structIdLabel, 1, ref name, 20);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_COUNTRY error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkGetDouble(structIdLabel, 2, ref currencyUnit);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_UNIT error:" + errorText01, EventLogEntryType.Error);
                    }


                    e0 = Adk.AdkGetDate(structIdLabel, 3, ref registrationDate);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_DATE_OF_REGISTRATION error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkLongToDate(registrationDate, ref dateOfRegisration, 20);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop dateOfRegistration error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkGetDouble(structIdLabel, 4, ref sell);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_SELL error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkGetDouble(structIdLabel, 5, ref buy);
                    if (e0.lRc != 0)
                    {
                        string errorText01 = new string(' ', 200);
                        int iLang = 0;
                        Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                        EventLog.WriteEntry(sSource, "syncCurrencies() Loop ADK_CODE_OF_CURRENCY_BUY error:" + errorText01, EventLogEntryType.Error);
                    }

                    e0 = Adk.AdkGetDate(structIdLabel, 6, ref timeStamp);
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

                        if (lastRow == code)
                        {
                            done = true;
                        }
                        else
                        {
                            xmlLabel = xmlLabel + "    <Currency>";
                            xmlLabel = xmlLabel + "        <CurrencyCode>" + code.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyCode>";
                            xmlLabel = xmlLabel + "        <CurrencyCountryName>" + name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyCountryName>";
                            xmlLabel = xmlLabel + "        <CurrencyUnit>" + currencyUnit.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyUnit>";
                            xmlLabel = xmlLabel + "        <DateOfRegistration>" + dateOfRegisration.ToString().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</DateOfRegistration>";
                            xmlLabel = xmlLabel + "        <CurrencySell>" + sell.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencySell>";
                            xmlLabel = xmlLabel + "        <CurrencyBuy>" + buy.ToString(CultureInfo.InvariantCulture).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</CurrencyBuy>";
                            xmlLabel = xmlLabel + "        <TimeStamp>" + timeStampReadable.ToString().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</TimeStamp>";
                            xmlLabel = xmlLabel + "    </Currency>";

                            nLine = nLine + 1;
                        }
                        lastRow = code;

                }
                catch (Exception e2)
                {
                    EventLog.WriteEntry(sSource, "syncCurrencies() Loop exception " + e2, EventLogEntryType.Error);
                    done = true;
                }

            } while (!done);

            xmlLabel = xmlLabel + "</ArrayOfCurrency>";


            e0 = Adk.AdkDeleteStruct(structIdLabel);
            if (e0.lRc != 0)
            {
                string errorText01 = new string(' ', 200);
                int iLang = 0;
                Adk.AdkGetErrorText(ref e0, iLang, ref errorText01, 200);
                EventLog.WriteEntry(sSource, errorText01, EventLogEntryType.Error);
            }


            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;
                byte[] data = Encoding.UTF8.GetBytes(xmlLabel);

                WebRequest request = (HttpWebRequest)WebRequest.Create(apiUrl + "client/addListOfCurrency/" + GUID);
                request.Credentials = new NetworkCredential(un, pw);
                request.Method = "POST";
                request.ContentLength = data.Length;
                request.ContentType = "application/x-www-form-urlencoded";
                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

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
                Adk.AdkClose();
            }
            catch (Exception e007)
            {
                EventLog.WriteEntry(sSource, "syncCurrencies() AdkClose exception (007): " + e007, EventLogEntryType.Error);
            }

            logSync(GUID, "Visma", "ListOfCurrency", BridgeVersion);
            return nLine;
        }






        public static void checkForNewSuppliers(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string BridgeVersion)
        {

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = true;



            WebRequest request = (HttpWebRequest)WebRequest.Create(apiUrl + "client/getSuppliersForExportToERPSystem/" + GUID);
            request.Credentials = new NetworkCredential(un, pw);
            request.Method = "GET";
            WebResponse response = request.GetResponse();

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            Stream datastreamGetSuppliers1 = response.GetResponseStream();
            doc.Load(datastreamGetSuppliers1);

            XmlElement xRoot = doc.DocumentElement;

            int n = 0;
            int m = 0;

            string excportXML = "<ArrayOfSupplierForExportToERPSystem xmlns='https://api.erpcloud.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";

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
                    List<Supplier> Supplier = new List<Supplier>();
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

                    if (Status == "READY")
                    {
                        try
                        {
                            string createResponse = createSupplier(GUID, PathToVismaCommonFiles, PathToVismaCompany, ID, Number, Name, Address, Address2, ZipCode, City, CountryCode, Country, OrgNo, CurrencyCode, BGiro, PGiro);

                            string[] responseWithNumber = createResponse.Split('|');

                            if (responseWithNumber[0].ToString() == "EXPORTED")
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
                                excportXML += "        <ErrorMessage>" + System.Security.SecurityElement.Escape(createResponse) + "</ErrorMessage>";
                                excportXML += "    </SupplierForExportToERPSystem>";
                            }

                        }
                        catch (Exception ex)
                        {
                            excportXML += "    <SupplierForExportToERPSystem>";
                            excportXML += "        <ID>" + ID + "</ID>";
                            excportXML += "        <Status>ERROR</Status>";
                            excportXML += "        <ErrorMessage>" + System.Security.SecurityElement.Escape(ex.ToString()) + "</ErrorMessage>";
                            excportXML += "    </SupplierForExportToERPSystem>";
                        }
                                m++;
                    }

                    n++;
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry(sSource, "CheckForNewSuppliers failed to parse xml with exception:" + ex, System.Diagnostics.EventLogEntryType.Error);
                    masterClientLogMessage += "checkForNewSuppliers Failed to parse xml, exemption: " + ex;
                }

            }

            response.Close();
            response.Dispose();



            excportXML += "</ArrayOfSupplierForExportToERPSystem>";

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = true;

            byte[] data = Encoding.UTF8.GetBytes(excportXML);

            WebRequest requestOrg1 = (HttpWebRequest)WebRequest.Create(apiUrl + "client/updateSupplierForExportToERPStatus/" + GUID);
            requestOrg1.Credentials = new NetworkCredential(un, pw);
            requestOrg1.Method = "POST";
            requestOrg1.ContentLength = data.Length;
            requestOrg1.ContentType = "application/x-www-form-urlencoded";
            Stream datastreamOrg1 = requestOrg1.GetRequestStream();
            datastreamOrg1.Write(data, 0, data.Length);
            datastreamOrg1.Close();


            WebResponse responseOrg1 = requestOrg1.GetResponse();
            responseOrg1.Close();
            responseOrg1.Dispose();

            try
            {
                logSync(GUID, "Visma", "checkForNewSuppliers", BridgeVersion);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "checkForNewSuppliers/logSync() exeption:" + ex, System.Diagnostics.EventLogEntryType.Error);
                masterClientLogMessage += "checkForNewSuppliers/logSync() error: " + ex;
            }

            masterClientLogMessage += " checkForNewSuppliers synchronization complete.  " + n + " suppliers found. " + m + " suppliers ready for import to Visma found and processed.";
        }
    }
}
