using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The program's state is static: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VismaIntegration.Tests
{
    // Lays out a Visma company in the ADK stand-in's file format and reads its tables back.
    public class Company
    {
        public readonly string Common = NewFolder();
        public readonly string Folder = NewFolder();

        internal static string NewFolder()
        {
            // A new folder on every call, so tests never share tables.
            var folder = Path.Combine(Path.GetTempPath(), "adk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Record(0, "1001", 1, "Acme AB"): field numbers and values, in turn.
        public static string Record(params object[] fieldsAndValues)
        {
            // Arguments go in pairs, so an odd count throws on the missing value. Values are
            // written in the invariant culture, so 11.5 stays "11.5" in any culture, and escaped
            // so that "&" or "<" keeps the table valid XML.
            var xml = "<Record>";
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
                xml += "<Field n=\"" + fieldsAndValues[i] + "\">" + SecurityElement.Escape(Convert.ToString(fieldsAndValues[i + 1], CultureInfo.InvariantCulture)) + "</Field>";
            return xml + "</Record>";
        }

        public void Table(int table, params string[] records)
        {
            // Replaces the whole table. With no records it writes an empty table.
            File.WriteAllText(Path.Combine(Folder, table + ".xml"), "<Table>" + string.Concat(records) + "</Table>");
        }

        public XElement[] Records(int table)
        {
            var file = Path.Combine(Folder, table + ".xml");
            // A table that was never written reads as having no records.
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("Record").ToArray() : new XElement[0];
        }

        public static string Field(XElement record, int field)
        {
            // A missing field reads as "", the same as an empty one.
            return record.Elements("Field").Where(f => (int)f.Attribute("n") == field).Select(f => f.Value).FirstOrDefault() ?? "";
        }

        // The rows kept inside a head record (an invoice's rows, say).
        public static XElement[] Rows(XElement record)
        {
            return record.Elements("Rows").Elements("Record").ToArray();
        }

        // Runs a job as on a machine whose culture is the one named (sv-SE: a decimal comma).
        public static void InCulture(string name, Action job)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            // The caller's culture comes back even when the job throws, so later tests keep their
            // own.
            try { job(); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        // The ADK day number of a date.
        public static int Day(int year, int month, int day)
        {
            // The time of day is zero, so the cast only drops the fraction. The OA date of
            // 1899-12-30 is 0, so that day gives 2415019. Day(2026, 1, 1) is 46023 + 2415019 =
            // 2461042.
            return (int)new DateTime(year, month, day).ToOADate() + 2415019;
        }
    }
}
