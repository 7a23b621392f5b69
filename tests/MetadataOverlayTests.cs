using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using DrasaLin.Client;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using Xunit;

namespace DrasaLin.Tests
{
    /// <summary>The plug-in starts a metadata session for an image viewer that the test opens as the host would.</summary>
    public class MetadataOverlayTests : IDisposable
    {
        private const string Onvif = "xmlns:tt=\"http://www.onvif.org/ver10/schema\"";
        /// <summary>
        /// Marked UTC so that the literal Z appended by Stamp is true and the recorder's
        /// ToUniversalTime leaves the time unchanged.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

        private readonly DrasaLinDefinition _plugin = new DrasaLinDefinition();
        private readonly Item _device = new Item { Name = "Metadata", FQID = new FQID { Kind = Kind.Metadata, ObjectId = Guid.NewGuid() } };
        private readonly ImageViewerAddOn _viewer;
        private readonly Metadata _metadata;

        public MetadataOverlayTests()
        {
            var camera = new Item { Name = "Camera", FQID = new FQID { Kind = Kind.Camera, ObjectId = Guid.NewGuid() } };
            camera.Related.Add(_device);
            // Configuration is a shared singleton that keeps every camera added, so each test
            // instance uses fresh ids.
            Configuration.Instance.Items.Add(camera);
            _plugin.Init();
            _viewer = new ImageViewerAddOn { CameraFQID = camera.FQID, Size = new Size(640, 480) };
            ClientControl.Instance.OpenImageViewer(_viewer);
            _metadata = _plugin._metadataSessions[_viewer]._Metadata;
        }

        public void Dispose()
        {
            _viewer.Close();
            _plugin.Close();
        }

        private static string Stamp(DateTime time)
        {
            return time.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        private static string Frame(DateTime time, params string[] rules)
        {
            // Each rule name becomes one Rule object numbered 1, 2 and so on in order, all with
            // the same triangle in normalized coordinates; Frame(t, "Door", "Hall") gives objects
            // 1 and 2.
            return "<tt:MetadataStream " + Onvif + "><tt:VideoAnalytics><tt:Frame UtcTime=\"" + Stamp(time) + "\">"
                + string.Concat(rules.Select((rule, i) => "<tt:Object ObjectId=\"" + (i + 1) + "\" Type=\"Rule\" Name=\"" + rule + "\">"
                    + "<tt:Appearance><tt:Shape><tt:Polygon><tt:Point x=\"-0.5\" y=\"0.5\"/><tt:Point x=\"0.5\" y=\"0.5\"/><tt:Point x=\"0\" y=\"-0.5\"/>"
                    + "</tt:Polygon></tt:Shape></tt:Appearance></tt:Object>"))
                + "</tt:Frame></tt:VideoAnalytics></tt:MetadataStream>";
        }

        private static string Event(DateTime time, string rule)
        {
            // Builds a notification whose Source item names the rule that fired.
            return "<tt:MetadataStream " + Onvif + " xmlns:wsnt=\"http://docs.oasis-open.org/wsn/b-2\"><tt:Event><wsnt:NotificationMessage><wsnt:Message>"
                + "<tt:Message UtcTime=\"" + Stamp(time) + "\"><tt:Source><tt:SimpleItem Name=\"Rule\" Value=\"" + rule + "\"/></tt:Source></tt:Message>"
                + "</wsnt:Message></wsnt:NotificationMessage></tt:Event></tt:MetadataStream>";
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 250 times 20 ms apart, about five seconds, then asserts once more so
            // that a timeout fails on the last state.
            for (int i = 0; i < 250 && !condition(); i++)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        private string[] RuleNames()
        {
            return _metadata._rules.Select(rule => rule.Name).ToArray();
        }

        [Fact]
        public void LiveFramesAtTheDisplayedTimeAlarmsAndTheEmptyRule()
        {
            MetadataRecorder.Send(_device, Time, Frame(Time, "Door"));
            MetadataRecorder.Send(_device, Time.AddSeconds(1), Frame(Time.AddSeconds(1), "Door", "Hall"));
            MetadataRecorder.Send(_device, Time.AddSeconds(2), Frame(Time.AddSeconds(2), "Gate"));
            // Three frames at t, t+1 and t+2 are queued before any image is shown; showing t+1
            // must pick the Door and Hall frame and skip the later Gate one.
            _viewer.ShowLiveImage(Time.AddSeconds(1));
            // The newest frame not later than the displayed image.
            WaitFor(() => RuleNames().SequenceEqual(new[] { "Door", "Hall" }));

            MetadataRecorder.Send(_device, Time.AddSeconds(1), Event(Time.AddSeconds(1), "Hall"));
            // Asserted without waiting, because the alarm is recorded while Send delivers the
            // event.
            RuleAlarm alarm = Assert.Single(_metadata._ruleAlarms);
            Assert.Equal("Hall", alarm.RuleName);
            Assert.Equal(1, alarm.AlarmCount);

            // A rule named with the word Event raises no alarm; its frame is still drawn.
            MetadataRecorder.Send(_device, Time.AddSeconds(1), Frame(Time.AddSeconds(1), "Event hall"));
            WaitFor(() => RuleNames().SequenceEqual(new[] { "Event hall" }));
            Assert.Equal(1, alarm.AlarmCount);

            // A Rule object with ObjectId 0 and no name clears both the drawn rules and the
            // alarms, which is checked at once.
            MetadataRecorder.Send(_device, Time.AddSeconds(1), "<tt:MetadataStream " + Onvif + "><tt:VideoAnalytics><tt:Frame UtcTime=\""
                + Stamp(Time.AddSeconds(1)) + "\"><tt:Object ObjectId=\"0\" Type=\"Rule\"/></tt:Frame></tt:VideoAnalytics></tt:MetadataStream>");
            Assert.Empty(_metadata._rules);
            Assert.Empty(_metadata._ruleAlarms);
        }

        [Fact]
        public void RecordedImageDrawsTheNearestRecordedFrame()
        {
            MetadataRecorder.Send(_device, Time, Frame(Time, "Door"));
            MetadataRecorder.Send(_device, Time.AddSeconds(10), Frame(Time.AddSeconds(10), "Hall"));

            // The nearest recording wins: the Door frame is 2 seconds away and the Hall frame 8.
            // The recorder wraps the message in a stream Extension, which the plug-in must look
            // inside.
            _viewer.ShowRecordedImage(Time.AddSeconds(2));

            // After a recorded image the open session reads _bPlayMode false, while in the closing
            // test a closed session's value stays true.
            Assert.False(_metadata._bPlayMode);
            WaitFor(() => RuleNames().SequenceEqual(new[] { "Door" }));
        }

        [Fact]
        public void ClosingTheViewerEndsTheSession()
        {
            // CloseEvent fires synchronously, so the session is already removed on the next line.
            _viewer.Close();
            Assert.Empty(_plugin._metadataSessions);

            MetadataRecorder.Send(_device, Time, Event(Time, "Door"));
            _viewer.ShowRecordedImage(Time);
            Assert.Empty(_metadata._ruleAlarms);
            Assert.True(_metadata._bPlayMode);

            // A closed plug-in starts no session for a new viewer.
            _plugin.Close();
            ClientControl.Instance.OpenImageViewer(new ImageViewerAddOn { CameraFQID = _viewer.CameraFQID });
            Assert.Empty(_plugin._metadataSessions);
        }
    }
}
