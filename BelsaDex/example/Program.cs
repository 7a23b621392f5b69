// Example of the BelsaDex helper library: one call of each of its helpers.
using System;
using System.Data;
using System.IO;
using BelsaDex;

internal static class Program
{
    private static void Main()
    {
        var table = new DataTable();
        table.Columns.Add("Camera");
        table.Columns.Add("Note");
        // The note holds a comma and double quotes, so the CSV text printed below shows how
        // ExportToCsv writes such a field.
        table.Rows.Add("Entrance", "counts in, \"out\" too");
        string csvPath = Path.Combine(Path.GetTempPath(), "belsadex-example.csv");
        ExcelHelper.ExportToCsv(table, csvPath);
        Console.Write(File.ReadAllText(csvPath));

        string xmlPath = Path.Combine(Path.GetTempPath(), "belsadex-example.xml");
        // The camera element starts with an empty name attribute and no text, so both values read
        // back below come from the two writes that follow.
        File.WriteAllText(xmlPath, "<config><camera name=\"\"></camera></config>");
        XmlHelper.WriteFirstXmlNodeAttributeValue(xmlPath, "/config/camera", "name", "Entrance");
        XmlHelper.WriteXmlNodeInnerText(xmlPath, "/config/camera", "Channel 1");
        Console.WriteLine("XML " + xmlPath + ": camera name=" + XmlHelper.GetFirstXmlNodeAttributeValue(xmlPath, "/config/camera", "name")
            + ", text=" + XmlHelper.GetXmlNodeInnerText(xmlPath, "/config/camera"));

        // LogHelper is used through its shared Instance rather than constructed.
        LogHelper.Instance.WriteLog("BelsaDex example ran");
        Console.WriteLine("Wrote one log line into today's log, whose Windows path is a file name in the working directory here");
    }
}
