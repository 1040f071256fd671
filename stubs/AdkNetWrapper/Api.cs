// Stand-in for Visma Administration's ADK (AdkNetWrapper.dll), the host program's own
// Windows-only API. It is not Visma's code: it is written from the calls in src/, with only
// those members, so that every job runs on a company laid out by hand. A real installation
// puts Visma's own AdkNetWrapper.dll in its place.
//
// The company is the folder given to AdkOpen. Each ADK table is one file in it, named by the
// table number that AdkCreateData gets (12.xml holds the suppliers):
//
//   <Table>
//     <Record>
//       <Field n="0">1001</Field>
//       <Field n="1">Acme AB</Field>
//       <Rows n="36"><Record><Field n="11">4010</Field></Record></Rows>
//     </Record>
//   </Table>
//
// Values are text: strings as set, doubles in invariant culture, dates as the ADK day number
// (OADate + 2415019), bools 0/1. Rows attached with AdkSetData are kept inside their head record.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AdkNetWrapper
{
    public class Api
    {
        public struct ADKERROR
        {
            public int lRc;
            internal string text;
        }

        public enum ADK_SORT_ORDER
        {
            ADK_SORT_PS_YEAR_YEARID_BUNT_SERIE_LEDG_LOPNR,
            ADK_SORT_PL_SER_LOPNR_TRANS_123_KOD_RAD_ART
        }

        class Record
        {
            public Dictionary<int, string> Fields = new Dictionary<int, string>();
            public Dictionary<int, List<Record>> Rows = new Dictionary<int, List<Record>>();
        }

        class Handle
        {
            public int Table;
            public Record Current = new Record();
            public Dictionary<int, string> SetSinceLoaded = new Dictionary<int, string>();
            public List<Record> Loaded;
            public int Position;
            public List<int> RowHandles;
        }

        // The tables whose number AdkAdd gives, and the field that holds it.
        static readonly Dictionary<int, int> numberField = new Dictionary<int, int> { { 6, 0 }, { 8, 0 }, { 12, 0 }, { 65, 1 } };

        static string company;
        static readonly Dictionary<int, Handle> handles = new Dictionary<int, Handle>();
        static int lastHandle;

        static ADKERROR Ok() => new ADKERROR();

        static ADKERROR Fail(string call, string why) => new ADKERROR { lRc = 1, text = call + ": " + why };

        static string Cut(string value, int length) => value.Length > length ? value.Substring(0, Math.Max(length, 0)) : value;

        public static ADKERROR AdkOpen(ref string systemPath, ref string companyPath)
        {
            if (!Directory.Exists(systemPath))
                return Fail("AdkOpen", "the folder of Visma's common files '" + systemPath + "' does not exist");
            if (!Directory.Exists(companyPath))
                return Fail("AdkOpen", "the company folder '" + companyPath + "' does not exist");
            company = companyPath;
            return Ok();
        }

        public static ADKERROR AdkClose()
        {
            company = null;
            return Ok();
        }

        public static ADKERROR AdkGetVersion(ref int major, ref int minor)
        {
            major = 1;
            minor = 0;
            return Ok();
        }

        public static ADKERROR AdkGetVariant(ref int variant, ref int session, ref string name, int length, ref string systemPath)
        {
            variant = 0;
            name = Cut("ADK stand-in", length);
            return Ok();
        }

        public static int AdkCreateData(int table)
        {
            handles[++lastHandle] = new Handle { Table = table };
            return lastHandle;
        }

        public static int AdkCreateDataRow(int table, int count)
        {
            var rows = new List<int>();
            for (int i = 0; i < count; i++)
                rows.Add(AdkCreateData(table));
            handles[++lastHandle] = new Handle { Table = table, RowHandles = rows };
            return lastHandle;
        }

        public static int AdkGetDataRow(int rows, int index)
        {
            Handle h;
            if (!handles.TryGetValue(rows, out h) || h.RowHandles == null || index < 0 || index >= h.RowHandles.Count)
                return 0;
            return h.RowHandles[index];
        }

        public static ADKERROR AdkSetData(int head, int field, int rows)
        {
            Handle h, r;
            if (!handles.TryGetValue(head, out h) || !handles.TryGetValue(rows, out r) || r.RowHandles == null)
                return Fail("AdkSetData", "field " + field + ": no such head or rows handle");
            h.Current.Rows[field] = r.RowHandles.Select(row => handles[row].Current).ToList();
            return Ok();
        }

        static ADKERROR Set(string call, int data, int field, string value)
        {
            Handle h;
            if (!handles.TryGetValue(data, out h))
                return Fail(call, "field " + field + ": no data handle " + data);
            h.Current.Fields[field] = value;
            h.SetSinceLoaded[field] = value;
            return Ok();
        }

        static ADKERROR Get(string call, int data, int field, out string value)
        {
            Handle h;
            value = "";
            if (!handles.TryGetValue(data, out h))
                return Fail(call, "field " + field + ": no data handle " + data);
            if (h.Current.Fields.ContainsKey(field))
                value = h.Current.Fields[field];
            return Ok();
        }

        public static ADKERROR AdkSetStr(int data, int field, ref string value) => Set("AdkSetStr", data, field, value ?? "");

        public static ADKERROR AdkGetStr(int data, int field, ref string value, int length)
        {
            string text;
            var error = Get("AdkGetStr", data, field, out text);
            if (error.lRc == 0)
                value = Cut(text, length);
            return error;
        }

        public static ADKERROR AdkSetDouble(int data, int field, double value) => Set("AdkSetDouble", data, field, value.ToString("R", CultureInfo.InvariantCulture));

        public static ADKERROR AdkGetDouble(int data, int field, ref double value)
        {
            string text;
            var error = Get("AdkGetDouble", data, field, out text);
            if (error.lRc != 0)
                return error;
            if (text == "")
                value = 0;
            else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return Fail("AdkGetDouble", "table " + handles[data].Table + " field " + field + ": '" + text + "' is not a number");
            return Ok();
        }

        public static ADKERROR AdkSetDate(int data, int field, int value) => Set("AdkSetDate", data, field, value.ToString(CultureInfo.InvariantCulture));

        public static ADKERROR AdkGetDate(int data, int field, ref int value)
        {
            string text;
            var error = Get("AdkGetDate", data, field, out text);
            if (error.lRc != 0)
                return error;
            if (text == "")
                value = 0;
            else if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return Fail("AdkGetDate", "table " + handles[data].Table + " field " + field + ": '" + text + "' is not a day number");
            return Ok();
        }

        public static ADKERROR AdkSetBool(int data, int field, int value) => Set("AdkSetBool", data, field, value != 0 ? "1" : "0");

        public static ADKERROR AdkGetBool(int data, int field, ref int value)
        {
            string text;
            var error = Get("AdkGetBool", data, field, out text);
            if (error.lRc == 0)
                value = text == "1" ? 1 : 0;
            return error;
        }

        static ADKERROR Table(string call, int data, out Handle h, out List<Record> records)
        {
            records = null;
            if (!handles.TryGetValue(data, out h))
                return Fail(call, "no data handle " + data);
            if (company == null)
                return Fail(call, "table " + h.Table + ": no company is open");
            records = new List<Record>();
            var file = Path.Combine(company, h.Table + ".xml");
            if (File.Exists(file))
                records = XDocument.Load(file).Root.Elements("Record").Select(Read).ToList();
            return Ok();
        }

        static Record Read(XElement element)
        {
            var record = new Record();
            foreach (var field in element.Elements("Field"))
                record.Fields[(int)field.Attribute("n")] = field.Value;
            foreach (var rows in element.Elements("Rows"))
                record.Rows[(int)rows.Attribute("n")] = rows.Elements("Record").Select(Read).ToList();
            return record;
        }

        static XElement Write(Record record)
        {
            return new XElement("Record",
                record.Fields.OrderBy(f => f.Key).Select(f => new XElement("Field", new XAttribute("n", f.Key), f.Value)),
                record.Rows.OrderBy(r => r.Key).Select(r => new XElement("Rows", new XAttribute("n", r.Key), r.Value.Select(Write))));
        }

        static void Load(Handle h, List<Record> records, int position)
        {
            h.Loaded = records;
            h.Position = position;
            h.Current = new Record { Fields = new Dictionary<int, string>(records[position].Fields), Rows = records[position].Rows };
            h.SetSinceLoaded.Clear();
        }

        static bool Same(string a, string b)
        {
            double x, y;
            return a == b || (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y) && x == y);
        }

        static string Value(Record record, int field) => record.Fields.ContainsKey(field) ? record.Fields[field] : "";

        public static ADKERROR AdkFirst(int data)
        {
            Handle h;
            List<Record> records;
            var error = Table("AdkFirst", data, out h, out records);
            if (error.lRc != 0)
                return error;
            if (records.Count == 0)
                return Fail("AdkFirst", "table " + h.Table + " is empty");
            Load(h, records, 0);
            return Ok();
        }

        public static ADKERROR AdkNext(int data)
        {
            Handle h;
            if (!handles.TryGetValue(data, out h))
                return Fail("AdkNext", "no data handle " + data);
            if (company == null)
                return Fail("AdkNext", "table " + h.Table + ": no company is open");
            if (h.Loaded == null || h.Position + 1 >= h.Loaded.Count)
                return Fail("AdkNext", "table " + h.Table + ": no more records");
            Load(h, h.Loaded, h.Position + 1);
            return Ok();
        }

        public static ADKERROR AdkFind2(int data, int key)
        {
            Handle h;
            List<Record> records;
            var error = Table("AdkFind2", data, out h, out records);
            if (error.lRc != 0)
                return error;
            var wanted = h.SetSinceLoaded;
            var found = records.FindIndex(r => wanted.All(w => Same(Value(r, w.Key), w.Value)));
            if (found < 0)
                return Fail("AdkFind2", "table " + h.Table + ": no record has " + string.Join(", ", wanted.Select(w => "field " + w.Key + " = '" + w.Value + "'")));
            Load(h, records, found);
            return Ok();
        }

        /// <summary>
        /// The order argument is ignored here and records stay in the order of the table file,
        /// whereas the ADK sets the sort order that later navigation through the table follows.
        /// </summary>
        public static ADKERROR AdkSetSortOrder(int data, ADK_SORT_ORDER order)
        {
            return handles.ContainsKey(data) ? Ok() : Fail("AdkSetSortOrder", "no data handle " + data);
        }

        public static ADKERROR AdkAdd(int data)
        {
            Handle h;
            List<Record> records;
            var error = Table("AdkAdd", data, out h, out records);
            if (error.lRc != 0)
                return error;
            int field;
            if (numberField.TryGetValue(h.Table, out field))
            {
                var number = Value(h.Current, field);
                if (number == "")
                {
                    double highest = 0, taken;
                    foreach (var r in records)
                        if (double.TryParse(Value(r, field), NumberStyles.Float, CultureInfo.InvariantCulture, out taken))
                            highest = Math.Max(highest, taken);
                    h.Current.Fields[field] = (highest + 1).ToString(CultureInfo.InvariantCulture);
                }
                else if (records.Any(r => Same(Value(r, field), number)))
                {
                    return Fail("AdkAdd", "table " + h.Table + " field " + field + ": the number " + number + " is already in use");
                }
            }
            records.Add(h.Current);
            new XDocument(new XElement("Table", records.Select(Write))).Save(Path.Combine(company, h.Table + ".xml"));
            Load(h, records, records.Count - 1);
            return Ok();
        }

        public static ADKERROR AdkDeleteStruct(int data)
        {
            return handles.Remove(data) ? Ok() : Fail("AdkDeleteStruct", "no data handle " + data);
        }

        public static ADKERROR AdkGetErrorText(ref ADKERROR error, int reserved, ref string text, int length)
        {
            text = Cut(error.lRc == 0 ? "No error" : error.text ?? "ADK error " + error.lRc, length);
            return Ok();
        }

        public static ADKERROR AdkLongToDate(int day, ref string text, int length)
        {
            if (day - 2415019 < -657434 || day - 2415019 > 2958465)
                return Fail("AdkLongToDate", day + " is no day number");
            text = Cut(DateTime.FromOADate(day - 2415019).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), length);
            return Ok();
        }
    }
}
