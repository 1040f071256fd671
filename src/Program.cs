/*
 * Entry point of one synchronization run. It registers event-log sources, reads the program
 * version and license key, points the current directory at the ADK folder named in the registry,
 * and checks the license with the cloud API. When the license is verified, it fetches the
 * customer's companies and, for each one whose Visma connection test succeeds, runs the voucher,
 * new-supplier and invoice syncs on every run. The register syncs run only inside two daily time
 * windows, when started with serviceStart, or on a manual request. Every step appends to the
 * static masterClientLogMessage, which is URL-encoded and sent to the server at the end whatever
 * happened before.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml;
using AdkNetWrapper;
using System.Web;   //UrlEncode
using Microsoft.Win32; //Registry

namespace VismaIntegration
{
    public partial class Program
    {
        /// <summary>
        /// Each step is wrapped in its own try/catch, so a failure is logged and the run goes on to
        /// the next step. Code outside those wraps, such as the event-log setup, is not guarded.
        /// </summary>
        public static void Main( string[] args )
        {
            // argsZero stays empty when no argument is given. Of its possible values, only
            // serviceStart changes behaviour, by forcing the register syncs further down.
            var argsZero = "";
            if ( args.Length > 0 )
            {
                argsZero = args[0];
            }

            Console.WriteLine( "iERP Integration Service Synchronize started." );           
            // The two sources are registered in the log named sLog the first time the program runs
            // on a machine; later runs find them and skip the creation.
            if ( !EventLog.SourceExists( sSource ) )
            {
                EventLog.CreateEventSource( sSource, sLog );
            }

            if ( !EventLog.SourceExists( sSource2 ) )
            {
                EventLog.CreateEventSource( sSource2, sLog );
            }
            
            // Writes the first argument, or an empty string when none was given, to the event log
            // as information.
            EventLog.WriteEntry( sSource, "args[0](argsZero): " + argsZero, EventLogEntryType.Information, 0 );


            // The run log is reset here and then grows through the whole run, including inside the
            // sync methods, with <br> tags separating entries.
            masterClientLogMessage = "";
            masterClientLogMessage += DateTime.Now + " Start by: " + argsZero + "<br> ";
            
            
            try
            {
                // If reading fails, version keeps the value it already had, and that value is
                // still passed to the sync methods.
                version = getVersionFromIniFile();
                masterClientLogMessage += DateTime.Now + " Version: " + version + ". ";
                Console.WriteLine( "Version: " + version );
            }
            catch ( Exception e )
            {
                EventLog.WriteEntry( sSource, "Get version failed with exception: " + e, EventLogEntryType.Error, 0 );
                masterClientLogMessage += "Get version failed with exception: " + e + ".<br> ";
                Console.WriteLine( "Get version failed with exception: " + e );
            }

            string BaseDirAdkDll = "";
            try
            {
                // The ADK folder is read from the App Paths registry entry of SpcsAdm.exe, value
                // AdkDll. A missing key or value leaves BaseDirAdkDll empty, and then no directory
                // change happens.
                using ( var key = Registry.LocalMachine.OpenSubKey( "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\SpcsAdm.exe" ) )
                {
                    if ( key != null )
                    {
                        Object o = key.GetValue( "AdkDll" );
                        if ( o != null )
                        {
                            BaseDirAdkDll = o.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine( "Failed to get base dir of AdkDll" );
                masterClientLogMessage += DateTime.Now + " Failed to get base dir of AdkDll with exception: " + e.Message + "" + "";
            }
            
            
            
            
            
            // The current directory is changed before the first Api call below, AdkGetVersion. It
            // stays changed for the rest of the process, so every relative path used later
            // resolves against the ADK folder.
            if ( BaseDirAdkDll != "" )
            {
                masterClientLogMessage += DateTime.Now + " Setting baseDirAdkDll to: " + BaseDirAdkDll + " ";
                Directory.SetCurrentDirectory(BaseDirAdkDll);
            }
            int nVerMajor = 0;
            int nVerMinor = 0;
            try
            {
                // The version numbers are only written to the run log; nothing later depends on
                // them.
                Api.AdkGetVersion( ref nVerMajor, ref nVerMinor );
                masterClientLogMessage += "Visma version: " + nVerMajor + "." + nVerMinor + ". ";
            }
            catch ( Exception e )
            {
                EventLog.WriteEntry( sSource, "Get Visma version failed with exeption: " + e, EventLogEntryType.Error, 0 );
                masterClientLogMessage += "Get Visma version failed with exeption: " + e + "<br> ";
            }


            //Retrieve license key from ini file
            try
            {
                // A failed read leaves licenseKey unchanged and is only logged, and the
                // verification below then runs with that value.
                licenseKey = getLicenseKeyFromIniFile();
                masterClientLogMessage += "Get license key success. ";
            }
            catch ( Exception e )
            {
                EventLog.WriteEntry( sSource, "Get license key failed with exception: " + e, EventLogEntryType.Error, 0 );
                masterClientLogMessage += "Get license key failed with exception: " + e + ".<br> ";
            }


            //Verify license key (to make sure it is OK to proceed with the sync).
            try
            {
                #region VerifyLicenseKey
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;

                // Second step is to create a WebRequest object - get Request object.
                var request = WebRequest.Create( apiUrl + "client/verifyLicenseKey/" + licenseKey );
                request.Credentials = new NetworkCredential( un, pw );

                // Third step tell the web request to use the Get method.
                request.Method = "GET";

                // Fourth step execute the request and store the response object in a stream.
                var response = request.GetResponse();
                var objReader = new StreamReader( response.GetResponseStream() );
                // Lastly, get the entire text completion.
                string jsonComplete = objReader.ReadToEnd();
                // The API wraps its plain-text answer in a serialized string element. Removing the
                // opening and closing tags leaves the bare text; for example, the wrapped
                // NOTVERIFIED becomes NOTVERIFIED.
                jsonComplete = jsonComplete.Replace( "<string xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\">", "" );
                jsonComplete = jsonComplete.Replace( "</string>", "" );



                // Only the exact text NOTVERIFIED counts as a rejection; any other reply is
                // treated as verified.
                if ( jsonComplete == "NOTVERIFIED" )
                {
                    licenseKeyVerified = "NO";
                    EventLog.WriteEntry( sSource, "Failed to verify license key.", EventLogEntryType.Error, 0 );
                    masterClientLogMessage += "Verify license key failed.<br>  ";
                }
                else
                {
                    //Returns customerID and partnerID, though veryfy only requires the license key.
                    licenseKeyVerified = "YES";
                    // A verified reply has the form partnerID|customerID. For example, P1|C7 gives
                    // partnerID P1 and customerID C7.
                    var returnString = jsonComplete.Split( '|' );
                    partnerID = returnString[0];
                    customerID = returnString[1];
                    masterClientLogMessage += "Verify license key: SUCCESS.  ";
                }

                #endregion
            }
            catch ( Exception e )
            {
                // A network or parsing failure lands here without setting licenseKeyVerified, so
                // whether the companies are synced depends on the value it already held.
                EventLog.WriteEntry( sSource, "Verify license key failed with exception: " + e, EventLogEntryType.Error, 0 );
                masterClientLogMessage += "Verify license key failed with exception: " + e + ".<br> ";
            }


            // All company work is skipped unless verification set YES, but the master log is still
            // sent at the end.
            if ( licenseKeyVerified == "YES" )
            {
                #region If license key was verified...
                masterClientLogMessage += "Getting Array of companies:<br> ";
                try
                {
                    #region GetArrayOfVismaIntegrations
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    ServicePointManager.Expect100Continue = true;

                    // Second step is to create a WebRequest object - get Request object.
                    var request = WebRequest.Create( apiUrl + "client/getCustomerCompanies/" + licenseKey );
                    request.Credentials = new NetworkCredential( un, pw );

                    // Third step tell the web request to use the Get method.
                    request.Method = "GET";

                    // Fourth step execute the request and store the response object in a stream.
                    var response = request.GetResponse();

                    var doc = new XmlDocument();
                    // With XmlResolver set to null, external resources referenced by the company
                    // list are not fetched while it loads.
                    doc.XmlResolver = null;
                    Stream stream = response.GetResponseStream();
                    doc.Load(stream);
                    var documentElement = doc.DocumentElement;

                    // Each child element of the root is one company. Its settings are read from
                    // child elements by name, and missing ones keep the defaults of an empty
                    // string or 0.
                    foreach ( XmlElement element in documentElement.ChildNodes )
                    {
                        var GUID = "";
                        var PathToVismaCommonFiles = "";
                        var PathToVismaCompany = "";
                        var IsUsgArtKont = 0;
                        var AddMissArt = 0;

                        foreach ( XmlElement childElement in element.ChildNodes )
                        {
                            if (childElement.Name == "GUID")
                            {
                                GUID = childElement.InnerText;
                            }
                            if ( childElement.Name == "PathToVismaCommonFiles" )
                            {
                                PathToVismaCommonFiles = childElement.InnerText;
                            }

                            if ( childElement.Name == "PathToVismaCompany" )
                            {
                                PathToVismaCompany = childElement.InnerText;
                            }

                            if (childElement.Name == "IsUsgArtKont")
                            {
                                // Convert.ToInt32 throws on non-numeric text. That exception is
                                // not caught per company, so it reaches the outer catch and ends
                                // the loop for all remaining companies.
                                IsUsgArtKont = Convert.ToInt32(childElement.InnerText);
                            }

                            if ( childElement.Name == "AddMissArt" )
                            {
                                AddMissArt = Convert.ToInt32( childElement.InnerText );
                            }
                        }
                        Console.WriteLine("Entering company " + GUID);
                        masterClientLogMessage += "<br>" + "GUID: " + GUID + " PathToVismaComFiles: " + PathToVismaCommonFiles + " PathToVismaComp: " + PathToVismaCompany + " IsUsgArtKont: " + IsUsgArtKont + " AddMissAr: " + AddMissArt + "<br> ";
                        // vismaOpened is a string flag. Only the exact value true, set after a
                        // successful connection test, lets this company's syncs run.
                        string vismaOpened = "false";
                        int sessionID = 0;

                        int nVariant = 0;
                        string strVariant = new string(' ', 50);
                        int nMaxVariant = 50;
                        try
                        {
                            // PathToVismaCommonFiles is passed by ref, so whatever value it holds
                            // after this call is what the connection test and every sync method
                            // below receive.
                            Api.AdkGetVariant(ref nVariant, ref sessionID, ref strVariant, nMaxVariant, ref PathToVismaCommonFiles);
								masterClientLogMessage = masterClientLogMessage + "Visma Variant: " + strVariant + ". ";
						}
                        catch ( Exception e )
                        {
                            EventLog.WriteEntry( sSource, "Get Visma Variant failed with exception: " + e, EventLogEntryType.Error, 0 );
                            masterClientLogMessage += "Get Visma Variant failed with exception: " + e + ".<br> ";
                        }

                        try
                        {
                            //Test client connection.
                            string strOpen = openVisma( PathToVismaCommonFiles, PathToVismaCompany );
                            // The company is opened once as a connection test and closed again at
                            // once. The sync methods open their own session, as syncCurrencies
                            // does.
                            if ( strOpen == "SUCCESS" )
                            {
                                vismaOpened = "true";
                                masterClientLogMessage += "Test of Visma connection was successful.<br> ";
                                Console.WriteLine( "Test of Visma connection was successful.<br>" );

                                try
                                {
                                    // A failing AdkClose here is logged, but vismaOpened stays
                                    // true and the syncs still run.
                                    Api.AdkClose();
                                }
                                catch ( Exception e )
                                {
                                    Console.WriteLine( "Test of Visma connection (AdkClose) failed with exception: " + e );
                                    EventLog.WriteEntry( sSource, "Test of Visma connection (AdkClose) failed with exception (0014): " + e, EventLogEntryType.Error, 0 );
                                    masterClientLogMessage += "Test of Visma connection (AdkClose) failed with exception: " + e + ".<br> ";
                                }


                            }
                            else
                            {
                                EventLog.WriteEntry( sSource, "Test of Visma connection failed with error: " + strOpen, EventLogEntryType.Error, 0 );
                                masterClientLogMessage += "Test of Visma connection failed with error " + strOpen + ".<br> ";
                            }
                        }
                        catch ( Exception e )
                        {
                            EventLog.WriteEntry( sSource, "strOpen: " + e, EventLogEntryType.Error, 0 );
                            masterClientLogMessage += "Test of Visma connection failed with exception: " + e + ".<br> ";
                        }

                        if ( vismaOpened == "true" )
                        {
                            // All ten register flags start at 1, meaning sync enabled, and are
                            // replaced from the settings fetched below.
                            var UsgArt = "1";
                            var UsgCur = "1";
                            var UsgCoA = "1";
                            var UsgCI = "1";
                            var UsgCus = "1";
                            var UsgPro = "1";
                            var UsgRes = "1";
                            var UsgSI = "1";
                            var UsgSIP = "1";
                            var UsgSup = "1";

                            // Each RegToSync overwrites all ten flags, so with several entries the
                            // last one wins, and with an empty list every register stays enabled.
                            // Flags are later compared with the exact string 1, so any other
                            // value, including null, disables that register.
                            List<RegToSync> register = clientGetRegistersToSync( GUID );
                            foreach (var reg in register)
                            {
                                UsgArt = reg.ARTICLES;
                                UsgCur = reg.CURRENCY;
                                UsgCoA = reg.CHARTOFACCOUNTS;
                                UsgCI = reg.CUSTINVOICES;
                                UsgCus = reg.CUSTOMERS;
                                UsgPro = reg.PROJECTS;
                                UsgRes = reg.RESULTUNITS;
                                UsgSI = reg.SUPINVOICES;
                                UsgSIP = reg.SUPINVPAYMENTS;
                                UsgSup = reg.SUPPLIERS;
                                masterClientLogMessage += DateTime.Now + " SYNK: ART: " + reg.ARTICLES;
                                masterClientLogMessage += " COA: " + reg.CHARTOFACCOUNTS;
                                masterClientLogMessage += " CUR: " + reg.CURRENCY;
                                masterClientLogMessage += " CUSTINV: " + reg.CUSTINVOICES;
                                masterClientLogMessage += " CUS: " + reg.CUSTOMERS;
                                masterClientLogMessage += " PRO: " + reg.PROJECTS;
                                masterClientLogMessage += " RES: " + reg.RESULTUNITS;
                                masterClientLogMessage += " SUPINV: " + reg.SUPINVOICES;
                                masterClientLogMessage += " SUPINVPAYM: " + reg.SUPINVPAYMENTS;
                                masterClientLogMessage += " SUP: " + reg.SUPPLIERS;
                                masterClientLogMessage += "<br>";
                            }

                            //Get Booking Years
                            try
                            {
                                // The booking years are only printed here and then handed to
                                // checkForNewVouchers. An exception from either call skips the
                                // voucher sync for this company but not the steps after it.
                                List<bookingYear> bookingYears =
                                    getListOfBookKeepingYears(PathToVismaCommonFiles, PathToVismaCompany);
                                foreach (var bookyear in bookingYears)
                                {
                                    Console.WriteLine(bookyear.ID + " " + bookyear.yearFrom + " - " + bookyear.yearTo);
                                }

                                Console.WriteLine("Starting checkForNewVouchers");
                                //Sync Vouchers.
                                checkForNewVouchers(GUID, PathToVismaCommonFiles, PathToVismaCompany, version, bookingYears);
                                masterClientLogMessage += "<br>" + DateTime.Now + " VER Sync: OK.<br> ";
                            }
                            catch (Exception e)
                            {
                                EventLog.WriteEntry(sSource, "Voucher Sync failed with exception: " + e, EventLogEntryType.Error, 0);
                                masterClientLogMessage += "<br>" + DateTime.Now + " VER Sync failed with exeption: " + e + ".<br> ";
                            }

                            // New suppliers from the cloud are created in Visma before supplier
                            // invoices are processed in the same pass.
                            if (UsgSup == "1")
                            {
                                try
                                {
                                    //Sync new suppliers from the cloud.
                                    Console.WriteLine("Starting checkForNewSuppliers");
                                    checkForNewSuppliers(GUID, PathToVismaCommonFiles, PathToVismaCompany, version);
                                    masterClientLogMessage += "<br>" + DateTime.Now + " NEWSUP Sync: OK.<br> ";
                                }
                                catch (Exception e)
                                {
                                    EventLog.WriteEntry(sSource, "New Suppliers Sync failed with exception: " + e,
                                        EventLogEntryType.Error, 0);
                                    masterClientLogMessage += "<br>" + DateTime.Now + " NEWSUP Sync failed with exeption: " + e +
                                                              ".<br> ";
                                }
                            }

                            if (UsgSI == "1")
                            {
                                try
                                {
                                    //Sync Supplier Invoices.
                                    Console.WriteLine("Starting checkForNewSupplierInvoices");
                                    // IsUsgArtKont and AddMissArt, taken from the company
                                    // settings, are passed only to the supplier-invoice sync.
                                    checkForNewSupplierInvoices(GUID, PathToVismaCommonFiles, PathToVismaCompany, version, IsUsgArtKont,
                                        AddMissArt);
                                    masterClientLogMessage += "<br>" + DateTime.Now + " SUI Sync: OK.<br> ";
                                }
                                catch (Exception e)
                                {
                                    EventLog.WriteEntry(sSource, "Supplier Invoices Sync failed with exception: " + e,
                                        EventLogEntryType.Error, 0);
                                    masterClientLogMessage += "<br>" + DateTime.Now + " SUI Sync failed with exeption: " + e +
                                                              ".<br> ";
                                }
                            }
                            else
                            {
                                masterClientLogMessage += "<br>" + DateTime.Now + " SUI Sync. Skipping. <br>";
                            }

                            if (UsgCI == "1")
                            {
                                try
                                {
                                    //Sync Customer Invoices.
                                    Console.WriteLine("Starting checkForNewCustomerInvoices");
                                    checkForNewCustomerInvoices(GUID, PathToVismaCommonFiles, PathToVismaCompany, version);
                                    masterClientLogMessage += DateTime.Now + " CUI Sync: OK.<br> ";
                                }
                                catch (Exception e)
                                {
                                    EventLog.WriteEntry(sSource, "Customer Invoices Sync failed with exception: " + e,
                                        EventLogEntryType.Error, 0);
                                    masterClientLogMessage += DateTime.Now + " CUI Sync failed with exeption: " + e + ".<br><br> ";
                                }
                            }
                            else
                            {
                                masterClientLogMessage += DateTime.Now + " CUI Sync. Skipping. <br>";
                            }

                            //Syncronize Registers

                            // Get HasManuallyAskedForRegisterUpdate.
                            var hasManuallyAskedForRegisterUpdate = "";
                            try
                            {
                                // The manual-request flag is read once and reset to 0 straight
                                // away, so one request triggers the register syncs in this run
                                // only. If the reset throws, the value 1 has already been stored
                                // and still counts below.
                                hasManuallyAskedForRegisterUpdate = clientGetManuallyAskedForRegisterSync( GUID );
                                masterClientLogMessage += "<br>" + DateTime.Now + " HasManuallyAskedForRegisterUpdate: " + hasManuallyAskedForRegisterUpdate + ".<br> ";
                                if (hasManuallyAskedForRegisterUpdate == "1")
                                {
                                    clientSetManuallyAskedForRegisterSync( GUID, "0" );
                                }
                            }
                            catch ( Exception e )
                            {
                                EventLog.WriteEntry( sSource, "Customer Invoices Sync failed with exception: " + e, EventLogEntryType.Error, 0 );
                                masterClientLogMessage += DateTime.Now + " HasManuallyAskedForRegisterUpdate failed with exeption: " + e + ".<br> ";
                            }



                            //Schedule Reg Update.

                            //Convert schedule times...
                            TimeSpan syncStart1 = new TimeSpan(12, 5, 0);
                            // Each window compares the local time of day with an exclusive start
                            // and an inclusive end. For example, 12:05:00 exactly is outside the
                            // first window, while 12:05:01 through 12:21:00 is inside; the second
                            // window runs from just after 18:00:00 up to 18:16:00.
                            TimeSpan syncEnd1 = new TimeSpan(12, 21, 0);
                            TimeSpan syncStart2 = new TimeSpan(18, 0, 0);
                            TimeSpan syncEnd2 = new TimeSpan(18, 16, 0);


							var now = DateTime.Now.TimeOfDay;
							var hasManualSync = hasManuallyAskedForRegisterUpdate == "1";
							// Any one of four conditions starts the register syncs: either time
							// window, the serviceStart argument, or a pending manual request.
							if ((now > syncStart1 && now <= syncEnd1) || (now > syncStart2 && now <= syncEnd2) || argsZero == "serviceStart" || hasManualSync)
							{
                                if ( argsZero == "serviceStart" )
                                {
                                    masterClientLogMessage += DateTime.Now + " Service started so syncing registers:<br> ";
                                }

                                
                                

                                // Each register sync below runs only if its flag is exactly 1, and
                                // its own catch logs a failure without stopping the next one. The
                                // counts they return are only written to the log.
                                if ( UsgSup == "1" )
                                {
                                    try
                                    {
                                        var syncedSuppliers = getSuppliers( GUID, PathToVismaCommonFiles, PathToVismaCompany, version );
                                        masterClientLogMessage += DateTime.Now + " SUP Sync: OK (" + syncedSuppliers + ").<br> ";
                                    }
                                    catch ( Exception e )
                                    {
                                        EventLog.WriteEntry( sSource, "Try getSuppliers() failed. " + e, EventLogEntryType.Error, 0 );
                                        masterClientLogMessage += DateTime.Now + " SUP Sync failed with exception: " + e + ".<br> ";
                                    }
                                }
                                else
                                {
                                    masterClientLogMessage += DateTime.Now + " SUP Sync. Skipping. <br>";
                                }

                                if ( UsgCus == "1" )
                                {
                                    try
                                    {
                                        var syncedCustomers = getCustomers( GUID, PathToVismaCommonFiles, PathToVismaCompany, version );
                                        masterClientLogMessage += DateTime.Now + " CUS Sync: OK (" + syncedCustomers + ").<br> ";
                                    }
                                    catch ( Exception e )
                                    {
                                        EventLog.WriteEntry( sSource, "Try getCustomers() failed. " + e, EventLogEntryType.Error, 0 );
                                        masterClientLogMessage += DateTime.Now + " CUS Sync failed with exception: " + e + ".<br> ";
                                    }
                                }
                                else
                                {
                                    masterClientLogMessage += DateTime.Now + " CUS Sync. Skipping. <br>";
                                }

                                if ( UsgArt == "1" )
                                {
                                    try
                                    {
                                        //Get articles
                                        var syncedArticles = getArticles( GUID, PathToVismaCommonFiles, PathToVismaCompany, version );
                                        masterClientLogMessage += DateTime.Now + " ART Sync: OK (" + syncedArticles + ").<br> ";
                                    }
                                    catch ( Exception e )
                                    {
                                        EventLog.WriteEntry( sSource, "Try getArticles() failed. " + e, EventLogEntryType.Error, 0 );
                                        masterClientLogMessage += DateTime.Now + " ART Sync failed with exception: " + e + ".<br> ";
                                    }
                                }
                                else
                                {
                                    masterClientLogMessage += DateTime.Now + " ART Sync. Skipping. <br>";
                                }

                                if ( UsgCoA == "1" )
                                {
                                    try
                                    {
                                        //Sync chart of accounts.
                                        var syncedCoAs = getChartOfAccounts( GUID, PathToVismaCommonFiles, PathToVismaCompany, version );
                                        masterClientLogMessage += DateTime.Now + " COA Sync: OK (" + syncedCoAs + ").<br> ";
                                    }
                                    catch ( Exception e )
                                    {
                                        EventLog.WriteEntry( sSource, "Chart of Accounts Sync failed with exception: " + e, EventLogEntryType.Error, 0 );
                                        masterClientLogMessage += DateTime.Now + " COA Sync failed with exception: " + e + ".<br>";
                                    }
                                }
                                else
                                {
                                    masterClientLogMessage += DateTime.Now + " COA sync. Skipping. <br>";
                                }

                                if ( UsgPro == "1" )
                                {
                                    try
                                    {
                                        //Projects Sync.
                                        var syncedProjects = syncProjects( GUID, PathToVismaCommonFiles, PathToVismaCompany, version );
                                        masterClientLogMessage += DateTime.Now + " PRO Sync: OK (" + syncedProjects + ").<br> ";
                                    }
                                    catch ( Exception e )
                                    {
                                        EventLog.WriteEntry( sSource, "Projects Sync failed with exception: " + e, EventLogEntryType.Error, 0 );
                                        masterClientLogMessage += DateTime.Now + " PRO Sync failed with exception: " + e + ".<br> ";
                                    }
                                }
                                else
                                {
                                    masterClientLogMessage += DateTime.Now + " PRO Sync. Skipping. <br>";
                                }

                                if ( UsgRes == "1" )
                                {
                                    try
                                    {
                                        //it sync Result Units
                                        var syncedResultUnits = syncResultUnits( GUID, PathToVismaCommonFiles, PathToVismaCompany, version );
                                        masterClientLogMessage += DateTime.Now + " RES Sync: OK (" + syncedResultUnits + ").<br> ";
                                    }
                                    catch ( Exception e )
                                    {
                                        EventLog.WriteEntry( sSource, "Result Units Sync failed with exception: " + e, EventLogEntryType.Error, 0 );
                                        masterClientLogMessage += DateTime.Now + " RES Sync failed with exception: " + e + ".<br> ";
                                    }
                                }
                                else
                                {
                                    masterClientLogMessage += DateTime.Now + " RES Sync. Skipping. <br>";
                                }

                                if ( UsgCur == "1" )
                                {
                                    try
                                    {
                                        //Currency Sync.
                                        var syncedCurrencies = syncCurrencies( GUID, PathToVismaCommonFiles, PathToVismaCompany, version );
                                        masterClientLogMessage += DateTime.Now + " CUR sync: OK (" + syncedCurrencies + ").<br> ";
                                    }
                                    catch ( Exception e )
                                    {
                                        EventLog.WriteEntry( sSource, "Currencies Sync failed with exception: " + e, EventLogEntryType.Error, 0 );
                                        masterClientLogMessage += DateTime.Now + " CUR Sync failed with exception: " + e + ".<br> ";
                                    }
                                }
                                else
                                {
                                    masterClientLogMessage += DateTime.Now + " CUR Sync. Skipping. <br>";
                                }

                                //Paid info.
                                if ( UsgSIP == "1" )
                                {
                                    try
                                    {
                                        // Update supplier invoice payment status.
                                        var syncedSIPs = updateSupplierInvoicePayment( GUID, PathToVismaCommonFiles, PathToVismaCompany );
                                        masterClientLogMessage += DateTime.Now + " SIP Sync: OK (" + syncedSIPs + ").<br> ";
                                    }
                                    catch ( Exception e )
                                    {
                                        EventLog.WriteEntry( sSource, "Supplier Invoice Payment Status failed with exception: " + e, EventLogEntryType.Error, 0 );
                                        masterClientLogMessage += DateTime.Now + " SIP Sync failed with exception: " + e + ".<br> ";
                                    }
                                }
                                else
                                {
                                    masterClientLogMessage += DateTime.Now + " SIP Sync. Skipping. <br>";
                                }


                            }
                            else
                            {
                                // Outside the windows only this note is logged; the per-run syncs
                                // above have already happened.
                                masterClientLogMessage += DateTime.Now + " Reg synk not within scheduled time span. Time: " + now + " (Start1: " + syncStart1 + " End1: " + syncEnd1 + " Start2: " + syncStart2 + " End2: " + syncEnd2 + ")<br>";
                            }

                        }
                    }
                    // Reached after the last company, even if some steps failed, and also when the
                    // list held no companies.
                    EventLog.WriteEntry(sSource, "Scheduled Syncronization completed. ", EventLogEntryType.Information,0);
                    masterClientLogMessage += "<br>" + DateTime.Now + " Scheduled Syncronization completed.<br><br>";
                    #endregion
                }
                catch (Exception e)
                {
                    // Reached when fetching or loading the company list fails, or when an
                    // exception escapes one company's processing, which ends the loop for every
                    // company after it.
                    EventLog.WriteEntry(sSource, "ERROR: Failed to get Array of companies. Exception: " + e, EventLogEntryType.Error, 0);
                    masterClientLogMessage += DateTime.Now + " Failed to get Array of companies. Exception: " + e + ".<br> ";
                }

                #endregion
            }

            // The whole run log is URL-encoded in one piece, so characters such as <, & and spaces
            // survive being placed in a request.
            var masterClientLogMessageEncoded = HttpUtility.UrlEncode( masterClientLogMessage );

            //Save master log at the server
            try
            {
                // The log is sent on every run, including when the license was not verified,
                // together with the current value of masterClientLogMessageHasError. A failure
                // here is recorded only in the local event log.
                clientMasterLogAtServer( licenseKey, masterClientLogMessageEncoded, masterClientLogMessageHasError );
            }
            catch ( Exception e )
            {
                EventLog.WriteEntry( sSource, "Master Log Sync failed with exception: " + e, EventLogEntryType.Error, 0 );
            }

        }
    }
}
