/*
 * Registers the plug-in with the client and attaches a metadata session to each image viewer whose
 * camera has a related metadata item. Init subscribes to the client's new-viewer event and Close
 * unsubscribes. A session is stored under its viewer in _metadataSessions and started at once; it
 * is stopped and removed when that viewer raises CloseEvent. DrasaLinViewItemPlugin and
 * DrasaLinViewItemManager only pass creation down to a new DrasaLinViewItemUserControl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrasaLin.Client;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace DrasaLin
{
    /// <summary>
    /// The plug-in that the client loads: the people-counting view item, and a metadata session
    /// for each image viewer whose camera has a related metadata device.
    /// </summary>
    public class DrasaLinDefinition : PluginDefinition
    {
        /// <summary>Message id under which the panel publishes a finished people-count search.</summary>
        public static readonly string SearchPeopleCountData = "DrasaLin.SearchPeopleCountData";

        private readonly List<ViewItemPlugin> _viewItemPlugins = new List<ViewItemPlugin> { new DrasaLinViewItemPlugin() };
        /// <summary>
        /// Holds one entry per viewer that has a session; ImageViewerAddOn_CloseEvent relies on the
        /// entry being present.
        /// </summary>
        internal readonly Dictionary<ImageViewerAddOn, GetMetadataSession> _metadataSessions = new Dictionary<ImageViewerAddOn, GetMetadataSession>();

        public override Guid Id
        {
            get { return new Guid("2600c9bd-f15f-42d8-a1d1-6e67825da80d"); }
        }

        public override string Name
        {
            get { return "DrasaLin"; }
        }

        public override List<ViewItemPlugin> ViewItemPlugins
        {
            get { return _viewItemPlugins; }
        }

        public override void Init()
        {
            ClientControl.Instance.NewImageViewerControlEvent += NewImageViewerControlEvent;
        }

        public override void Close()
        {
            ClientControl.Instance.NewImageViewerControlEvent -= NewImageViewerControlEvent;
        }

        private void NewImageViewerControlEvent(ImageViewerAddOn imageViewerAddOn)
        {
            Item camera = Configuration.Instance.GetItem(imageViewerAddOn.CameraFQID);
            // A camera that is not configured, or that has no related item of Kind Metadata, gets
            // no session; when there are several metadata items, only the first is used.
            Item metadataDevice = camera == null ? null : camera.GetRelated().FirstOrDefault(item => item.FQID.Kind == Kind.Metadata);
            if (metadataDevice == null)
            {
                return;
            }
            var info = new ItemInfo();
            info.setItem(camera, metadataDevice);
            var session = new GetMetadataSession(info, imageViewerAddOn);
            _metadataSessions[imageViewerAddOn] = session;
            // Subscribed only after the session is stored, so the close handler can index the
            // dictionary without a missing-key check.
            imageViewerAddOn.CloseEvent += ImageViewerAddOn_CloseEvent;
            session.StartGetMetadata();
        }

        private void ImageViewerAddOn_CloseEvent(object sender, EventArgs e)
        {
            var imageViewerAddOn = (ImageViewerAddOn)sender;
            // Unsubscribes before stopping, then drops the session from the dictionary so this
            // plug-in no longer holds it or the viewer.
            imageViewerAddOn.CloseEvent -= ImageViewerAddOn_CloseEvent;
            _metadataSessions[imageViewerAddOn].StopGetMetadata();
            _metadataSessions.Remove(imageViewerAddOn);
        }
    }

    public class DrasaLinViewItemPlugin : ViewItemPlugin
    {
        public override Guid Id
        {
            get { return new Guid("00ba4460-eb3b-4a12-a57b-fe875b18adc6"); }
        }

        public override string Name
        {
            get { return "DrasaLin People Count"; }
        }

        public override ViewItemManager GenerateViewItemManager()
        {
            return new DrasaLinViewItemManager();
        }
    }

    public class DrasaLinViewItemManager : ViewItemManager
    {
        public override ViewItemUserControl GenerateViewItemUserControl()
        {
            return new DrasaLinViewItemUserControl();
        }
    }
}
