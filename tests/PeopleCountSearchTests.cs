/*
 * Drives the people-count search panel end to end over the shared message bus. OpenPanel builds
 * the view item as the plug-in's manager does and picks a fresh camera through the item picker.
 * StartDevice starts a PeopleCountingDevice for that camera, fed from CSV passage lines. Search
 * fills the panel's inputs by control name, clicks search and collects each PeopleCountData
 * published under SearchPeopleCountData during that click. The whole exchange completes inside the
 * click, so results are checked without waiting. The configuration and bus are static singletons,
 * which is why the assembly attribute runs tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.UI;
using Xunit;
using static DeviceMessageXML;
using Message = VideoOS.Platform.Messaging.Message;

// The host's configuration and message bus are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrasaLin.Tests
{
    public class PeopleCountSearchTests
    {
        /// <summary>The panel as the plug-in's manager makes it, with a new camera picked in the item picker.</summary>
        private static ViewItemUserControl OpenPanel(out Item camera)
        {
            // A unique name lets the button-text check identify this camera, and the Channel
            // property is required, since a search for a camera without one sends nothing.
            camera = new Item { Name = "Camera " + Guid.NewGuid(), FQID = new FQID { Kind = Kind.Camera, ObjectId = Guid.NewGuid() } };
            camera.Properties["Channel"] = "1";
            Configuration.Instance.Items.Add(camera);
            var panel = new DrasaLinDefinition().ViewItemPlugins[0].GenerateViewItemManager().GenerateViewItemUserControl();
            panel.Init();
            // An out parameter cannot be captured by a lambda, so the tick handler uses this local
            // copy.
            Item picked = camera;
            // A Windows Forms timer ticks on this thread's message loop, so the picker shown by
            // the click is found from a tick. Selecting the item raises SelectedIndexChanged,
            // which accepts it when the picker has AutoAccept on.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                ItemPickerForm picker = Application.OpenForms.OfType<ItemPickerForm>().FirstOrDefault();
                if (picker != null)
                {
                    // Stopped first so that no later tick selects again.
                    timer.Stop();
                    picker.Controls.OfType<ListBox>().Single().SelectedItem = picked;
                }
            };
            timer.Start();
            Find<Button>(panel, "selectCameraButton").PerformClick();
            return panel;
        }

        private static T Find<T>(Control panel, string name) where T : Control
        {
            // Searches all nested controls, and Single throws when the name is absent or repeated,
            // which catches a renamed control.
            return (T)panel.Controls.Find(name, true).Single();
        }

        private static PeopleCountingDevice.PeopleCountingDevice StartDevice(Item camera, params string[] passages)
        {
            string path = Path.GetTempFileName();
            // After the header row, each passage line gives the time, rule type, direction and
            // stay.
            File.WriteAllLines(path, new[] { "time,rule type,direction,stay" }.Concat(passages));
            var device = new PeopleCountingDevice.PeopleCountingDevice(camera.FQID, path);
            device.Start();
            return device;
        }

        /// <summary>Searches with the rule type, report type and residence time at these indexes; returns what is published.</summary>
        private static List<PluginIntenalData.PeopleCountData> Search(Control panel, DateTime start, DateTime end, int ruleType, int reportType, int residenceTime = 0)
        {
            Find<DateTimePicker>(panel, "startDateTimePicker").Value = start;
            Find<DateTimePicker>(panel, "endDateTimePicker").Value = end;
            Find<ComboBox>(panel, "ruleTypeCbx").SelectedIndex = ruleType;
            Find<ComboBox>(panel, "reportTypeCbx").SelectedIndex = reportType;
            Find<ComboBox>(panel, "residenceTimeCbx").SelectedIndex = residenceTime;
            var published = new List<PluginIntenalData.PeopleCountData>();
            // Registered only around the click, so just what this search publishes is caught; an
            // empty list means it published nothing.
            object registration = EnvironmentManager.Instance.RegisterReceiver((message, destination, sender) =>
            {
                published.Add((PluginIntenalData.PeopleCountData)message.Data);
                return null;
            }, new MessageIdFilter(DrasaLinDefinition.SearchPeopleCountData));
            Find<Button>(panel, "searchBtn").PerformClick();
            EnvironmentManager.Instance.UnRegisterReceiver(registration);
            return published;
        }

        private static string Points(IEnumerable<KeyValuePair<string, int>> series)
        {
            return string.Join(" ", series.Select(point => point.Key + "=" + point.Value));
        }

        [Fact]
        public void PickingACameraNamesTheButton()
        {
            ViewItemUserControl panel = OpenPanel(out Item camera);
            Assert.Equal(camera.Name, Find<Button>(panel, "selectCameraButton").Text);
        }

        [Fact]
        public void DailyLineSearchFollowsThePagesAndPublishesInAndOut()
        {
            ViewItemUserControl panel = OpenPanel(out Item camera);
            StartDevice(camera,
                "2026-03-10 08:10:00,Line Count,in,0", "2026-03-10 08:20:00,Line Count,in,0", "2026-03-10 08:40:00,Line Count,out,0",
                "2026-03-10 09:05:00,Line Count,in,0", "2026-03-10 10:30:00,Line Count,out,0", "2026-03-10 11:00:00,Line Count,in,0",
                "2026-03-10 12:15:00,Line Count,in,0", "2026-03-10 14:00:00,Line Count,in,0", "2026-03-10 09:30:00,Regional Count,in,50");

            // Rule index 1 is the line rule and report index 0 gives hourly slots. The range 08:00
            // to 13:00 yields five slots, so the 14:00 passage and the regional one are left out.
            // In the 08:00 slot the ins at 08:10 and 08:20 count 2 and the out at 08:40 counts 1;
            // series 0 is in and series 1 is out.
            var published = Search(panel, new DateTime(2026, 3, 10, 8, 0, 0), new DateTime(2026, 3, 10, 13, 0, 0), 1, 0);

            PluginIntenalData.PeopleCountData data = Assert.Single(published);
            // A line search carries no residence time.
            Assert.Equal(0, data.MinStayTime);
            Assert.Equal(2, data.PointList.Count);
            Assert.Equal("03/10 08:00=2 03/10 09:00=1 03/10 10:00=0 03/10 11:00=1 03/10 12:00=1", Points(data.PointList[0]));
            Assert.Equal("03/10 08:00=1 03/10 09:00=0 03/10 10:00=1 03/10 11:00=0 03/10 12:00=0", Points(data.PointList[1]));
        }

        [Fact]
        public void RegionalSearchesAcrossAMonthEndAndMidnightRunBothPasses()
        {
            ViewItemUserControl panel = OpenPanel(out Item camera);
            StartDevice(camera,
                "2026-01-29 10:00:00,Regional Count,in,2", "2026-01-29 10:05:00,Regional Count,in,10", "2026-01-29 11:00:00,Regional Count,in,40",
                "2026-02-02 15:00:00,Regional Count,in,31", "2026-02-02 16:00:00,Regional Count,in,3", "2026-02-05 09:00:00,Regional Count,in,60",
                "2026-02-05 22:30:00,Regional Count,in,40", "2026-02-06 02:15:00,Regional Count,in,2", "2026-02-06 02:20:00,Regional Count,in,35");

            // Rule index 0 is regional, report index 1 gives one slot per day with the end day
            // included, and residence index 1 sets a minimum of 30. Series 0 counts the shorter
            // stays and series 1 the longer ones. A day with stays of 2, 10 and 40 gives 2 and 1,
            // and a day with 31 and 3 gives 1 and 1.
            var published = Search(panel, new DateTime(2026, 1, 28, 0, 0, 0), new DateTime(2026, 2, 3, 0, 0, 0), 0, 1, 1);

            PluginIntenalData.PeopleCountData data = Assert.Single(published);
            Assert.Equal(30, data.MinStayTime);
            Assert.Equal("01/28=0 01/29=2 01/30=0 01/31=0 02/01=0 02/02=1 02/03=0", Points(data.PointList[0]));
            Assert.Equal("01/28=0 01/29=1 01/30=0 01/31=0 02/01=0 02/02=1 02/03=0", Points(data.PointList[1]));

            // Daily, from 22:00 to 02:30: one slot per hour across midnight.
            data = Assert.Single(Search(panel, new DateTime(2026, 2, 5, 22, 0, 0), new DateTime(2026, 2, 6, 2, 30, 0), 0, 0, 1));
            // The stays of 2 and 35 in the 02:00 slot split 1 and 1, and the 22:30 stay of 40
            // lands in series 1.
            Assert.Equal("02/05 22:00=0 02/05 23:00=0 02/06 00:00=0 02/06 01:00=0 02/06 02:00=1", Points(data.PointList[0]));
            Assert.Equal("02/05 22:00=1 02/05 23:00=0 02/06 00:00=0 02/06 01:00=0 02/06 02:00=1", Points(data.PointList[1]));
        }

        [Fact]
        public void SearchChecksAndAFailedResponse()
        {
            // No device answers for this camera.
            ViewItemUserControl panel = OpenPanel(out Item camera);
            var commands = new List<Message>();
            // Catches the driver commands the panel sends; no device was started for this camera,
            // so none of them is answered.
            object registration = EnvironmentManager.Instance.RegisterReceiver((message, destination, sender) =>
            {
                commands.Add(message);
                return null;
            }, new MessageIdFilter("Control.DriverCommand"));
            var start = new DateTime(2026, 3, 10, 8, 0, 0);
            Button searchButton = Find<Button>(panel, "searchBtn");

            // An end not after the start, a daily range over 24 hours and a monthly one over 31 days send nothing.
            Search(panel, start, start, 1, 0);
            Search(panel, start, start.AddHours(25), 1, 0);
            Search(panel, start, start.AddDays(32), 1, 1);
            // Nor does a camera without a channel.
            camera.Properties.Remove("Channel");
            Search(panel, start, start.AddHours(5), 1, 0);
            camera.Properties["Channel"] = "1";
            // None of the rejected searches sent a command or disabled the button.
            Assert.Empty(commands);
            Assert.True(searchButton.Enabled);

            // Search waits for the device; a failed response re-enables it.
            Search(panel, start, start.AddHours(5), 1, 0);
            Assert.Single(commands);
            // The button stays disabled while the command is unanswered.
            Assert.False(searchButton.Enabled);
            EnvironmentManager.Instance.SendMessage(new Message("Control.DriverResponse", new DriverResponseData { Success = false }));
            Assert.True(searchButton.Enabled);

            // A closed panel no longer takes responses.
            Search(panel, start, start.AddHours(5), 1, 0);
            // The search above disabled the button again; with the panel closed, the response
            // below cannot restore it.
            panel.Close();
            EnvironmentManager.Instance.SendMessage(new Message("Control.DriverResponse", new DriverResponseData { Success = false }));
            Assert.False(searchButton.Enabled);
            // Unregistered so that later tests do not collect into this list.
            EnvironmentManager.Instance.UnRegisterReceiver(registration);

            // Only the regional rule takes a residence time.
            ComboBox ruleType = Find<ComboBox>(panel, "ruleTypeCbx");
            // Index 1 is the line rule and index 0 the regional one, the same indexes the searches
            // above use.
            ruleType.SelectedIndex = 1;
            Assert.False(Find<ComboBox>(panel, "residenceTimeCbx").Enabled);
            ruleType.SelectedIndex = 0;
            Assert.True(Find<ComboBox>(panel, "residenceTimeCbx").Enabled);
        }
    }
}
