/*
 * Maps the XML of the people-count search and of the analysis metadata onto classes for
 * XmlSerializer, and SerializeXml and DeserializeXml convert between those objects and strings. A
 * search takes two kinds of request: a GetPeopleCountStart envelope carries the criteria, and its
 * reply, read as RecvTokenMsg, returns a SearchToken; each GetPeopleCountContinue envelope then
 * sends that token back, and its reply, read as RecvPeopleListMsg, holds one page of results.
 * CommonAnalysis and CommonAnalysisEvent read two shapes of ONVIF metadata: a frame with rule
 * outlines, and an event notification. The XmlRoot, XmlType and XmlElement namespaces decide which
 * namespace each element is written and matched in, so the SOAP wrapper, the PrivateExt payload
 * and the ONVIF and notification parts must keep the ones they have.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using DrasaLin.Client;

/// <summary>
/// The messages that the plug-in exchanges with the device: the people-count search as SOAP
/// envelopes for the device's PrivateExt service, the ONVIF analysis metadata, and the data that
/// the panel publishes, with the helpers that write and read them.
/// </summary>
public static class DeviceMessageXML
{
    /// <summary>
    /// Deserialize throws when the root element is in a namespace other than these, while a child
    /// element in another namespace is skipped and its member keeps its default, such as null.
    /// </summary>
    public const string SoapNamespace = "http://www.w3.org/2003/05/soap-envelope";
    public const string PrivateExtNamespace = "urn:PrivateExt";
    public const string OnvifSchemaNamespace = "http://www.onvif.org/ver10/schema";
    public const string NotificationNamespace = "http://docs.oasis-open.org/wsn/b-2";

    /// <summary>
    /// Serializes with the runtime type of obj, so an envelope can be passed as object; a null obj
    /// throws at GetType. OmitXmlDeclaration makes the string start with the root element.
    /// </summary>
    public static string SerializeXml(object obj)
    {
        using (var stringWriter = new StringWriter())
        {
            using (var xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(obj.GetType()).Serialize(xmlWriter, obj);
            }
            // Read only after the XmlWriter's using block has ended: disposing the writer flushes
            // its buffered output into stringWriter, which would otherwise be short or empty.
            return stringWriter.ToString();
        }
    }

    /// <summary>
    /// The result is an object of the given type for the caller to cast; malformed XML, or a root
    /// element whose name or namespace does not match the type, throws InvalidOperationException.
    /// </summary>
    public static object DeserializeXml(string xml, Type type)
    {
        using (var reader = new StringReader(xml))
        {
            return new XmlSerializer(type).Deserialize(reader);
        }
    }

    /// <summary>
    /// An xs:dateTime in UTC. A local time is converted first.
    /// </summary>
    public static string GetDateTimeString(DateTime time)
    {
        // InvariantCulture keeps ':' as the time separator, which a custom format otherwise takes
        // from the current culture, and fractions of a second are dropped; a local 09:30:15.7 at
        // an offset of +02:00 comes out as 07:30:15Z. A time of Unspecified kind is treated as
        // local.
        return time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    public static class GetPeopleCountSendMsg
    {
        /// <summary>
        /// Read from DrasaLinViewItemUserControl when this class is first used, so RuleType values
        /// taken from here match the panel's constants.
        /// </summary>
        public static readonly string RuleTypeRegional = DrasaLinViewItemUserControl.RegionalRuleType;
        public static readonly string RuleTypeLine = DrasaLinViewItemUserControl.LineRuleType;
        public const string ReportTypeDay = "Daily";
        public const string ReportTypeMonth = "Monthly";

        public static class GetPeopleCountStart
        {
            [XmlRoot(Namespace = SoapNamespace)]
            public class Envelope
            {
                public EnvelopeBody Body { get; set; }
            }

            [XmlType(Namespace = SoapNamespace)]
            public class EnvelopeBody
            {
                /// <summary>
                /// XmlElement moves this element into the PrivateExt namespace although the Body
                /// around it is in the SOAP one; the same pattern recurs in every envelope below.
                /// </summary>
                [XmlElement(Namespace = PrivateExtNamespace)]
                public SearchPeopleCount SearchPeopleCount { get; set; }
            }

            [XmlType(Namespace = PrivateExtNamespace)]
            public class SearchPeopleCount
            {
                /// <summary>
                /// Plain strings are written as given, so the caller chooses the format, for
                /// example that of GetDateTimeString.
                /// </summary>
                public string StartTime { get; set; }
                public string EndTime { get; set; }
                public string RuleType { get; set; }
                public string ReportType { get; set; }
                /// <summary>
                /// Element names follow the property names as written, so this one goes out as
                /// lowercase channel; as bytes, channel and MinStayTime range from 0 to 255.
                /// </summary>
                public byte channel { get; set; }
                public byte MinStayTime { get; set; }
            }
        }

        /// <summary>
        /// Sent after the start reply and carrying the SearchToken from RecvTokenMsg; each such
        /// request is answered with one page, read as RecvPeopleListMsg.
        /// </summary>
        public static class GetPeopleCountContinue
        {
            [XmlRoot(Namespace = SoapNamespace)]
            public class Envelope
            {
                public EnvelopeBody Body { get; set; }
            }

            [XmlType(Namespace = SoapNamespace)]
            public class EnvelopeBody
            {
                [XmlElement(Namespace = PrivateExtNamespace)]
                public GetPeopleCountResult GetPeopleCountResult { get; set; }
            }

            [XmlType(Namespace = PrivateExtNamespace)]
            public class GetPeopleCountResult
            {
                public int SearchToken { get; set; }
            }
        }
    }

    public static class GetPeopleCountRecvMsg
    {
        public static class RecvTokenMsg
        {
            [XmlRoot(Namespace = SoapNamespace)]
            public class Envelope
            {
                public EnvelopeBody Body { get; set; }
            }

            [XmlType(Namespace = SoapNamespace)]
            public class EnvelopeBody
            {
                [XmlElement(Namespace = PrivateExtNamespace)]
                public SearchPeopleCountResponse SearchPeopleCountResponse { get; set; }
            }

            [XmlType(Namespace = PrivateExtNamespace)]
            public class SearchPeopleCountResponse
            {
                public int SearchToken { get; set; }
            }
        }

        public static class RecvPeopleListMsg
        {
            [XmlRoot(Namespace = SoapNamespace)]
            public class Envelope
            {
                public EnvelopeBody Body { get; set; }
            }

            [XmlType(Namespace = SoapNamespace)]
            public class EnvelopeBody
            {
                [XmlElement(Namespace = PrivateExtNamespace)]
                public GetPeopleCountResultResponse GetPeopleCountResultResponse { get; set; }
            }

            /// <summary>One page of results; SearchState reads "Searching" on every page but the last.</summary>
            [XmlType(Namespace = PrivateExtNamespace)]
            public class GetPeopleCountResultResponse
            {
                public string RuleType { get; set; }
                public string SearchState { get; set; }
                /// <summary>
                /// With XmlElement, each ResultList element sits directly in the response with no
                /// wrapping element; XmlSerializer adds them to this getter-only list, which stays
                /// empty for a page without results.
                /// </summary>
                [XmlElement("ResultList")]
                public List<PeopleCountPoint> ResultList { get; } = new List<PeopleCountPoint>();
            }

            [XmlType(Namespace = PrivateExtNamespace)]
            public class PeopleCountPoint
            {
                public DateTime DateTime { get; set; }
                public int InsideSubtotal { get; set; }
                public int OutsideSubtotal { get; set; }
            }
        }
    }

    public static class PeopleCountMetadata
    {
        /// <summary>
        /// The same strings under another name; reading them first runs GetPeopleCountSendMsg's
        /// static initialisation, so initialisation order does not leave them unset.
        /// </summary>
        public static readonly string RuleTypeRegional = GetPeopleCountSendMsg.RuleTypeRegional;
        public static readonly string RuleTypeLine = GetPeopleCountSendMsg.RuleTypeLine;
    }

    public static class PluginIntenalData
    {
        /// <summary>A finished people-count search, as published in a DrasaLinDefinition.SearchPeopleCountData message.</summary>
        public class PeopleCountData
        {
            /// <summary>
            /// Keeps the list it is given, not a copy, so later changes to those collections show
            /// through PointList.
            /// </summary>
            public PeopleCountData(int minStayTime, string axisXTitle, List<ObservableCollection<KeyValuePair<string, int>>> pointList)
            {
                MinStayTime = minStayTime;
                AxisXTitle = axisXTitle;
                PointList = pointList;
            }

            public int MinStayTime { get; }
            public string AxisXTitle { get; }
            public List<ObservableCollection<KeyValuePair<string, int>>> PointList { get; }
        }
    }

    /// <summary>A live analysis frame: the ONVIF metadata stream with the rules' shapes.</summary>
    public static class CommonAnalysis
    {
        /// <summary>
        /// XmlRoot places the root MetadataStream element in the ONVIF namespace, and XmlType
        /// places its child elements there too.
        /// </summary>
        [XmlRoot(Namespace = OnvifSchemaNamespace)]
        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class MetadataStream
        {
            public VideoAnalytics VideoAnalytics { get; set; }
        }

        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class VideoAnalytics
        {
            public Frame Frame { get; set; }
        }

        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class Frame
        {
            [XmlAttribute]
            public DateTime UtcTime { get; set; }
            /// <summary>
            /// Each Object element directly under Frame becomes one entry; Metadata keeps only
            /// those whose Type is "Rule".
            /// </summary>
            [XmlElement("Object")]
            public List<AnalysisObject> Objects { get; } = new List<AnalysisObject>();
        }

        /// <summary>An object of the frame; a rule has Type "Rule" and its name.</summary>
        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class AnalysisObject
        {
            [XmlAttribute]
            public int ObjectId { get; set; }
            [XmlAttribute]
            public string Type { get; set; }
            [XmlAttribute]
            public string Name { get; set; }
            public Appearance Appearance { get; set; }
        }

        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class Appearance
        {
            public Shape Shape { get; set; }
        }

        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class Shape
        {
            /// <summary>
            /// There is one Polygon element per outline of the rule, each holding its Point
            /// elements in document order.
            /// </summary>
            [XmlElement("Polygon")]
            public List<Polygon> Polygons { get; } = new List<Polygon>();
        }

        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class Polygon
        {
            [XmlElement("Point")]
            public List<Point> Points { get; } = new List<Point>();
        }

        /// <summary>A point of the image, x and y from -1 to 1, y upwards.</summary>
        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class Point
        {
            /// <summary>
            /// Metadata.DrawRules turns these into viewer pixels and flips y: on a 640 by 480
            /// viewer, x 0.5 gives (0.5+1)/2*640 = 480 and y 0.5 gives (1-0.5)/2*480 = 120.
            /// </summary>
            [XmlAttribute]
            public float x { get; set; }
            [XmlAttribute]
            public float y { get; set; }
        }
    }

    /// <summary>An analysis event: the ONVIF metadata stream with a notification whose source names the rule.</summary>
    public static class CommonAnalysisEvent
    {
        [XmlRoot(Namespace = OnvifSchemaNamespace)]
        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class MetadataStream
        {
            public Event Event { get; set; }
        }

        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class Event
        {
            [XmlElement(Namespace = NotificationNamespace)]
            public NotificationMessage NotificationMessage { get; set; }
        }

        [XmlType(Namespace = NotificationNamespace)]
        public class NotificationMessage
        {
            /// <summary>
            /// Two nested elements share the name Message: this outer one, in the notification
            /// namespace, wraps the ONVIF one that NotificationContent reads.
            /// </summary>
            public NotificationContent Message { get; set; }
        }

        [XmlType(Namespace = NotificationNamespace)]
        public class NotificationContent
        {
            [XmlElement(Namespace = OnvifSchemaNamespace)]
            public EventMessage Message { get; set; }
        }

        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class EventMessage
        {
            /// <summary>
            /// Unlike the lists above, Source is a wrapping element: XmlArrayItem reads the
            /// SimpleItem elements inside it.
            /// </summary>
            [XmlArrayItem("SimpleItem")]
            public List<SimpleItem> Source { get; } = new List<SimpleItem>();
        }

        [XmlType(Namespace = OnvifSchemaNamespace)]
        public class SimpleItem
        {
            [XmlAttribute]
            public string Name { get; set; }
            [XmlAttribute]
            public string Value { get; set; }
        }
    }
}
