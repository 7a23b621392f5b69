/*
 * Writes a DataTable to a comma-separated text file: a header line of column names, then one line
 * per row. Returns true once the file is written and false if any exception is raised, printing
 * the path to the console in both cases.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
namespace BelsaDex
{
    public class ExcelHelper
    {
        /// <summary>
        /// Create csv files via DataTable
        /// </summary>
        /// <param name="pathFile">The ful path to save the file</param>
        public static bool ExportToCsv(System.Data.DataTable dt, String pathFile)
        {
            string line = "";
            try
            {
                // The second argument `false` overwrites any existing file. The file is written in
                // the system's default encoding.
                System.IO.StreamWriter sw = new System.IO.StreamWriter(pathFile, false, System.Text.Encoding.Default);
                //Write the title of csv
                for (int i = 0; i < dt.Columns.Count; i++)
                {  if (i > 0) line += ",";
                    // Header names are joined with commas as they are, without quotes or escaping.
                    line += dt.Columns[i].ColumnName;
                }
                line.Remove(line.Length - 1);
                sw.WriteLine(line);
                //receive data from datatable and write it to csv
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    line = "";
                    for (int j = 0, length = dt.Columns.Count; j < length; j++)
                    {
                        // A comma is written before every column except the first, so a row never
                        // ends in a separator.
                        if (j > 0 && j < length) line += ",";
                        if (dt.Rows[i][j] == null) line += "";
                        else
                        {
                            // Each value is trimmed, its quotes are doubled, and it is wrapped in
                            // quotes. For example, ` say "hi" ` becomes `"say ""hi"""`, so commas
                            // and quotes inside a value stay in one field.
                            string tempStr = dt.Rows[i][j].ToString().Trim();
                            tempStr = tempStr.Replace("\"", "\"\"");
                            tempStr = "\"" + tempStr + "\"";
                            line += tempStr;
                        }
                    }
                    sw.WriteLine(line);
                }
                sw.Close();
                Console.WriteLine("Data is exported to：" + pathFile);
            }
            catch (Exception ex)
            { Console.WriteLine("Export Error：" + pathFile);
                return false; 
            }
            return true;

        }
    }
}
