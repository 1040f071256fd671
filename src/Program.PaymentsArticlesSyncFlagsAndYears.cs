/*
 * Connects a web service with an ADK accounting database. It fetches the supplier invoices the
 * service wants payment data for, finds each one in the ADK purchase ledger, and fills in its
 * balance and payment date. It also looks up and creates articles and supplier article numbers,
 * reads and writes the service's register-sync flags, and lists bookkeeping years so a date can be
 * mapped to a year ID. The HTTP calls share the static apiUrl, un and pw, and failures are written
 * to sSource's event log and to masterClientLogMessage. The ADK calls report failure through a
 * non-zero ADKERROR.lRc; most such errors are printed or logged and the method carries on. Only
 * getListOfBookKeepingYears opens and closes a company session itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Net;
using System.IO;

using System.Data;

using AdkNetWrapper;

namespace VismaIntegration
{
    public partial class Program
    {
        //-----------------------------------------
        //
        /// GET getSupplierInvoicesThatNeedsPaymentUpdate 
        //----------------------------------------
        public static List<Invoice> getSupplierInvoicesThatNeedsPaymentUpdate(string GUID)
        {
            // Both ServicePointManager settings are process-wide, so they affect every later
            // connection in the process, not just this request. They are set before
            // WebRequest.Create so that this request runs under them.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; //Denna rad hjälper WebRequest att förstå https, annars får man felmeddelande 
            ServicePointManager.Expect100Continue = true;

            // The service's path segment is followed by the GUID. The shared static un/pw pair is
            // sent as credentials on every call in this file.
            WebRequest request = WebRequest.Create(apiUrl + "client/getSupplierInvoicesThatNeedsPaymentUpdate/" + GUID);
            request.Credentials = new NetworkCredential(un, pw);
            request.Method = "GET";

            WebResponse response = request.GetResponse();

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, XmlDocument does not fetch external DTDs or entities named in the
            // response while loading it.
            xmlDoc.XmlResolver = null;
            System.IO.Stream dataStream = response.GetResponseStream();

            xmlDoc.Load(dataStream);
            XmlElement root = xmlDoc.DocumentElement;
            //GUID exsisterar i webbtjänsten 
            List<Invoice> invoices = new List<Invoice>();
            // Each direct child of the root element becomes one Invoice. Its fields come from that
            // child's own child elements.
            foreach (XmlElement childNode in root.ChildNodes)
            {
                // These start empty, so a node without an ID or AccountingSystemID element still
                // yields an Invoice with "" in that field.
                string ID = "";
                string AccountingSystemID = "";

                try
                {
                    foreach (XmlElement childNode2 in childNode.ChildNodes) // Payments noder
                    {

                        // Names are matched exactly and case-sensitively. If a name repeats within
                        // one node, the last element's text wins.
                        if (childNode2.Name == "ID")
                        {
                            ID = childNode2.InnerText;
                        }
                        if (childNode2.Name == "AccountingSystemID")
                        {
                            AccountingSystemID = childNode2.InnerText;
                        }
                    }
                    // This runs inside the try, so an exception while walking this node, such as a
                    // child failing the XmlElement cast, drops only this node's Invoice and the
                    // loop goes on.
                    Invoice i = new Invoice();
                    i.ID = ID;
                    i.AccountingSystemID = AccountingSystemID;
                    invoices.Add(i);


                }
                catch (Exception ex)
                {
                    //Catching exception caused by empty childnode <Companies/> in XML response, this avoids empty values in the array. 
                    Console.WriteLine("Fel: " + ex);
                }
            }

            // The response is closed only after the whole document has been read from its stream.
            response.Close();
            response.Dispose();

            return invoices;

        }


        //-----------------------------------------
        //
        /// Loopa arrayen med Professional-ID som kom från webbtjänsten i föregående anrop (getSupplierInvoicesThatNeedsPaymentUpdate).
        /// För varje Professional-ID, sök i Visma efter motsvarande fakutra. Uppdatera arrayen med Visma-ID, restbelopp och betalningsdatum.
        //----------------------------------------
        public static List<Invoice> searchForSupplierInvoices(List<Invoice> arrayOfIds, string PathToVismaCommonFiles, string PathToVismaCompany)
        {
            //--Sök efter aktuell leverantörsfaktura i Visma.
            int h_PURSEDGER = Api.AdkCreateData((int)NUMSTRUCT.SUP_INV_HEAD_STRUCTNO);
            // The sort order is set once on the handle. Every AdkFind2 below then searches in that
            // order, using the field value set before it as the key.
            Api.ADKERROR adkErr = Api.AdkSetSortOrder(h_PURSEDGER, Api.ADK_SORT_ORDER.ADK_SORT_PS_YEAR_YEARID_BUNT_SERIE_LEDG_LOPNR);
            if ((adkErr.lRc != 0))
            {
                String szTxt = new String(' ', 200);
                Int32 iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }


            // The Invoice objects in arrayOfIds are updated in place. The returned list holds
            // those same objects, not copies.
            foreach (Invoice invoice in arrayOfIds)
            {
                double ledg_lopnr = Convert.ToDouble(invoice.AccountingSystemID); //Datatyp double (64) = decimal


                // The same data handle is reused for every invoice, so field 0 is overwritten with
                // this invoice's number before each search.
                adkErr = Api.AdkSetDouble(h_PURSEDGER, 0, ledg_lopnr); //Datatyp double (64) = decimal
                if ((adkErr.lRc != 0))
                {
                    String szTxt = new String(' ', 200);
                    Int32 iMsgNumArs = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                    Console.WriteLine("ERROR: " + szTxt);
                }

                // If the lookup fails, the invoice is left exactly as it arrived and the rest of
                // the loop body is skipped for it.
                adkErr = Api.AdkFind2(h_PURSEDGER, 0);
                if ((adkErr.lRc != 0))
                {
                    String szTxt = new String(' ', 200);
                    Int32 iMsgNumArs = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                    Console.WriteLine("ERROR: " + szTxt);
                    continue;
                }

                // Field 0 is read back from the record AdkFind2 made current. This is the number
                // later stored as AccountingSystemID.
                double fakturanummer = 0;
                //Läs av leverantörsfakturans nummer i Visma
                adkErr = Api.AdkGetDouble(h_PURSEDGER, 0, ref fakturanummer); //Datatyp double (64) = decimal
                if ((adkErr.lRc != 0))
                {
                    String szTxt = new String(' ', 200);
                    Int32 iMsgNumArs = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                    Console.WriteLine("ERROR: " + szTxt);
                }
                //Läs av leverantörsfakturans kredit/fakturatyp (fak/kreditnota) i Visma
                string debet_typ = new string(' ', 1);
                // The one-character buffer limits the result to a single type code. That code is
                // compared with "K" further down.
                adkErr = Api.AdkGetStr(h_PURSEDGER, ADK_CONSTANTS.ADK_SUP_INV_HEAD_TYPE_OF_INVOICE, ref debet_typ, 1);  //Datatyp string (2)
                if ((adkErr.lRc != 0))
                {
                    String szTxt = new String(' ', 200);
                    Int32 iMsgNumArs = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                    Console.WriteLine("ERROR: " + szTxt);
                }
                //Läs av leverantörsfakturans/kreditens bruttobelopp i Visma
                double brutto = 0;
                adkErr = Api.AdkGetDouble(h_PURSEDGER, ADK_CONSTANTS.ADK_SUP_INV_HEAD_TOTAL, ref brutto);
                if ((adkErr.lRc != 0))
                {
                    String szTxt = new String(' ', 200);
                    Int32 iMsgNumArs = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                    Console.WriteLine("ERROR: " + szTxt);
                }
                //Läs av leverantörsfakturans utestående belopp i Visma. Är beloppet lika med bruttobeloppet så vart fakturan inte betalt. Är beloppet inte lika med bruttobeloppet och inte 0 så vart fakturan delbetalad. Är beloppet 0 så är fakturan helbetalt.
                double rest = 0;
                adkErr = Api.AdkGetDouble(h_PURSEDGER, 14, ref rest); //Datatyp double (64) = decimal
                if ((adkErr.lRc != 0))
                {
                    String szTxt = new String(' ', 200);
                    Int32 iMsgNumArs = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                    Console.WriteLine("ERROR: " + szTxt);
                }

                //Om fakturatyp är K (kreditnota) ska bruttobeloppet * -1
                if (debet_typ == "K")
                {
                    // Example: a credit note whose total reads 500 gets brutto = -500. A rest of
                    // -500 then counts as unpaid, while any other rest counts as fully or partly
                    // paid.
                    brutto *= -1;
                }

                //Om fakturan är helt eller delbetalad - leta reda på betalningsdatum
                string paymentDate = "";
                // The two doubles are compared exactly. Only a rest that differs from brutto
                // triggers the extra payment lookup; otherwise paymentDate stays "".
                if (rest != brutto)
                {
                    // The lookup is keyed on the record number read above, not on the incoming
                    // AccountingSystemID string. It returns "" when no matching line is found.
                    paymentDate = searchForSupplierInvoicePayment(fakturanummer, PathToVismaCommonFiles, PathToVismaCompany);
                }

                //Populera array med Visma ID, betalningsstatus och restbelopp
                invoice.AccountingSystemID = fakturanummer.ToString();
                // PaymentStatus is cleared for every invoice that was found.
                invoice.PaymentStatus = "";
                // The invariant culture always gives a '.' decimal separator, for example
                // "1234.5". A Swedish culture would give "1234,5".
                invoice.Balance = rest.ToString(System.Globalization.CultureInfo.InvariantCulture);
                invoice.PaymentDate = paymentDate;


            }
            // The handle is released once, after all invoices have been processed.
            Api.AdkDeleteStruct(h_PURSEDGER);
            // Every invoice that was found now has a non-null Balance. One skipped by the continue
            // keeps the Balance it arrived with, so it is dropped only if that was null.
            return arrayOfIds.FindAll(invoice => invoice.Balance != null);

        }

        public static string searchForSupplierInvoicePayment(double supInvNo, string PathToVismaCommonFiles, string PathToVismaCompany)
        {
            string dateTimeString = "";
            int h_PURSLINE = Api.AdkCreateData(64); //Vi söker att hitta rätt serie i ADK_DB_PURSLINE eftersom datumet på själva transaktionen som fakutran är betald med finns i ledg_trans_1 känt som bookingdate
                                                    // Sort order 170 [ledg_serie,ledg_lopnr,ledg_trans_1,ledg_trans_2,ledg_trans_3,ledg_trans_4,ledg_p_kod,ledg_p_rad,ledg_p_artikelnr]
            Api.ADKERROR adkErr = Api.AdkSetSortOrder(h_PURSLINE, Api.ADK_SORT_ORDER.ADK_SORT_PL_SER_LOPNR_TRANS_123_KOD_RAD_ART);
            if ((adkErr.lRc != 0))
            {
                String szTxt = new String(' ', 200);
                System.Int32 iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            //Sätt sökparametrar
            double bt_lev_inbser = supInvNo;
            // The supplier invoice number goes into field 5 as the search key for the sort order
            // set above.
            adkErr = Api.AdkSetDouble(h_PURSLINE, 5, bt_lev_inbser);
            if ((adkErr.lRc != 0))
            {
                String szTxt = new String(' ', 200);
                System.Int32 iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            // On success, AdkFind2 makes the first line in that sort order current. On failure
            // dateTimeString stays "", and the caller treats that as no payment date.
            adkErr = Api.AdkFind2(h_PURSLINE, 0);
            if ((adkErr.lRc != 0))
            {
                String szTxt = new String(' ', 200);
                System.Int32 iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }
            else
            {
                double fakturan = 0;
                adkErr = Api.AdkGetDouble(h_PURSLINE, 5, ref fakturan); //läs av  ledg_lopnr (Serie och nummer på fakturan)
                if ((adkErr.lRc != 0))
                {
                    String szTxt = new String(' ', 200);
                    System.Int32 iMsgNumArs = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                    Console.WriteLine("ERROR: " + szTxt);
                }
                int bookingDate = 0;
                // The date arrives as an integer in ADK form. It is converted below rather than
                // used as it is.
                adkErr = Api.AdkGetDate(h_PURSLINE, 6, ref bookingDate); //läs av bookingsdate
                if ((adkErr.lRc != 0))
                {
                    String szTxt = new String(' ', 200);
                    System.Int32 iMsgNumArs = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                    Console.WriteLine("ERROR: " + szTxt);
                }
                // The constant is subtracted and the difference is passed to DateTime.FromOADate.
                // For example, a stored value of 2415019 + n becomes FromOADate(n), formatted as
                // yyyy-MM-dd.
                dateTimeString = DateTime.FromOADate(bookingDate - 2415019).ToString("yyyy-MM-dd");
            }
            // The handle is deleted on both the found and the not-found path before returning.
            Api.AdkDeleteStruct(h_PURSLINE);
            return dateTimeString;
        }

        // Söker current artikelnummer i Visma. UPD: Ändrade databasen som skulle användas till ADK_DB_ARTICLE istället för ADK_DB_ARTSUPNO och det funkade fullt. Det är inte längre möjligt att få en felaktig träff på en artikel som saknar artikelnummer!
        public static string searchForArticle(string articleNumber)
        {
            // This stays "" when the lookup fails, so callers can tell a missing article by the
            // empty result.
            string foundArticleNumber = "";

            int h = Api.AdkCreateData((int)ADK_SYSDEF.ADK_ARTICLE);
            // The article number field is set as the search key for AdkFind2 with index 0.
            Api.ADKERROR adkErr = Api.AdkSetStr(h, (int)ADK_FIELDDEF.ADK_ARTICLE_NUMBER, ref articleNumber);
            if ((adkErr.lRc != 0))
            {
                string szTxt = new string(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            adkErr = Api.AdkFind2(h, 0); // Slå upp rekorden och gör den aktuell
            if ((adkErr.lRc != 0))
            {
                string szTxt = new String(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }
            else
            {
                // A 16-character buffer is passed by ref. The wrapper fills it with the stored
                // article number, up to 16 characters.
                string currentArticleNumber = new String(' ', 16);

                adkErr = Api.AdkGetStr(h, (int)ADK_FIELDDEF.ADK_ARTICLE_NUMBER, ref currentArticleNumber, 16);
                if ((adkErr.lRc != 0))
                {
                    String szTxt = new String(' ', 200);
                    int iMsgNumArs = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                    Console.WriteLine("ERROR: " + szTxt);
                }

                // The method returns the number read from the database record, not the
                // articleNumber argument.
                foundArticleNumber = currentArticleNumber;
            }
            Api.AdkDeleteStruct(h);
            return foundArticleNumber;
        }

        //Kollar om leverantörens artikelnummer redan är angivet för artikeln
        public static string searchForArticleSupplierArtNo(string supNumber, string articleNumber)
        {
            string foundArticleNumber = "";

            // This record type is the same one updateArticleSetSupplierArtNumber adds to. Here it
            // is searched on the same two fields, 0 and 1.
            int h = Api.AdkCreateData(38);
            Api.ADKERROR adkErr = Api.AdkSetStr(h, 0, ref articleNumber);
            if ((adkErr.lRc != 0))
            {
                string szTxt = new string(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            // Together, fields 0 and 1 form the lookup key: the article number and the supplier's
            // number.
            adkErr = Api.AdkSetStr(h, 1, ref supNumber); //Söker aktuell artikel bland Supinv_Sync(inköpshistorik) 
            if ((adkErr.lRc != 0))
            {
                String szTxt = new String(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            // If no record matches both key fields, the error is printed and "" is returned.
            adkErr = Api.AdkFind2(h, 0); // Slå upp rekorden och gör den aktuell
            if ((adkErr.lRc != 0))
            {
                string szTxt = new String(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }
            else
            {
                string currentArticleNumber = new String(' ', 16);

                // Field 0 is read back, so a hit returns the article number, not the supplier
                // number.
                adkErr = Api.AdkGetStr(h, 0, ref currentArticleNumber, 16);
                if ((adkErr.lRc != 0))
                {
                    String szTxt = new String(' ', 200);
                    int iMsgNumArs = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                    Console.WriteLine("ERROR: " + szTxt);
                }
                foundArticleNumber = currentArticleNumber;

            }
            Api.AdkDeleteStruct(h);
            return foundArticleNumber;
        }

        //--------------------
        //
        /// <summary>
        ///  FUNKTION FÖR ATT LÄGGA TILL NYA ARTIKLAR
        /// </summary>

        //Skapar ny artikel
        public static void createArticle(string artNumber, string artName)
        {


            // Nothing is checked before the add. Whether the number already exists has to be
            // settled by the caller, for example with searchForArticle.
            int h_newArticle = Api.AdkCreateData((int)ADK_SYSDEF.ADK_ARTICLE);

            // The arguments are passed by ref because the ADK wrapper signature requires it.
            Api.ADKERROR adkErr = Api.AdkSetStr(h_newArticle, (int)ADK_FIELDDEF.ADK_ARTICLE_NUMBER, ref artNumber); //En variabels referens skickas med till API:et och det är API:et som sätter dess värde
            if ((adkErr.lRc != 0))
            {
                string szTxt = new string(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            adkErr = Api.AdkSetStr(h_newArticle, (int)ADK_FIELDDEF.ADK_ARTICLE_NAME, ref artName);
            if ((adkErr.lRc != 0))
            {
                string szTxt = new string(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            // AdkAdd writes a new record from the fields set above. A failure is only printed, and
            // the method returns normally either way.
            adkErr = Api.AdkAdd(h_newArticle);
            if ((adkErr.lRc != 0))
            {
                string szTxt = new string(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            //Remove a struct
            Api.AdkDeleteStruct(h_newArticle);
        }

        //Lägger till leverantörens artikelnummer i ADK_DB_ARTSUPNO
        public static void updateArticleSetSupplierArtNumber(string supNumber, string artNumber)
        {

            // The record type here is the same one searchForArticleSupplierArtNo searches with
            // fields 0 and 1.
            int h_newSupplierArticle = Api.AdkCreateData(38);

            //Metoden skickar med artikelnumret och leverantörens artikelnummer. 
            Api.ADKERROR adkErr = Api.AdkSetStr(h_newSupplierArticle, 0, ref artNumber); //Skickar med artikelnumret som index 0 och sätter custNO
            if ((adkErr.lRc != 0))
            {
                string szTxt = new string(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            adkErr = Api.AdkSetStr(h_newSupplierArticle, 1, ref supNumber); //Skickar med leverantörens artikelnumret som index 1  och sätter supNo
            if ((adkErr.lRc != 0))
            {
                string szTxt = new string(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            // Field 4 receives the same article number as field 0.
            adkErr = Api.AdkSetStr(h_newSupplierArticle, 4, ref artNumber); //Skickar med artikelnumret som index 4
            if ((adkErr.lRc != 0))
            {
                string szTxt = new string(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            //Utför add/append(ADK_ADD) med den data man gjort SET
            adkErr = Api.AdkAdd(h_newSupplierArticle);
            if ((adkErr.lRc != 0))
            {
                string szTxt = new string(' ', 200);
                int iMsgNumArs = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumArs, ref szTxt, 200);
                Console.WriteLine("ERROR: " + szTxt);
            }

            //Remove a struct
            Api.AdkDeleteStruct(h_newSupplierArticle);
        }


        //-----------------------------------------
        //
        /// <summary>
        ///  GET clientGetRegistersToSync 
        /// </summary>
        //----------------------------------------
        public static List<RegToSync> clientGetRegistersToSync(string GUID)
        {
            // The list ends up holding one RegToSync after a successful call, or none if any step
            // threw.
            List<RegToSync> regToSyncList = new List<RegToSync>();
            // A single RegToSync collects values from all nodes. If the same element name appears
            // under several children, the last one's text wins.
            RegToSync regToSync = new RegToSync();
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; //Denna rad hjälper WebRequest att förstå https, annars får man felmeddelande 
                ServicePointManager.Expect100Continue = true;

                WebRequest request = WebRequest.Create(apiUrl + "client/getRegistersToSync/" + GUID);
                request.Credentials = new NetworkCredential(un, pw);
                request.Method = "GET";

                WebResponse response = request.GetResponse();
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                System.IO.Stream dataStream = response.GetResponseStream();
                xmlDoc.Load(dataStream);
                XmlElement root = xmlDoc.DocumentElement;

                // The response is walked two levels down. Only grandchildren of the root with the
                // names below are read; any other name is ignored.
                foreach (XmlElement childNode1 in root.ChildNodes)
                {
                    foreach (XmlElement childNode2 in childNode1.ChildNodes)
                    {
                        if (childNode2.Name == "Suppliers")
                        {
                            // InnerText is stored as a string without parsing, so interpreting the
                            // flag is left to the caller.
                            regToSync.SUPPLIERS = childNode2.InnerText;

                        }
                        if (childNode2.Name == "ChartOfAccounts")
                        {
                            regToSync.CHARTOFACCOUNTS = childNode2.InnerText;
                        }
                        if (childNode2.Name == "Currency")
                        {
                            regToSync.CURRENCY = childNode2.InnerText;
                        }
                        if (childNode2.Name == "Projects")
                        {
                            regToSync.PROJECTS = childNode2.InnerText;
                        }
                        if (childNode2.Name == "ResUnits")
                        {
                            regToSync.RESULTUNITS = childNode2.InnerText;
                        }
                        if (childNode2.Name == "Customers")
                        {

                            regToSync.CUSTOMERS = childNode2.InnerText;
                        }

                        if (childNode2.Name == "Articles")
                        {
                            regToSync.ARTICLES = childNode2.InnerText;
                        }
                        if (childNode2.Name == "SupInvPayments")
                        {
                            regToSync.SUPINVPAYMENTS = childNode2.InnerText;
                        }
                        if (childNode2.Name == "CustomerInvoices")
                        {
                            regToSync.CUSTINVOICES = childNode2.InnerText;
                        }
                        if (childNode2.Name == "SupplierInvoices")
                        {
                            regToSync.SUPINVOICES = childNode2.InnerText;
                        }

                    }

                }
                // The object is added only after the whole document has been read. A failure
                // anywhere above leaves the list empty.
                response.Close();
                regToSyncList.Add(regToSync);

            }
            catch (Exception ex)
            {
                // Errors go to the event log under sSource. They are also appended to the shared
                // masterClientLogMessage, with "<br>" separating entries.
                System.Diagnostics.EventLog.WriteEntry(sSource, "clientgetRegistersToSync failed with exception: " + ex, System.Diagnostics.EventLogEntryType.Error, 0);
                masterClientLogMessage = masterClientLogMessage + "clientgetRegistersToSync failed with exception: " + ex + ".<br> "; ;
            }
            return regToSyncList;
        }

        //-----------------------------------------
        //
        /// <summary>
        ///  GET clientGetManuallyAskedForRegisterSync 
        /// </summary>
        //----------------------------------------

        public static string clientGetManuallyAskedForRegisterSync(string GUID)
        {
            // "00" is what callers get back whenever the request or the read throws.
            string setSync = "00";
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; //Denna rad hjälper WebRequest att förstå https, annars får man felmeddelande 
                ServicePointManager.Expect100Continue = true;

                WebRequest request = WebRequest.Create(apiUrl + "client/getManuallyAskedForRegisterSync/" + GUID);

                request.Credentials = new NetworkCredential(un, pw);
                request.Method = "GET";

                WebResponse response = request.GetResponse();
                // The whole body is read as text, not parsed as XML.
                StreamReader reader = new StreamReader(response.GetResponseStream());
                setSync = reader.ReadToEnd();
                response.Close();

                // The serializer's string wrapper is removed by exact text matching. For example,
                // a wrapped 01 becomes "01"; a body in any other form is returned unchanged apart
                // from this.
                setSync = setSync.Replace("<string xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\">", "");
                setSync = setSync.Replace("</string>", "");
            }

            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry(sSource, "clientGetManuallyAskedForRegisterSync failed with exception: " + ex, System.Diagnostics.EventLogEntryType.Error, 0);
                masterClientLogMessage = masterClientLogMessage + "clientGetManuallyAskedForRegisterSync failed with exception: " + ex + ".<br> "; ;
            }
            return setSync;
        }

        //-----------------------------------------
        //
        /// <summary>
        ///  Set clientSetManuallyAskedForRegisterSync 
        /// </summary>
        //----------------------------------------

        public static void clientSetManuallyAskedForRegisterSync(string GUID, string SetSync)
        {
            string setManuallyAskedForRegisterSync = "";
            // The request body is built by string concatenation, one element per line of code.
            setManuallyAskedForRegisterSync += "<ArrayOfManuallyAskedForRegisterSync xmlns='https://api.erp-sync.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";
            setManuallyAskedForRegisterSync += "    <ManuallyAskedForRegisterSync>";
            // SetSync is inserted into the body exactly as given.
            setManuallyAskedForRegisterSync += "    <SetSync>" + SetSync + "</SetSync>";
            setManuallyAskedForRegisterSync += "    </ManuallyAskedForRegisterSync>";
            setManuallyAskedForRegisterSync += "</ArrayOfManuallyAskedForRegisterSync>";
            try
            {

                Console.WriteLine(setManuallyAskedForRegisterSync);

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; //Denna rad hjälper WebRequest att förstå https, annars får man felmeddelande 
                ServicePointManager.Expect100Continue = true;

                // ContentLength has to be a byte count, so the body is encoded to UTF-8 first. For
                // example, "å" is one character but two bytes.
                byte[] data = UTF8Encoding.UTF8.GetBytes(setManuallyAskedForRegisterSync);
                WebRequest request = WebRequest.Create(apiUrl + "client/setManuallyAskedForRegisterSync/" + GUID);
                request.Credentials = new NetworkCredential(un, pw);
                request.Method = "POST";
                // ContentLength must be set before GetRequestStream is called.
                request.ContentLength = data.Length;
                request.ContentType = "application/x-www-form-urlencoded";

                // The body is written and the stream closed before GetResponse sends the request
                // and waits for the reply.
                Stream dataStream = request.GetRequestStream();
                dataStream.Write(data, 0, data.Length);
                dataStream.Close();

                WebResponse response = request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string responseFromServer = reader.ReadToEnd();

                // The server's reply is only printed. Its content does not change what this method
                // does.
                Console.WriteLine(responseFromServer);
                response.Close();
                response.Dispose();
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller cannot tell whether the flag
                // was stored.
                System.Diagnostics.EventLog.WriteEntry(sSource, "clientSetManuallyAskedForRegisterSync failed with exception: " + ex, System.Diagnostics.EventLogEntryType.Error, 0);
                masterClientLogMessage = masterClientLogMessage + "clientSetManuallyAskedForRegisterSync failed with exception: " + ex + ".<br> ";
            }
        }

        //------------------------------------------------------------
        //
        /// Get list of book keeping years
        //-----------------------------------------------------------
        public static List<bookingYear> getListOfBookKeepingYears(string PathToVismaCommonFiles, string PathToVismaCompany)
        {
            // This index is passed to every AdkGetErrorText call in this method.
            int iMsgNumOpen = 0; // Message index for AdkInit in szTxt.
            List<bookingYear> bookingYears = new List<bookingYear>(); //Listan med alla bokföringsår
            String szTxt = new String(' ', 200); // Message text buffer.


            //Öppna upp Visma för att läsa av DB
            try
            {
                // Anything other than the exact string "SUCCESS" from openVisma is turned into an
                // exception carrying that text.
                string strOpen = openVisma(PathToVismaCommonFiles, PathToVismaCompany); //Öppna Visma 
                if (strOpen != "SUCCESS") throw new Exception(strOpen);

            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry(sSource, "getListOfBookKeepingYears() openVisma error: " + ex, System.Diagnostics.EventLogEntryType.Error, 0);
                // The exception is logged and then rethrown with its stack trace, so no year list
                // is returned and the ADK steps below never run.
                throw;
            }


            //Använda metoden ADK_DB_YEAR(67) och nyckeln prtyp(0) .. (tänk på att datatyp char( (1)) ska man ha med "new string(' ', 1)" )
            int h_YEAR = Api.AdkCreateData(67);

            // AdkFirst makes the first year record current. A failure is only logged, and the
            // reads below still run.
            Api.ADKERROR adkErr = Api.AdkFirst(h_YEAR);
            if ((adkErr.lRc != 0))
            {
                szTxt = new String(' ', 200);
                iMsgNumOpen = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumOpen, ref szTxt, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() ADK_DB_ACCOUNT error: " + szTxt, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // The one-character buffer means year IDs are read as single characters.
            string yearID = new string(' ', 1);
            //Variabler för att extrahera datumen från ADK_API DB.
            int date1 = 0;
            int date2 = 0;
            adkErr = Api.AdkGetStr(h_YEAR, 0, ref yearID, 1);
            if ((adkErr.lRc != 0))
            {
                szTxt = new String(' ', 200);
                iMsgNumOpen = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumOpen, ref szTxt, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() ADK_ACCOUNT_NUMBER error: " + szTxt, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            adkErr = Api.AdkGetDate(h_YEAR, 1, ref date1);
            if ((adkErr.lRc != 0))
            {
                szTxt = new String(' ', 200);
                iMsgNumOpen = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumOpen, ref szTxt, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() ADK_ACCOUNT_NUMBER error: " + szTxt, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            adkErr = Api.AdkGetDate(h_YEAR, 2, ref date2);
            if ((adkErr.lRc != 0))
            {
                szTxt = new String(' ', 200);
                iMsgNumOpen = 0;
                Api.AdkGetErrorText(ref adkErr, iMsgNumOpen, ref szTxt, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() ADK_ACCOUNT_NUMBER error: " + szTxt, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            //Create the booking year list with the first year
            string bookingYearIDandDates = yearID + "_" + DateTime.FromOADate(date1 - 2415019).ToString("yyyy-MM-dd") + "_" + DateTime.FromOADate(date2 - 2415019).ToString("yyyy-MM-dd");
            // The first record read is always added, even if one of the reads above failed.
            bookingYear bookingYear = new bookingYear();
            bookingYear.ID = yearID;
            bookingYear.yearFrom = DateTime.FromOADate(date1 - 2415019);
            bookingYear.yearTo = DateTime.FromOADate(date2 - 2415019);
            bookingYears.Add(bookingYear);

            //Add next year untill file ends
            bool streamEnd = false; // Indicates whether the file is end.
            string previousID = yearID;
            // Nothing here checks AdkNext's result. The loop stops only when the ID read after a
            // move equals the previous one, which happens when the cursor does not advance.
            // Example: IDs read as 0, 1, 2, 2 add years 0, 1 and 2 and stop on the fourth read.
            do
            {
                //Flytta till nästa rad i databasen
                adkErr = Api.AdkNext(h_YEAR);

                yearID = new string(' ', 1);
                adkErr = Api.AdkGetStr(h_YEAR, 0, ref yearID, 1);
                if ((adkErr.lRc != 0))
                {
                    szTxt = new String(' ', 200);
                    iMsgNumOpen = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumOpen, ref szTxt, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() ADK_ACCOUNT_NUMBER error: " + szTxt, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                date1 = 0;
                adkErr = Api.AdkGetDate(h_YEAR, 1, ref date1);
                if ((adkErr.lRc != 0))
                {
                    szTxt = new String(' ', 200);
                    iMsgNumOpen = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumOpen, ref szTxt, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() ADK_ACCOUNT_NUMBER error: " + szTxt, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                date2 = 0;
                adkErr = Api.AdkGetDate(h_YEAR, 2, ref date2);
                if ((adkErr.lRc != 0))
                {
                    szTxt = new String(' ', 200);
                    iMsgNumOpen = 0;
                    Api.AdkGetErrorText(ref adkErr, iMsgNumOpen, ref szTxt, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "getChartOfAccounts() ADK_ACCOUNT_NUMBER error: " + szTxt, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                ////Avslutar om inmatad data är samma som förra
                if (previousID == yearID)
                {
                    // The repeated record is not added, so the last distinct year appears once.
                    streamEnd = true;
                }
                else
                {
                    //Add the next year to the booking year list
                    bookingYearIDandDates = bookingYearIDandDates + "|" + yearID + "_" + DateTime.FromOADate(date1 - 2415019).ToString("yyyy-MM-dd") + "_" + DateTime.FromOADate(date2 - 2415019).ToString("yyyy-MM-dd");
                    bookingYear = new bookingYear();
                    bookingYear.ID = yearID;
                    bookingYear.yearFrom = DateTime.FromOADate(date1 - 2415019);
                    bookingYear.yearTo = DateTime.FromOADate(date2 - 2415019);
                    bookingYears.Add(bookingYear);
                }
                // Each ID is compared only with the one read just before it.
                previousID = yearID;


            } while (!streamEnd);

            //test
            Console.WriteLine("test: " + bookingYearIDandDates);
            // The joined summary is written to both the console and the event log as an
            // information entry.
            System.Diagnostics.EventLog.WriteEntry(sSource, "getListOfBookKeepingYears() test: " + bookingYearIDandDates, System.Diagnostics.EventLogEntryType.Information, 0);

            //Koppla ner servern
            try
            {
                // AdkClose ends the session that openVisma opened above. An exception here is
                // logged, and the list is still returned.
                Api.AdkClose();
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry(sSource, "getListOfBookKeepingYears() AdkClose error (0020): " + ex, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            return bookingYears;
        }

        //------------------------------------------------------------
        //
        /// Metod för att returnera bokföringsårets ID
        //-----------------------------------------------------------
        public static string getYearIDFromListOfBookingYears(DateTime date, List<bookingYear> yearList)
        {
            // "" is returned when no year's range contains the date.
            string verificationBookingYear = "";
            Console.WriteLine("------------------------------------");
            Console.WriteLine("date: " + date);
            //Loopa bokföringsårslistan.
            foreach (bookingYear year in yearList)
            {
                // Each year's range is printed, followed by Y or N, as a trace on the console.
                Console.Write(year.yearFrom);
                Console.Write(" - " + year.yearTo);
                //Om datumet ligger inom en rad från bokföringsårslistan, returnera id:et.
                if (date >= year.yearFrom && date <= year.yearTo)
                {
                    // Both ends of the range are inclusive, and the loop does not stop on a match,
                    // so overlapping years give the last match in the list. The year bounds are
                    // whole dates at midnight, so a date of 14:00 on a year's last day is later
                    // than yearTo and does not match.
                    verificationBookingYear = year.ID;
                    Console.WriteLine("Y");
                }
                else
                {
                    Console.WriteLine("N");
                }

            }
            Console.WriteLine("------------------------------------");
            return verificationBookingYear;
        }

    }
}
