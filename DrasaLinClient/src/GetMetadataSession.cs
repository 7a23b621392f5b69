/*
 * Receives analysis metadata for one related device, in both live and playback, and hands it to a
 * Metadata instance that caches it and draws shapes on an image viewer add-on. The constructor
 * opens a live source and a playback source. StartGetMetadata sets the watched camera and hooks
 * the add-on events, and StopGetMetadata unhooks them and closes both sources. Live messages are
 * parsed into shape or event objects, while each recorded image pulls the nearest playback record
 * and queues its extension text. Two flags shared by the handlers gate live input and make a
 * switch between live and playback clear the drawn shapes once.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using static DeviceMessageXML;

namespace DrasaLin.Client
{
    //item信息，为了在event，request，response中传多个参数用的类
    public class ItemInfo
    {
        /// <summary>
        /// Camera item whose FQID becomes the watched camera in StartGetMetadata; the session reads
        /// this field directly, not through the getter.
        /// </summary>
        public Item _selectCamera;
        /// <summary>
        /// Item that both metadata sources are opened for; the session constructor copies it into
        /// its own field.
        /// </summary>
        public Item _selectRelated;

        /// <summary>
        /// 设置相机item和相关设备item
        /// </summary>
        public void setItem(Item itemCamera ,Item itemRelated)
        {
            _selectCamera = itemCamera;
            _selectRelated = itemRelated;
        }

        /// <summary>
        /// 获取相机item
        /// </summary>
        public Item getCameraItem()
        {
            return _selectCamera;
        }

        /// <summary>
        /// 获取相关设备item
        /// </summary>
        public Item getRelatedItem()
        {
            return _selectRelated;
        }
    }
    /// <summary>
    /// 用于分析设置中的metadata绘制的会话管理类，接收实时和回放的元数据并交给Metadata缓存和绘制。
    /// </summary>
    public class GetMetadataSession
    {
        private MetadataLiveSource _metadataLiveSource;
        private MetadataPlaybackSource _metadataPlaybackSource;
        /// <summary>
        /// 会话中需要使用使能视频图层的插件对象。
        /// 此对象代表的窗口应当是插件工作窗口，此插件工作时的行为应当受到此对象影响。
        /// 比如插件的显示状态受到UserControlSize等影响。
        /// </summary>
        public VideoOS.Platform.Client.ImageViewerAddOn _activeImageViewerAddOn;
        public VideoOS.Platform.Item _selectRelated;
        public Metadata _Metadata = new Metadata();
        public ItemInfo _selectInfo = new ItemInfo();
        /// <summary>
        /// True while the viewer is in live mode, despite the name: the first recorded image sets
        /// it false and StartLive sets it true, so each switch clears shapes only once.
        /// </summary>
        private bool _bPlayMode = true;
        /// <summary>
        /// False after StopLive and true again after StartLive; while false, OnLiveContentEvent
        /// drops every live message.
        /// </summary>
        private bool _bInputMetadata = true;
        public GetMetadataSession(ItemInfo selectInfo, VideoOS.Platform.Client.ImageViewerAddOn addOn)
        {
            _selectInfo = selectInfo;
            _activeImageViewerAddOn = addOn;

            _selectRelated = selectInfo._selectRelated;

            // 初始化元数据订阅
            _metadataLiveSource = new MetadataLiveSource(_selectInfo._selectRelated );
            _Metadata.StartDisplayMetadata();
            try
            {
                _metadataLiveSource.LiveModeStart = true;
                // If Init throws, the source is set to null and none of the handlers below are
                // hooked, so StopGetMetadata skips closing it.
                _metadataLiveSource.Init();
                _metadataLiveSource.LiveContentEvent += OnLiveContentEvent;
                _metadataLiveSource.LiveStatusEvent += OnLiveStatusEvent;
                _metadataLiveSource.ErrorEvent += OnErrorEvent;
            }
            catch (Exception)
            {
                _metadataLiveSource = null;
            }
            if(null == _metadataPlaybackSource)
            {
                // This call has no try block, so a failing Init here makes the constructor throw.
                _metadataPlaybackSource = new MetadataPlaybackSource(_selectRelated );
                _metadataPlaybackSource.Init();
            }

            // Gives Metadata the same add-on that this session hooks, so drawing goes to the
            // viewer that raises the events.
            _Metadata._activeAddOn = _activeImageViewerAddOn;
        }
        /// <summary>
        /// 一次元数据订阅会话的开启，相关资料如官网文档
        /// </summary>
        public void StartGetMetadata()
        {
            // WatchCameraFQID is static on Metadata, so every session shares one value and the
            // session started last sets it; _selectCamera must not be null here.
            Metadata.WatchCameraFQID = _selectInfo._selectCamera.FQID;
            RegisterEvents();
        }
        /// <summary>
        /// 元数据订阅会话结束
        /// </summary>
        public void StopGetMetadata()
        {
            // Add-on events are unhooked before the sources are closed; otherwise a recorded image
            // arriving after the null assignment below would rebuild the playback source.
            UnregisterEvents();
            _Metadata.StopDisplayMetadata();
            if (_metadataLiveSource != null)
            {
                _metadataLiveSource.LiveContentEvent -= OnLiveContentEvent;
                _metadataLiveSource.LiveStatusEvent -= OnLiveStatusEvent;
                // close liveSource
                _metadataLiveSource.Close();
                _metadataLiveSource = null;
            }
            if (_metadataPlaybackSource != null)
            {
                _metadataPlaybackSource.Close();
                _metadataPlaybackSource = null;
            }
        }
        //注册客户端事件，相关资料参考官网文档
        public void RegisterEvents()
        {
            // Must be paired with UnregisterEvents; calling it twice hooks each handler twice.
            _activeImageViewerAddOn.PropertyChangedEvent += imageViewerAddOn_PropertyChangedEvent;
            _activeImageViewerAddOn.RecordedImageReceivedEvent += ImageViewerAddOn_RecordedImageReceivedEvent;
            _activeImageViewerAddOn.StartLiveEvent += ImageViewerAddOn_StartLiveEvent;
            _activeImageViewerAddOn.StopLiveEvent += ImageViewerAddOn_StopLiveEvent;
            _activeImageViewerAddOn.ImageDisplayedEvent += imageViewerAddOn_ImageDisplayedEvent;
            _activeImageViewerAddOn.UserControlSizeOrLocationChangedEvent += imageViewerAddOn_UserControlSizeOrLocationChangedEvent;

            
        }
        //和注册相对
        public void UnregisterEvents()
        {
            _activeImageViewerAddOn.PropertyChangedEvent -= imageViewerAddOn_PropertyChangedEvent;
            _activeImageViewerAddOn.RecordedImageReceivedEvent -= ImageViewerAddOn_RecordedImageReceivedEvent;
            _activeImageViewerAddOn.StartLiveEvent -= ImageViewerAddOn_StartLiveEvent;
            _activeImageViewerAddOn.StopLiveEvent -= ImageViewerAddOn_StopLiveEvent;
            _activeImageViewerAddOn.ImageDisplayedEvent -= imageViewerAddOn_ImageDisplayedEvent;
            _activeImageViewerAddOn.UserControlSizeOrLocationChangedEvent -= imageViewerAddOn_UserControlSizeOrLocationChangedEvent;
        }

        /// <summary>
        /// 用于停直播时缓存不会再收到新的图了
        /// </summary>
        private void ImageViewerAddOn_StopLiveEvent(object sender, VideoOS.Platform.Client.PassRequestEventArgs e)
        {
            _bInputMetadata = false;
        }
        /// <summary>
        /// 用于缩放或缩小窗口时清空缓存
        /// </summary>
        private void imageViewerAddOn_UserControlSizeOrLocationChangedEvent(object sender, EventArgs e)
        {
            ImageViewerAddOn imageViewerAddOn = sender as ImageViewerAddOn;
            if (imageViewerAddOn != null)
            {
                // Drops this viewer's cached shapes whenever its size or position changes.
                _Metadata.RemoveShape(imageViewerAddOn);
            }
        }

        /// <summary>
        /// 用于开始或恢复直播时缓存设置到直播状态
        /// </summary>
        private void ImageViewerAddOn_StartLiveEvent(object sender, VideoOS.Platform.Client.PassRequestEventArgs e)
        {
            // Metadata's own flag is set on every StartLive, while the session flag only detects
            // the switch. For example, after playback _bPlayMode is false, so shapes are removed
            // and it becomes true; a second StartLive then finds it true and keeps the shapes.
            _Metadata._bPlayMode = true;
            ImageViewerAddOn imageViewerAddOn = sender as ImageViewerAddOn;
            _bInputMetadata = true;
            if (!_bPlayMode)
            {
                if (imageViewerAddOn != null)
                {
                    _Metadata.RemoveShape(imageViewerAddOn);
                }
                _bPlayMode = true;
            }
        }

        private void imageViewerAddOn_PropertyChangedEvent(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// 回放前设置是否回放模式以及清空实时数据缓存,回放事先得到数据并进行缓存
        /// </summary>
        private void ImageViewerAddOn_RecordedImageReceivedEvent(object sender, VideoOS.Platform.Client.RecordedImageReceivedEventArgs e)
        {
            _Metadata._bPlayMode = false;//放在前是为了给显示的线程使用
            ImageViewerAddOn imageViewerAddOn = sender as ImageViewerAddOn;
            // Clears shapes only on the first recorded image after live mode, not on every
            // playback frame.
            if (_bPlayMode)
            {
                if (imageViewerAddOn != null)
                {
                    _Metadata.RemoveShape(imageViewerAddOn);
                }
                _bPlayMode = false;
            }
            // Rebuilds the source after a failure below dropped it.
            if (null == _metadataPlaybackSource)
            {
                _metadataPlaybackSource = new MetadataPlaybackSource(_selectRelated);
                _metadataPlaybackSource.Init();
            }
            try
            {
                
                // Fetches the record nearest the displayed playback time; a null sender makes this
                // throw, and the catch then closes the source.
                MetadataPlaybackData pData = _metadataPlaybackSource.GetNearest(imageViewerAddOn.PlaybackImageDateTime);
                string message = pData.Content.GetMetadataString();
                // For example, "A<tt:Extension>\r\nB</tt:Extension>C" splits into "A", "B" and
                // "C", and index 1 holds the extension body "B". With no line break after the
                // opening tag, that tag does not match.
                string[] extensionParts = message.Split(new[] { "<tt:Extension>\r\n", "</tt:Extension>" }, StringSplitOptions.RemoveEmptyEntries);
                // Fewer than two parts means no extension body was found, so nothing is queued for
                // this image.
                if (extensionParts.Count() >= 2 && extensionParts[1] != null)
                {
                    _Metadata.AddDataToPlaybackQueue(extensionParts[1]);
                }
            }
            catch (Exception)
            {
                // On any failure the playback source is closed and dropped, and the next recorded
                // image builds a new one through the null check above.
                _metadataPlaybackSource.Close();
                _metadataPlaybackSource = null;
            }
        }

        /// <summary>
        /// 图显示时刷新此图的时间，作为数据和图匹配的依据
        /// </summary>
        private void imageViewerAddOn_ImageDisplayedEvent(object sender, VideoOS.Platform.Client.ImageDisplayedEventArgs e)
        {
            // Passes each displayed frame's time to Metadata, which uses it to match cached data
            // with frames.
            _Metadata.updataLiveTime(e.ImageTime);
        }

        private void OnErrorEvent(MetadataLiveSource sender, Exception exception)
        {
        }

        /// <summary>
        /// 实时接收到元素据判断并缓存
        /// </summary>
        private void OnLiveContentEvent(MetadataLiveSource sender, MetadataLiveContent e)
        {
            // Live content is used only while the viewer is in live mode and StopLive has not
            // turned input off.
            if (e.Content != null && _bPlayMode && _bInputMetadata)
            {
                var message = e.Content.GetMetadataString();
                // Only messages naming both a rule and a shape are parsed as shapes; a parse
                // failure drops the message silently.
                if (message.Contains("Rule") && message.Contains("Shape"))
                {
                    try
                    {
                        var obj = DeserializeXml(message, typeof(CommonAnalysis.MetadataStream)) as CommonAnalysis.MetadataStream;
                        _Metadata.AddDataToQueue(obj);
                    }
                    catch (Exception)
                    {
                       
                    }
                }
                if (message.Contains("Rule"))
                {
                    // A Rule object with ObjectId 0 and no content, written either self-closing or
                    // as an empty element, clears the cache. This check runs after the shape step,
                    // so a message that matches both is queued first and then cleared.
                    if (message.Contains("<tt:Object ObjectId=\"0\" Type=\"Rule\"/>") ||message.Contains("<tt:Object ObjectId=\"0\" Type=\"Rule\"></tt:Object>"))
                    {
                        _Metadata.Clear();
                    }
                }
                if (message.Contains("Event"))
                {
                    // A message that is no event notification, such as a rule named with the word,
                    // is passed over like a shape that fails to parse.
                    try
                    {
                        var obj = DeserializeXml(message, typeof(CommonAnalysisEvent.MetadataStream)) as CommonAnalysisEvent.MetadataStream;
                        // The first Source item named Rule passes its value to SetAlarm; a null
                        // anywhere along this chain throws and the message is ignored.
                        foreach (var item in obj.Event.NotificationMessage.Message.Message.Source)
                        {
                            if (item.Name == "Rule")
                            {
                                _Metadata.SetAlarm(item.Value);
                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void OnLiveStatusEvent(object sender, LiveStatusEventArgs args)
        {
        }
    }
}
