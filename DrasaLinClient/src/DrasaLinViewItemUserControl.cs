/*
 * Runs people-counting queries against a chosen camera and publishes the results as chart series.
 * The search button builds an XML start request from the pickers and combo boxes and sends it as a
 * Control.DriverCommand. DeviceResponseReceiver, registered in Init and removed in Close, handles
 * each reply: it stores the search token, keeps sending continuation requests while replies say
 * "Searching", and merges each page into four shared observable collections keyed by local time
 * labels. A regional search runs twice, first with no minimum stay and then with the chosen
 * residence time, and publishes their difference. The search button stays disabled from the first
 * request until the cycle ends, fails or returns nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.UI;
using Message = VideoOS.Platform.Messaging.Message;
using static DeviceMessageXML;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Windows.Markup;
using System.Text.RegularExpressions;
using BelsaDex;

namespace DrasaLin.Client
{
    /// <summary>
    /// Query panel for people-counting statistics. It pages through results from the selected
    /// camera and publishes the finished chart series as a DrasaLinDefinition.SearchPeopleCountData
    /// message.
    /// </summary>
    public class DrasaLinViewItemUserControl : ViewItemUserControl
    {
        /// <summary>
        /// Prefixed with "POST:" to form the driver command of every request this control sends,
        /// both start and continuation requests.
        /// </summary>
        public static readonly string GetCommonAnalysisDataURL = "onvif/PrivateExt_service";
        private bool _shutDown;
        /// <summary>
        /// Token from the device's answer to the start request; each continuation request echoes it
        /// so the device returns the next page of the same search.
        /// </summary>
        private int _searchToken;
        /// <summary>
        /// Display strings compared against reportTypeCbx.SelectedItem; the constructor adds only
        /// DailyReport and MonthlyReport to the combo box.
        /// </summary>
        public static readonly String DailyReport = "Daily Report";
        public static readonly String MonthlyReport = "Monthly Report";
        public static readonly String YearlyReport = "Yearly Report";
        public static readonly String RegionalRuleType = "Regional Count";
        public static readonly String LineRuleType = "Line Count";
        /// <summary>
        /// True between the two passes of a regional search: while set, regional points fill
        /// peopleGreater0List; once cleared before the second request, they fill
        /// peopleGreaterLimitList.
        /// </summary>
        private bool _isNeedSearchAgain { get; set; }
        /// <summary>
        /// Camera from the picker; its FQID addresses every driver command and its "Channel"
        /// property supplies the channel byte of each start request.
        /// </summary>
        private Item _selectedCamera = new Item();
        /// <summary>
        /// Line-rule series: in and out subtotals appended in the order data points arrive, keyed
        /// by local time label.
        /// </summary>
        private ObservableCollection<KeyValuePair<String, Int32>> peopleInList = new ObservableCollection<KeyValuePair<String, Int32>>();
        private ObservableCollection<KeyValuePair<String, Int32>> peopleOutList = new ObservableCollection<KeyValuePair<String, Int32>>();
        /// <summary>
        /// Regional series, pre-filled by searchBtn_Click with one zero bucket per hour or day so
        /// each incoming point replaces its slot in place; the first holds the first pass and the
        /// second holds the residence-limited pass.
        /// </summary>
        private ObservableCollection<KeyValuePair<String, Int32>> peopleGreater0List = new ObservableCollection<KeyValuePair<String, Int32>>();
        private ObservableCollection<KeyValuePair<String, Int32>> peopleGreaterLimitList = new ObservableCollection<KeyValuePair<String, Int32>>();
        /// <summary>
        /// Registrations returned by RegisterReceiver, kept so Close can unregister each one.
        /// </summary>
        private List<object> _messageRegistrationObjects = new List<object>();

        /// <summary>
        /// Date-range label published with the chart data; rebuilt on each search from the report
        /// type.
        /// </summary>
        private string axisXTitle = "";

        public DrasaLinViewItemUserControl()
        {
            InitializeComponent();


            // Both pickers use DateTimePickerFormat.Custom, set in InitializeComponent, so this
            // format decides what the user sees and edits.
            startDateTimePicker.CustomFormat = "yyyy-MM-dd HH:mm";
            endDateTimePicker.CustomFormat = "yyyy-MM-dd HH:mm";

            reportTypeCbx.Items.Add(DailyReport);
            reportTypeCbx.Items.Add(MonthlyReport);
            reportTypeCbx.SelectedIndex = 0;

            // Setting SelectedIndex to 0 below raises ruleTypeCbx_SelectedIndexChanged, which is
            // already wired, and enables residenceTimeCbx because index 0 is the regional rule.
            ruleTypeCbx.Items.Add(GetPeopleCountSendMsg.RuleTypeRegional);
            ruleTypeCbx.Items.Add(GetPeopleCountSendMsg.RuleTypeLine);
            ruleTypeCbx.SelectedIndex = 0;
            
            // Each label is reduced to its digits for the second regional pass, so "30s" becomes a
            // MinStayTime of 30; any new label needs a number that fits in a byte.
            residenceTimeCbx.Items.Add("5s");
            residenceTimeCbx.Items.Add("30s");
            residenceTimeCbx.Items.Add("60s");
            residenceTimeCbx.SelectedIndex = 0;
            // Register Control for Global theme changes
            ClientControl.Instance.RegisterUIControlForAutoTheming(this);
        }

        /// <summary>
        /// Opens a camera-only picker over the system-defined hierarchy; on OK the chosen item
        /// replaces _selectedCamera and its name becomes the button text, while Cancel keeps the
        /// previous choice.
        /// </summary>
        private void selectCameraButton_Click(object sender, EventArgs e)
        {
            ItemPickerForm itemPicker = new ItemPickerForm();
            itemPicker.KindFilter = Kind.Camera;
            itemPicker.AutoAccept = true;
            itemPicker.Init(Configuration.Instance.GetItems(ItemHierarchy.SystemDefined));
            if (itemPicker.ShowDialog() == DialogResult.OK)
            {
                _selectedCamera = itemPicker.SelectedItem;
                this.selectCameraButton.Text = _selectedCamera.Name;
            }
        }

        /// <summary>
        /// Called when user controls needs to be initialized
        /// </summary>
        public override void Init()
        {
            base.Init();
            // Every Control.DriverResponse message reaches DeviceResponseReceiver, which drives
            // the paging after searchBtn_Click sends the first request.
            _messageRegistrationObjects.Add(EnvironmentManager.Instance.RegisterReceiver(DeviceResponseReceiver,
                new MessageIdFilter("Control.DriverResponse")));
        }

        public override void Close()
        {
            base.Close();

            // Unregisters each receiver added in Init and empties the list, so a later Init starts
            // from none.
            _messageRegistrationObjects.ForEach(EnvironmentManager.Instance.UnRegisterReceiver);
            _messageRegistrationObjects.Clear();
        }
        private void ViewItemUserControlDoubleClick(object sender, EventArgs e)
        {
            FireDoubleClickEvent();
        }

        public override bool ShowToolbar
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the inputs, resets all four series, pre-fills the regional buckets, then sends
        /// the start request; the reply arrives in DeviceResponseReceiver, which carries the search
        /// on from there.
        /// </summary>
        private void searchBtn_Click(object sender, EventArgs e)
        {
            if (this._selectedCamera == null)
            {
                return;
            }

            // An empty or reversed range returns silently, leaving the button enabled.
            if (endDateTimePicker.Value <= startDateTimePicker.Value)
            {
                return;
            }


            // Clearing here gives each search empty series; the receiver appends to them or
            // replaces items in them across pages and passes.
            peopleGreater0List.Clear();
            peopleGreaterLimitList.Clear();
            peopleInList.Clear();
            peopleOutList.Clear();

            if ((string)reportTypeCbx.SelectedItem == DailyReport)
            {
                // 根据报表报表类型过滤
                TimeSpan timeSpan = this.endDateTimePicker.Value - this.startDateTimePicker.Value;
                // Daily reports cover at most 24 hours; a longer span returns without sending
                // anything.
                if (timeSpan.TotalHours > 24)
                {
                    return;
                }

                axisXTitle = startDateTimePicker.Value.ToString("yyyy/MM/dd") + "-" + endDateTimePicker.Value.ToString("yyyy/MM/dd");

                if ((string)ruleTypeCbx.SelectedItem == GetPeopleCountSendMsg.RuleTypeRegional)
                {
                    // Counts whole hours from the start hour: start 08:30 and end 11:10 gives
                    // 3h10m from 08:00, truncated to 3, so i runs 0 to 3 and makes buckets for
                    // 08:00, 09:00, 10:00 and 11:00.
                    for (int i = 0; i <= (int)(this.endDateTimePicker.Value - this.startDateTimePicker.Value.Date.AddHours(this.startDateTimePicker.Value.Hour)).TotalHours; i ++)
                    {
                        // Keys are local "MM/dd HH:mm" labels at whole hours, so the receiver's
                        // "MM/dd HH:" prefix search finds the bucket for each point's hour.
                        peopleGreater0List.Add(new KeyValuePair<string, int>(new DateTime(startDateTimePicker.Value.Year, startDateTimePicker.Value.Month,
                            startDateTimePicker.Value.Day, startDateTimePicker.Value.Hour, 0, 0).AddHours(i).ToString("MM/dd HH:mm"), 0));
                        peopleGreaterLimitList.Add(new KeyValuePair<string, int>(new DateTime(startDateTimePicker.Value.Year, startDateTimePicker.Value.Month,
                            startDateTimePicker.Value.Day, startDateTimePicker.Value.Hour, 0, 0).AddHours(i).ToString("MM/dd HH:mm"), 0));
                    }
                }
            }
            else if ((string)reportTypeCbx.SelectedItem == MonthlyReport)
            {
                TimeSpan timeSpan = this.endDateTimePicker.Value - this.startDateTimePicker.Value;
                // Monthly reports cover at most 31 days; a longer span returns without sending
                // anything.
                if (timeSpan.TotalDays > 31)
                {
                    return;
                }

                axisXTitle = startDateTimePicker.Value.ToString("yyyy/MM") + "-" + endDateTimePicker.Value.ToString("yyyy/MM");

                if ((string)ruleTypeCbx.SelectedItem == GetPeopleCountSendMsg.RuleTypeRegional)
                {
                    // One bucket per calendar day, both ends included: start on the 3rd at 22:00
                    // and end on the 5th at 01:00 gives a date difference of 2 and buckets for the
                    // 3rd, 4th and 5th.
                    for (int i = 0; i <= (this.endDateTimePicker.Value.Date - this.startDateTimePicker.Value.Date).Days; i++)
                    {
                        peopleGreater0List.Add(new KeyValuePair<string, int>(this.startDateTimePicker.Value.AddDays(i).ToString("MM/dd"), 0));
                        peopleGreaterLimitList.Add(new KeyValuePair<string, int>(this.startDateTimePicker.Value.AddDays(i).ToString("MM/dd"), 0));
                    }
                }
            }

            // Arms the two-pass regional flow when the selected rule matches
            // PeopleCountMetadata.RuleTypeRegional; the line rule needs only one pass.
            _isNeedSearchAgain = (string)ruleTypeCbx.SelectedItem == PeopleCountMetadata.RuleTypeRegional;

            // Re-enabled only by DeviceResponseReceiver when the cycle ends, fails or comes back
            // empty, so two searches cannot interleave on the shared token and series.
            this.DisableButton();

            DriverCommandData driverCommandData = new DriverCommandData();
            try
            {
                GetPeopleCountSendMsg.GetPeopleCountStart.Envelope getPeopleCount = new GetPeopleCountSendMsg.GetPeopleCountStart.Envelope()
                {
                    Body = new GetPeopleCountSendMsg.GetPeopleCountStart.EnvelopeBody()
                    {
                        SearchPeopleCount = new GetPeopleCountSendMsg.GetPeopleCountStart.SearchPeopleCount()
                    }
                };
                // Times are sent in UTC; the receiver converts result times back with ToLocalTime
                // so they match the local bucket labels.
                getPeopleCount.Body.SearchPeopleCount.StartTime = DeviceMessageXML.GetDateTimeString(startDateTimePicker.Value.ToUniversalTime());
                getPeopleCount.Body.SearchPeopleCount.EndTime = DeviceMessageXML.GetDateTimeString(endDateTimePicker.Value.ToUniversalTime());
                getPeopleCount.Body.SearchPeopleCount.RuleType = (string)ruleTypeCbx.SelectedItem;
                // Any report type other than DailyReport is sent as the month report type.
                getPeopleCount.Body.SearchPeopleCount.ReportType = (string)reportTypeCbx.SelectedItem == DailyReport ? GetPeopleCountSendMsg.ReportTypeDay : GetPeopleCountSendMsg.ReportTypeMonth;
                string channel = string.Empty;
                // If the camera has no Channel property, channel stays null and int.Parse throws;
                // the catch below then re-enables the button and returns. The parsed int is
                // narrowed to a byte.
                _selectedCamera.Properties.TryGetValue("Channel", out channel);
                getPeopleCount.Body.SearchPeopleCount.channel = (byte)int.Parse(channel);
                // The first request uses a minimum stay of 0; for a regional search this is the
                // pass that fills peopleGreater0List.
                getPeopleCount.Body.SearchPeopleCount.MinStayTime = 0;

                driverCommandData.Parameter = DeviceMessageXML.SerializeXml(getPeopleCount);
            }
            catch (System.Exception)
            {
                this.EnableButton();
                return;
            }

            driverCommandData.Command = "POST:" + GetCommonAnalysisDataURL;
            driverCommandData.SyncObject = _selectedCamera;

            FQID fqid = _selectedCamera != null ? _selectedCamera.FQID : null;

            EnvironmentManager.Instance.SendMessage(new Message("Control.DriverCommand", driverCommandData), fqid);
        }

        /// <summary>
        /// Handles every driver reply in turn: a token reply starts paging, a "Searching" reply
        /// merges a page and asks for more, and a final reply merges its page and then either
        /// starts the second regional pass or publishes the series.
        /// </summary>
        public Object DeviceResponseReceiver(Message message, FQID sender, FQID related)
        {
            var responseData = message.Data as DriverResponseData;
            // A missing or failed response ends the search by re-enabling the button, and the
            // partial series are not published.
            if (responseData == null || !responseData.Success)
            {
                this.EnableButton();
                return null;
            }

            try
            {
                // A reply whose text contains "SearchToken" answers a start request; the token is
                // stored and the first continuation request is sent at once.
                if ((responseData.Response.Contains("SearchToken")))
                {
                    GetPeopleCountRecvMsg.RecvTokenMsg.Envelope getPeopleCountSearch = DeviceMessageXML.DeserializeXml(responseData.Response, typeof(GetPeopleCountRecvMsg.RecvTokenMsg.Envelope)) as GetPeopleCountRecvMsg.RecvTokenMsg.Envelope;
                    _searchToken = getPeopleCountSearch.Body.SearchPeopleCountResponse.SearchToken;

                    GetPeopleCountSendMsg.GetPeopleCountContinue.Envelope sendMessage = new GetPeopleCountSendMsg.GetPeopleCountContinue.Envelope()
                    {
                        Body = new GetPeopleCountSendMsg.GetPeopleCountContinue.EnvelopeBody()
                        {
                            GetPeopleCountResult = new GetPeopleCountSendMsg.GetPeopleCountContinue.GetPeopleCountResult()
                        }
                    };

                    sendMessage.Body.GetPeopleCountResult.SearchToken = _searchToken;

                    var driverCommandData = new DriverCommandData();
                    driverCommandData.Command = "POST:" + GetCommonAnalysisDataURL;
                    driverCommandData.Parameter = DeviceMessageXML.SerializeXml(sendMessage);
                    driverCommandData.SyncObject = _selectedCamera;
                    EnvironmentManager.Instance.SendMessage(new Message("Control.DriverCommand", driverCommandData), _selectedCamera != null ? _selectedCamera.FQID : null);
                }
                else
                {
                    GetPeopleCountRecvMsg.RecvPeopleListMsg.Envelope getPeopleCountResult = DeviceMessageXML.DeserializeXml(responseData.Response, typeof(GetPeopleCountRecvMsg.RecvPeopleListMsg.Envelope))
                    as GetPeopleCountRecvMsg.RecvPeopleListMsg.Envelope;
                    // An empty result body ends the search without publishing.
                    if (getPeopleCountResult.Body.GetPeopleCountResultResponse == null)
                    {
                        this.EnableButton();
                        return null;
                    }
                    // A raw reply containing "Searching" is a page of a search that is not
                    // finished: its points are merged and another continuation with the same token
                    // is sent.
                    if (responseData.Response.Contains("Searching"))
                    {
                        // 人数统计结果未显示完继续显示

                        foreach (var dataPoint in getPeopleCountResult.Body.GetPeopleCountResultResponse.ResultList)
                        {
                            // Line-rule points are appended, so the length of these series follows
                            // the number of points the device returns rather than the buckets.
                            if (getPeopleCountResult.Body.GetPeopleCountResultResponse.RuleType == PeopleCountMetadata.RuleTypeLine)
                            {
                                if ((string)reportTypeCbx.SelectedItem == DailyReport)
                                {
                                    peopleInList.Add(new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:mm"), dataPoint.InsideSubtotal));
                                    peopleOutList.Add(new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:mm"), dataPoint.OutsideSubtotal));
                                }
                                else if ((string)reportTypeCbx.SelectedItem == MonthlyReport)
                                {
                                    peopleInList.Add(new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"), dataPoint.InsideSubtotal));
                                    peopleOutList.Add(new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"), dataPoint.OutsideSubtotal));
                                }
                            }
                            if (getPeopleCountResult.Body.GetPeopleCountResultResponse.RuleType == PeopleCountMetadata.RuleTypeRegional)
                            {
                                if (_isNeedSearchAgain)
                                {
                                    if ((string)reportTypeCbx.SelectedItem == DailyReport)
                                    {
                                        // Finds the bucket whose label contains the point's local
                                        // "MM/dd HH:" prefix, so a point at 09:17 fills the 09:00
                                        // slot and relabels it 09:17. The pair is replaced because
                                        // KeyValuePair is immutable. If no bucket matches, First
                                        // throws and the outer catch logs the error and re-enables
                                        // the button.
                                        var index = peopleGreater0List.IndexOf(peopleGreater0List.First(p => p.Key.Contains(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:"))));
                                        peopleGreater0List.RemoveAt(index);
                                        peopleGreater0List.Insert(index, new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:mm"), dataPoint.OutsideSubtotal));
                                    }
                                    else if ((string)reportTypeCbx.SelectedItem == MonthlyReport)
                                    {
                                        // Monthly buckets are matched by the point's local "MM/dd"
                                        // label.
                                        var index = peopleGreater0List.IndexOf(peopleGreater0List.First(p => p.Key.Contains(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"))));
                                        peopleGreater0List.RemoveAt(index);
                                        peopleGreater0List.Insert( index, new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"), dataPoint.OutsideSubtotal));
                                    }
                                }
                                else
                                {
                                    if ((string)reportTypeCbx.SelectedItem == DailyReport)
                                    {
                                        var index = peopleGreaterLimitList.IndexOf(
                                            peopleGreaterLimitList.First(p => p.Key.Contains(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:"))));
                                        peopleGreaterLimitList.RemoveAt(index);
                                        peopleGreaterLimitList.Insert(index, new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:mm"), dataPoint.OutsideSubtotal));
                                    }
                                    else if ((string)reportTypeCbx.SelectedItem == MonthlyReport)
                                    {
                                        var index = peopleGreaterLimitList.IndexOf(peopleGreaterLimitList.First(p => p.Key.Contains(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"))));
                                        peopleGreaterLimitList.RemoveAt(index);
                                        peopleGreaterLimitList.Insert(index, new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"), dataPoint.OutsideSubtotal));
                                    }
                                }
                            }
                        }

                        // Asks for the next page of the same search; its reply comes back into
                        // this method.
                        var sendMessage = new GetPeopleCountSendMsg.GetPeopleCountContinue.Envelope()
                        {
                            Body = new GetPeopleCountSendMsg.GetPeopleCountContinue.EnvelopeBody()
                            {
                                GetPeopleCountResult = new GetPeopleCountSendMsg.GetPeopleCountContinue.GetPeopleCountResult()
                            }
                        };

                        sendMessage.Body.GetPeopleCountResult.SearchToken = _searchToken;

                        var driverCommandData = new DriverCommandData();
                        driverCommandData.Command = "POST:" + GetCommonAnalysisDataURL;
                        driverCommandData.Parameter = DeviceMessageXML.SerializeXml(sendMessage);
                        driverCommandData.SyncObject = _selectedCamera;
                        EnvironmentManager.Instance.SendMessage(new Message("Control.DriverCommand", driverCommandData), _selectedCamera != null ? _selectedCamera.FQID : null);
                    }
                    else
                    {
                        // Last page: merged in the same way as a "Searching" page, then the series
                        // are assembled below.
                        foreach (var dataPoint in getPeopleCountResult.Body.GetPeopleCountResultResponse.ResultList)
                        {
                            // 根据报表报表类型过滤
                            if (getPeopleCountResult.Body.GetPeopleCountResultResponse.RuleType == PeopleCountMetadata.RuleTypeLine)
                            {
                                if ((string)reportTypeCbx.SelectedItem == DailyReport)
                                {
                                    peopleInList.Add(new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:mm"), dataPoint.InsideSubtotal));
                                    peopleOutList.Add(new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:mm"), dataPoint.OutsideSubtotal));
                                }
                                else if ((string)reportTypeCbx.SelectedItem == MonthlyReport)
                                {
                                    peopleInList.Add(new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"), dataPoint.InsideSubtotal));
                                    peopleOutList.Add(new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"), dataPoint.OutsideSubtotal));
                                }
                            }
                            if (getPeopleCountResult.Body.GetPeopleCountResultResponse.RuleType == PeopleCountMetadata.RuleTypeRegional)
                            {
                                if (_isNeedSearchAgain)
                                {
                                    if ((string)reportTypeCbx.SelectedItem == DailyReport)
                                    {
                                        var index = peopleGreater0List.IndexOf(peopleGreater0List.First(p => p.Key.Contains(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:"))));
                                        peopleGreater0List.RemoveAt(index);
                                        peopleGreater0List.Insert(index, new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:mm"), dataPoint.OutsideSubtotal));
                                    }
                                    else if ((string)reportTypeCbx.SelectedItem == MonthlyReport)
                                    {
                                        var index = peopleGreater0List.IndexOf(peopleGreater0List.First(p => p.Key.Contains(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"))));
                                        peopleGreater0List.RemoveAt(index);
                                        peopleGreater0List.Insert(index, new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"), dataPoint.OutsideSubtotal));
                                    }
                                }
                                else
                                {
                                    if ((string)reportTypeCbx.SelectedItem == DailyReport)
                                    {
                                        var index = peopleGreaterLimitList.IndexOf(
                                            peopleGreaterLimitList.First(p => p.Key.Contains(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:"))));
                                        peopleGreaterLimitList.RemoveAt(index);
                                        peopleGreaterLimitList.Insert(index, new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd HH:mm"), dataPoint.OutsideSubtotal));
                                    }
                                    else if ((string)reportTypeCbx.SelectedItem == MonthlyReport)
                                    {
                                        var index = peopleGreaterLimitList.IndexOf(peopleGreaterLimitList.First(p => p.Key.Contains(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"))));
                                        peopleGreaterLimitList.RemoveAt(index);
                                        peopleGreaterLimitList.Insert(index, new KeyValuePair<string, Int32>(dataPoint.DateTime.ToLocalTime().ToString("MM/dd"), dataPoint.OutsideSubtotal));
                                    }
                                }
                            }
                        }

                        // Published with the series; it stays 0 for the line rule.
                        int minStayTime = 0;

                        var  pointList = new List<ObservableCollection<KeyValuePair<string, int>>>();

                        // The line rule publishes two series, in then out.
                        if (getPeopleCountResult.Body.GetPeopleCountResultResponse.RuleType == PeopleCountMetadata.RuleTypeLine)
                        {
                            pointList.Add(peopleInList);
                            pointList.Add(peopleOutList);
                            minStayTime = 0;
                        }
                            
                            

                        if (getPeopleCountResult.Body.GetPeopleCountResultResponse.RuleType == PeopleCountMetadata.RuleTypeRegional)
                        {
                            // Strips every non-digit from the residence label, so "60s" becomes
                            // 60.
                            string time = Regex.Replace((string)residenceTimeCbx.SelectedItem, "[^0-9]+", "");
                            minStayTime = int.Parse(time);

                            // End of the first regional pass: a new start request with the chosen
                            // MinStayTime begins the second pass. The flag is cleared before
                            // sending so that pass's points go to peopleGreaterLimitList, and the
                            // return skips publishing until that pass ends.
                            if (_isNeedSearchAgain)
                            {
                                DriverCommandData driverCommandData = new DriverCommandData();
                                GetPeopleCountSendMsg.GetPeopleCountStart.Envelope getPeopleCount = new GetPeopleCountSendMsg.GetPeopleCountStart.Envelope()
                                {
                                    Body = new GetPeopleCountSendMsg.GetPeopleCountStart.EnvelopeBody()
                                    {
                                        SearchPeopleCount = new GetPeopleCountSendMsg.GetPeopleCountStart.SearchPeopleCount()
                                    }
                                };
                                getPeopleCount.Body.SearchPeopleCount.StartTime = DeviceMessageXML.GetDateTimeString(startDateTimePicker.Value.ToUniversalTime());
                                getPeopleCount.Body.SearchPeopleCount.EndTime = DeviceMessageXML.GetDateTimeString(endDateTimePicker.Value.ToUniversalTime());
                                getPeopleCount.Body.SearchPeopleCount.RuleType = (string)ruleTypeCbx.SelectedItem;
                                getPeopleCount.Body.SearchPeopleCount.ReportType = (string)reportTypeCbx.SelectedItem == DailyReport ? GetPeopleCountSendMsg.ReportTypeDay : GetPeopleCountSendMsg.ReportTypeMonth;
                                string channel = string.Empty;
                                _selectedCamera.Properties.TryGetValue("Channel", out channel);
                                getPeopleCount.Body.SearchPeopleCount.channel = (byte)int.Parse(channel);
                                getPeopleCount.Body.SearchPeopleCount.MinStayTime = (byte)minStayTime;

                                driverCommandData.Parameter = DeviceMessageXML.SerializeXml(getPeopleCount);

                                driverCommandData.Command = "POST:" + GetCommonAnalysisDataURL;
                                driverCommandData.SyncObject = _selectedCamera;

                                FQID fqid = _selectedCamera != null ? _selectedCamera.FQID : null;

                                _isNeedSearchAgain = false;

                                EnvironmentManager.Instance.SendMessage(new Message("Control.DriverCommand", driverCommandData), fqid);
                                return null;
                            }

                            var result = new ObservableCollection<KeyValuePair<string, int>>();
                            // Pairs buckets up to the shorter list; each value is the first-pass
                            // count minus the second-pass count at that slot, e.g. 12 with no
                            // minimum and 5 staying at least 30s gives 7, labelled from
                            // peopleGreater0List.
                            var count = peopleGreater0List.Count < peopleGreaterLimitList.Count ? peopleGreater0List.Count : peopleGreaterLimitList.Count;
                            for (int i = 0; i < count; i++)
                            {
                                result.Add(new KeyValuePair<string, int>(peopleGreater0List[i].Key, peopleGreater0List[i].Value - peopleGreaterLimitList[i].Value));
                            }
                            // The regional rule publishes the difference series and then the
                            // residence-limited series.
                            pointList.Add(result);
                            pointList.Add(peopleGreaterLimitList);
                        }

                        // Hands the minimum stay, axis title and series list to receivers of
                        // SearchPeopleCountData.
                        EnvironmentManager.Instance.SendMessage(new Message(DrasaLinDefinition.SearchPeopleCountData,
                            new PluginIntenalData.PeopleCountData(minStayTime, axisXTitle, pointList)));

                        this.EnableButton();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception while parsing, matching buckets or sending ends the search: it is
                // logged and the button is re-enabled.
                LogHelper.Instance.WriteException(ex, "DeviceResponseReceiver");
                this.EnableButton();
            }

            return null;
        }

        /// <summary>
        /// Residence time only feeds the second regional pass, so the box is enabled only for the
        /// regional rule.
        /// </summary>
        private void ruleTypeCbx_SelectedIndexChanged(object sender, EventArgs e)
        {
            if ((string)ruleTypeCbx.SelectedItem == GetPeopleCountSendMsg.RuleTypeRegional)
            {
                residenceTimeCbx.Enabled = true;
            }
            else
            {
                residenceTimeCbx.Enabled = false;
            }
        }

        /// <summary>
        /// Called on each path that ends a search, from both searchBtn_Click and
        /// DeviceResponseReceiver.
        /// </summary>
        public void EnableButton()
        {
            searchBtn.Enabled = true;
        }
        public void DisableButton()
        {
            searchBtn.Enabled = false;
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is only disposed if it was created; InitializeComponent here leaves it
            // null.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out one group box holding the camera button, the two date pickers, the three combo
        /// boxes, the search button and their labels, and wires the Click and SelectedIndexChanged
        /// handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.searchBtn = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.endDateTimePicker = new System.Windows.Forms.DateTimePicker();
            this.label2 = new System.Windows.Forms.Label();
            this.startDateTimePicker = new System.Windows.Forms.DateTimePicker();
            this.label1 = new System.Windows.Forms.Label();
            this.selectCameraButton = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.ruleTypeCbx = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.residenceTimeCbx = new System.Windows.Forms.ComboBox();
            this.notificationLbl = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.reportTypeCbx = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // searchBtn
            // 
            this.searchBtn.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.searchBtn.Location = new System.Drawing.Point(4, 238);
            this.searchBtn.Name = "searchBtn";
            this.searchBtn.Size = new System.Drawing.Size(103, 23);
            this.searchBtn.TabIndex = 8;
            this.searchBtn.Text = "Search";
            this.searchBtn.UseVisualStyleBackColor = true;
            this.searchBtn.Click += new System.EventHandler(this.searchBtn_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.label3.Location = new System.Drawing.Point(6, 83);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(32, 15);
            this.label3.TabIndex = 5;
            this.label3.Text = "End:";
            // 
            // endDateTimePicker
            // 
            this.endDateTimePicker.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.endDateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.endDateTimePicker.Location = new System.Drawing.Point(111, 79);
            this.endDateTimePicker.Name = "endDateTimePicker";
            this.endDateTimePicker.Size = new System.Drawing.Size(171, 21);
            this.endDateTimePicker.TabIndex = 4;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.label2.Location = new System.Drawing.Point(6, 54);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(35, 15);
            this.label2.TabIndex = 3;
            this.label2.Text = "Start:";
            // 
            // startDateTimePicker
            // 
            this.startDateTimePicker.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.startDateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.startDateTimePicker.Location = new System.Drawing.Point(111, 48);
            this.startDateTimePicker.Name = "startDateTimePicker";
            this.startDateTimePicker.Size = new System.Drawing.Size(171, 21);
            this.startDateTimePicker.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.label1.Location = new System.Drawing.Point(6, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(55, 15);
            this.label1.TabIndex = 1;
            this.label1.Text = "Camera:";
            // 
            // selectCameraButton
            // 
            this.selectCameraButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.selectCameraButton.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.selectCameraButton.Location = new System.Drawing.Point(111, 18);
            this.selectCameraButton.Name = "selectCameraButton";
            this.selectCameraButton.Size = new System.Drawing.Size(171, 23);
            this.selectCameraButton.TabIndex = 0;
            this.selectCameraButton.Text = "Select camera...";
            this.selectCameraButton.UseVisualStyleBackColor = true;
            this.selectCameraButton.Click += new System.EventHandler(this.selectCameraButton_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.ruleTypeCbx);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.residenceTimeCbx);
            this.groupBox1.Controls.Add(this.notificationLbl);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.reportTypeCbx);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.searchBtn);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.endDateTimePicker);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.startDateTimePicker);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.selectCameraButton);
            this.groupBox1.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox1.Location = new System.Drawing.Point(6, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.groupBox1.Size = new System.Drawing.Size(289, 331);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            // 
            // ruleTypeCbx
            // 
            this.ruleTypeCbx.BackColor = System.Drawing.SystemColors.Window;
            this.ruleTypeCbx.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ruleTypeCbx.FormattingEnabled = true;
            this.ruleTypeCbx.Location = new System.Drawing.Point(111, 117);
            this.ruleTypeCbx.Name = "ruleTypeCbx";
            this.ruleTypeCbx.Size = new System.Drawing.Size(167, 23);
            this.ruleTypeCbx.TabIndex = 11;
            this.ruleTypeCbx.SelectedIndexChanged += new System.EventHandler(this.ruleTypeCbx_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.label5.Location = new System.Drawing.Point(6, 120);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(64, 15);
            this.label5.TabIndex = 10;
            this.label5.Text = "Rule Type:";
            // 
            // residenceTimeCbx
            // 
            this.residenceTimeCbx.BackColor = System.Drawing.SystemColors.Window;
            this.residenceTimeCbx.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.residenceTimeCbx.FormattingEnabled = true;
            this.residenceTimeCbx.Location = new System.Drawing.Point(111, 194);
            this.residenceTimeCbx.Name = "residenceTimeCbx";
            this.residenceTimeCbx.Size = new System.Drawing.Size(167, 23);
            this.residenceTimeCbx.TabIndex = 11;
            // 
            // notificationLbl
            // 
            this.notificationLbl.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.notificationLbl.Location = new System.Drawing.Point(6, 273);
            this.notificationLbl.Name = "notificationLbl";
            this.notificationLbl.Size = new System.Drawing.Size(276, 44);
            this.notificationLbl.TabIndex = 10;
            this.notificationLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.label6.Location = new System.Drawing.Point(6, 197);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(101, 15);
            this.label6.TabIndex = 10;
            this.label6.Text = "Residence Time:";
            // 
            // reportTypeCbx
            // 
            this.reportTypeCbx.BackColor = System.Drawing.SystemColors.Window;
            this.reportTypeCbx.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.reportTypeCbx.FormattingEnabled = true;
            this.reportTypeCbx.Location = new System.Drawing.Point(111, 156);
            this.reportTypeCbx.Name = "reportTypeCbx";
            this.reportTypeCbx.Size = new System.Drawing.Size(167, 23);
            this.reportTypeCbx.TabIndex = 11;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.label4.Location = new System.Drawing.Point(6, 159);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(75, 15);
            this.label4.TabIndex = 10;
            this.label4.Text = "Report Type:";
            // 
            // DrasaLinViewItemUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.groupBox1);
            this.Name = "DrasaLinViewItemUserControl";
            this.Padding = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.Size = new System.Drawing.Size(301, 372);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Designer container; Dispose releases it when it is set.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button searchBtn;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.DateTimePicker endDateTimePicker;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.DateTimePicker startDateTimePicker;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button selectCameraButton;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox reportTypeCbx;
        private System.Windows.Forms.ComboBox ruleTypeCbx;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ComboBox residenceTimeCbx;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label notificationLbl;
    }
}
