/*
 * Walks the project records and then the result unit records of a Visma company database through
 * the ADK native API, builds an XML list for each set and posts it to the backend under the
 * caller's GUID. Both methods follow the same order: openVisma, create a data handle, read the
 * first record, step with AdkNext until the record code stops changing, AdkDeleteStruct, HTTP
 * POST, AdkClose, logSync. A field read that fails is logged to the event log and the record is
 * still written to the XML. Only a failed openVisma leaves the method as an exception; POST and
 * close failures are logged and the method carries on.
 */
using System;
using System.Net;
using System.IO;
using System.Diagnostics;
using AdkNetWrapper;

namespace VismaIntegration
{
    public partial class Program
    {
        /// <summary>
        /// Returns how many Project elements went into the XML, not how many the backend accepted.
        /// apiUrl is joined directly to the route and the GUID, so it must carry its own trailing
        /// separator.
        /// </summary>
        public static Int32 syncProjects(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string BridgeVersion)
        {
            // Raised once for each Project element appended, both for the first record and inside
            // the loop.
            Int32 RecordCount = 0;
            //  Open Visma Database
            try
            {
                // openVisma reports failure as a string rather than by throwing.
                String strOpen = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                // Any value other than "SUCCESS" becomes an exception carrying that text, so the
                // catch below logs it.
                if (strOpen != "SUCCESS") throw new Exception(strOpen);
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() openVisma error: " + Ex, System.Diagnostics.EventLogEntryType.Error, 0);
                // Because of the rethrow, a database that fails to open means no handle, no POST,
                // no AdkClose and no logSync for this call.
                throw;
            }
            //  Create HTTP-POST data
            Api.ADKERROR adkerror;

            // The returned int is the handle that every AdkFirst, AdkNext and AdkGet call below
            // works on, and AdkDeleteStruct releases it after the loop.
            int projectStruct = Api.AdkCreateData(10);
            adkerror = Api.AdkFirst(projectStruct);
            // lRc 0 means success. If it is not 0, no Project element is written for the first
            // record, but the field reads and the loop still run.
            Boolean hasFirstProject = adkerror.lRc == 0;

            // Each string buffer starts as as many spaces as the length passed to AdkGetStr, so
            // the native call has that much room to write into. Every string field below follows
            // the same pattern.
            string PROJECT_CODE_OF_PROJECT = new string(' ', 10);
            adkerror = Api.AdkGetStr(projectStruct, 0, ref PROJECT_CODE_OF_PROJECT, 10);
            // A failed read is only logged. The variable is still written into the XML afterwards.
            if (adkerror.lRc != 0)
            {
                string szErrorText = new string(' ', 200);
                int lSubCode = 0;
                // The error text goes into a 200-character buffer, with sub code 0.
                Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() ADK_PROJECT_CODE_OF_PROJECT error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
            }
            string PROJECT_NAME = new string(' ', 50);
            adkerror = Api.AdkGetStr(projectStruct, 1, ref PROJECT_NAME, 50);
            if (adkerror.lRc != 0)
            {
                string szErrorText = new string(' ', 200);
                int lSubCode = 0;
                Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() ADK_PROJECT_NAME error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
            }
            string PROJECT_RESPONSIBLE_OF_PROJECT = new string(' ', 20);
            adkerror = Api.AdkGetStr(projectStruct, 5, ref PROJECT_RESPONSIBLE_OF_PROJECT, 20);
            if (adkerror.lRc != 0)
            {
                string szErrorText = new string(' ', 200);
                int lSubCode = 0;
                Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() ADK_PROJECT_RESPONSIBLE_OF_PROJECT error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
            }
            string PROJECT_NOTE_ABOUT_WORKPLACE = new string(' ', 35);
            adkerror = Api.AdkGetStr(projectStruct, 13, ref PROJECT_NOTE_ABOUT_WORKPLACE, 35);
            if (adkerror.lRc != 0)
            {
                string szErrorText = new string(' ', 200);
                int lSubCode = 0;
                Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() ADK_PROJECT_NOTE_ABOUT_WORKPLACE error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
            }
            // AdkGetBool writes into an Int32, so IsClosed is sent as integer text such as 0, not
            // as true or false.
            Int32 PROJECT_CLOSED = 0;
            adkerror = Api.AdkGetBool(projectStruct, 20, ref PROJECT_CLOSED);
            if (adkerror.lRc != 0)
            {
                string szErrorText = new string(' ', 200);
                int lSubCode = 0;
                Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() ADK_PROJECT_CLOSED error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // The XML is built by plain concatenation. The root carries the default namespace, and
            // every child element inherits it.
            string sXML = "";

            sXML += "<ArrayOfProject xmlns='https://api.valderel.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";
            if (hasFirstProject)
            {
                sXML += "    <Project>";
                // "&" is replaced first so that entities added later are not escaped again. For
                // example, "A&B<C" becomes "A&amp;B&lt;C"; if "<" went first, "&lt;" would then
                // turn into "&amp;lt;".
                sXML += "        <Code>" + PROJECT_CODE_OF_PROJECT.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Code>";
                sXML += "        <Name>" + PROJECT_NAME.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                sXML += "        <Responsible>" + PROJECT_RESPONSIBLE_OF_PROJECT.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Responsible>";
                sXML += "        <Workplace>" + PROJECT_NOTE_ABOUT_WORKPLACE.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Workplace>";
                sXML += "        <IsClosed>" + PROJECT_CLOSED.ToString() + "</IsClosed>";
                sXML += "    </Project>";
                RecordCount++;
            }

            // Holds the code of the previous record, so each pass can tell whether the cursor
            // moved.
            string OLD_PROJECT_CODE_OF_PROJECT = PROJECT_CODE_OF_PROJECT;
            Boolean exitNextLoop = false;
            // A do-while, so at least one AdkNext and one comparison happen even when there was no
            // first record.
            do
            {
                // The result of AdkNext is not tested, because the next read overwrites adkerror.
                // The end of the records is found only through the code comparison below.
                adkerror = Api.AdkNext(projectStruct);

                // Each field is reset to a fresh padded buffer before every read, so each native
                // call gets a buffer of the stated size.
                PROJECT_CODE_OF_PROJECT = new string(' ', 10);
                adkerror = Api.AdkGetStr(projectStruct, 0, ref PROJECT_CODE_OF_PROJECT, 10);
                if (adkerror.lRc != 0)
                {
                    string szErrorText = new string(' ', 200);
                    int lSubCode = 0;
                    Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() Loop ADK_PROJECT_CODE_OF_PROJECT error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
                }
                PROJECT_NAME = new string(' ', 50);
                adkerror = Api.AdkGetStr(projectStruct, 1, ref PROJECT_NAME, 50);
                if (adkerror.lRc != 0)
                {
                    string szErrorText = new string(' ', 200);
                    int lSubCode = 0;
                    Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() Loop ADK_PROJECT_NAME error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
                }
                PROJECT_RESPONSIBLE_OF_PROJECT = new string(' ', 20);
                adkerror = Api.AdkGetStr(projectStruct, 5, ref PROJECT_RESPONSIBLE_OF_PROJECT, 20);
                if (adkerror.lRc != 0)
                {
                    string szErrorText = new string(' ', 200);
                    int lSubCode = 0;
                    Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() ADK_PROJECT_RESPONSIBLE_OF_PROJECT error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
                }
                PROJECT_NOTE_ABOUT_WORKPLACE = new string(' ', 35);
                adkerror = Api.AdkGetStr(projectStruct, 13, ref PROJECT_NOTE_ABOUT_WORKPLACE, 35);
                if (adkerror.lRc != 0)
                {
                    string szErrorText = new string(' ', 200);
                    int lSubCode = 0;
                    Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() ADK_PROJECT_NOTE_ABOUT_WORKPLACE error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
                }
                PROJECT_CLOSED = 0;
                adkerror = Api.AdkGetBool(projectStruct, 20, ref PROJECT_CLOSED);
                if (adkerror.lRc != 0)
                {
                    string szErrorText = new string(' ', 200);
                    int lSubCode = 0;
                    Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() Loop ADK_PROJECT_CLOSED error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // A code equal to the previous one ends the loop without writing that record. With
                // codes A, B and C, if the read after C gives C again, the loop stops with
                // RecordCount 3. Two neighbouring records that share a code would also end the
                // walk.
                if (OLD_PROJECT_CODE_OF_PROJECT == PROJECT_CODE_OF_PROJECT)
                {
                    exitNextLoop = true;
                }
                else
                {
                    sXML += "    <Project>";
                    sXML += "        <Code>" + PROJECT_CODE_OF_PROJECT.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Code>";
                    sXML += "        <Name>" + PROJECT_NAME.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                    sXML += "        <Responsible>" + PROJECT_RESPONSIBLE_OF_PROJECT.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Responsible>";
                    sXML += "        <Workplace>" + PROJECT_NOTE_ABOUT_WORKPLACE.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Workplace>";
                    sXML += "        <IsClosed>" + PROJECT_CLOSED.ToString() + "</IsClosed>";
                    sXML += "    </Project>";
                    RecordCount++;
                }

                // Updated on every pass, so the comparison is always against the record read just
                // before.
                OLD_PROJECT_CODE_OF_PROJECT = PROJECT_CODE_OF_PROJECT;

            } while (!exitNextLoop);

            // With no records the result is an empty ArrayOfProject root, and that is still
            // posted.
            sXML += "</ArrayOfProject>";

            // The handle is released before the network call. A failed release is only logged.
            adkerror = Api.AdkDeleteStruct(projectStruct);
            if (adkerror.lRc != 0)
            {
                string szErrorText = new string(' ', 200);
                int lSubCode = 0;
                Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() Loop AdkDeleteStruct error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            //  Send HTTP-POST to backend
            try
            {
                // ServicePointManager settings apply to the whole process, so they also affect
                // every later request made by other code.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // With Expect100Continue, the client sends an Expect header and waits for the
                // server's 100 Continue before it sends the body.
                ServicePointManager.Expect100Continue = true;

                // ContentLength must be the UTF-8 byte count, not the string length. "Å" is one
                // char but two bytes.
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(sXML);
                WebRequest webRequest = WebRequest.Create(apiUrl + "client/addListOfProjects/" + GUID);
                webRequest.Credentials = new NetworkCredential(un, pw);
                webRequest.Method = "POST";
                webRequest.ContentLength = buffer.Length;
                // The body is the raw XML string, sent under this content type.
                webRequest.ContentType = "application/x-www-form-urlencoded";
                System.IO.Stream os = webRequest.GetRequestStream();
                os.Write(buffer, 0, buffer.Length);
                os.Close();
                // For HTTP, GetResponse throws WebException on an error status. That lands in the
                // catch below, so a rejected post is only logged.
                WebResponse response = webRequest.GetResponse();
                response.Close();
                response.Dispose();
            }
            catch (Exception Ex)
            {
                // The method continues after a failed POST, so logSync runs and RecordCount is
                // returned even though nothing reached the backend.
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() WebRequest addListOfProjects error: " + Ex, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            //  Return
            try
            {
                // Closing sits in its own try, so a close failure does not stop logSync or the
                // return.
                Api.AdkClose();
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncProjects() AdkClose error (005): " + Ex, System.Diagnostics.EventLogEntryType.Error, 0);
            }
            // Runs after every call that got past openVisma, whatever the POST outcome was.
            logSync(GUID, "Visma", "ListOfProjects", BridgeVersion);
            return RecordCount;
        }

        /// <summary>
        /// Same flow as syncProjects, with a separate data handle and two string fields per record.
        /// Returns the number of ResultUnit elements written.
        /// </summary>
        public static Int32 syncResultUnits(string GUID, string PathToVismaCommonFiles, string PathToVismaCompany, string BridgeVersion)
        {
            // Counts ResultUnit elements appended, first record included.
            Int32 RecordCount = 0;
            //  Open Visma Database
            try
            {
                String strOpen = openVisma(PathToVismaCommonFiles, PathToVismaCompany);
                // Any result other than "SUCCESS" is raised so the catch can log it and rethrow.
                if (strOpen != "SUCCESS") throw new Exception(strOpen);
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncResultUnits() openVisma error: " + Ex, System.Diagnostics.EventLogEntryType.Error, 0);
                // Rethrowing skips the rest of the method: no POST, no close and no logSync.
                throw;
            }
            //  Create HTTP-POST data
            Api.ADKERROR adkerror;

            // Handle for every later read, released by AdkDeleteStruct after the loop.
            int resultUnitStruct = Api.AdkCreateData(25);
            adkerror = Api.AdkFirst(resultUnitStruct);
            // If lRc is not 0 there is no first record. The reads and the loop still run, but no
            // element is written for it.
            Boolean hasFirstResultUnit = adkerror.lRc == 0;
            string ADK_DB_CODE_OF_PROFIT_CENTRE = new string(' ', 6);
            // The code is read from field index 1 and the name from index 2, with buffers of 6 and
            // 20 characters.
            adkerror = Api.AdkGetStr(resultUnitStruct, 1, ref ADK_DB_CODE_OF_PROFIT_CENTRE, 6);
            if (adkerror.lRc != 0)
            {
                string szErrorText = new string(' ', 200);
                int lSubCode = 0;
                Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncResultUnits() ADK_CODE_OF_PROFIT_CENTRE_CODE error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
            }
            string ADK_CODE_OF_PROFIT_CENTRE_NAME = new string(' ', 20);
            adkerror = Api.AdkGetStr(resultUnitStruct, 2, ref ADK_CODE_OF_PROFIT_CENTRE_NAME, 20);
            if (adkerror.lRc != 0)
            {
                string szErrorText = new string(' ', 200);
                int lSubCode = 0;
                Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncResultUnits() ADK_CODE_OF_PROFIT_CENTRE_NAME error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            string sXML = "";

            // Root element with the same namespace as the project list. Children inherit it.
            sXML += "<ArrayOfResultUnit xmlns='https://api.valderel.example/api.svc/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'>";
            if (hasFirstResultUnit)
            {
                sXML += "    <ResultUnit>";
                // The same escaping order as for projects, with "&" first so that the entities
                // produced are not escaped twice.
                sXML += "        <Code>" + ADK_DB_CODE_OF_PROFIT_CENTRE.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Code>";
                sXML += "        <Name>" + ADK_CODE_OF_PROFIT_CENTRE_NAME.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                sXML += "    </ResultUnit>";
                RecordCount++;
            }


            // The previous code, compared after each AdkNext to detect that the cursor did not
            // move.
            string OLD_ADK_DB_CODE_OF_PROFIT_CENTRE = ADK_DB_CODE_OF_PROFIT_CENTRE;
            Boolean exitNextLoop = false;
            do
            {
                // The AdkNext result is overwritten by the read that follows. Only a repeated code
                // ends the loop.
                adkerror = Api.AdkNext(resultUnitStruct);
                ADK_DB_CODE_OF_PROFIT_CENTRE = new string(' ', 6);
                adkerror = Api.AdkGetStr(resultUnitStruct, 1, ref ADK_DB_CODE_OF_PROFIT_CENTRE, 6);
                if (adkerror.lRc != 0)
                {
                    string szErrorText = new string(' ', 200);
                    int lSubCode = 0;
                    Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "syncResultUnits() Loop ADK_DB_CODE_OF_PROFIT_CENTRE error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
                }
                ADK_CODE_OF_PROFIT_CENTRE_NAME = new string(' ', 20);
                adkerror = Api.AdkGetStr(resultUnitStruct, 2, ref ADK_CODE_OF_PROFIT_CENTRE_NAME, 20);
                if (adkerror.lRc != 0)
                {
                    string szErrorText = new string(' ', 200);
                    int lSubCode = 0;
                    Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                    System.Diagnostics.EventLog.WriteEntry(sSource, "syncResultUnits() Loop ADK_CODE_OF_PROFIT_CENTRE_NAME error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
                }

                // With codes X and Y, if the read after Y yields Y again, the loop exits and
                // RecordCount stays 2. A repeated code between neighbouring records also stops it.
                if (OLD_ADK_DB_CODE_OF_PROFIT_CENTRE == ADK_DB_CODE_OF_PROFIT_CENTRE)
                {
                    exitNextLoop = true;
                }
                else
                {
                    sXML += "    <ResultUnit>";
                    sXML += "        <Code>" + ADK_DB_CODE_OF_PROFIT_CENTRE.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Code>";
                    sXML += "        <Name>" + ADK_CODE_OF_PROFIT_CENTRE_NAME.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;") + "</Name>";
                    sXML += "    </ResultUnit>";
                    RecordCount++;
                }

                // Set on every pass so the next comparison uses the latest code.
                OLD_ADK_DB_CODE_OF_PROFIT_CENTRE = ADK_DB_CODE_OF_PROFIT_CENTRE;

            } while (!exitNextLoop);

            // With no result units, an empty ArrayOfResultUnit is still posted.
            sXML += "</ArrayOfResultUnit>";

            // Released before the network call. An error here is only logged.
            adkerror = Api.AdkDeleteStruct(resultUnitStruct);
            if (adkerror.lRc != 0)
            {
                string szErrorText = new string(' ', 200);
                int lSubCode = 0;
                Api.AdkGetErrorText(ref adkerror, lSubCode, ref szErrorText, 200);
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncResultUnits() AdkDeleteStruct error: " + szErrorText, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            //  Send HTTP-POST to backend
            try
            {
                // A process-wide setting, applied again here because this method may run without
                // syncProjects.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;

                // ContentLength below uses this UTF-8 byte count, which exceeds the character
                // count for non-ASCII names.
                byte[] bufferResultUnits = System.Text.Encoding.UTF8.GetBytes(sXML);
                WebRequest webRequestResultUnits = WebRequest.Create(apiUrl + "client/addListOfResultUnits/" + GUID);
                webRequestResultUnits.Credentials = new NetworkCredential(un, pw);
                webRequestResultUnits.Method = "POST";
                webRequestResultUnits.ContentLength = bufferResultUnits.Length;
                webRequestResultUnits.ContentType = "application/x-www-form-urlencoded";
                System.IO.Stream os = webRequestResultUnits.GetRequestStream();
                os.Write(bufferResultUnits, 0, bufferResultUnits.Length);
                os.Close();
                // A failing status surfaces as an exception here, which is logged below and not
                // rethrown.
                WebResponse response = webRequestResultUnits.GetResponse();
                response.Close();
                response.Dispose();
            }
            catch (Exception Ex)
            {
                // After a failed POST the method still closes the database, calls logSync and
                // returns the count.
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncResultUnits() WebRequest addListOfResultUnits error: " + Ex, System.Diagnostics.EventLogEntryType.Error, 0);
            }

            //  Return
            try
            {
                // Its own try, so a close error cannot stop logSync or the return value.
                Api.AdkClose();
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry(sSource, "syncResultUnits() AdkClose error (006): " + Ex, System.Diagnostics.EventLogEntryType.Error, 0);
            }
            // Called after every run that opened the database, whether or not the POST succeeded.
            logSync(GUID, "Visma", "ListOfResultUnits", BridgeVersion);
            return RecordCount;
        }
    }
}
