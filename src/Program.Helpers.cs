/*
 * Helpers for an integration program that talks to a web sync service and to the accounting system
 * through the ADK wrapper. The GET and POST helpers hand back the open WebResponse, while logSync,
 * clientMasterLogAtServer and updateDocStatus each build a small XML document from escaped values,
 * POST it as UTF-8 to the class-level apiUrl plus a route and a GUID, and then close the response
 * unread. Every web helper sets ServicePointManager to TLS 1.2 first, which applies to the whole
 * process. The remaining helpers write a local daily debug log, open a company in the accounting
 * system, read settings.ini and split a dash-separated license key.
 */
using System;
using System.Text;
using System.Data;
using AdkNetWrapper;
using System.Web;
using System.Net;
using System.IO;
using System.Diagnostics;


namespace VismaIntegration
{
    public partial class Program
    {
        /// <summary>
        /// The caller receives the response still open and has to close it; GetResponse throws
        /// WebException for error status codes, so nothing is returned in that case.
        /// </summary>
        public static WebResponse webRequestGET(String url)
        {

            // These ServicePointManager settings are process-wide, so they also apply to requests
            // made elsewhere afterwards; assigning Tls12 alone replaces any protocol flags set
            // earlier.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = true;
            WebRequest request = WebRequest.Create(url);
            request.Method = "GET";
            WebResponse response = request.GetResponse();
            return response;

        }

        /// <summary>
        /// ContentLength is the UTF-8 byte count, not the character count: "å=1" is 3 characters
        /// but 4 bytes.
        /// </summary>
        public static WebResponse webRequestPOST(String url, String postData)
        {

            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = true;
            Byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(postData);

            WebRequest request = WebRequest.Create(url);

            request.Method = "POST";
            request.ContentLength = byteArray.Length;
            request.ContentType = "application/x-www-form-urlencoded";

            // The body has to be fully written and the stream closed before GetResponse sends the
            // request.
            Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            WebResponse response = request.GetResponse();

            return response;
        }

        /// <summary>
        /// Appends to one file per calendar day, named yyyy-MM-dd-debug.txt under C:\TEMP.
        /// AppendText creates the file if it is missing but not the folder. Each entry is prefixed
        /// with DateTime.Now in the current culture's format.
        /// </summary>
        public static void logMessageToLocalLogFile(String msg)
        {
            string Date = DateTime.Today.ToString("yyyy-MM-dd");
            StreamWriter w = File.AppendText("C:\\TEMP\\" + Date + "-debug.txt");
            try
            {

                w.WriteLine(DateTime.Now + " " + msg);
             
            }
            finally
            {
                w.Close();
            }

        }

        /// <summary>
        /// Returns "SUCCESS" when AdkOpen reports lRc 0; otherwise it returns a prefix plus the ADK
        /// error text. Both paths are passed by ref as the wrapper requires.
        /// </summary>
        public static String openVisma(String SystemPath, String FtgPath)
        {
            String response = "";

            Api.ADKERROR adkError = Api.AdkOpen(ref SystemPath, ref FtgPath);

            if (adkError.lRc != 0)
            {
                // The wrapper writes the error text into a preallocated 200-character buffer, so
                // the returned text can keep trailing padding spaces.
                String lpMsg = new String(' ', 200);
                int cch = 0;
                Api.AdkGetErrorText(ref adkError, cch, ref lpMsg, 200);

                response = "ERORR: " + lpMsg;
            }
            else
            {
                response = "SUCCESS";
            }

            return response;
        }

        /// <summary>
        /// Expects settings.ini next to the executable, with the first line ignored and the second
        /// line reading "Licensekey=&lt;key&gt;". If the file has fewer than two lines, ReadLine
        /// returns null and the Replace call throws NullReferenceException.
        /// </summary>
        public static String getLicenseKeyFromIniFile()
        {

            String licenseKey = "";

            String filePath = AppDomain.CurrentDomain.BaseDirectory;

            StreamReader input = new StreamReader(Path.Combine(filePath, "settings.ini"));

            input.ReadLine();
            licenseKey = input.ReadLine().Replace("Licensekey=", "");

            input.Close();

            return licenseKey;
        }

        /// <summary>
        /// Reads the fourth line of settings.ini and strips a version prefix from it.
        /// </summary>
        public static String getVersionFromIniFile()
        {

            String version = "";

            String filePath = AppDomain.CurrentDomain.BaseDirectory;

            StreamReader input = new StreamReader(Path.Combine(filePath, "settings.ini"));

            input.ReadLine();
            input.ReadLine();
            input.ReadLine();
            version = input.ReadLine();



            // The order of the two replacements matters. "Version=1.00.005" loses its longer
            // prefix first and yields "5", while "Version=1.00.07" does not match the first
            // pattern and yields "7" from the second. Reversing them would turn the first example
            // into "05".
            version = version.Replace("Version=1.00.00", "");
            version = version.Replace("Version=1.00.0", "");

            input.Close();

            return version;
        }

        /// <summary>
        /// Takes the segment before the first dash. Parsing and re-formatting drops leading zeros,
        /// so "007-42" gives "7". A non-numeric segment throws FormatException.
        /// </summary>
        public static String getPartnerIDFromLicenseKey(String licenseKey)
        {
            String licenseKeyTemp = licenseKey;
            String[] keyValues = licenseKeyTemp.Split('-');
            int partnerIDlicenseKeyValue = int.Parse(keyValues[0]);

            return partnerIDlicenseKeyValue.ToString();
        }

        /// <summary>
        /// Takes the second dash-separated segment, so "007-042" gives "42". A key without a dash
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static String getCustomerIDFromLicenseKey(String licenseKey)
        {
            String licenseKeyTemp = licenseKey;
            String[] keyValues = licenseKeyTemp.Split('-');
            int customerIDlicenseKeyValue = int.Parse(keyValues[1]);

            return customerIDlicenseKeyValue.ToString();
        }

        public static void setCredentials(String partnerID)
        {
        }

        /// <summary>
        /// Posts one SyncLogEntry to client/logSync/&lt;GUID&gt;. SecurityElement.Escape turns
        /// XML-special characters such as &lt; and &amp; into entities, so free text cannot break
        /// the markup. GUID goes into the URL path unescaped.
        /// </summary>
        public static void logSync(String GUID, String source, String type, String BridgeVersion)
        {
            String xml = "";
			
            xml += "<ArrayOfSyncLogEntry xmlns='https://api.syncservice.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";
            xml += "    <SyncLogEntry>";
            xml += "        <Source>" + System.Security.SecurityElement.Escape(source) + "</Source>";
            xml += "        <Type>" + System.Security.SecurityElement.Escape(type) + "</Type>";
            xml += "        <BridgeVersion>" + System.Security.SecurityElement.Escape(BridgeVersion) + "</BridgeVersion>";
            xml += "    </SyncLogEntry>";
            xml += "</ArrayOfSyncLogEntry>";

            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = true;
            
            Byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(xml);


            WebRequest request = WebRequest.Create(apiUrl + "client/logSync/" + GUID);

            request.Credentials = new NetworkCredential(un, pw);


            request.Method = "POST";
            request.ContentLength = byteArray.Length;
            request.ContentType = "application/x-www-form-urlencoded";

            Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            // The response body is never read; a failed call shows up only as the WebException
            // that GetResponse throws.
            WebResponse response = request.GetResponse();
            
            response.Close();
            response.Dispose();
            
        }

        /// <summary>
        /// Posts one ClientMasterLogEntry to client/masterLog/&lt;GUID&gt;. hasError is a string
        /// and is written verbatim after escaping, so the caller chooses its textual form.
        /// </summary>
        public static void clientMasterLogAtServer(String GUID, String message, String hasError)
        {

            String xml = "";
			
            xml += "<ArrayOfClientMasterLogAtServer xmlns='https://api.syncservice.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";
            xml += "    <ClientMasterLogEntry>";
            xml += "        <Message>" + System.Security.SecurityElement.Escape(message) + "</Message>";
            xml += "        <HasError>" + System.Security.SecurityElement.Escape(hasError) + "</HasError>";
            xml += "    </ClientMasterLogEntry>";
            xml += "</ArrayOfClientMasterLogAtServer>";

            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = true;

            Byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(xml);


            WebRequest request = WebRequest.Create(apiUrl + "client/masterLog/" + GUID);

            request.Credentials = new NetworkCredential(un, pw);
	    

            request.Method = "POST";
            request.ContentLength = byteArray.Length;
            request.ContentType = "application/x-www-form-urlencoded";

            Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            WebResponse response = request.GetResponse();
            
            response.Close();
            response.Dispose();
            
        }
		
	/// <summary>
	/// Reports the outcome of one supplier invoice to
	/// client/updateSupplierInvoicesStatus/&lt;GUID&gt; as a single Invoice element. lopNummer is
	/// sent as AccountingSystemID, and the two accrual arguments become AccrualError and
	/// AccrualErrorMessage.
	/// </summary>
	public static void updateDocStatus(String GUID, String docID, String Status, String ErrorMessage, String lopNummer, String AccrualCreationError, String AccrualCreationErrorMessage)
        {
            String xml = "";
			
            xml += "<ArrayOfInvoice xmlns='https://api.syncservice.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";
            xml += "    <Invoice>";
            xml += "        <ID>" + System.Security.SecurityElement.Escape(docID) + "</ID>";
            xml += "        <Status>" + System.Security.SecurityElement.Escape(Status) + "</Status>";
            xml += "        <AccountingSystemID>" + System.Security.SecurityElement.Escape(lopNummer) + "</AccountingSystemID>";
            xml += "        <ErrorMessage>" + System.Security.SecurityElement.Escape(ErrorMessage) + "</ErrorMessage>";
            xml += "        <AccrualError>" + System.Security.SecurityElement.Escape(AccrualCreationError) + "</AccrualError>"; 
            xml += "        <AccrualErrorMessage>" + System.Security.SecurityElement.Escape(AccrualCreationErrorMessage) + "</AccrualErrorMessage>";
            xml += "    </Invoice>";
		
             xml += "</ArrayOfInvoice>";

             System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
             System.Net.ServicePointManager.Expect100Continue = true;

             Byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(xml);

             WebRequest request = WebRequest.Create(apiUrl + "client/updateSupplierInvoicesStatus/" + GUID);
			
             request.Credentials = new NetworkCredential(un, pw);

             request.Method = "POST";
             request.ContentLength = byteArray.Length;
             request.ContentType = "application/x-www-form-urlencoded";

             Stream dataStream = request.GetRequestStream();
             dataStream.Write(byteArray, 0, byteArray.Length);
             dataStream.Close();

             // As in the other posting helpers, the response only has to arrive: its content is
             // discarded and the connection is released by Close.
             WebResponse response = request.GetResponse();
	    
             response.Close();
             response.Dispose();
            
        }
        
        
    }
}
