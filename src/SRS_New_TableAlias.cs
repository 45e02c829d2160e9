/*
 * Appends a report's table-alias map to a text file named after the report, as one comma-separated
 * line of key:value pairs. For the entries A to T1 and B to T2 the line is "A:T1,B:T2".
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace ZENVIVIK
{
    class SRS_New_TableAlias
    {
        string FilePath { get; set; }
        Dictionary<string, string> NewTableAlias = new Dictionary<string, string>();

        public SRS_New_TableAlias(string ReportName, Dictionary<string, string> _newtableAlias, string ReportDirectory)
        {
            // The directory is concatenated directly, so it must end with a path separator.
            FilePath = ReportDirectory + ReportName + ".txt";
            NewTableAlias = _newtableAlias;
        }

        private void CreateDebug()
        {
            try
            {
                // Opening with append set to false creates the file or empties an existing one.
                StreamWriter sw = new StreamWriter(FilePath, false);
                sw.Close();
                sw = null;
            }
            catch (Exception x)
            {
                throw x;
            }

        }

        public void CreateAliasFile()
        {
            try
            {
                // Opening in append mode adds one line per call and keeps the earlier lines.
                StreamWriter sw = new StreamWriter(FilePath, true);
                sw.WriteLine(GetLine());
                sw.Close();
                sw = null;
            }
            catch (Exception x)
            {
                throw x;
            }
        }

        private string GetLine()
        {
            try
            {
                StringBuilder NewText = new StringBuilder();

                foreach (KeyValuePair<string, string> pairText in NewTableAlias)
                {
                    NewText.Append(pairText.Key).Append(":").Append(pairText.Value).Append(',');
                }

                // TrimEnd strips the trailing separator; an empty map produces an empty line, and
                // pairs follow the dictionary's enumeration order.
                return NewText.ToString().TrimEnd(',');
            }
            catch (Exception)
            {
                throw;
            }

        }
    }
}
