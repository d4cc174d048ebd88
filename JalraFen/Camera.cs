/*
 * Drives a USB capture device through DirectShow. It builds a preview graph with three branches:
 * audio goes through a smart tee to a DirectSound renderer; the camera's first output pin goes
 * through a smart tee, an MJPEG decompressor and an RGB24 sample grabber to a windowless VMR9; the
 * camera's second output pin goes through a push demultiplexer and an H.264 decoder to a second
 * RGB24 grabber and VMR9. Each recording method stops the graph, hangs a file-writing branch off a
 * smart tee and runs the graph again, and the matching stop method removes that branch and
 * restores the preview. Device settings and firmware uploads go through native extension-unit
 * calls on the camera filter, and each get/set pair caches the last value in a field.
 * LoadConfigFile must run before BuildPreviewGraph, and the recording, grab and property methods
 * need a built graph with a non-null camera.
 */
using System;
using System.Runtime.InteropServices;

using DirectShowLib;
using DirectShowLib.DMO;

using System.Collections.Generic;

using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Media;

using System.IO;

namespace BriteRo.DirectShow
{
    /// <summary>
    /// Relies on the inherited graphBuilder, captureGraphBuilder, camera and uac fields and on Run,
    /// Stop and IsRunning. Methods that connect pins stop the graph first and, except for the
    /// preview builds, run it again at the end.
    /// </summary>
    public class DM365 : Capture
    {
        /// <summary>
        /// Reads an extension property by id from the given filter; every caller here treats a
        /// negative result as a read failure and otherwise uses the value unchanged.
        /// </summary>
        [DllImport("DM365-C.dll")]
        static extern int get_uvc_extension_property_value(
            IBaseFilter filter,
            int property_id
        );

        /// <summary>
        /// Writes an extension property as two bytes; callers put the high byte of a 16-bit value
        /// in byte1 and the low byte in byte0, and treat any non-zero return as failure.
        /// </summary>
        [DllImport("DM365-C.dll")] 
        static extern int set_uvc_extension_property_value(
            IBaseFilter filter,
            int property_id,
            byte byte1,
            byte byte0
        );
        
        /// <summary>
        /// Sends a raw buffer to an extension property. The uploads use it with property 14 and
        /// judge success by polling property 15, not by this call's return value.
        /// </summary>
        [DllImport("DM365-C.dll")]
        static extern int write_to_uvc_extension(IBaseFilter filter, int property, IntPtr bytes, int length, out long length_returned);

        /// <summary>
        /// Returns a 32-bit checksum over length bytes starting at bytes; the uploads store it
        /// big-endian right after each packet's payload.
        /// </summary>
        [DllImport("DM365-C.dll")]
        static extern uint crc_check(IntPtr bytes, int length);

        /// <summary>
        /// Friendly names used to look up the capture filters: the video name is used by
        /// BuildPreviewGraph_MJPEG together with a full moniker, and the _xp audio name is the
        /// fallback tried whenever the first audio name is not found.
        /// </summary>
        private const string filter_name_dm365_video = "MonsterX-Live video";
        private const string filter_name_dm365_audio = "MonsterX-Live audio";
        private const string filter_name_dm365_video_xp = "USB ビデオ デバイス";
        private const string filter_name_dm365_audio_xp = "USB オーディオ デバイス";
        /// <summary>
        /// Substring of the device path that BuildPreviewGraph_MJPEG_LorneDex matches;
        /// BuildPreviewGraph_MJPEG instead tries the full monikers in device_paths_dm365.
        /// </summary>
        private const string dm365_device_path = "vid_3275&pid_8080";
        /// <summary>
        /// Names given to helper filters as they are added, so that the two sample grabbers, the
        /// two renderers and the three smart tees each get a distinct name in the same graph.
        /// </summary>
        private const string filter_name_mjpeg_decompressor = "MJPEG Decompressor";
        private const string filter_name_smart_tee_audio = "Smart Tee Audio";
        private const string filter_name_smart_tee_mjpeg = "Smart Tee MJPEG";
        private const string filter_name_smart_tee_h264 = "Smart Tee H.264";
        private const string filter_name_sample_grabber_mjpeg = "Sample Grabber MJPEG";
        private const string filter_name_sample_grabber_h264 = "Sample Grabber H.264";
        private const string filter_name_vmr9_mjpeg = "VMR9 MJPEG";
        private const string filter_name_vmr9_h264 = "VMR9 H.264";
        private const string filter_name_elecard_mpeg_push_demux = "Elecard MPEG Push Demultiplexer";
        private const string filter_name_elecard_avc_video_decoder = "Elecard AVC Video Decoder";
        private const string filter_name_ffdshow_video_decoder = "FFDshow Video Decoder";
        private const string filter_name_divx_h264_decoder = "DivX H.264 Decoder";
        private const string filter_name_dump_h264 = "H.264 Dump";
        private const string filter_name_dump_audio = "Audio Dump";
        private const string filter_name_uac = "Media gadget (UVC/UAC)";
        private const string filter_name_direct_sound = "DirectSound Device";
        private const string filter_name_wav_dest = "WAV Dest";

        /// <summary>
        /// Full device monikers filled by LoadConfigFile. They stay null until it runs, and
        /// BuildPreviewGraph_MJPEG iterates device_paths_dm365, so the load must come first.
        /// </summary>
        private static List<string> device_paths_dm365;
        private static List<string> device_paths_uac;

        // DirectShow pipeline MJPEG
        private IBaseFilter smartTee_audio;
        /// <summary>
        /// Splits the camera's MJPEG pin. Its Preview pin feeds the decode and display chain built
        /// at preview time, and its Capture pin stays free until VideoCaptureStart_MJPEG connects
        /// the AVI mux to it.
        /// </summary>
        private IBaseFilter smartTee_mjpeg;
        /// <summary>
        /// Exists only while an H.264 recording runs: VideoCaptureStart_H264 inserts it between
        /// camera pin 1 and the demultiplexer, and VideoCaptureStop_H264 removes it.
        /// </summary>
        private IBaseFilter smartTee_h264;
        private IBaseFilter mjpegDecompressor;
        /// <summary>
        /// Restricted to RGB24 before connection, so the decompressor must deliver 24-bit frames to
        /// it. Those frames reach both the FrameGrabber callback and the VMR9 renderer.
        /// </summary>
        private IBaseFilter sampleGrabber_mjpeg;
        /// <summary>
        /// Restricted to RGB24 like the MJPEG grabber, so the H.264 decoder must output 24-bit
        /// frames for the second renderer and frameGrabber_h264.
        /// </summary>
        private IBaseFilter sampleGrabber_h264;

        // VMR9
        private IBaseFilter vmr9_mjpeg;
        /// <summary>
        /// Cast from vmr9_mjpeg after windowless mode is set and bound to the caller's window. It
        /// is exposed so the host can size the video and pass it to SnapImage. Dispose releases it.
        /// </summary>
        private IVMRWindowlessControl9 windowlessCtrl_mjpeg = null;
        private IBaseFilter vmr9_h264;
        private IVMRWindowlessControl9 windowlessCtrl_h264 = null;

        /// <summary>
        /// Demultiplexer on camera pin 1. Every method that reconnects its input runs the graph and
        /// polls until its output pin exists, and only then connects the decoder to that pin.
        /// </summary>
        private IBaseFilter elecardMpegPushDemux;
        /// <summary>
        /// Stays in the graph across H.264 recordings. Its input is reconnected to the
        /// demultiplexer's output after each rewiring of the demultiplexer input.
        /// </summary>
        private IBaseFilter divxH264Decoder;

        /// <summary>
        /// AVI multiplexer created by SetOutputFileName in VideoCaptureStart_MJPEG;
        /// VideoCaptureStop_MJPEG removes and releases it.
        /// </summary>
        private IBaseFilter mux_mjpeg;
        /// <summary>
        /// File-writing filter for a raw H.264 recording, added with the target file path as its
        /// graph name.
        /// </summary>
        private IBaseFilter dump_h264;

        /// <summary>
        /// File-sink views of the writers for the three recordings. Each stop method releases its
        /// sink, so it must follow the matching start method.
        /// </summary>
        private IFileSinkFilter sink_mjpeg;
        private IFileSinkFilter sink_audio;
        private IFileSinkFilter sink_h264;

        // for fix xp black-screen bug
        private IBaseFilter colorSpaceConverter_h264;

        /// <summary>
        /// WAV Dest and file writer added for one audio recording; AudioCaptureStop disconnects and
        /// removes both.
        /// </summary>
        private IBaseFilter wav_dest;
        private IBaseFilter file_writer_audio;

        private IBaseFilter directSound;

        /// <summary>
        /// Set by BuildPreviewGraph when camera pin 1 links to the demultiplexer. It is cleared
        /// when building the H.264 branch fails or when any wait for the demultiplexer's output pin
        /// runs out after about 60 s.
        /// </summary>
        private bool hasH264Video = false;
        /// <summary>
        /// True when BuildPreviewGraph_UAC returned without throwing and left uac non-null.
        /// </summary>
        private bool hasAudio = false;

        /// <summary>
        /// Capabilities of the MJPEG pin kept by the last preview build. The LorneDex build keeps
        /// every entry with a positive size; BuildPreviewGraph_MJPEG keeps only 320×192 entries.
        /// </summary>
        private List<VideoInfoHeader> listMjpegVideoInfo;
        public VideoInfoHeader CurrentMjpegVideoInfo
        {
            get { return currentMjpegVideoInfo; }
        }
        /// <summary>
        /// Format chosen by the last preview build. It is the caller's target header when no
        /// capability matched that target.
        /// </summary>
        private VideoInfoHeader currentMjpegVideoInfo;

        /// <summary>
        /// Receive frames from the sample grabbers through the buffer callback; the GrabAFrame
        /// methods return what Click produces.
        /// </summary>
        private FrameGrabber frameGrabber_mjpeg;
        private FrameGrabber frameGrabber_h264;

        public IBaseFilter VMR9_MJPEG
        {
            get { return vmr9_mjpeg; }
        }
        public IVMRWindowlessControl9 WindowlessCtrl_MJPEG
        {
            get { return windowlessCtrl_mjpeg; }
        }

        public IBaseFilter VMR9_H264
        {
            get { return vmr9_h264; } 
        }
        public IVMRWindowlessControl9 WindowlessCtrl_H264
        {
            get { return windowlessCtrl_h264; }
        }

        public bool HasH264Video
        {
            get { return hasH264Video; }
        }

        public bool HasAudio
        {
            get { return hasAudio; }
        }

        /// <summary>
        /// Returns the list itself; each preview build replaces it with a new list, so a reference
        /// held from an earlier build keeps the old entries.
        /// </summary>
        public List<VideoInfoHeader> ListMjpegVideoInfo
        {
            get { return listMjpegVideoInfo; }
        }

        // used for LorneDex
        public void BuildPreviewGraph_LorneDex(IntPtr parent_window_handle, VideoInfoHeader target_video_header)
        {
            // The audio branch is built first. A failure there is reported and swallowed, and the
            // video branch below is built only when an audio filter was found, so without one this
            // method never sets camera.
            InitializeGraphInterfaces();
            try
            {
                BuildPreviewGraph_UAC();
                hasAudio = (uac != null ? true : false);
            }
            catch
            {
                MessageBox.Show("Audio is not available");
                hasAudio = false;
            }

            // This tests uac rather than hasAudio. If audio setup threw after the audio filter was
            // added, uac is non-null and video is still built.
            if (uac != null)
            {
                BuildPreviewGraph_MJPEG_LorneDex(parent_window_handle, target_video_header);
            }
        }

        /// <summary>
        /// Only reports whether a preview build added a camera filter; it does not query the
        /// device.
        /// </summary>
        public bool IsCameraFound()
        {
            if (camera == null) return false;
            return true;
        }

        /// <summary>
        /// Same chain as BuildPreviewGraph_MJPEG, with these differences: the camera is found by
        /// partial device path, every capability with a positive size is listed, the caller's
        /// target must be non-null, and the renderer's IQualProp is stored in qualProp.
        /// </summary>
        private void BuildPreviewGraph_MJPEG_LorneDex(IntPtr parent_window_handle, VideoInfoHeader target_video_header)
        {
            int rc;

            // Up to five lookups with a 5 s pause after each miss, so a missing device costs about
            // 25 s before the exception below.
            for (int i = 0; i < 5; i++) {
                camera = FilterGraphTools.AddFilterByPartialDevicePath(graphBuilder, FilterCategory.VideoInputDevice, dm365_device_path);
                if (camera != null) break;

                if (camera == null) { System.Threading.Thread.Sleep(5000); }
            }
            if (camera == null)
            {
                throw new Exception("MonsterX Live デバイスが見つかりません。");
            }

            // Each helper filter is mandatory. The first one missing aborts the build with an
            // exception and leaves the filters already added in the graph.
            smartTee_mjpeg = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_smart_tee, filter_name_smart_tee_mjpeg);
            if (smartTee_mjpeg == null)
            {
                throw new Exception("Smart Tee MJPEG が見つかりません。");
            }

            mjpegDecompressor = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_mjpeg_decompressor, filter_name_mjpeg_decompressor);
            if (mjpegDecompressor == null)
            {
                throw new Exception("MJPEG Decompressor が見つかりません。");
            }

            sampleGrabber_mjpeg = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_sample_grabber, filter_name_sample_grabber_mjpeg);
            if (sampleGrabber_mjpeg == null)
            {
                throw new Exception("Sample Grabber MJPEG が見つかりません。");
            }

            vmr9_mjpeg = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_vmr9, filter_name_vmr9_mjpeg);
            if (vmr9_mjpeg == null)
            {
                throw new Exception("VMR9 MJPEG が見つかりません。");
            }

            // The grabber accepts only video/RGB24. Setting this before any connection forces the
            // decompressor-to-grabber link to negotiate 24-bit output.
            ISampleGrabber sampleGrabberInterface = (sampleGrabber_mjpeg as ISampleGrabber);

            AMMediaType mediaType = new AMMediaType();
            mediaType.majorType = MediaType.Video;
            mediaType.subType = MediaSubType.RGB24;
            mediaType.formatType = FormatType.VideoInfo;

            rc = sampleGrabberInterface.SetMediaType(mediaType);
            DsError.ThrowExceptionForHR(rc);

            DsUtils.FreeAMMediaType(mediaType);
            mediaType = null;

            {
                // Windowless mode has to be chosen before the renderer's input pin is connected.
                // The clipping window then ties drawing to the caller's window, and aspect mode
                // None stretches the image to whatever destination rectangle the host sets.
                IVMRFilterConfig9 config = (IVMRFilterConfig9)vmr9_mjpeg;

                rc = config.SetRenderingMode(VMR9Mode.Windowless);
                DsError.ThrowExceptionForHR(rc);

                // Only this build stores the renderer's quality-property interface in qualProp.
                qualProp = vmr9_mjpeg as IQualProp;

                windowlessCtrl_mjpeg = (IVMRWindowlessControl9)vmr9_mjpeg;
                rc = windowlessCtrl_mjpeg.SetVideoClippingWindow(parent_window_handle);
                DsError.ThrowExceptionForHR(rc);

                rc = windowlessCtrl_mjpeg.SetAspectRatioMode(VMR9AspectRatioMode.None);
                DsError.ThrowExceptionForHR(rc);
            }
            // connect filters
            {
                // Camera output pin 0 carries the MJPEG stream; pin 1 is used for H.264 elsewhere.
                // The other pins are found by the names the stock filters give them.
                IPin pinOutput = DsFindPin.ByDirection(camera, PinDirection.Output, 0);
                IPin pinSmartTeeInput = DsFindPin.ByName(smartTee_mjpeg, "Input");
                IPin pinSmartTeePreview = DsFindPin.ByName(smartTee_mjpeg, "Preview");
                IPin pinDecompressorInput = DsFindPin.ByName(mjpegDecompressor, "XForm In");
                IPin pinDecompressorOutput = DsFindPin.ByName(mjpegDecompressor, "XForm Out");
                IPin pinGrabberInput = DsFindPin.ByName(sampleGrabber_mjpeg, "Input");
                IPin pinGrabberOutput = DsFindPin.ByName(sampleGrabber_mjpeg, "Output");
                IPin pinVMR9 = DsFindPin.ByName(vmr9_mjpeg, "VMR Input0");

                // The pin's format is chosen through this interface before the pin is connected,
                // which is why both capability scans run before ConnectFilters.
                IAMStreamConfig streamConfig = (pinOutput as IAMStreamConfig);

                // create media type and get available resolutions of this pin
                {
                    int count;
                    int size;

                    // One buffer of VideoStreamConfigCaps size is reused for every GetStreamCaps
                    // call and freed after both scans.
                    IntPtr capabilities = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(VideoStreamConfigCaps)));

                    streamConfig.GetNumberOfCapabilities(out count, out size);

                    // populate video info
                    listMjpegVideoInfo = new List<VideoInfoHeader>();

                    // First scan: lists usable formats and, when one has the target's width,
                    // height and AvgTimePerFrame, replaces the target with the device's own
                    // header. If several entries match, the last one wins.
                    for (int counter = 0; counter < count; counter++)
                    {
                        mediaType = new AMMediaType();
                        streamConfig.GetStreamCaps(counter, out mediaType, capabilities);
                        VideoInfoHeader viHeader = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                       
                        if( viHeader.BmiHeader.Width > 0 && viHeader.BmiHeader.Height > 0 )
                        {
                            listMjpegVideoInfo.Add(viHeader);

                            if (viHeader.BmiHeader.Width == target_video_header.BmiHeader.Width
                                && viHeader.BmiHeader.Height == target_video_header.BmiHeader.Height
                                && viHeader.AvgTimePerFrame == target_video_header.AvgTimePerFrame)
                            {
                                target_video_header = viHeader;
                            }

                            DsUtils.FreeAMMediaType(mediaType);
                        }
                    }
                   
                    // Second scan: applies the first capability that exactly matches the target,
                    // using that capability's own media type. With no match no format is set and
                    // the pin keeps its default, while CurrentMjpegVideoInfo still reports the
                    // caller's target.
                    for (int counter = 0; counter < count; counter++)
                    {
                        mediaType = new AMMediaType();
                        streamConfig.GetStreamCaps(counter, out mediaType, capabilities);
                        VideoInfoHeader viHeader = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                        if (viHeader.BmiHeader.Width == target_video_header.BmiHeader.Width
                            && viHeader.BmiHeader.Height == target_video_header.BmiHeader.Height
                            && viHeader.AvgTimePerFrame == target_video_header.AvgTimePerFrame)
                        {
                            streamConfig.SetFormat(mediaType);
                            break;
                        }
                        DsUtils.FreeAMMediaType(mediaType);
                    }
                    Marshal.FreeCoTaskMem(capabilities);
                    currentMjpegVideoInfo = target_video_header;
                }

                // connect filters
                FilterGraphTools.ConnectFilters(graphBuilder, pinOutput, pinSmartTeeInput, false);
                // With the camera-to-tee link made above, the preview chain runs tee Preview to
                // decompressor to RGB24 grabber to VMR9. The tee's Capture pin is left open for
                // recording.
                FilterGraphTools.ConnectFilters(graphBuilder, pinSmartTeePreview, pinDecompressorInput, false);
                FilterGraphTools.ConnectFilters(graphBuilder, pinDecompressorOutput, pinGrabberInput, false); 
                FilterGraphTools.ConnectFilters(graphBuilder, pinGrabberOutput, pinVMR9, true);

                // release all pins
                Marshal.ReleaseComObject(pinOutput);
                Marshal.ReleaseComObject(pinSmartTeeInput);
                Marshal.ReleaseComObject(pinSmartTeePreview);
                Marshal.ReleaseComObject(pinGrabberInput);
                Marshal.ReleaseComObject(pinGrabberOutput);
                Marshal.ReleaseComObject(pinDecompressorInput);
                Marshal.ReleaseComObject(pinDecompressorOutput);
                Marshal.ReleaseComObject(pinVMR9);

                // add frame grabber callback function to grab
                mediaType = new AMMediaType();
                // The type is read back from the grabber after connection, so FrameGrabber gets
                // the negotiated frame size rather than the requested one.
                rc = sampleGrabberInterface.GetConnectedMediaType(mediaType);
                DsError.ThrowExceptionForHR(rc);

                VideoInfoHeader info = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                int width = info.BmiHeader.Width;
                int height = info.BmiHeader.Height;
                // Stride is width times bytes per pixel, with no row padding added. A 320-wide
                // RGB24 frame gives 320 × (24 / 8) = 960 bytes.
                int stride = width * (info.BmiHeader.BitCount / 8);

                frameGrabber_mjpeg = new FrameGrabber(width, height, stride);

                DsUtils.FreeAMMediaType(mediaType);
                mediaType = null;

                // Mode 1 selects the ISampleGrabber buffer callback, which passes FrameGrabber a
                // copy of each frame's bytes instead of the media sample.
                rc = sampleGrabberInterface.SetCallback(frameGrabber_mjpeg, 1);
                DsError.ThrowExceptionForHR(rc);
            }
        }

        /// <summary>
        /// Fills both static moniker lists with fixed entries, two per list; calling it again
        /// replaces the lists. BuildPreviewGraph_MJPEG reads device_paths_dm365.
        /// </summary>
        public static void LoadConfigFile()
        {
            device_paths_uac= new List<string>();
            device_paths_dm365 = new List<string>();

            device_paths_uac.Add(@"@device:pnp:\\?\usb#vid_3275&pid_8080&mi_02#6&1852fc34&0&0002#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global");
            device_paths_uac.Add(@"@device:pnp:\\?\usb#vid_3275&pid_8080&mi_02#7&1852fc34&0&0002#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global");

            device_paths_dm365.Add(@"@device:pnp:\\?\usb#vid_3275&pid_8080&mi_00#6&1852fc34&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global");
            device_paths_dm365.Add(@"@device:pnp:\\?\usb#vid_3275&pid_8080&mi_00#7&1852fc34&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global");
        }

        /// <summary>
        /// The base class disposes first. Then the two windowless-control references are released
        /// and nulled, so a second Dispose skips them.
        /// </summary>
        override public void Dispose()
        {
            base.Dispose();

            if (windowlessCtrl_mjpeg != null)
            {
                Marshal.ReleaseComObject(windowlessCtrl_mjpeg);
                windowlessCtrl_mjpeg = null;
            }

            if (windowlessCtrl_h264 != null)
            {
                Marshal.ReleaseComObject(windowlessCtrl_h264);
                windowlessCtrl_h264 = null;
            }
        }

        /// <summary>
        /// Default MJPEG preview build. The camera is matched by exact moniker and friendly name,
        /// the format is limited to 320×192, and a null target is accepted. The camera, tee,
        /// decompressor, grabber, renderer and frame grabber it stores in fields are used later by
        /// the recording and grab methods.
        /// </summary>
        private void BuildPreviewGraph_MJPEG(IntPtr parent_window_handle, VideoInfoHeader target_video_header)
        {
            int rc;

            // Five rounds over every known moniker: the inner break leaves the foreach and the
            // outer break leaves the retry loop. Each failed round sleeps 5 s, about 25 s in all.
            for (int j = 0; j < 5; j++) {
                foreach (string device_path in device_paths_dm365) {
                    camera = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path, filter_name_dm365_video);
                    if (camera != null) break;
                }
                if (camera != null) break;

                if (camera == null) { System.Threading.Thread.Sleep(5000); }
            }
            if (camera == null)
            {
                throw new Exception("MonsterX Live デバイスが見つかりません。");
            }

            smartTee_mjpeg = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_smart_tee, filter_name_smart_tee_mjpeg);
            if (smartTee_mjpeg == null)
            {
                throw new Exception("Smart Tee MJPEG が見つかりません。");
            }

            mjpegDecompressor = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_mjpeg_decompressor, filter_name_mjpeg_decompressor);
            if (mjpegDecompressor == null)
            {
                throw new Exception("MJPEG Decompressor が見つかりません。");
            }

            sampleGrabber_mjpeg = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_sample_grabber, filter_name_sample_grabber_mjpeg);
            if (sampleGrabber_mjpeg == null)
            {
                throw new Exception("Sample Grabber MJPEG が見つかりません。");
            }

            vmr9_mjpeg = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_vmr9, filter_name_vmr9_mjpeg);
            if (vmr9_mjpeg == null)
            {
                throw new Exception("VMR9 MJPEG が見つかりません。");
            }

            ISampleGrabber sampleGrabberInterface = (sampleGrabber_mjpeg as ISampleGrabber);

            AMMediaType mediaType = new AMMediaType();
            mediaType.majorType = MediaType.Video;
            mediaType.subType = MediaSubType.RGB24;
            mediaType.formatType = FormatType.VideoInfo;

            rc = sampleGrabberInterface.SetMediaType(mediaType);
            DsError.ThrowExceptionForHR(rc);

            DsUtils.FreeAMMediaType(mediaType);
            mediaType = null;

            {
                IVMRFilterConfig9 config = (IVMRFilterConfig9)vmr9_mjpeg;

                rc = config.SetRenderingMode(VMR9Mode.Windowless);
                DsError.ThrowExceptionForHR(rc);

                windowlessCtrl_mjpeg = (IVMRWindowlessControl9)vmr9_mjpeg;
                rc = windowlessCtrl_mjpeg.SetVideoClippingWindow(parent_window_handle);
                DsError.ThrowExceptionForHR(rc);

                rc = windowlessCtrl_mjpeg.SetAspectRatioMode(VMR9AspectRatioMode.None);
                DsError.ThrowExceptionForHR(rc);
            }

            // connect filters
            {
                IPin pinOutput = DsFindPin.ByDirection(camera, PinDirection.Output, 0);
                IPin pinSmartTeeInput = DsFindPin.ByName(smartTee_mjpeg, "Input");
                IPin pinSmartTeePreview = DsFindPin.ByName(smartTee_mjpeg, "Preview");
                IPin pinDecompressorInput = DsFindPin.ByName(mjpegDecompressor, "XForm In");
                IPin pinDecompressorOutput = DsFindPin.ByName(mjpegDecompressor, "XForm Out");
                IPin pinGrabberInput = DsFindPin.ByName(sampleGrabber_mjpeg, "Input");
                IPin pinGrabberOutput = DsFindPin.ByName(sampleGrabber_mjpeg, "Output");
                IPin pinVMR9 = DsFindPin.ByName(vmr9_mjpeg, "VMR Input0");

                IAMStreamConfig streamConfig = (pinOutput as IAMStreamConfig);

                // create media type and get available resolutions of this pin
                {
                    int count;
                    int size;

                    IntPtr capabilities = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(VideoStreamConfigCaps)));

                    streamConfig.GetNumberOfCapabilities(out count, out size);

                    // populate video info
                    listMjpegVideoInfo = new List<VideoInfoHeader>();

                    for (int counter = 0; counter < count; counter++)
                    {
                        mediaType = new AMMediaType();
                        streamConfig.GetStreamCaps(counter, out mediaType, capabilities);
                        VideoInfoHeader viHeader = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                       
                        // Only 320×192 entries are listed; the positive-size tests are already
                        // implied by that comparison.
                        if( viHeader.BmiHeader.Width > 0 && viHeader.BmiHeader.Height > 0 
                            && viHeader.BmiHeader.Width == 320 && viHeader.BmiHeader.Height == 192 )
                        {
                            listMjpegVideoInfo.Add(viHeader);

                            // A null target picks 320×192 with AvgTimePerFrame 333333, which in
                            // 100 ns units is 33.3 ms per frame, about 30 fps. If no such entry
                            // exists, the target stays null and the second scan throws
                            // NullReferenceException on its first comparison.
                            if( target_video_header == null ) {
                                if (viHeader.BmiHeader.Width == 320 && viHeader.BmiHeader.Height == 192 && viHeader.AvgTimePerFrame == 333333) {
                                    target_video_header = viHeader;
                                }
                            } else if (viHeader.BmiHeader.Width == target_video_header.BmiHeader.Width
                                && viHeader.BmiHeader.Height == target_video_header.BmiHeader.Height
                                && viHeader.AvgTimePerFrame == target_video_header.AvgTimePerFrame)
                            {
                                target_video_header = viHeader;
                            }
                            
                            DsUtils.FreeAMMediaType(mediaType);
                        }
                    }

                    // Unlike the first scan, this one compares every capability, not only 320×192
                    // ones, and applies the first exact match.
                    for (int counter = 0; counter < count; counter++)
                    {
                        mediaType = new AMMediaType();
                        streamConfig.GetStreamCaps(counter, out mediaType, capabilities);
                        VideoInfoHeader viHeader = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                        if (viHeader.BmiHeader.Width == target_video_header.BmiHeader.Width
                            && viHeader.BmiHeader.Height == target_video_header.BmiHeader.Height
                            && viHeader.AvgTimePerFrame == target_video_header.AvgTimePerFrame)
                        {
                            streamConfig.SetFormat(mediaType);
                            break;
                        }
                        DsUtils.FreeAMMediaType(mediaType);
                    }
                    Marshal.FreeCoTaskMem(capabilities);
                    // A target matched in the first scan is the device's own header object, not
                    // the instance the caller passed in.
                    currentMjpegVideoInfo = target_video_header;
                }

                // connect filters
                FilterGraphTools.ConnectFilters(graphBuilder, pinOutput, pinSmartTeeInput, false);
                FilterGraphTools.ConnectFilters(graphBuilder, pinSmartTeePreview, pinDecompressorInput, false);
                FilterGraphTools.ConnectFilters(graphBuilder, pinDecompressorOutput, pinGrabberInput, false);
                // Only the last link, grabber output to VMR9 input, is made with the final
                // argument set to true.
                FilterGraphTools.ConnectFilters(graphBuilder, pinGrabberOutput, pinVMR9, true);

                // release all pins
                Marshal.ReleaseComObject(pinOutput);
                Marshal.ReleaseComObject(pinSmartTeeInput);
                Marshal.ReleaseComObject(pinSmartTeePreview);
                Marshal.ReleaseComObject(pinGrabberInput);
                Marshal.ReleaseComObject(pinGrabberOutput);
                Marshal.ReleaseComObject(pinDecompressorInput);
                Marshal.ReleaseComObject(pinDecompressorOutput);
                Marshal.ReleaseComObject(pinVMR9);

                // add frame grabber callback function to grab
                mediaType = new AMMediaType();
                // Reading the connected type after all links are made gives the size the
                // decompressor and grabber agreed on.
                rc = sampleGrabberInterface.GetConnectedMediaType(mediaType);
                DsError.ThrowExceptionForHR(rc);

                VideoInfoHeader info = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                int width = info.BmiHeader.Width;
                int height = info.BmiHeader.Height;
                // For example, a negotiated 320×192 RGB24 frame gives a stride of 960 and a frame
                // of 960 × 192 = 184 320 bytes.
                int stride = width * (info.BmiHeader.BitCount / 8);

                frameGrabber_mjpeg = new FrameGrabber(width, height, stride);

                DsUtils.FreeAMMediaType(mediaType);
                mediaType = null;

                rc = sampleGrabberInterface.SetCallback(frameGrabber_mjpeg, 1);
                DsError.ThrowExceptionForHR(rc);
            }
        }

        /// <summary>
        /// Builds the display branch behind the demultiplexer: demultiplexer output to decoder to
        /// RGB24 grabber to second VMR9. BuildPreviewGraph must already have added the
        /// demultiplexer and run the graph until its output pin existed. Any missing filter throws,
        /// and BuildPreviewGraph turns that into hasH264Video = false.
        /// </summary>
        private void BuildPreviewGraph_H264(IntPtr parent_window_handle)
        {
            int rc;

            divxH264Decoder = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_divx_h264_decoder, filter_name_divx_h264_decoder);
            if (divxH264Decoder == null)
            {
                throw new Exception("DivX H.264 Decoder が見つかりません。");
            }

            sampleGrabber_h264 = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_sample_grabber, filter_name_sample_grabber_h264);
            if (sampleGrabber_h264 == null)
            {
                throw new Exception("Sample Grabber H.264 が見つかりません。");
            }

            vmr9_h264 = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_vmr9, filter_name_vmr9_h264);
            if (vmr9_h264 == null)
            {
                throw new Exception("VMR9 H.264 が見つかりません。");
            }

            colorSpaceConverter_h264 = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_color_space_converter, "Color Space Converter");
            if (colorSpaceConverter_h264 == null)
            {
                throw new Exception("Color Space Converter が見つかりません。");
            }

            {
                // As in the MJPEG branch, windowless mode and the clipping window are set before
                // the renderer is connected.
                IVMRFilterConfig9 config = (IVMRFilterConfig9)vmr9_h264;

                rc = config.SetRenderingMode(VMR9Mode.Windowless);
                DsError.ThrowExceptionForHR(rc);

                windowlessCtrl_h264 = (IVMRWindowlessControl9)vmr9_h264;
                rc = windowlessCtrl_h264.SetVideoClippingWindow(parent_window_handle);
                DsError.ThrowExceptionForHR(rc);

                rc = windowlessCtrl_h264.SetAspectRatioMode(VMR9AspectRatioMode.None);
                DsError.ThrowExceptionForHR(rc);
            }

            // The same RGB24 restriction as the MJPEG grabber, applied before the decoder is
            // linked to it.
            ISampleGrabber sampleGrabberInterface = (sampleGrabber_h264 as ISampleGrabber);

            AMMediaType mediaType = new AMMediaType();
            mediaType.majorType = MediaType.Video;
            mediaType.subType = MediaSubType.RGB24;
            mediaType.formatType = FormatType.VideoInfo;

            rc = sampleGrabberInterface.SetMediaType(mediaType);
            DsError.ThrowExceptionForHR(rc);

            DsUtils.FreeAMMediaType(mediaType);
            mediaType = null;

            // connect filters
            {
                // elecard mpeg-push demux
                IPin pinDemuxOutput = DsFindPin.ByDirection(elecardMpegPushDemux, PinDirection.Output, 0);

                // divx h.264 decoder
                IPin pinDecoderInput = DsFindPin.ByDirection(divxH264Decoder, PinDirection.Input, 0);
                IPin pinDecoderOutput = DsFindPin.ByDirection(divxH264Decoder, PinDirection.Output, 0);

                IPin pinGrabberInput = DsFindPin.ByName(sampleGrabber_h264, "Input");
                IPin pinGrabberOutput = DsFindPin.ByName(sampleGrabber_h264, "Output");
                IPin pinVMR9 = DsFindPin.ByName(vmr9_h264, "VMR Input0");

                IPin pinColorSpaceConverterInput = DsFindPin.ByDirection(colorSpaceConverter_h264, PinDirection.Input, 0);
                IPin pinColorSpaceConverterOutput = DsFindPin.ByDirection(colorSpaceConverter_h264, PinDirection.Output, 0);

                // demux image size
                mediaType = new AMMediaType();
                rc = pinDemuxOutput.ConnectionMediaType(mediaType);
                DsToString.AMMediaTypeToString(mediaType);

                // connect filters
                FilterGraphTools.ConnectFilters(graphBuilder, pinDemuxOutput, pinDecoderInput, false);
                // Decoder output goes to the grabber and then to VMR9; the demultiplexer pin used
                // here is its first output pin only.
                FilterGraphTools.ConnectFilters(graphBuilder, pinDecoderOutput, pinGrabberInput, false);
                FilterGraphTools.ConnectFilters(graphBuilder, pinGrabberOutput, pinVMR9, true);

                // demux image size after connection
                mediaType = new AMMediaType();
                rc = pinDemuxOutput.ConnectionMediaType(mediaType);
                DsToString.AMMediaTypeToString(mediaType);
                VideoInfoHeader viHeader = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));

                // release all pins
                Marshal.ReleaseComObject(pinDemuxOutput);
                Marshal.ReleaseComObject(pinGrabberInput);
                Marshal.ReleaseComObject(pinGrabberOutput);
                Marshal.ReleaseComObject(pinDecoderInput);
                Marshal.ReleaseComObject(pinDecoderOutput);
                Marshal.ReleaseComObject(pinVMR9);
                Marshal.ReleaseComObject(pinColorSpaceConverterInput);
                Marshal.ReleaseComObject(pinColorSpaceConverterOutput);

                // add frame grabber callback function to grab
                mediaType = new AMMediaType();
                // The negotiated frame size from this read-back sizes frameGrabber_h264
                // independently of the MJPEG branch.
                rc = sampleGrabberInterface.GetConnectedMediaType(mediaType);
                DsError.ThrowExceptionForHR(rc);

                VideoInfoHeader info = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                int width = info.BmiHeader.Width;
                int height = info.BmiHeader.Height;
                // Same stride rule as the MJPEG branch; for a 640-wide RGB24 frame this gives 640
                // × 3 = 1920 bytes.
                int stride = width * (info.BmiHeader.BitCount / 8);

                frameGrabber_h264 = new FrameGrabber(width, height, stride);

                DsUtils.FreeAMMediaType(mediaType);
                mediaType = null;

                rc = sampleGrabberInterface.SetCallback(frameGrabber_h264, 1);
                DsError.ThrowExceptionForHR(rc);
            }
        }

        /// <summary>
        /// Finds the audio capture filter by friendly name, trying the regular name and then the
        /// fallback in each of five rounds spaced 5 s apart. A missing device shows a message and
        /// returns with uac null instead of throwing. A missing smart tee throws; a missing
        /// DirectSound renderer shows a message and returns with the filters added but not
        /// connected.
        /// </summary>
        private void BuildPreviewGraph_UAC()
        {
            int rc;

            for (int i = 0; i < 5; i++) {
                uac = FilterGraphTools.AddFilterByName(graphBuilder, FilterCategory.AMKSAudio, filter_name_dm365_audio);

                if (uac == null)
                {
                    uac = FilterGraphTools.AddFilterByName(graphBuilder, FilterCategory.AMKSAudio, filter_name_dm365_audio_xp);
                }
                if (uac != null) break;

                if (uac == null) { System.Threading.Thread.Sleep(5000); }
            }
            if (uac == null)
            {
                System.Windows.Forms.MessageBox.Show("MonsterX Live デバイスが見つかりません。");
                return;
            }

            smartTee_audio = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_smart_tee, filter_name_smart_tee_audio);
            if (smartTee_audio == null)
            {
                throw new Exception("Smart Tee Audio が見つかりません。");
            }

            directSound = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_direct_sound, filter_name_direct_sound);
            if (directSound == null)
            {
                System.Windows.Forms.MessageBox.Show("DirectSound Device が見つかりません。");
                return;
            }

            {
                IPin pinOutput = DsFindPin.ByDirection(uac, PinDirection.Output, 0);
                IPin pinSmartTeeInput = DsFindPin.ByName(smartTee_audio, "Input");
                IPin pinSmartTeePreview = DsFindPin.ByName(smartTee_audio, "Preview");
                IPin pinDirectSoundInput = DsFindPin.ByDirection(directSound, PinDirection.Input, 0);

                IAMStreamConfig stream_config = pinOutput as IAMStreamConfig;

                int count, size;
                stream_config.GetNumberOfCapabilities(out count, out size);

                AMMediaType media_type;
                // Picks the first capability with 2 channels, 48 000 Hz and 16-bit samples. If
                // none matches, no format is set and the pin keeps its default.
                IntPtr capability = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(AudioStreamConfigCaps)));
                for (int i = 0; i < count; i++)
                {
                    media_type = new AMMediaType();
                    stream_config.GetStreamCaps(i, out media_type, capability);
                    WaveFormatEx format = (WaveFormatEx)Marshal.PtrToStructure(media_type.formatPtr, typeof(WaveFormatEx));

                    if (format.nChannels == 2 && format.nSamplesPerSec == 48000 && format.wBitsPerSample == 16)
                    {
                        stream_config.SetFormat(media_type);
                        DsUtils.FreeAMMediaType(media_type);
                        break;
                    }
                    DsUtils.FreeAMMediaType(media_type);
                }
                Marshal.FreeCoTaskMem(capability);

                // Audio preview: capture output to tee Input, then tee Preview to DirectSound. The
                // tee's Capture pin stays free for AudioCaptureStart.
                FilterGraphTools.ConnectFilters(graphBuilder, pinOutput, pinSmartTeeInput, false);
                FilterGraphTools.ConnectFilters(graphBuilder, pinSmartTeePreview, pinDirectSoundInput, true);

                Marshal.ReleaseComObject(pinOutput);
                Marshal.ReleaseComObject(pinDirectSoundInput);
                Marshal.ReleaseComObject(pinSmartTeeInput);
                Marshal.ReleaseComObject(pinSmartTeePreview);
            }
        }

        /// <summary>
        /// Full preview build in fixed order. Audio failures only clear hasAudio, while MJPEG
        /// failures propagate. Then the H.264 resolution is written to the camera, and finally the
        /// H.264 path is built. The graph is never left running, so the caller must start it.
        /// </summary>
        public void BuildPreviewGraph(IntPtr parent_window_handle_mjpeg, IntPtr parent_window_handle_h264, VideoInfoHeader video_header_mjpeg, int h264_resolution)
        {
            InitializeGraphInterfaces();
            System.Windows.Forms.MessageBox.Show("here?");
            
            try
            {
                BuildPreviewGraph_UAC();
                hasAudio = (uac != null ? true : false);
            }
            catch
            {
                MessageBox.Show("Audio is not available");
                hasAudio = false;
            }

            // Must come before the resolution write below, because that write goes to the camera
            // filter this call adds.
            BuildPreviewGraph_MJPEG(parent_window_handle_mjpeg, video_header_mjpeg);

            // The cast keeps only the low byte of h264_resolution: 5 stays 5, and 260 becomes 4.
            SetH264Resolution((Byte)h264_resolution);

            elecardMpegPushDemux = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_elecard_mpeg_push_demux, filter_name_elecard_mpeg_push_demux);
            if (elecardMpegPushDemux == null)
            {
                throw new Exception("Elecard MPEG Push Demultiplexer が見つかりません。");
            }

            // Pin 1 is the camera's second output. If either pin is missing, hasH264Video stays
            // false and the preview is MJPEG only.
            IPin pinCamera = DsFindPin.ByDirection(camera, PinDirection.Output, 1);
            IPin pinDemux = DsFindPin.ByName(elecardMpegPushDemux, "Input");

            // if it is first execution, H.264 stream will be broken,
            // so hasH264Video should be false to activate reboot
            if (pinCamera != null && pinDemux != null)
            {
                FilterGraphTools.ConnectFilters(graphBuilder, pinCamera, pinDemux, false);
                hasH264Video = true;
            }
            else
            {
                hasH264Video = false;
            }
            if (pinDemux != null) Marshal.ReleaseComObject(pinDemux);
            if (pinCamera != null) Marshal.ReleaseComObject(pinCamera);

            if (!hasH264Video) return;

            // The graph runs so that data reaches the demultiplexer, and the loop polls every 500
            // ms for its first output pin. The counter is checked before each sleep, so at most
            // 119 sleeps, about 59.5 s, pass before hasH264Video is cleared.
            Run();
            IPin pinTemp = null;
            int timeout = 0;
            {
                do
                {
                    timeout++;
                    if (timeout >= 120) 
                    { 
                        hasH264Video = false; 
                        break; 
                    }
                    Thread.Sleep(500);
                    pinTemp = DsFindPin.ByDirection(elecardMpegPushDemux, PinDirection.Output, 0);
                }
                while (pinTemp == null);
            }

            if (pinTemp != null) Marshal.ReleaseComObject(pinTemp);

            if (!hasH264Video) return;

            // The decoder branch is connected to the new demultiplexer output pin while the graph
            // is stopped, and the graph stays stopped on return.
            Stop();

            try
            {
                // A failure while building the H.264 branch is reported and clears hasH264Video;
                // the MJPEG and audio branches remain as built.
                BuildPreviewGraph_H264(parent_window_handle_h264);
            }
            catch (Exception)
            {
                MessageBox.Show("H.264 Video is not available");
                hasH264Video = false;
            }
        }

        /// <summary>
        /// Records the audio tee's Capture output to filename through WAV Dest and a file writer.
        /// It needs smartTee_audio from BuildPreviewGraph_UAC. The graph is stopped while the
        /// branch is wired and is run at the end even if it was not running before.
        /// </summary>
        public void AudioCaptureStart(string filename)
        {
            if (IsRunning())
            {
                Stop();
            }

            wav_dest = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_wav_dest, filter_name_wav_dest);
            if (wav_dest == null)
            {
                throw new Exception("WAV Dest が見つかりません。");
            }

            // The writer is added by device path with the file path as its graph name.
            file_writer_audio = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_file_writer, filename);
            {
                // camera
                IPin pinCamera = DsFindPin.ByName(smartTee_audio, "Capture");

                // wav dest
                IPin pinWavDestInput = DsFindPin.ByDirection(wav_dest, PinDirection.Input, 0);
                IPin pinWavDestOutput = DsFindPin.ByDirection(wav_dest, PinDirection.Output, 0);

                // file write
                IPin pinWriteInput = DsFindPin.ByDirection(file_writer_audio, PinDirection.Input, 0);

                // connect filters
                FilterGraphTools.ConnectFilters(graphBuilder, pinCamera, pinWavDestInput, false);

                // The file name is set on the sink before WAV Dest is linked to the writer; the
                // media type passed is whatever WAV Dest's output pin reports at that moment.
                sink_audio = file_writer_audio as IFileSinkFilter;          // IFileSinkFilter for audio
                AMMediaType first_write_media_type = new AMMediaType();
                pinWavDestOutput.ConnectionMediaType(first_write_media_type);

                sink_audio.SetFileName(filename, first_write_media_type);

                FilterGraphTools.ConnectFilters(graphBuilder, pinWavDestOutput, pinWriteInput, false);

                Marshal.ReleaseComObject(pinCamera);
                Marshal.ReleaseComObject(pinWavDestInput);
                Marshal.ReleaseComObject(pinWavDestOutput);
                Marshal.ReleaseComObject(pinWriteInput);
            }
            // Run restarts the preview branches together with the new recording branch.
            Run();

        }

        /// <summary>
        /// Must follow AudioCaptureStart, because it looks up pins on wav_dest and
        /// file_writer_audio and releases sink_audio. Both ends of every link are disconnected, the
        /// two filters are removed, and the preview restarts.
        /// </summary>
        public void AudioCaptureStop()
        {
            Stop();
            
            {
                // camera
                IPin pinCamera = DsFindPin.ByName(smartTee_audio, "Capture");

                // wav dest
                IPin pinWavDestInput = DsFindPin.ByDirection(wav_dest, PinDirection.Input, 0);
                IPin pinWavDestOutput = DsFindPin.ByDirection(wav_dest, PinDirection.Output, 0);

                // file write
                IPin pinWriteInput = DsFindPin.ByDirection(file_writer_audio, PinDirection.Input, 0);

                // Each pin is disconnected on its own, because IGraphBuilder.Disconnect affects
                // only the pin it is given.
                graphBuilder.Disconnect(pinCamera);
                graphBuilder.Disconnect(pinWavDestInput);
                graphBuilder.Disconnect(pinWavDestOutput);
                graphBuilder.Disconnect(pinWriteInput);

                graphBuilder.RemoveFilter(wav_dest);
                graphBuilder.RemoveFilter(file_writer_audio);

                Marshal.ReleaseComObject(sink_audio);
                Marshal.ReleaseComObject(pinCamera);
                Marshal.ReleaseComObject(pinWavDestInput);
                Marshal.ReleaseComObject(pinWavDestOutput);
                Marshal.ReleaseComObject(pinWriteInput);
            }
            Run();
        }

        /// <summary>
        /// Plays a file on a separate graph that does not touch the preview. A file source loaded
        /// with filename feeds the DirectSound renderer, and the call blocks the calling thread,
        /// polling once a second, until playback completes or aborts; then it tears down and
        /// releases the graph.
        /// </summary>
        public void AudioCapturePlayback(string filename)
        {
            IGraphBuilder graph = (IGraphBuilder)new FilterGraph();
            IMediaControl control = graph as IMediaControl;
            IMediaEvent evt = graph as IMediaEvent;

            // The source filter is added by its moniker, with the file name as its graph name, and
            // then pointed at the file through IFileSourceFilter.Load.
            IBaseFilter audio_source = FilterGraphTools.AddFilterByDevicePath(graph, "@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\\{D3588AB0-0781-11CE-B03A-0020AF0BA770}", filename);
            IBaseFilter audio_renderer = FilterGraphTools.AddFilterByDevicePath(graph, device_path_direct_sound, "Default DirectSound Device");
            IFileSourceFilter file_source = audio_source as IFileSourceFilter;

            AMMediaType mediaType = new AMMediaType();
            file_source.Load(filename, mediaType);

            IPin pinOutput = DsFindPin.ByDirection(audio_source, PinDirection.Output, 0);
            IPin pinRendererInput = DsFindPin.ByDirection(audio_renderer, PinDirection.Input, 0);

            FilterGraphTools.ConnectFilters(graph, pinOutput, pinRendererInput, false);

            Marshal.ReleaseComObject(pinOutput);
            Marshal.ReleaseComObject(pinRendererInput);

            control.Run();
            EventCode code;
            do
            {
                System.Threading.Thread.Sleep(1000);
                // A zero timeout makes WaitForCompletion return at once. Until playback ends, code
                // holds no completion event and the loop keeps polling.
                evt.WaitForCompletion(0, out code);

            } while (code != EventCode.Complete && code != EventCode.ErrorAbort && code != EventCode.UserAbort);

            control.StopWhenReady();

            if (graph != null)
            {
                // Pins are disconnected before filters are removed, so no removed filter keeps a
                // link into the graph.
                FilterGraphTools.DisconnectAllPins(graph);
                FilterGraphTools.RemoveAllFilters(graph);
            }

            if (file_source != null)
            {
                Marshal.ReleaseComObject(file_source);
                file_source = null;
            }

            if (evt != null)
            {
                Marshal.ReleaseComObject(evt);
                evt = null;
            }

            if (control != null)
            {
                Marshal.ReleaseComObject(control);
                control = null;
            }

            if (graph != null)
            {
                Marshal.ReleaseComObject(graph);
                graph = null;
            }
        }

        /// <summary>
        /// Records the MJPEG stream as it arrives from the camera, without re-encoding.
        /// SetOutputFileName adds an AVI mux and file writer for filename, and the tee's Capture
        /// pin is connected to the mux's first input.
        /// </summary>
        public void VideoCaptureStart_MJPEG(string filename)
        {
            if (IsRunning())
            {
                Stop();
            }

            int rc;

            // a pin can only be connected to one pin
            rc = captureGraphBuilder.SetOutputFileName(MediaSubType.Avi, filename, out mux_mjpeg, out sink_mjpeg);
            DsError.ThrowExceptionForHR(rc);

            {
                // Only the tee's Capture pin is used, so the Preview chain to the decompressor
                // stays connected and the preview keeps running while recording.
                IPin pinSmartTeeCapture = DsFindPin.ByName(smartTee_mjpeg, "Capture");
                IPin pinMux = DsFindPin.ByName(mux_mjpeg, "Input 01");

                FilterGraphTools.ConnectFilters(graphBuilder, pinSmartTeeCapture, pinMux, false);

                Marshal.ReleaseComObject(pinSmartTeeCapture);
                Marshal.ReleaseComObject(pinMux);
            } 
            Run();
        }

        /// <summary>
        /// Reverses VideoCaptureStart_MJPEG: it unlinks the writer and mux, frees the tee's Capture
        /// pin, removes and releases both filters, and restarts the preview.
        /// </summary>
        public void VideoCaptureStop_MJPEG()
        {
            Stop();

            // disconnect pins of dump filter
            FilterGraphTools.DisconnectPins(sink_mjpeg as IBaseFilter);
            FilterGraphTools.DisconnectPins(mux_mjpeg);

            // disconnect output of smart tee
            IPin pinSmartTeeCapture = DsFindPin.ByName(smartTee_mjpeg, "Capture");
            graphBuilder.Disconnect(pinSmartTeeCapture);

            // remove filters
            graphBuilder.RemoveFilter(sink_mjpeg as IBaseFilter);
            graphBuilder.RemoveFilter(mux_mjpeg);

            // release interfaces
            Marshal.ReleaseComObject(pinSmartTeeCapture);
            Marshal.ReleaseComObject(sink_mjpeg);
            Marshal.ReleaseComObject(mux_mjpeg);

            Run();
        }

        /// <summary>
        /// Records raw H.264 while keeping the H.264 preview. Camera pin 1 moves from the
        /// demultiplexer to a new smart tee whose Capture pin feeds a dump file and whose Preview
        /// pin feeds the demultiplexer. Because the demultiplexer's input is reconnected, its
        /// output pin has to be found again before the decoder is reattached.
        /// </summary>
        public void VideoCaptureStart_H264(string filename)
        {
            if (IsRunning())
            {
                Stop();
            }

            // The dump filter is added with the file path as its graph name; the file name is set
            // on its sink below.
            dump_h264 = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_dump, filename);
            if (dump_h264 == null)
            {
                throw new Exception("H.264 Dump が見つかりません。");
            }

            smartTee_h264 = FilterGraphTools.AddFilterByDevicePath(graphBuilder, device_path_smart_tee, filter_name_smart_tee_h264);
            if (smartTee_h264 == null)
            {
                throw new Exception("Smart Tee H.264 が見つかりません。");
            }

            {
                // camera video pin
                IPin pinCamera = DsFindPin.ByDirection(camera, PinDirection.Output, 1);

                // demux
                IPin pinDemuxInput = DsFindPin.ByName(elecardMpegPushDemux, "Input");

                // dump
                IPin pinDumpInput = DsFindPin.ByDirection(dump_h264, PinDirection.Input, 0);

                // smart tee
                IPin pinStInput = DsFindPin.ByName(smartTee_h264, "Input");
                IPin pinStCapture = DsFindPin.ByName(smartTee_h264, "Capture");
                IPin pinStPreview = DsFindPin.ByName(smartTee_h264, "Preview");

                sink_h264 = dump_h264 as IFileSinkFilter;
                AMMediaType mediaType = new AMMediaType();
                // The camera pin's media type is read while the pin is still linked to the
                // demultiplexer, because after the disconnect below it has no connection type to
                // report.
                pinCamera.ConnectionMediaType(mediaType);
                sink_h264.SetFileName(filename, mediaType);

                graphBuilder.Disconnect(pinCamera);
                graphBuilder.Disconnect(pinDemuxInput);

                // New wiring: camera pin 1 to tee Input, tee Capture to the dump file, and tee
                // Preview back into the demultiplexer.
                FilterGraphTools.ConnectFilters(graphBuilder, pinCamera, pinStInput, false);
                FilterGraphTools.ConnectFilters(graphBuilder, pinStCapture, pinDumpInput, false);
                FilterGraphTools.ConnectFilters(graphBuilder, pinStPreview, pinDemuxInput, false);

                // Same run-and-poll cycle as in BuildPreviewGraph, up to about 59.5 s. On timeout
                // hasH264Video is cleared and the decoder stays unlinked, but the recording branch
                // remains and the graph still runs at the end.
                Run();
                IPin pinDemuxOutput = null;
                int timeout = 0;

                do
                {
                    timeout++;
                    if (timeout >= 120)
                    {
                        hasH264Video = false;
                        break;
                    }
                    Thread.Sleep(500);
                    pinDemuxOutput = DsFindPin.ByDirection(elecardMpegPushDemux, PinDirection.Output, 0);
                } 
                while (pinDemuxOutput == null);

                // The decoder is linked to the new demultiplexer output while the graph is
                // stopped.
                Stop();

                IPin pinDecoderInput = DsFindPin.ByDirection(divxH264Decoder, PinDirection.Input, 0);
                if (pinDemuxOutput != null) FilterGraphTools.ConnectFilters(graphBuilder, pinDemuxOutput, pinDecoderInput, false);

                Marshal.ReleaseComObject(pinDemuxInput);
                Marshal.ReleaseComObject(pinCamera);
                Marshal.ReleaseComObject(pinDumpInput);
                Marshal.ReleaseComObject(pinStInput);
                Marshal.ReleaseComObject(pinStPreview);
                Marshal.ReleaseComObject(pinStCapture);
                if (pinDemuxOutput != null) Marshal.ReleaseComObject(pinDemuxOutput);
                Marshal.ReleaseComObject(pinDecoderInput);
            }

            Run();
        }

        /// <summary>
        /// Undoes VideoCaptureStart_H264. Every link around the tee and dump filter is cut and both
        /// filters are removed. Camera pin 1 is reconnected straight to the demultiplexer, and the
        /// run, poll and stop cycle is repeated so the decoder can be reattached before the final
        /// Run.
        /// </summary>
        public void VideoCaptureStop_H264()
        {
            Stop();

            {   // camera video pin
                IPin pinCamera = DsFindPin.ByDirection(camera, PinDirection.Output, 1);

                // Smart Tee
                IPin pinStInput = DsFindPin.ByName(smartTee_h264, "Input");
                IPin pinStPreview = DsFindPin.ByName(smartTee_h264, "Preview");
                IPin pinStCapture = DsFindPin.ByName(smartTee_h264, "Capture");
                IPin pinDumpInput = DsFindPin.ByDirection(dump_h264, PinDirection.Input, 0);

                // Demux
                IPin pinDemuxInput = DsFindPin.ByName(elecardMpegPushDemux, "Input");

                // Both ends of every link are disconnected before the tee and dump filter are
                // removed.
                graphBuilder.Disconnect(pinCamera);
                graphBuilder.Disconnect(pinStInput);
                graphBuilder.Disconnect(pinStPreview);
                graphBuilder.Disconnect(pinStCapture);
                graphBuilder.Disconnect(pinDumpInput);
                graphBuilder.Disconnect(pinDemuxInput);

                graphBuilder.RemoveFilter(dump_h264);
                graphBuilder.RemoveFilter(smartTee_h264);

                // workaround for demux wait time for header
                FilterGraphTools.ConnectFilters(graphBuilder, pinCamera, pinDemuxInput, false);
                // Up to 119 polls at 500 ms. On timeout hasH264Video is cleared and the decoder is
                // not reconnected.
                Run();
                
                IPin pinDemuxOutput = null;
                int timeout = 0;

                do
                {
                    timeout++;
                    if (timeout >= 120)
                    {
                        hasH264Video = false;
                        break;
                    }
                    Thread.Sleep(500);
                    pinDemuxOutput = DsFindPin.ByDirection(elecardMpegPushDemux, PinDirection.Output, 0);
                }
                while (pinDemuxOutput == null);

                Stop();

                IPin pinDecoderInput = DsFindPin.ByDirection(divxH264Decoder, PinDirection.Input, 0);

                if (pinDemuxOutput != null) FilterGraphTools.ConnectFilters(graphBuilder, pinDemuxOutput, pinDecoderInput, false);

                // sink_h264 is the same filter as dump_h264 seen through its file-sink interface,
                // and that filter has already been removed from the graph above.
                Marshal.ReleaseComObject(sink_h264);
                Marshal.ReleaseComObject(pinCamera);
                Marshal.ReleaseComObject(pinStInput);
                Marshal.ReleaseComObject(pinStPreview);
                Marshal.ReleaseComObject(pinStCapture);
                Marshal.ReleaseComObject(pinDumpInput);
                Marshal.ReleaseComObject(pinDemuxInput);
                if (pinDemuxOutput != null) Marshal.ReleaseComObject(pinDemuxOutput);
                Marshal.ReleaseComObject(pinDecoderInput);

                Run();
            }
        }

        /// <summary>
        /// Returns what the MJPEG FrameGrabber's Click produces. frameGrabber_mjpeg is null until a
        /// preview build has connected the grabber, so calling this earlier throws
        /// NullReferenceException.
        /// </summary>
        public Bitmap GrabAFrame_MJPEG()
        {
            return frameGrabber_mjpeg.Click();
        }

        /// <summary>
        /// frameGrabber_h264 is set only when the H.264 branch was built, so this throws
        /// NullReferenceException when hasH264Video never became true.
        /// </summary>
        public Bitmap GrabAFrame_H264()
        {
            return frameGrabber_h264.Click();
        }

        /// <summary>
        /// Copies the renderer's current frame into a new Bitmap. It returns null when
        /// windowlessCtrl is null or when no image comes back.
        /// </summary>
        public static Bitmap SnapImage(IVMRWindowlessControl9 windowlessCtrl)
        {
            Bitmap ibmp = null;

            if (windowlessCtrl != null)
            {
                IntPtr lpCurrImage = IntPtr.Zero;

                try
                {
                    // GetCurrentImage returns a CoTaskMem block holding a BITMAPINFOHEADER
                    // followed by the pixels; the finally block frees that block on every path.
                    int rc = windowlessCtrl.GetCurrentImage(out lpCurrImage);
                    DsError.ThrowExceptionForHR(rc);

                    if (lpCurrImage != IntPtr.Zero)
                    {
                        BitmapInfoHeader bmiHeader = new BitmapInfoHeader();
                        Marshal.PtrToStructure(lpCurrImage, bmiHeader);

                        int headerSize = Marshal.SizeOf(bmiHeader.GetType());
                        // The pixels are taken to start right after the header, so no color table
                        // is expected in the block.
                        IntPtr scan0 = new IntPtr(lpCurrImage.ToInt64() + headerSize);

                        // The pixel data is read as 32 bpp ARGB with a stride of bytes per pixel
                        // times width; a 640-wide 32-bit image gives 4 × 640 = 2560 bytes per row.
                        ibmp = new Bitmap(bmiHeader.Width, bmiHeader.Height, (bmiHeader.BitCount / 8) * bmiHeader.Width,
                                            System.Drawing.Imaging.PixelFormat.Format32bppArgb,
                                            scan0
                                        );

                        // DIB rows are stored bottom-up. Rotating 180° and then mirroring
                        // horizontally is the same as a vertical flip, which puts the top row
                        // first.
                        ibmp.RotateFlip(RotateFlipType.Rotate180FlipX);
                        Bitmap copy = new Bitmap(ibmp); // own copy of the pixels: lpCurrImage is freed below
                        ibmp.Dispose();
                        ibmp = copy;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(lpCurrImage);
                }
            }

            return ibmp;
        }

        /// <summary>
        /// Shows the property page of camera output pin 0, the MJPEG pin, owned by parent_handle.
        /// Nothing is shown when the pin offers no pages.
        /// </summary>
        public void ShowMjpegPinProperty(IntPtr parent_handle)
        {
            if (camera == null)
            {
                throw new Exception("Camera is not initialized yet.");
            }

            IPin pinCamera = DsFindPin.ByDirection(camera, PinDirection.Output, 0);

            if (FilterGraphTools.HasPropertyPages(pinCamera))
            {
                FilterGraphTools.ShowFilterPinPropertyPage(pinCamera, parent_handle);
            }
            Marshal.ReleaseComObject(pinCamera);
        }

        /// <summary>
        /// Same as ShowMjpegPinProperty, but for camera output pin 1, the pin that feeds the H.264
        /// path.
        /// </summary>
        public void ShowH264PinProperty(IntPtr parent_handle)
        {
            if (camera == null)
            {
                throw new Exception("Camera is not initialized yet.");
            }

            IPin pinCamera = DsFindPin.ByDirection(camera, PinDirection.Output, 1);
            if (FilterGraphTools.HasPropertyPages(pinCamera))
            {
                FilterGraphTools.ShowFilterPinPropertyPage(pinCamera, parent_handle);
            }
            Marshal.ReleaseComObject(pinCamera);
        }

        #region "Properties"
        /// <summary>
        /// Each field caches the last value read from or written to one extension property. They
        /// all start at 0 and change only when the matching Get or Set succeeds.
        /// </summary>
        int currentFaceDetection;
        int currentLensCorrection;
        int currentSNFTNFValue;
        int currentSpatialNoiseFilterValue;
        int currentTemporalNoiseFilterValue;
        int currentH264BitRate;
        int currentH264Resolution;
        int currentROIProperty;
        int currentFlipProperty;
        int currentFrameRate;
        int currentPowerSavingModeValue;
        int currentLEDIndicationValue;
        int currentBlackLevelCalibration;

        public int CurrentFaceDetection
        {
            get { return currentFaceDetection; }
        }

        public int CurrentLensCorrection
        {
            get { return currentLensCorrection; }
        }

        public int CurrentSNFTNFValue
        {
            get { return currentSNFTNFValue; }
        }

        public int CurrentSpatialNoiseFilterValue
        {
            get { return currentSpatialNoiseFilterValue; }
        }

        public int CurrentTemporalNoiseFilterValue
        {
            get { return currentTemporalNoiseFilterValue; }
        }

        public int CurrentH264BitRate
        {
            get { return currentH264BitRate; }
        }

        public int CurrentH264Resolution
        {
            get { return currentH264Resolution; }
        }

        public int CurrentROIProperty
        {
            get { return currentROIProperty; }
        }

        public int CurrentFlipProperty
        {
            get { return currentFlipProperty; }
        }

        public int CurrentFrameRate
        {
            get { return currentFrameRate; }
        }

        public int CurrentPowerSavingModeValue
        {
            get { return currentPowerSavingModeValue; }
        }

        public int CurrentLEDIndicationValue
        {
            get { return currentLEDIndicationValue; }
        }

        public int CurrentBlackLevelCalibration
        {
            get { return currentBlackLevelCalibration; }
        }

        /// <summary>
        /// Reads extension property 1. A negative value means the read failed; on success the cache
        /// is updated and the same value is returned.
        /// </summary>
        public int GetLensCorrection()
        {
            int val = get_uvc_extension_property_value(camera, 1);
            if (val < 0)
            {
                throw new Exception("Read Lens Correction Property Value Error.");
            }
            currentLensCorrection = val;
            return val;
        }

        /// <summary>
        /// Sends the value as the low byte with a zero high byte. The cache changes only when the
        /// native call returns 0.
        /// </summary>
        public void SetLensCorrection(Byte value)
        {
            int rc = set_uvc_extension_property_value(camera, 1, 0x00, value);
            if (rc != 0)
            {
                throw new Exception("Set Len Correction Property Value Error.");
            }
            currentLensCorrection = value;
        }

        /// <summary>
        /// Reads extension property 1; on a successful read the value is stored in
        /// currentFaceDetection.
        /// </summary>
        public int GetFaceDetection()
        {
            int val = get_uvc_extension_property_value(camera, 1);
            if (val < 0)
            {
                throw new Exception("Read Face Detection Property Value Error.");
            }
            currentFaceDetection = val;
            return val;
        }

        /// <summary>
        /// Writes extension property 1 as a single low byte; currentFaceDetection is updated only
        /// on a zero return.
        /// </summary>
        public void SetFaceDetection(Byte value)
        {
            int rc = set_uvc_extension_property_value(camera, 1, 0x00, value);
            if (rc != 0)
            {
                throw new Exception("Set Face Detection Property Value Error.");
            }

            currentFaceDetection = value;
        }

        /// <summary>
        /// Reads extension property 2; a negative value throws, and any other value is cached and
        /// returned.
        /// </summary>
        public int GetSNFTNFValue()
        {
            int val = get_uvc_extension_property_value(camera, 2);
            if (val < 0)
            {
                throw new Exception("Read SNF/TNF Property Value Error.");
            }

            currentSNFTNFValue = val;
            return val;
        }

        /// <summary>
        /// Writes extension property 2 with a zero high byte; on failure the cached value keeps its
        /// previous content.
        /// </summary>
        public void SetSNFTNFValue(Byte value)
        {
            int rc = set_uvc_extension_property_value(camera, 2, 0x00, value);
            if (rc != 0)
            {
                throw new Exception("Set SNF/TNF Property Value Error.");
            }

            currentSNFTNFValue = value;
        }

        /// <summary>
        /// Reads extension property 2 and caches the result in currentSpatialNoiseFilterValue.
        /// </summary>
        public int GetSpatialNoiseFilterValue()
        {
            int val = get_uvc_extension_property_value(camera, 2);
            if (val < 0)
            {
                throw new Exception("Read Spatial Noise Filter Property Value Error.");
            }

            currentSpatialNoiseFilterValue = val;
            return val;
        }

        /// <summary>
        /// Writes extension property 2 as a single low byte and updates
        /// currentSpatialNoiseFilterValue only on success.
        /// </summary>
        public void SetSpatialNoiseFilterValue(Byte value)
        {
            int rc = set_uvc_extension_property_value(camera, 2, 0x00, value);
            if (rc != 0)
            {
                throw new Exception("Set Spatial Noise Filter Property Value Error.");
            }

            currentSpatialNoiseFilterValue = value;
        }

        /// <summary>
        /// Reads extension property 3; a negative value throws, and any other value is cached and
        /// returned.
        /// </summary>
        public int GetTemporalNoiseFilterValue()
        {
            int val = get_uvc_extension_property_value(camera, 3);
            if (val < 0)
            {
                throw new Exception("Read Temporal Noise Filter Property Value Error.");
            }

            currentTemporalNoiseFilterValue = val;
            return val;
        }

        /// <summary>
        /// Writes extension property 3 with a zero high byte.
        /// </summary>
        public void SetTemporalNoiseFilterValue(Byte value)
        {
            int rc = set_uvc_extension_property_value(camera, 3, 0x00, value);
            if (rc != 0)
            {
                throw new Exception("Set Temporal Noise Filter Property Value Error.");
            }

            currentTemporalNoiseFilterValue = value;
        }

        /// <summary>
        /// Property 4 holds the rate in thousands, so the result is scaled by 1000: a raw 2000
        /// gives 2 000 000.
        /// </summary>
        public int GetH264BitRate()
        {
            int val = get_uvc_extension_property_value(camera, 4);
            if (val < 0)
            {
                throw new Exception("Read H.264 Bit Rate Property Value Error.");
            }

            currentH264BitRate = val * 1000;
            return val * 1000;
        }

        /// <summary>
        /// Divides by 1000 and sends the quotient as two bytes. For example, 2 000 000 becomes
        /// 2000, sent as 0x07 and 0xD0. Only the low 16 bits of the quotient reach the device.
        /// </summary>
        public void SetH264BitRate(int value)
        {
            value /= 1000;
            Byte high = (Byte)((value >> 8) & 0xff);
            Byte low = (Byte)(value & 0xff);

            int rc = set_uvc_extension_property_value(camera, 4, high, low);
            if (rc != 0)
            {
                throw new Exception("Set H.264 Bit Rate Property Value Error.");
            }

            // The cache holds the truncated value: 1 500 500 is stored as 1 500 000, matching what
            // the device received.
            currentH264BitRate = value * 1000;
        }

        /// <summary>
        /// Reads extension property 5, the same property BuildPreviewGraph writes through
        /// SetH264Resolution during the preview build.
        /// </summary>
        public int GetH264Resolution()
        {
            int val = get_uvc_extension_property_value(camera, 5);
            if (val < 0)
            {
                throw new Exception("Read H.264 Resolution property Error.");
            }

            currentH264Resolution = val;
            return val;
        }

        /// <summary>
        /// Writes extension property 5. BuildPreviewGraph calls this right after the MJPEG build,
        /// before camera pin 1 is linked to the demultiplexer.
        /// </summary>
        public void SetH264Resolution(Byte value)
        {
            int rc = set_uvc_extension_property_value(camera, 5, 0x00, value);
            if (rc != 0)
            {
                throw new Exception("Set H.264 Resolution property Value Error.");
            }

            currentH264Resolution = value;
        }

        /// <summary>
        /// Reads extension property 6 and caches it in currentROIProperty.
        /// </summary>
        public int GetROIProperty()
        {
            int val = get_uvc_extension_property_value(camera, 6);
            if (val < 0)
            {
                throw new Exception("Read ROI property Error.");
            }

            currentROIProperty = val;
            return val;
        }

        /// <summary>
        /// Writes extension property 6 as a single low byte.
        /// </summary>
        public void SetROIProperty(Byte value)
        {
            int rc = set_uvc_extension_property_value(camera, 6, 0x00, value);
            if (rc != 0)
            {
                throw new Exception("Set ROI Property Value Error.");
            }

            currentROIProperty = value;
        }

        /// <summary>
        /// Reads extension property 6 and caches it in currentFlipProperty.
        /// </summary>
        public int GetFlipProperty()
        {
            int val = get_uvc_extension_property_value(camera, 6);
            if (val < 0)
            {
                throw new Exception("Read Flip property Error.");
            }

            currentFlipProperty = val;
            return val;
        }

        /// <summary>
        /// Writes extension property 6 as a single low byte and updates currentFlipProperty on
        /// success.
        /// </summary>
        public void SetFlipProperty(Byte value)
        {
            int rc = set_uvc_extension_property_value(camera, 6, 0x00, value);
            if (rc != 0)
            {
                throw new Exception("Set Flip Property Value Error.");
            }

            currentFlipProperty = value;
        }

        /// <summary>
        /// Reads extension property 7 as the device reports it; this value is not the
        /// VideoInfoHeader frame interval.
        /// </summary>
        public int GetFrameRate()
        {
            int val = get_uvc_extension_property_value(camera, 7);
            if (val < 0)
            {
                throw new Exception("Read Frame Rate Error.");
            }

            currentFrameRate = val;
            return val;
        }

        /// <summary>
        /// Writes extension property 7 as a single low byte.
        /// </summary>
        public void SetFrameRate(Byte value)
        {
            int rc = set_uvc_extension_property_value(camera, 7, 0x00, value);
            if (rc != 0)
            {
                throw new Exception("Set Frame Rate Error.");
            }

            currentFrameRate = value;
        }

        /// <summary>
        /// Reads extension property 8. The result is the helper's non-negative int, while the
        /// setter takes a signed Int16.
        /// </summary>
        public int GetBlackLevelCalibration()
        {
            int val = get_uvc_extension_property_value(camera, 8);
            if (val < 0)
            {
                throw new Exception("Read Black Level Calibration Error.");
            }

            currentBlackLevelCalibration = val;
            return val;
        }

        /// <summary>
        /// Splits the signed value into two bytes: 300 is sent as 0x01 and 0x2C, and -1 as 0xFF and
        /// 0xFF. The cache keeps the signed value, -1.
        /// </summary>
        public void SetBlackLevelCalibration(Int16 value)
        {
            Byte high = (Byte)((value >> 8) & 0xff);
            Byte low = (Byte)(value & 0xff);
            int rc = set_uvc_extension_property_value(camera, 8, high, low);
            if (rc != 0)
            {
                throw new Exception("Set Black Level Calibration Error.");
            }

            currentBlackLevelCalibration = value;
        }

        /// <summary>
        /// Reads extension property 9; a negative value throws, and any other value is cached and
        /// returned.
        /// </summary>
        public int GetPowerSavingModeValue()
        {
            int val = get_uvc_extension_property_value(camera, 9);
            if (val < 0)
            {
                throw new Exception("Read Power Saving Mode Property Value Error.");
            }

            currentPowerSavingModeValue = val;
            return val;
        }

        /// <summary>
        /// Writes extension property 9 with a zero high byte.
        /// </summary>
        public void SetPowerSavingModeValue(Byte value)
        {
            int rc = set_uvc_extension_property_value(camera, 9, 0x00, value);
            if (rc != 0)
            {
                throw new Exception("Set Power Saving Mode Property Value Error.");
            }

            currentPowerSavingModeValue = value;
        }

        /// <summary>
        /// Reads extension property 13; a negative value throws, and any other value is cached and
        /// returned.
        /// </summary>
        public int GetLEDIndicationValue()
        {
            int val = get_uvc_extension_property_value(camera, 13);
            if (val < 0)
            {
                throw new Exception("Read LED Indication Property Value Error.");
            }

            currentLEDIndicationValue = val;
            return val;
        }

        /// <summary>
        /// Writes extension property 13 with a zero high byte.
        /// </summary>
        public void SetLEDIndicationValue(Byte value)
        {
            int rc = set_uvc_extension_property_value(camera, 13, 0x00, value);
            if (rc != 0)
            {
                throw new Exception("Set LED Indication Property Value Error.");
            }

            currentLEDIndicationValue = value;
        }

        /// <summary>
        /// Uploads a kernel image to the device in 512-byte chunks through extension property 14,
        /// checking status through property 15 after each send. The whole file is packed first and
        /// then sent. The progress bar advances once per packet and is hidden only when every
        /// packet has been accepted.
        /// </summary>
        public void UpdateKernelImage(string filepath, ref System.Windows.Forms.ProgressBar progress_bar)
        {
            // read bin file
            byte[] bytes;
            int len;
            // The whole file is read into memory. A file shorter than 37 bytes makes the signature
            // check below throw IndexOutOfRangeException.
            using (FileStream fs = new FileStream(filepath, FileMode.Open))
            {
                len = (int)fs.Length;
                bytes = new byte[len];
                fs.Read(bytes, 0, len);
            }

            // check file type
            if (bytes[32] != 'L' || bytes[33] != 'i' || bytes[34] != 'n' || bytes[35] != 'u' || bytes[36] != 'x')
            {
                // Reached when bytes 32 to 36 do not spell Linux.
                throw new Exception("カーネルイメージの更新エラー: Err 0x1");
            }

            // prepare packets
            int actual_size = 512;
            // Ceiling division into 512-byte chunks: a 1300-byte file gives 3 packets, and a
            // 1024-byte file gives exactly 2.
            int max = (len % actual_size == 0) ? len / actual_size : len / actual_size + 1;
            progress_bar.Maximum = max;
            progress_bar.Visible = true;

            byte[][] packets = new byte[max][];

            for (int i = 0; i < max; i++)
            {
                // Every packet carries 512 payload bytes except the last, which carries the
                // remainder: for 1300 bytes that is 1300 − 2 × 512 = 276.
                int actual_read_size = (i == max - 1) ? (len - (max - 1) * actual_size) : actual_size;

                // The length field counts the 8 header bytes and 4 checksum bytes with the
                // payload, so a full packet reports 524 and the 276-byte example reports 288.
                actual_read_size += 12;
                // Every buffer is 524 bytes, so each send has the same length and the last packet
                // is padded up to it.
                packets[i] = new byte[actual_size + 12];

                // The MemoryStream writes straight into packets[i], so the checksum below can read
                // the payload through the pinned pointer. Layout: two fixed marker bytes, then
                // packet count, packet index and length as big-endian 16-bit values, then payload,
                // checksum and padding.
                using (MemoryStream ms = new MemoryStream(packets[i]))
                {
                    // construct packet
                    ms.WriteByte(0xA0);
                    ms.WriteByte(0xFD);

                    // Counts are split into a high and a low byte: 600 packets gives 0x02 and
                    // 0x58.
                    ms.WriteByte((byte)(max / 256));
                    ms.WriteByte((byte)(max % 256));

                    ms.WriteByte((byte)(i / 256));
                    ms.WriteByte((byte)(i % 256));

                    // A full packet's length of 524 is written as 0x02 and 0x0C.
                    ms.WriteByte((byte)(actual_read_size / 256));
                    ms.WriteByte((byte)(actual_read_size % 256));

                    ms.Write(bytes, i * actual_size, actual_read_size - 12);
     
                    unsafe
                    {
                        fixed (byte* ptr = packets[i])
                        {
                            // The checksum covers the payload alone, which starts at offset 8 and
                            // has length actual_read_size − 12.
                            uint val = crc_check((IntPtr)(ptr + 8), actual_read_size - 12);

                            byte b0 = (byte)(val & 0xff);
                            byte b1 = (byte)((val >> 8) & 0xff);
                            byte b2 = (byte)((val >> 16) & 0xff);
                            byte b3 = (byte)((val >> 24) & 0xff);

                            // The checksum is written most significant byte first.
                            ms.WriteByte(b3);
                            ms.WriteByte(b2);
                            ms.WriteByte(b1);
                            ms.WriteByte(b0);

                            // Fills the rest of the last buffer with 0xFF: for a 276-byte payload,
                            // 524 − 288 = 236 padding bytes.
                            if (i == max - 1)
                            {
                                for (int j = 0; j < actual_size + 12 - actual_read_size; j++)
                                {
                                    ms.WriteByte(0xff);
                                }
                            }
                        }
                    }
                }
            }

            // send kernel image to dm365
            int property_val = 0;
            long length_returned;

            // Each packet is sent and then its status is checked in property 15. Status 0x04 means
            // keep polling, 0x03 means send again, 0x02 on every fourth packet means wait for
            // 0x00, and any other value moves on to the next packet.
            for (int i = 0; i < max; i++)
            {
                progress_bar.Increment(1);
                unsafe
                {
                    fixed (byte* ptr = packets[i])
                    {
                        // Up to 100 sends of the same packet, repeated only while the status ends
                        // at 0x03.
                        for (int j = 0; j < 100; j++)
                        {
                            write_to_uvc_extension(camera, 14, (IntPtr)ptr, packets[i].Length, out length_returned);

                            // Polls every 5 ms, up to 50 times, about 250 ms, leaving as soon as
                            // the status is anything other than 0x04.
                            for (int k = 0; k < 50; k++)
                            {
                                Thread.Sleep(5);
                                property_val = get_uvc_extension_property_value(camera, 15);
                                if (property_val != 0x04) break;
                            }

                            if (property_val != 0x03) break;
                        }
                    }
                }

                // A status still at 0x04 after polling, or still at 0x03 after every send, aborts
                // the upload. Packets already sent stay sent and the progress bar stays visible.
                if (property_val == 0x04)
                {
                    throw new Exception("カーネルイメージの更新エラー: Err 0x2");
                }

                if (property_val == 0x03)
                {
                    throw new Exception("カーネルイメージの更新エラー: Err 0x3");
                }

                if (property_val == 0x02)
                {
                    // On packets 4, 8, 12 and so on (i = 3, 7, 11), status 0x02 must turn to 0x00
                    // within 20 polls of 5 ms, about 100 ms, or the upload aborts.
                    if ((i + 1) % 4 == 0)
                    {
                        for (int j = 0; j < 20; j++)
                        {
                            Thread.Sleep(5);
                            property_val = get_uvc_extension_property_value(camera, 15);
                            if (property_val == 0x00)
                            {
                                break;
                            }
                        }
                        if (property_val != 0x00)
                        {
                            throw new Exception("カーネルイメージの更新エラー: Err 0x4");
                        }
                    }
                }
            }
            progress_bar.Visible = false;
        }

        /// <summary>
        /// Uploads a file-system image with the same packet layout, checksum and status protocol as
        /// UpdateKernelImage. It differs in the second marker byte, in the signature checked, and
        /// in allowing only 3 sends per packet.
        /// </summary>
        public void UpdateCramFileSys(string filepath, ref System.Windows.Forms.ProgressBar progress_bar)
        {
            // read bin file
            byte[] bytes;
            int len;
            // Read fully into memory. A file shorter than 21 bytes makes the signature check throw
            // IndexOutOfRangeException.
            using (FileStream fs = new FileStream(filepath, FileMode.Open))
            {
                len = (int)fs.Length;
                bytes = new byte[len];
                fs.Read(bytes, 0, len);
            }

            // check file type
            if (bytes[16] != 'C' || bytes[17] != 'o' || bytes[18] != 'm' || bytes[19] != 'p' || bytes[20] != 'r')
            {
                // Reached when bytes 16 to 20 do not spell Compr.
                throw new Exception("ファイルシステム更新エラー: Err 0x1");
            }

            // prepare packets
            int actual_size = 512;
            // Same ceiling division as the kernel upload: 1300 bytes gives 3 packets of 524 bytes
            // each.
            int max = (len % actual_size == 0) ? len / actual_size : len / actual_size + 1;
            progress_bar.Maximum = max;
            progress_bar.Visible = true;

            byte[][] packets = new byte[max][];

            for (int i = 0; i < max; i++)
            {
                int actual_read_size = (i == max - 1) ? (len - (max - 1) * actual_size) : actual_size;

                actual_read_size += 12;
                packets[i] = new byte[actual_size + 12];

                using (MemoryStream ms = new MemoryStream(packets[i]))
                {
                    // construct packet
                    ms.WriteByte(0xA0);
                    // This second marker byte is the only header byte that differs from the kernel
                    // upload.
                    ms.WriteByte(0xFE);

                    ms.WriteByte((byte)(max / 256));
                    ms.WriteByte((byte)(max % 256));

                    ms.WriteByte((byte)(i / 256));
                    ms.WriteByte((byte)(i % 256));

                    ms.WriteByte((byte)(actual_read_size / 256));
                    ms.WriteByte((byte)(actual_read_size % 256));

                    ms.Write(bytes, i * actual_size, actual_read_size - 12);
                    unsafe
                    {
                        fixed (byte* ptr = packets[i])
                        {
                            // Checksum over the payload only, written big-endian after it, as in
                            // the kernel upload.
                            uint val = crc_check((IntPtr)(ptr + 8), actual_read_size - 12);

                            byte b0 = (byte)(val & 0xff);
                            byte b1 = (byte)((val >> 8) & 0xff);
                            byte b2 = (byte)((val >> 16) & 0xff);
                            byte b3 = (byte)((val >> 24) & 0xff);

                            ms.WriteByte(b3);
                            ms.WriteByte(b2);
                            ms.WriteByte(b1);
                            ms.WriteByte(b0);

                            if (i == max - 1)
                            {
                                // Same padding count as the kernel upload, written in a different
                                // order: 512 − 288 + 12 = 236 for a 276-byte payload.
                                for (int j = 0; j < actual_size - actual_read_size + 12; j++)
                                {
                                    ms.WriteByte(0xff);
                                }
                            }
                        }
                    }
                }
            }

            // send file system to dm365
            int property_val = 0;
            long length_returned;

            for (int i = 0; i < max; i++)
            {
                progress_bar.Increment(1);
                unsafe
                {
                    fixed (byte* ptr = packets[i])
                    {
                        // Only 3 sends per packet here, so a status still at 0x03 after the third
                        // send aborts with Err 0x3.
                        for (int j = 0; j < 3; j++)
                        {
                            write_to_uvc_extension(camera, 14, (IntPtr)ptr, packets[i].Length, out length_returned);

                            for (int k = 0; k < 50; k++)
                            {
                                Thread.Sleep(5);
                                property_val = get_uvc_extension_property_value(camera, 15);
                                if (property_val != 0x04) break;
                            }

                            if (property_val != 0x03) break;
                        }
                    }
                }

                if (property_val == 0x04)
                {
                    throw new Exception("ファイルシステム更新エラー: Err 0x2");
                }

                if (property_val == 0x03)
                {
                    throw new Exception("ファイルシステム更新エラー: Err 0x3");
                }

                // The same every-fourth-packet wait for status 0x00 as in the kernel upload.
                if (property_val == 0x02)
                {
                    if ((i + 1) % 4 == 0)
                    {
                        for (int j = 0; j < 20; j++)
                        {
                            Thread.Sleep(5);
                            property_val = get_uvc_extension_property_value(camera, 15);
                            if (property_val == 0x00)
                            {
                                break;
                            }
                        }
                        if (property_val != 0x00)
                        {
                            throw new Exception("ファイルシステム更新エラー: Err 0x4");
                        }
                    }
                }
            }
            // Hidden only after every packet has been accepted; an exception above leaves the
            // progress bar visible.
            progress_bar.Visible = false;
        }
        #endregion
    }
}
