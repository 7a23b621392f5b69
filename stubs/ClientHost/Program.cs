// Stand-in for the video-management client program: it does the host's part in loading the
// plug-in, and no more. Arguments: the passages that the people-counting device stand-in has
// counted (CSV), and the metadata messages that the camera's metadata device sends (one a line).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using DrasaLin;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using static DeviceMessageXML;
using Message = VideoOS.Platform.Messaging.Message;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var metadataDevice = new Item { Name = "Entrance metadata", FQID = new FQID { Kind = Kind.Metadata, ObjectId = Guid.NewGuid() } };
        var camera = new Item { Name = "Entrance", FQID = new FQID { Kind = Kind.Camera, ObjectId = Guid.NewGuid() } };
        camera.Properties["Channel"] = "1";
        camera.Related.Add(metadataDevice);
        Configuration.Instance.Items.Add(camera);

        var device = new PeopleCountingDevice.PeopleCountingDevice(camera.FQID, args[0]);
        device.Start();
        EnvironmentManager.Instance.RegisterReceiver(PrintPeopleCount, new MessageIdFilter(DrasaLinDefinition.SearchPeopleCountData));

        var plugin = new DrasaLinDefinition();
        plugin.Init();
        ViewItemUserControl panel = plugin.ViewItemPlugins[0].GenerateViewItemManager().GenerateViewItemUserControl();
        panel.Init();
        var window = new Form { Text = plugin.ViewItemPlugins[0].Name, ClientSize = panel.Size };
        window.Controls.Add(panel);
        Console.WriteLine("Loaded the plug-in " + plugin.Name);

        var viewer = new ImageViewerAddOn { CameraFQID = camera.FQID, Size = new Size(640, 480) };
        ClientControl.Instance.OpenImageViewer(viewer);
        var messages = new Queue<string>(File.ReadAllLines(args[1]).Where(line => line.Trim() != ""));
        var player = new Timer { Interval = 1000 };
        player.Tick += (sender, e) =>
        {
            if (messages.Count == 0)
            {
                player.Stop();
                return;
            }
            string message = messages.Dequeue();
            DateTime time = XmlConvert.ToDateTime(XDocument.Parse(message).Descendants().Attributes("UtcTime").First().Value, XmlDateTimeSerializationMode.Utc);
            MetadataRecorder.Send(metadataDevice, time, message);
            viewer.ShowLiveImage(time);
            Console.WriteLine("Played the metadata of " + time.ToString("u"));
        };
        player.Start();

        window.FormClosed += (sender, e) =>
        {
            player.Stop();
            panel.Close();
            viewer.Close();
            plugin.Close();
            device.Stop();
        };
        Application.Run(window);
    }

    private static object PrintPeopleCount(Message message, FQID destination, FQID sender)
    {
        var data = (PluginIntenalData.PeopleCountData)message.Data;
        Console.WriteLine("People count " + data.AxisXTitle + ", min stay " + data.MinStayTime + " s");
        foreach (var series in data.PointList)
        {
            Console.WriteLine("  " + string.Join(" ", series.Select(point => point.Key + "=" + point.Value)));
        }
        return null;
    }
}
