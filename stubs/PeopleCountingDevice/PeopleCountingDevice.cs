// Stand-in for a people-counting camera device: it answers the people-count search that the host
// passes to it as Control.DriverCommand messages for its camera, from the passages that it has
// counted, read from a CSV file with the columns time, rule type, direction (in or out) and stay
// in seconds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace PeopleCountingDevice
{
    public class PeopleCountingDevice
    {
        private const int PageSize = 3;
        private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace PrivateExt = "urn:PrivateExt";

        private class Passage
        {
            public DateTime Time;
            public string RuleType;
            public bool In;
            public int Stay;
        }

        private readonly FQID _camera;
        private readonly List<Passage> _passages;
        private readonly Dictionary<int, Tuple<string, Queue<XElement>>> _searches = new Dictionary<int, Tuple<string, Queue<XElement>>>();
        private int _lastToken;
        private object _registration;

        public PeopleCountingDevice(FQID camera, string passagesCsvPath)
        {
            _camera = camera;
            _passages = File.ReadAllLines(passagesCsvPath).Skip(1).Where(line => line.Trim() != "").Select(line => line.Split(','))
                .Select(f => new Passage
                {
                    Time = DateTime.Parse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal),
                    RuleType = f[1].Trim(),
                    In = f[2].Trim() == "in",
                    Stay = int.Parse(f[3])
                }).ToList();
        }

        public void Start()
        {
            _registration = EnvironmentManager.Instance.RegisterReceiver(DriverCommandReceiver, new MessageIdFilter("Control.DriverCommand"));
        }

        public void Stop()
        {
            EnvironmentManager.Instance.UnRegisterReceiver(_registration);
        }

        private object DriverCommandReceiver(Message message, FQID destination, FQID sender)
        {
            if (!_camera.Equals(destination))
            {
                return null;
            }
            string response = null;
            try
            {
                response = Answer(XDocument.Parse(((DriverCommandData)message.Data).Parameter));
            }
            catch (Exception)
            {
                // A request that the device can't read or a token that it doesn't know fails.
            }
            EnvironmentManager.Instance.SendMessage(new Message("Control.DriverResponse",
                new DriverResponseData { Success = response != null, Response = response }));
            return null;
        }

        private string Answer(XDocument request)
        {
            XElement command = request.Root.Element(Soap + "Body").Elements().First();
            Func<string, string> value = name => command.Element(PrivateExt + name).Value;
            if (command.Name == PrivateExt + "SearchPeopleCount")
            {
                DateTime start = XmlConvert.ToDateTime(value("StartTime"), XmlDateTimeSerializationMode.Local);
                DateTime end = XmlConvert.ToDateTime(value("EndTime"), XmlDateTimeSerializationMode.Local);
                string ruleType = value("RuleType");
                bool daily = value("ReportType") == "Daily";
                int minStay = int.Parse(value("MinStayTime"));
                bool regional = ruleType == "Regional Count";
                // Per hour for a daily report, per day for a monthly one; the regional rule counts
                // the people who stayed at least the minimum stay, in OutsideSubtotal.
                var points = _passages.Where(p => p.RuleType == ruleType && p.Time >= start && p.Time <= end && p.Stay >= minStay)
                    .GroupBy(p => daily ? p.Time.Date.AddHours(p.Time.Hour) : p.Time.Date)
                    .OrderBy(g => g.Key)
                    .Select(g => new XElement(PrivateExt + "ResultList",
                        new XElement(PrivateExt + "DateTime", XmlConvert.ToString(g.Key, XmlDateTimeSerializationMode.Utc)),
                        new XElement(PrivateExt + "InsideSubtotal", regional ? 0 : g.Count(p => p.In)),
                        new XElement(PrivateExt + "OutsideSubtotal", regional ? g.Count() : g.Count(p => !p.In))));
                _searches[++_lastToken] = Tuple.Create(ruleType, new Queue<XElement>(points));
                return Envelope(new XElement(PrivateExt + "SearchPeopleCountResponse", new XElement(PrivateExt + "SearchToken", _lastToken)));
            }
            int token = int.Parse(value("SearchToken"));
            Tuple<string, Queue<XElement>> search = _searches[token];
            var page = new XElement(PrivateExt + "GetPeopleCountResultResponse", new XElement(PrivateExt + "RuleType", search.Item1));
            page.Add(new XElement(PrivateExt + "SearchState", search.Item2.Count > PageSize ? "Searching" : "Completed"));
            for (int i = 0; i < PageSize && search.Item2.Count > 0; i++)
            {
                page.Add(search.Item2.Dequeue());
            }
            if (search.Item2.Count == 0)
            {
                _searches.Remove(token);
            }
            return Envelope(page);
        }

        private static string Envelope(XElement body)
        {
            return new XElement(Soap + "Envelope", new XElement(Soap + "Body", body)).ToString();
        }
    }
}
