// Stand-in for the host SDK of the video-management client (namespace VideoOS.Platform.Client):
// the plug-in contract that the host calls, the view item base, and the image viewer whose events
// the host raises. The host's theming and its video renderer are not rebuilt: the viewer keeps no
// picture, and its shape overlay draws nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VideoOS.Platform.Client
{
    public abstract class PluginDefinition
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract void Init();
        public abstract void Close();
        public virtual List<ViewItemPlugin> ViewItemPlugins
        {
            get { return new List<ViewItemPlugin>(); }
        }
    }

    public abstract class ViewItemPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract ViewItemManager GenerateViewItemManager();
    }

    public abstract class ViewItemManager
    {
        public abstract ViewItemUserControl GenerateViewItemUserControl();
    }

    /// <summary>A view item's control, which the host places in a view.</summary>
    public class ViewItemUserControl : UserControl
    {
        public virtual void Init()
        {
        }

        public virtual void Close()
        {
        }

        public virtual bool ShowToolbar
        {
            get { return true; }
        }

        /// <summary>Asks the host to enlarge the view item; this stand-in has no view layout.</summary>
        public void FireDoubleClickEvent()
        {
        }
    }

    public delegate void NewImageViewerControlHandler(ImageViewerAddOn imageViewerAddOn);

    public class ClientControl
    {
        public static ClientControl Instance { get; } = new ClientControl();

        public event NewImageViewerControlHandler NewImageViewerControlEvent;

        /// <summary>Theming is the host's; the stand-in leaves the control as it is.</summary>
        public void RegisterUIControlForAutoTheming(Control control)
        {
        }

        /// <summary>The host opens an image viewer.</summary>
        public void OpenImageViewer(ImageViewerAddOn imageViewerAddOn)
        {
            NewImageViewerControlEvent?.Invoke(imageViewerAddOn);
        }
    }

    public class PassRequestEventArgs : EventArgs
    {
    }

    public class RecordedImageReceivedEventArgs : EventArgs
    {
    }

    public class ImageDisplayedEventArgs : EventArgs
    {
        public DateTime ImageTime { get; set; }
    }

    public class ShapesOverlayRenderParameters
    {
    }

    /// <summary>An image viewer of the host, showing one camera.</summary>
    public class ImageViewerAddOn
    {
        public FQID CameraFQID { get; set; }
        public DateTime PlaybackImageDateTime { get; private set; }
        public Size Size { get; set; }

        public event EventHandler PropertyChangedEvent;
        public event EventHandler<RecordedImageReceivedEventArgs> RecordedImageReceivedEvent;
        public event EventHandler<PassRequestEventArgs> StartLiveEvent;
        public event EventHandler<PassRequestEventArgs> StopLiveEvent;
        public event EventHandler<ImageDisplayedEventArgs> ImageDisplayedEvent;
        public event EventHandler UserControlSizeOrLocationChangedEvent;
        public event EventHandler CloseEvent;

        public Guid ShapesOverlayAdd(List<System.Windows.Shapes.Shape> shapes, ShapesOverlayRenderParameters parameters)
        {
            return Guid.NewGuid();
        }

        public void ShapesOverlayRemove(Guid shapesId)
        {
        }

        /// <summary>The host displays a live image taken at the given time.</summary>
        public void ShowLiveImage(DateTime imageTime)
        {
            ImageDisplayedEvent?.Invoke(this, new ImageDisplayedEventArgs { ImageTime = imageTime });
        }

        /// <summary>The host receives and displays a recorded image taken at the given time.</summary>
        public void ShowRecordedImage(DateTime imageTime)
        {
            PlaybackImageDateTime = imageTime;
            RecordedImageReceivedEvent?.Invoke(this, new RecordedImageReceivedEventArgs());
            ImageDisplayedEvent?.Invoke(this, new ImageDisplayedEventArgs { ImageTime = imageTime });
        }

        public void Close()
        {
            CloseEvent?.Invoke(this, EventArgs.Empty);
        }
    }
}
