/*
 * Checks the BelsaDex helpers against temporary files: CSV export, reads and writes of XML nodes
 * and attributes, whole-config writes and the daily log. Each test covers the normal path and the
 * failure results that the helpers return instead of throwing. Writes return false, node and text
 * reads return null, and attribute reads return an empty string.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using BelsaDex;
using Xunit;

namespace DrasaLin.Tests
{
    public class BelsaDexTests
    {
        private static string TempFile(string content)
        {
            // GetTempFileName creates an empty file and returns its path, so each test works on
            // its own file; the files are left in place afterwards.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void ExportToCsvWritesTheHeaderAndQuotedValues()
        {
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Note");
            // The note holds a comma and quotes, so the expected line shows the quoting: every
            // data value is quoted and inner quotes are doubled, while the header stays bare.
            table.Rows.Add("Door", "a,\"b\"");
            string path = TempFile("");

            Assert.True(ExcelHelper.ExportToCsv(table, path));
            Assert.Equal(new[] { "Name,Note", "\"Door\",\"a,\"\"b\"\"\"" }, File.ReadAllLines(path));
            // A path below a regular file cannot be created, so the export has to report false
            // rather than write anything.
            Assert.False(ExcelHelper.ExportToCsv(table, Path.Combine(path, "missing", "people.csv")));
        }

        [Fact]
        public void XmlHelperWritesAndReadsNodes()
        {
            // There are two camera nodes and the writes touch only the first, so the node list
            // below still counts two.
            string path = TempFile("<config><camera name=\"\">old</camera><camera name=\"b\"/></config>");

            Assert.True(XmlHelper.WriteFirstXmlNodeAttributeValue(path, "/config/camera", "name", "Door"));
            Assert.Equal("Door", XmlHelper.GetFirstXmlNodeAttributeValue(path, "/config/camera", "name"));
            Assert.True(XmlHelper.WriteXmlNodeInnerText(path, "/config/camera", "Entrance"));
            Assert.Equal("Entrance", XmlHelper.GetXmlNodeInnerText(path, "/config/camera"));
            Assert.Equal(2, XmlHelper.GetXmlNodeList(path, "/config/camera").Count);

            // An unmatched node or attribute.
            Assert.Null(XmlHelper.GetXmlNodeInnerText(path, "/config/door"));
            // Unmatched reads differ: inner text comes back null, while an attribute comes back as
            // the empty string.
            Assert.Equal("", XmlHelper.GetFirstXmlNodeAttributeValue(path, "/config/door", "name"));
            // The first camera has no id attribute, and the write does not add one.
            Assert.False(XmlHelper.WriteFirstXmlNodeAttributeValue(path, "/config/camera", "id", "1"));
            Assert.False(XmlHelper.WriteXmlNodeInnerText(path, "/config/door", "Exit"));

            // A missing file.
            string missing = path + ".missing";
            Assert.Null(XmlHelper.GetXmlNodeList(missing, "/config"));
            Assert.Null(XmlHelper.GetXmlNodeInnerText(missing, "/config"));
            Assert.Equal("", XmlHelper.GetFirstXmlNodeAttributeValue(missing, "/config", "name"));
            Assert.False(XmlHelper.WriteFirstXmlNodeAttributeValue(missing, "/config", "name", "Door"));
            Assert.False(XmlHelper.WriteXmlNodeInnerText(missing, "/config", "Door"));
        }

        [Fact]
        public void WriteConfigAppendsOrOverwrites()
        {
            string path = TempFile("");

            // False overwrites and true appends, so two fragments that are not documents on their
            // own join into one. The count is of the children of /config: 2 for a and b here, and
            // 0 for the empty config below.
            Assert.True(XmlHelper.WriteConfig("<config><a>1</a>", path, false));
            Assert.True(XmlHelper.WriteConfig("<b>2</b></config>", path, true));
            Assert.Equal(2, XmlHelper.ReadConfig(path, "/config").Count);
            Assert.Equal("12", XmlHelper.ReadConfig(path).DocumentElement.InnerText);

            Assert.True(XmlHelper.WriteConfig("<config/>", path, false));
            Assert.Equal(0, XmlHelper.ReadConfig(path, "/config").Count);
            Assert.Null(XmlHelper.ReadConfig(path + ".missing"));
            Assert.Null(XmlHelper.ReadConfig(path + ".missing", "/config"));
        }

        [Fact]
        public void LogHelperAppendsOneLinePerCall()
        {
            // The fixed Windows root is a file name in the working directory here.
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            string log = @"C:\\MelnonexMilestoneConfig\Log\" + day + @"\" + day + ".log";
            // Counting the lines already there keeps the check right when today's log exists from
            // earlier runs.
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;

            LogHelper.Instance.WriteLog("door opened", LogHelper.LogType.Warning);
            string[] lines = File.ReadAllLines(log);
            Assert.Equal(before + 1, lines.Length);
            Assert.EndsWith(": Warning: door opened", lines.Last());

            LogHelper.Instance.WriteException(new InvalidOperationException("camera lost"));
            string text = File.ReadAllText(log);
            // The exception entry is checked only by substrings, not by its number of lines.
            Assert.Contains("Error: Exception: InvalidOperationException", text);
            Assert.Contains("Message: camera lost", text);
        }
    }
}
