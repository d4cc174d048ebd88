/*
 * Builds and runs a DirectShow graph that previews a camera through a Smart Tee, an RGB24 Sample
 * Grabber and a windowless VMR9 renderer, and can also record to an AVI file and grab single
 * frames as Bitmaps. BuildPreviewGraph must run first: it creates the graph interfaces, binds the
 * first video input device, wires the filters and sizes the nested FrameGrabber from the format
 * the grabber negotiated. Recording adds an AVI mux and file writer behind the Smart Tee's Capture
 * pin, and stopping removes them and resumes preview. All methods share the graph, control and
 * filter fields held on the instance, and Dispose stops the graph, strips its filters and releases
 * the core interfaces.
 */
using System;
using System.Runtime.InteropServices;
using DirectShowLib;
using System.Drawing;
using System.Drawing.Imaging;

namespace BriteRo.DirectShow
{
    /// <summary>
    /// Run, Stop, IsRunning, GrabAFrame and the recording methods dereference fields set by
    /// BuildPreviewGraph without null checks, so they must only be called after it has succeeded.
    /// </summary>
    public class Capture : IDisposable
    {
        #region 保護、内部メンバ変数
        // UAC
        protected const string device_path_dm365_clearone_1 = @"@device:pnp:\\?\usb#vid_041e&pid_1001&mi_00#6&1d264837&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global";
        protected const string device_path_dm365_clearone_2 = @"@device:pnp:\\?\usb#vid_041e&pid_1001&mi_00#7&1d264837&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global";
        protected const string device_path_dm365_1 = @"@device:pnp:\\?\usb#vid_041e&pid_4057&mi_00#6&28088d8e&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global";
        protected const string device_path_dm365_2 = @"@device:pnp:\\?\usb#vid_041e&pid_4075&mi_00#6&2094eebc&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global";

        // Filter
        protected const string device_path_smart_tee = @"@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\{CC58E280-8AA1-11D1-B3F1-00AA003761C5}";
        protected const string device_path_mjpeg_decompressor = @"@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\{301056D0-6DFF-11D2-9EEB-006008039E37}";
        protected const string device_path_sample_grabber = @"@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\{C1F400A0-3F08-11D3-9F0B-006008039E37}";
        protected const string device_path_vmr9 = @"@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\{51B4ABF3-748F-4E3B-A276-C828330E926A}";
        protected const string device_path_elecard_mpeg_push_demux = @"@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\{668EE184-FD2D-4C72-8E79-439A35B438DE}";
        protected const string device_path_divx_h264_decoder = @"@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\{6F513D27-97C3-453C-87FE-B24AE50B1601}";
        protected const string device_path_dump = @"@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\{36A5F770-FE4C-11CE-A8ED-00AA002FEAB5}";
        protected const string device_path_wav_dest = @"@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\{3C78B8E2-6C4D-11D1-ADE2-0000F8754B99}";
        protected const string device_path_file_writer = @"@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\{8596E5F0-0DA5-11D0-BD21-00A0C911CE86}";
        protected const string device_path_color_space_converter = @"@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\{1643E180-90F5-11CE-97D5-00AA0055595A}";

        // Audio
        protected const string device_path_uac_1 = @"@device:cm:{33D9A762-90C8-11D0-BD43-00A0C911CE86}\Media gadget (UVC/UAC)";
        protected const string device_path_uac_2 = @"@device:cm:{33D9A762-90C8-11D0-BD43-00A0C911CE86}\Microphone (Media gadget (UVC/U";
        protected const string device_path_direct_sound = @"@device:cm:{E0F158E1-CB04-11D0-BD4E-00A0C911CE86}\Default DirectSound Device";

        // Core
        protected IMediaControl mediaControl = null;
        protected IQualProp qualProp = null;
        protected IGraphBuilder graphBuilder = null;
        protected ICaptureGraphBuilder2 captureGraphBuilder = null;

        // (Required)
        protected IBaseFilter camera = null;
        /// <summary>
        /// ShowUacProperty throws while uac is null.
        /// </summary>
        protected IBaseFilter uac = null;
        /// <summary>
        /// Exposed through the VMR9 and WindowlessCtrl properties so the host window can pass them
        /// back into Paint, ResizeVideoWindow and ShowRendererProperty.
        /// </summary>
        private IBaseFilter vmr9 = null;
        private IVMRWindowlessControl9 windowlessCtrl = null;

        // (Optional)
        protected IBaseFilter smartTee = null;
        protected IBaseFilter sampleGrabber = null;
        /// <summary>
        /// mux and sink are filled by SetOutputFileName in VideoCaptureStart and released in
        /// VideoCaptureStop.
        /// </summary>
        protected IBaseFilter mux = null;
        protected IBaseFilter compressor = null;
        protected IFileSinkFilter sink = null;
        protected FrameGrabber frameGrabber = null;

        #endregion

        #region 公開メソッド

        #region Properties

        public IBaseFilter VMR9
        {
            get
            {
                return vmr9;
            }
        }

        public IVMRWindowlessControl9 WindowlessCtrl
        {
            get
            {
                return windowlessCtrl;
            }
        }

        #endregion

        /// <summary>
        /// Stops the graph before disconnecting pins and removing filters so nothing is streaming
        /// while the graph is taken apart, then releases the interfaces and nulls each field so a
        /// second call, such as the one from InitializeGraphInterfaces, skips them.
        /// </summary>
        public virtual void Dispose()
        {
            if (mediaControl != null)
            {
                mediaControl.StopWhenReady();
            }

            if (graphBuilder != null)
            {
                FilterGraphTools.DisconnectAllPins(graphBuilder);
                FilterGraphTools.RemoveAllFilters(graphBuilder);
            }

            if (qualProp != null)
            {
                Marshal.ReleaseComObject(qualProp);
                qualProp = null;
            }

            if (mediaControl != null)
            {
                Marshal.ReleaseComObject(mediaControl);
                mediaControl = null;
            }

            if (graphBuilder != null)
            {
                Marshal.ReleaseComObject(graphBuilder);
                graphBuilder = null;
            }

            if (captureGraphBuilder != null)
            {
                Marshal.ReleaseComObject(captureGraphBuilder);
                captureGraphBuilder = null;
            }

            if (windowlessCtrl != null)
            {
                Marshal.ReleaseComObject(windowlessCtrl);
                windowlessCtrl = null;
            }
        }

        /// <summary>
        /// Tears down any earlier graph through Dispose, then creates a fresh FilterGraph and
        /// CaptureGraphBuilder2 and binds the builder to the graph; SetOutputFileName in
        /// VideoCaptureStart relies on that binding to add its mux and writer to this same graph.
        /// </summary>
        protected void InitializeGraphInterfaces()
        {
            Dispose();

            graphBuilder = new FilterGraph() as IGraphBuilder;
            captureGraphBuilder = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;

            mediaControl = graphBuilder as IMediaControl;

            int hr = captureGraphBuilder.SetFiltergraph(graphBuilder);
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Binds the first enumerated video input device to an IBaseFilter, so with several cameras
        /// attached index 0 is used; returns null when there are none, which BuildPreviewGraph
        /// turns into an exception.
        /// </summary>
        private IBaseFilter FindCaptureDevice()
        {
            object source = null;

            DsDevice[] devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            if (devices.Length == 0)
            {
                return null;
            }

            DsDevice device = devices[0];

            Guid iid = typeof(IBaseFilter).GUID;
            device.Mon.BindToObject(null, null, ref iid, out source);

            return (IBaseFilter)source;
        }

        /// <summary>
        /// Returns an empty Size (0 x 0) when no control is given; otherwise the renderer's native
        /// video width and height, discarding the aspect-ratio values.
        /// </summary>
        public Size GetNativeVideoSizeAtRenderer(IVMRWindowlessControl9 windowless_ctrl)
        {
            if (windowless_ctrl == null)
            {
                return new Size();
            }

            int w = 0, h = 0, ar_x = 0, ar_y = 0;
            int hr = windowless_ctrl.GetNativeVideoSize(out w, out h, out ar_x, out ar_y);
            DsError.ThrowExceptionForHR(hr);

            return new Size(w, h);
        }

        /// <summary>
        /// Passing null as the source rectangle shows the whole video frame, scaled into r in
        /// window coordinates.
        /// </summary>
        public void ResizeVideoWindow(Rectangle r, IVMRWindowlessControl9 windowless_ctrl)
        {
            if (windowless_ctrl == null)
            {
                return;
            }

            windowless_ctrl.SetVideoPosition(null, DsRect.FromRectangle(r));
        }

        /// <summary>
        /// In windowless mode the renderer does not paint on its own, so the host's paint handler
        /// must call this with its window handle and device context.
        /// </summary>
        public void Paint(IntPtr owner_window_handle, IntPtr hdc, IVMRWindowlessControl9 windowless_ctrl)
        {
            if (windowless_ctrl == null)
            {
                return;
            }

            windowless_ctrl.RepaintVideo(owner_window_handle, hdc);
        }

        /// <summary>
        /// The HRESULT is ignored, so a failed call returns 0; the value is the renderer's average
        /// rate, which IQualProp reports in hundredths of a frame per second (2997 means 29.97
        /// fps).
        /// </summary>
        public int GetPreviewFrameRate()
        {
            if (qualProp == null)
            {
                return 0;
            }

            int frame_rate = 0;
            qualProp.get_AvgFrameRate(out frame_rate);
            return frame_rate;
        }

        /// <summary>
        /// Filters are added before any pin is connected, and the grabber's media type and the VMR9
        /// windowless mode are set before their pins are connected, because both settings steer how
        /// the connections are negotiated.
        /// </summary>
        public virtual void BuildPreviewGraph(IntPtr parent_window_handle)
        {
            InitializeGraphInterfaces();
            int hr = 0;

            // Camera
            camera = FindCaptureDevice();
            if (camera == null)
            {
                throw new Exception("No camera is found.");
            }
            hr = graphBuilder.AddFilter(camera, "Camera");
            DsError.ThrowExceptionForHR(hr);

            // Smart Tee
            smartTee = FilterGraphTools.AddFilterFromClsid(graphBuilder, typeof(SmartTee).GUID, "Smart Tee");
            if (smartTee == null)
            {
                throw new Exception("Smart Tee が見つかりません。");
            }

            // Sample Grabber
            sampleGrabber = FilterGraphTools.AddFilterFromClsid(graphBuilder, typeof(SampleGrabber).GUID, "Sample Grabber");
            // Only the major type, subtype and format type are set, forming a partial type that
            // makes the grabber accept only RGB24 video, so intelligent connect has to insert a
            // decoder or converter when the camera delivers another format.
            ISampleGrabber sample_grabber = sampleGrabber as ISampleGrabber;
            AMMediaType mt = new AMMediaType();
            mt.majorType = MediaType.Video;
            mt.subType = MediaSubType.RGB24;
            mt.formatType = FormatType.VideoInfo;
            hr = sample_grabber.SetMediaType(mt);
            DsError.ThrowExceptionForHR(hr);
            DsUtils.FreeAMMediaType(mt);
            mt = null;

            // VMR9
            vmr9 = FilterGraphTools.AddFilterFromClsid(graphBuilder, typeof(VideoMixingRenderer9).GUID, "Video Mixing Renderer 9");
            if (vmr9 == null)
            {
                throw new Exception("VMR9 が見つかりません。");
            }
            // Windowless mode is set before the clipping window and aspect mode, since those calls
            // go through IVMRWindowlessControl9, which serves its purpose only once the renderer
            // is in that mode.
            IVMRFilterConfig9 config = (IVMRFilterConfig9)vmr9;
            hr = config.SetRenderingMode(VMR9Mode.Windowless);
            DsError.ThrowExceptionForHR(hr);
            windowlessCtrl = (IVMRWindowlessControl9)vmr9;
            hr = windowlessCtrl.SetVideoClippingWindow(parent_window_handle);
            DsError.ThrowExceptionForHR(hr);
            hr = windowlessCtrl.SetAspectRatioMode(VMR9AspectRatioMode.None);
            DsError.ThrowExceptionForHR(hr);

            // Connection
            IPin output_pin = DsFindPin.ByName(camera, "Capture");
            IPin input_pin = DsFindPin.ByName(smartTee, "Input");
            IPin output_pin1 = DsFindPin.ByName(smartTee, "Preview");
            IPin input_pin1 = DsFindPin.ByName(sampleGrabber, "Input");
            IPin output_pin2 = DsFindPin.ByName(sampleGrabber, "Output");
            IPin input_pin2 = DsFindPin.ByName(vmr9, "VMR Input0");

            // フォーマットコンバート
            FilterGraphTools.ConnectFilters(graphBuilder, output_pin, input_pin, false);
            FilterGraphTools.ConnectFilters(graphBuilder, output_pin1, input_pin1, true);
            FilterGraphTools.ConnectFilters(graphBuilder, output_pin2, input_pin2, true);
            Marshal.ReleaseComObject(output_pin);
            Marshal.ReleaseComObject(input_pin);
            Marshal.ReleaseComObject(output_pin1);
            Marshal.ReleaseComObject(input_pin1);
            Marshal.ReleaseComObject(output_pin2);
            Marshal.ReleaseComObject(input_pin2);

            // 幅と高さを取得
            mt = new AMMediaType();
            hr = sample_grabber.GetConnectedMediaType(mt);
            DsError.ThrowExceptionForHR(hr);
            VideoInfoHeader v = (VideoInfoHeader)Marshal.PtrToStructure(mt.formatPtr, typeof(VideoInfoHeader));
            int width = v.BmiHeader.Width;
            int height = v.BmiHeader.Height;
            int stride = width * (v.BmiHeader.BitCount / 8);

            // フレーム・グラバー
            frameGrabber = new FrameGrabber(width, height, stride);
            DsUtils.FreeAMMediaType(mt);
            mt = null;

            // A second argument of 1 selects BufferCB, which receives a pointer to the sample's
            // bytes; 0 would select SampleCB instead.
            hr = sample_grabber.SetCallback(frameGrabber, 1);
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Blocks the caller until the next frame arrives or FrameGrabber.Click times out after 9
        /// seconds.
        /// </summary>
        public Bitmap GrabAFrame()
        {
            return frameGrabber.Click();
        }

        /// <summary>
        /// A running graph is stopped first, then SetOutputFileName creates the AVI mux and file
        /// writer inside the graph and returns them in mux and sink, the Smart Tee Capture pin and
        /// the mux's Input 01 pin are connected, and the graph restarts.
        /// </summary>
        public void VideoCaptureStart(string filename)
        {
            if (IsRunning())
            {
                Stop();
            }

            int hr = captureGraphBuilder.SetOutputFileName(MediaSubType.Avi, filename, out mux, out sink);
            DsError.ThrowExceptionForHR(hr);

            IPin output_pin = DsFindPin.ByDirection(camera, PinDirection.Output, 1);
            IPin input_pin = DsFindPin.ByName(smartTee, "Capture");
            IPin input_pin1 = DsFindPin.ByName(mux, "Input 01");

            FilterGraphTools.ConnectFilters(graphBuilder, input_pin, input_pin1, false);
            // output_pin may be null when the camera has no second output pin, hence the guard;
            // the other two pins are released without one.
            if (output_pin != null) Marshal.ReleaseComObject(output_pin);
            Marshal.ReleaseComObject(input_pin);
            Marshal.ReleaseComObject(input_pin1);

            Run();
        }

        /// <summary>
        /// Undoes VideoCaptureStart: stops the graph, disconnects the writer and mux, disconnects
        /// the tee's Capture pin, removes and releases both filters, then runs again so preview
        /// continues without recording.
        /// </summary>
        public void VideoCaptureStop()
        {
            Stop();

            FilterGraphTools.DisconnectPins(sink as IBaseFilter);
            FilterGraphTools.DisconnectPins(mux);

            IPin input_pin = DsFindPin.ByName(smartTee, "Capture");
            graphBuilder.Disconnect(input_pin);
            graphBuilder.RemoveFilter(sink as IBaseFilter);
            graphBuilder.RemoveFilter(mux);

            Marshal.ReleaseComObject(input_pin);
            Marshal.ReleaseComObject(sink);
            Marshal.ReleaseComObject(mux);
            
            Run();
        }

        public void Run()
        {
            int hr = mediaControl.Run();
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// StopWhenReady lets filters cue data before stopping, so the renderer can keep showing
        /// the last frame.
        /// </summary>
        public void Stop()
        {
            int hr = mediaControl.StopWhenReady();
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Waits up to 5000 ms for a pending state change to settle; Paused and Stopped both count
        /// as not running.
        /// </summary>
        public bool IsRunning()
        {
            FilterState fs;
            mediaControl.GetState(5000, out fs);
            if (fs == FilterState.Running)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Throws when the camera is not yet bound or when it exposes no property pages; otherwise
        /// shows its pages modally owned by parent_handle.
        /// </summary>
        public void ShowCameraProperty(IntPtr parent_handle)
        {
            if (camera == null)
            {
                throw new Exception("Camera is not initialized yet.");
            }

            if (FilterGraphTools.HasPropertyPages(camera))
            {
                FilterGraphTools.ShowFilterPropertyPage(camera, parent_handle);
            }
            else
            {
                throw new Exception("The camera has no property pages.");
            }
        }

        public void ShowUacProperty(IntPtr parent_handle)
        {
            if (uac == null)
            {
                throw new Exception("UAC is not initialized yet.");
            }

            if (FilterGraphTools.HasPropertyPages(uac))
            {
                FilterGraphTools.ShowFilterPropertyPage(uac, parent_handle);
            }
            else
            {
                throw new Exception("The UAC has no property pages.");
            }
        }

        /// <summary>
        /// Unlike the camera and UAC variants, this one does not check HasPropertyPages before
        /// showing the page.
        /// </summary>
        public void ShowRendererProperty(IntPtr parent_handle, IBaseFilter vmr)
        {
            if (vmr == null)
            {
                throw new Exception("Renderer is not initialized yet.");
            }

            FilterGraphTools.ShowFilterPropertyPage(vmr, parent_handle);
        }

        /// <summary>
        /// Writes to the console every media type the camera's output pin at index 1 can offer,
        /// then the media type each camera output pin is connected with.
        /// </summary>
        public void Test()
        {
            // ピン情報
            AMMediaType mt = new AMMediaType();

            /***************************************
             * カメラ
             ***************************************/
            IPin pin_output = DsFindPin.ByDirection(camera, PinDirection.Output, 1);

            IAMStreamConfig ams = pin_output as IAMStreamConfig;
            int count = 0;
            int size = 0;

            // One unmanaged buffer sized for VideoStreamConfigCaps is reused for every capability
            // and freed after the loop, while each media type GetStreamCaps allocates is freed
            // inside the loop.
            IntPtr scc = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(VideoStreamConfigCaps)));
            ams.GetNumberOfCapabilities(out count, out size);
            for (int i = 0; i < count; i++)
            {
                ams.GetStreamCaps(i, out mt, scc);
                string type = DsToString.AMMediaTypeToString(mt);
                Console.WriteLine(type);

                VideoInfoHeader v = (VideoInfoHeader)Marshal.PtrToStructure(mt.formatPtr, typeof(VideoInfoHeader));
                VideoStreamConfigCaps c = (VideoStreamConfigCaps)Marshal.PtrToStructure(scc, typeof(VideoStreamConfigCaps));

                DsUtils.FreeAMMediaType(mt);
            }

            Marshal.FreeCoTaskMem(scc);

            /***************************************
             * ストリーム パン
             ***************************************/
            int output_count = 0;
            // Walks output pins by index until DsFindPin.ByDirection returns null, releasing each
            // pin and freeing its media type and pin info before moving on.
            while (true)
            {
                IPin p = DsFindPin.ByDirection(camera, PinDirection.Output, output_count);
                if (p == null)
                {
                    break;
                }

                p.ConnectionMediaType(mt);
                string type = DsToString.AMMediaTypeToString(mt);
                Console.WriteLine(type);
                VideoInfoHeader v = (VideoInfoHeader)Marshal.PtrToStructure(mt.formatPtr, typeof(VideoInfoHeader));

                PinInfo pin_info;
                p.QueryPinInfo(out pin_info);
                DsUtils.FreePinInfo(pin_info);
                DsUtils.FreeAMMediaType(mt);
                Marshal.ReleaseComObject(p);
                output_count++;
            }
        }

        #endregion

        #region FrameGrabber クラス

        /// <summary>
        /// Hands one frame from the graph's streaming thread to a waiting caller: Click allocates a
        /// buffer and sets m_WantOne, the next BufferCB copies the sample into that buffer and
        /// signals m_PictureReady, and Click then builds a Bitmap from it.
        /// </summary>
        protected class FrameGrabber : ISampleGrabberCB, IDisposable
        {
            [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
            private static extern void CopyMemory(IntPtr Destination, IntPtr Source,
                [MarshalAs(UnmanagedType.U4)] int Length);

            #region IDisposable メンバ

            public void Dispose()
            {
                if (m_PictureReady != null)
                {
                    m_PictureReady.Close();
                }

                if (m_ipBuffer != System.IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(m_ipBuffer);
                    m_ipBuffer = System.IntPtr.Zero;
                }
            }
            private IntPtr m_ipBuffer = System.IntPtr.Zero;

            #endregion

            /// <summary>
            /// Only stores the sizes from the negotiated format; the buffer is allocated per Click,
            /// and the event starts unsignaled.
            /// </summary>
            public FrameGrabber(int iWidth, int iHeight, int iStride)
            {
                width = iWidth;
                height = iHeight;
                stride = iStride;

                m_PictureReady = new System.Threading.ManualResetEvent(false);
            }

            /// <summary>
            /// The finalizer calls Dispose so the event handle and any pixel buffer are freed even
            /// when Dispose is never called explicitly.
            /// </summary>
            ~FrameGrabber()
            {
                Dispose();
            }

            public int Width { get { return width; } }
            public int Height { get { return height; } }
            public int Stride { get { return stride; } }
            /// <summary>
            /// Each call resets the event, replaces the buffer with |stride| * height bytes (1920 *
            /// 480 = 921600 for 640 x 480 RGB24), arms the callback and waits up to 9000 ms.
            /// </summary>
            public System.Drawing.Bitmap Click()
            {
                m_PictureReady.Reset();

                if (m_ipBuffer != System.IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(m_ipBuffer);
                }

                m_ipBuffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(System.Math.Abs(stride) * height);

                try
                {
                    m_WantOne = true;

                    if (!m_PictureReady.WaitOne(9000, false))
                    {
                        throw new System.Exception("Timeout waiting to get picture");
                    }
                }
                catch 
                {
                    m_WantOne = false;
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(m_ipBuffer);
                    m_ipBuffer = System.IntPtr.Zero;
                    throw;
                }

                // own copy of the pixels: the next Click and Dispose free m_ipBuffer
                System.Drawing.Bitmap b = new System.Drawing.Bitmap(width, height,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Copies exactly |stride| * height bytes starting at Scan0, so the bitmap's row
                // layout must match the grabber's.
                BitmapData data = b.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, b.PixelFormat);
                CopyMemory(data.Scan0, m_ipBuffer, System.Math.Abs(stride) * height);
                b.UnlockBits(data);

                return b;
            }

            #region ISampleGrabberCB メンバ

            /// <summary>
            /// Not selected by SetCallback(frameGrabber, 1), so it only releases the sample it is
            /// handed.
            /// </summary>
            int ISampleGrabberCB.SampleCB(double SampleTime, IMediaSample pSample)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pSample);
                return 0;
            }

            /// <summary>
            /// Runs on the graph's streaming thread for every sample but copies only while a Click
            /// is waiting; clearing m_WantOne first means just one frame is taken per request, and
            /// BufferLen is assumed not to exceed the buffer Click allocated.
            /// </summary>
            int ISampleGrabberCB.BufferCB(double SampleTime, System.IntPtr pBuffer, int BufferLen)
            {
                if (m_WantOne)
                {
                    m_WantOne = false;

                    CopyMemory(m_ipBuffer, pBuffer, BufferLen);

                    m_PictureReady.Set();
                }

                return 0;
            }

            #endregion

            /// <summary>
            /// Written by Click on the caller's thread and read by BufferCB on the streaming
            /// thread; the event is what makes the copied bytes visible to Click once it is
            /// signaled.
            /// </summary>
            private System.Threading.ManualResetEvent m_PictureReady; 
            private bool m_WantOne;

            // dimensions of the image, calculated once in constructor
            private int width;
            private int height;
            private int stride;
        }

        #endregion
    }
}
