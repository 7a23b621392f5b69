// Stand-in for the host SDK of the video-management client (namespaces VideoOS.Platform.Live and
// VideoOS.Platform.Data): the live and the recorded metadata of a metadata device. The devices and
// the recording server are not rebuilt: MetadataRecorder.Send is the one entry through which a
// device stand-in, the host example or a test sends what a metadata device sends.
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform.Live;

namespace VideoOS.Platform.Data
{
    public class MetadataContent
    {
        private readonly string _metadata;

        public MetadataContent(string metadata)
        {
            _metadata = metadata;
        }

        public string GetMetadataString()
        {
            return _metadata;
        }
    }

    public class MetadataPlaybackData
    {
        public MetadataContent Content { get; set; }
    }

    /// <summary>The metadata that a device sent, live to each open live source of it, and recorded.</summary>
    public static class MetadataRecorder
    {
        private static readonly List<Tuple<FQID, DateTime, string>> Recorded = new List<Tuple<FQID, DateTime, string>>();

        /// <summary>The metadata device of the item sends a metadata message taken at the given time.</summary>
        public static void Send(Item device, DateTime time, string metadata)
        {
            lock (Recorded)
            {
                Recorded.Add(Tuple.Create(device.FQID, time.ToUniversalTime(), metadata));
            }
            MetadataLiveSource.Deliver(device.FQID, metadata);
        }

        /// <summary>
        /// The recorded message of the device nearest to the time, as the recording server keeps
        /// it: the device's message in the Extension of a metadata stream.
        /// </summary>
        internal static MetadataPlaybackData GetNearest(FQID device, DateTime time)
        {
            Tuple<FQID, DateTime, string> nearest;
            lock (Recorded)
            {
                nearest = Recorded.Where(r => r.Item1.Equals(device))
                    .OrderBy(r => Math.Abs((r.Item2 - time.ToUniversalTime()).Ticks)).FirstOrDefault();
            }
            if (nearest == null)
            {
                return null;
            }
            return new MetadataPlaybackData
            {
                Content = new MetadataContent("<tt:MetadataStream xmlns:tt=\"http://www.onvif.org/ver10/schema\"><tt:Extension>\r\n"
                    + nearest.Item3 + "</tt:Extension></tt:MetadataStream>")
            };
        }
    }

    public class MetadataPlaybackSource
    {
        private readonly Item _item;

        public MetadataPlaybackSource(Item item)
        {
            _item = item;
        }

        public void Init()
        {
        }

        public MetadataPlaybackData GetNearest(DateTime time)
        {
            return MetadataRecorder.GetNearest(_item.FQID, time);
        }

        public void Close()
        {
        }
    }
}

namespace VideoOS.Platform.Live
{
    using VideoOS.Platform.Data;

    public class MetadataLiveContent
    {
        public MetadataContent Content { get; set; }
    }

    public class LiveStatusEventArgs : EventArgs
    {
    }

    public delegate void LiveContentHandler(MetadataLiveSource sender, MetadataLiveContent e);

    public delegate void LiveErrorHandler(MetadataLiveSource sender, Exception exception);

    public class MetadataLiveSource
    {
        private static readonly List<MetadataLiveSource> OpenSources = new List<MetadataLiveSource>();
        private readonly Item _item;

        public MetadataLiveSource(Item item)
        {
            _item = item;
        }

        public bool LiveModeStart { get; set; }
        public event LiveContentHandler LiveContentEvent;
        public event EventHandler<LiveStatusEventArgs> LiveStatusEvent;
        public event LiveErrorHandler ErrorEvent;

        public void Init()
        {
            lock (OpenSources)
            {
                OpenSources.Add(this);
            }
        }

        public void Close()
        {
            lock (OpenSources)
            {
                OpenSources.Remove(this);
            }
        }

        internal static void Deliver(FQID device, string metadata)
        {
            MetadataLiveSource[] sources;
            lock (OpenSources)
            {
                sources = OpenSources.Where(s => s._item.FQID.Equals(device) && s.LiveModeStart).ToArray();
            }
            foreach (var source in sources)
            {
                source.LiveContentEvent?.Invoke(source, new MetadataLiveContent { Content = new MetadataContent(metadata) });
            }
        }
    }
}
