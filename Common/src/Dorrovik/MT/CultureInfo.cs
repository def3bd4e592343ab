/*
 * Extends the system culture so it can also name a target culture, using a regex-keyed table read
 * from an embedded XML resource. Every constructor calls Startup, which builds the table from the
 * rows stored under the mapping rule's name; constructors without a rule use the "default" table.
 * GetMSRMTSupportedCulture then matches this culture's Name against the table's patterns and
 * returns the mapped culture, or falls back to this culture's own name.
 */
using System;
using System.IO;
using System.Data;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

using System.Globalization;

namespace Dorrovik.MT
{
    [ComVisible(false)]
    public class CultureInfo : System.Globalization.CultureInfo
    {
        const string defaultXmlTableTag = "default";
        const string xmlLangsTag = "langs";
        const string xmlMapToTag = "mapto";

        RegExpHT regHT;

        public CultureInfo(int culture) : base(culture)
        {
            Startup();
        }

        public CultureInfo(int culture, string MappingRule)
            : base(culture)
        {
            // The rule is lowercased before it becomes the table name, and a null rule throws
            // here.
            Startup(MappingRule.ToLower());
        }

        public CultureInfo(string name) : base(name)
        {
            Startup();
        }

        public CultureInfo(string name, string MappingRule)
            : base(name)
        {
            Startup(MappingRule.ToLower());
        }

        public CultureInfo(int culture, bool useUserOverride) : base(culture, useUserOverride)
        {
            Startup();
        }

        public CultureInfo(int culture, bool useUserOverride, string MappingRule)
            : base(culture, useUserOverride)
        {
            Startup(MappingRule.ToLower());
        }

        public CultureInfo(string name, bool useUserOverride) : base(name, useUserOverride)
        {
            Startup();
        }

        public CultureInfo(string name, bool useUserOverride, string MappingRule)
            : base(name, useUserOverride)
        {
            Startup(MappingRule.ToLower());
        }

        private void Startup()
        {
            Startup(defaultXmlTableTag); //"default"
        }

        private void Startup(string MappingRule)
        {
            regHT = new RegExpHT();
            LoadConfig(MappingRule);
        }
        
        private void LoadConfig(string MappingRule)
        {
            XmlDataDocument xmlDoc = new XmlDataDocument();
            Assembly _assembly = Assembly.GetAssembly(typeof(CultureInfo));
            Stream xmlConfigStream = _assembly.GetManifestResourceStream("Common.Training.langmap.xml");

            // The table and its two columns must exist before Load, so that the loaded elements
            // with this name fill this table's langs and mapto columns.
            xmlDoc.DataSet.Tables.Add(MappingRule);
            xmlDoc.DataSet.Tables[MappingRule].Columns.Add(xmlLangsTag, typeof(string));
            xmlDoc.DataSet.Tables[MappingRule].Columns.Add(xmlMapToTag, typeof(string));

            xmlDoc.Load(xmlConfigStream);

            DataTable table = xmlDoc.DataSet.Tables[MappingRule];
            System.Collections.IEnumerator enumRows = table.Rows.GetEnumerator();
            // Rows are added in document order, and TryGetValue returns the first pattern that
            // matches, so earlier rows win where patterns overlap. An empty langs or mapto value
            // makes KeyValuePair throw ArgumentNullException.
            while (enumRows.MoveNext())
                regHT.addRegExp((string)((DataRow)enumRows.Current)[xmlLangsTag], (string)((DataRow)enumRows.Current)[xmlMapToTag]);
        }

        public System.Globalization.CultureInfo GetMSRMTSupportedCulture()
        {
            string strLang = string.Empty;

            // Having no matching pattern, or a match whose target is "*", both fall back to a
            // culture built from this.Name. For example, a name whose first matching row maps to
            // "*" gets its own culture back.
            if (!regHT.TryGetValue(this.Name, out strLang) || strLang == "*")
                return new System.Globalization.CultureInfo(this.Name);

            return new System.Globalization.CultureInfo(strLang);
        }



        /****************** used for debug purposes *******/
        public void PrintAllMaps()
        {
            foreach (System.Globalization.CultureInfo l in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.AllCultures))
            {
                try
                {
                    Console.Write("{0,10}", l.Name);
                    Console.Write("{0,45}", l.DisplayName);
                    // The indexer throws HashTableAddException when no pattern matches, which
                    // prints the not-supported line. A target that is not a known culture makes
                    // the next line throw ArgumentException, and its message is printed after the
                    // partial row.
                    Console.Write("{0,10}", regHT[l.Name]);
                    Console.WriteLine("{0,45}", new System.Globalization.CultureInfo(regHT[l.Name]).DisplayName);
                }
                catch (HashTableAddException)
                {
                    Console.WriteLine("   -----------not supported-----------   ");
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }
}
