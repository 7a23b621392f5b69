using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Shapes;
using BelsaDex;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using static DeviceMessageXML;

namespace DrasaLin.Client
{
    /// <summary>
    /// Cache of one image viewer's analysis metadata. A display thread draws the analysis rules over
    /// the viewer: in live mode the newest frame that is not later than the displayed image, in
    /// playback mode the newest recorded payload. WPF types stay inside DrawRules, so that the
    /// cache itself needs no WPF.
    /// </summary>
    public class Metadata
    {
        /// <summary>The watched camera: rules are drawn only on a viewer that shows it.</summary>
        public static FQID WatchCameraFQID;
        public ImageViewerAddOn _activeAddOn;
        /// <summary>True draws from the live queue, false from the playback queue.</summary>
        public bool _bPlayMode = true;

        private readonly object _lock = new object();
        private readonly List<CommonAnalysis.MetadataStream> _liveQueue = new List<CommonAnalysis.MetadataStream>();
        private readonly List<string> _playbackQueue = new List<string>();
        private DateTime _liveTime;
        /// <summary>The rules drawn, from the last frame taken.</summary>
        internal List<CommonAnalysis.AnalysisObject> _rules = new List<CommonAnalysis.AnalysisObject>();
        internal readonly List<RuleAlarm> _ruleAlarms = new List<RuleAlarm>();
        private bool _bRedraw;
        private volatile bool _bDisplay;
        private Thread _displayThread;
        private ImageViewerAddOn _drawnAddOn;
        private Guid _drawnShapes;

        public void StartDisplayMetadata()
        {
            _bDisplay = true;
            _displayThread = new Thread(DisplayLoop) { IsBackground = true };
            // WPF shapes are built on this thread.
            _displayThread.SetApartmentState(ApartmentState.STA);
            _displayThread.Start();
        }

        public void StopDisplayMetadata()
        {
            _bDisplay = false;
            _displayThread.Join();
            RemoveShape(_drawnAddOn);
        }

        public void AddDataToQueue(CommonAnalysis.MetadataStream metadataStream)
        {
            if (metadataStream.VideoAnalytics == null || metadataStream.VideoAnalytics.Frame == null)
            {
                return;
            }
            lock (_lock)
            {
                _liveQueue.Add(metadataStream);
            }
        }

        public void AddDataToPlaybackQueue(string metadata)
        {
            lock (_lock)
            {
                _playbackQueue.Add(metadata);
            }
        }

        /// <summary>Sets the time of the displayed image, up to which queued live frames are drawn.</summary>
        public void updataLiveTime(DateTime imageTime)
        {
            lock (_lock)
            {
                _liveTime = imageTime.ToUniversalTime();
            }
        }

        public void SetAlarm(string ruleName)
        {
            lock (_lock)
            {
                RuleAlarm ruleAlarm = _ruleAlarms.FirstOrDefault(alarm => alarm.RuleName == ruleName);
                if (ruleAlarm == null)
                {
                    ruleAlarm = new RuleAlarm { RuleName = ruleName };
                    _ruleAlarms.Add(ruleAlarm);
                }
                ruleAlarm.AlarmCount++;
                _bRedraw = true;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _liveQueue.Clear();
                _playbackQueue.Clear();
                _rules = new List<CommonAnalysis.AnalysisObject>();
                _ruleAlarms.Clear();
                _bRedraw = true;
            }
        }

        /// <summary>Removes the shapes drawn on the viewer.</summary>
        public void RemoveShape(ImageViewerAddOn imageViewerAddOn)
        {
            lock (_lock)
            {
                if (imageViewerAddOn == null || imageViewerAddOn != _drawnAddOn)
                {
                    return;
                }
                imageViewerAddOn.ShapesOverlayRemove(_drawnShapes);
                _drawnAddOn = null;
            }
        }

        private void DisplayLoop()
        {
            while (_bDisplay)
            {
                try
                {
                    ImageViewerAddOn addOn = _activeAddOn;
                    if (TakeFrame() && addOn != null && addOn.CameraFQID.Equals(WatchCameraFQID))
                    {
                        DrawRules(addOn);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.WriteException(ex, "DisplayMetadata");
                }
                Thread.Sleep(40);
            }
        }

        /// <summary>Takes the frame to draw, if any; true when the rules must be drawn again.</summary>
        private bool TakeFrame()
        {
            lock (_lock)
            {
                CommonAnalysis.MetadataStream frame = null;
                if (_bPlayMode)
                {
                    int last = _liveQueue.FindLastIndex(stream => stream.VideoAnalytics.Frame.UtcTime.ToUniversalTime() <= _liveTime);
                    if (last >= 0)
                    {
                        frame = _liveQueue[last];
                        _liveQueue.RemoveRange(0, last + 1);
                    }
                }
                else if (_playbackQueue.Count > 0)
                {
                    string metadata = _playbackQueue.Last();
                    _playbackQueue.Clear();
                    frame = DeserializeXml(metadata, typeof(CommonAnalysis.MetadataStream)) as CommonAnalysis.MetadataStream;
                }
                if (frame != null)
                {
                    _rules = frame.VideoAnalytics.Frame.Objects.Where(o => o.Type == "Rule").ToList();
                    _bRedraw = true;
                }
                bool redraw = _bRedraw;
                _bRedraw = false;
                return redraw;
            }
        }

        /// <summary>
        /// Draws each rule as a RuleList in the viewer's pixels: a polygon for each point collection
        /// and its name, in the alarm colour with the count beside it once it has alarms.
        /// </summary>
        private void DrawRules(ImageViewerAddOn addOn)
        {
            var shapes = new List<Shape>();
            lock (_lock)
            {
                foreach (CommonAnalysis.AnalysisObject rule in _rules)
                {
                    var ruleList = new RuleList { RuleName = rule.Name, RulePoints = new List<PointCollection>() };
                    foreach (CommonAnalysis.Polygon polygon in rule.Appearance.Shape.Polygons)
                    {
                        var points = new PointCollection();
                        foreach (CommonAnalysis.Point point in polygon.Points)
                        {
                            points.Add(new System.Windows.Point((point.x + 1) / 2 * addOn.Size.Width, (1 - point.y) / 2 * addOn.Size.Height));
                        }
                        ruleList.RulePoints.Add(points);
                    }
                    ruleList.RuleNamePoint = ruleList.RulePoints[0][0];

                    RuleAlarm ruleAlarm = null;
                    foreach (RuleAlarm alarm in _ruleAlarms)
                    {
                        if (alarm.RuleName == ruleList.RuleName)
                        {
                            ruleAlarm = alarm;
                        }
                    }
                    Brush brush = ruleAlarm == null ? Brushes.LimeGreen : Brushes.Red;
                    string label = ruleAlarm == null ? ruleList.RuleName : ruleList.RuleName + " (" + ruleAlarm.AlarmCount + ")";
                    foreach (PointCollection points in ruleList.RulePoints)
                    {
                        shapes.Add(new Polygon { Points = points, Stroke = brush, StrokeThickness = 2 });
                    }
                    var text = new FormattedText(label, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Arial"), 14, brush);
                    shapes.Add(new Path { Data = text.BuildGeometry(ruleList.RuleNamePoint), Fill = brush });
                }
                RemoveShape(_drawnAddOn);
                _drawnShapes = addOn.ShapesOverlayAdd(shapes, new ShapesOverlayRenderParameters());
                _drawnAddOn = addOn;
            }
        }
    }
}
