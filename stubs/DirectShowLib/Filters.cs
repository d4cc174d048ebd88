// Stand-in for DirectShow's filters (Windows only): the MonsterX Live device and the system filters
// that GarveRia's graphs use. Media types flow from the device's current mode along the connections;
// the device's picture is colour bars that the stand-in draws itself.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DirectShowLib
{
    internal class Pin : DsComObject, IPin
    {
        static Pin() { Com.Register(); }

        internal Pin(string name, PinDirection direction)
        {
            Name = name;
            Direction = direction;
        }

        internal string Name { get; private set; }

        internal PinDirection Direction { get; private set; }

        internal Filter Owner { get; set; }

        internal IPin Peer { get; private set; }

        // The connection's media type, and the type that an output pin of a source offers.
        internal AMMediaType Type { get; private set; }

        internal AMMediaType Fixed { get; set; }

        internal void Attach(IPin peer, AMMediaType type)
        {
            Peer = peer;
            Type = type;
        }

        public int ConnectedTo(out IPin ppPin)
        {
            ppPin = Peer;
            return Peer == null ? Com.VFW_E_NOT_CONNECTED : 0;
        }

        public int Disconnect()
        {
            if (Peer == null)
            {
                return Com.S_FALSE;
            }
            Attach(null, null);
            Owner.Disconnected();
            return 0;
        }

        public int ConnectionMediaType(AMMediaType pmt)
        {
            if (Type == null)
            {
                return Com.VFW_E_NOT_CONNECTED;
            }
            Media.Copy(Type, pmt);
            return 0;
        }

        public int QueryPinInfo(out PinInfo pInfo)
        {
            pInfo = new PinInfo { filter = Owner.Self, dir = Direction, name = Name };
            return 0;
        }
    }

    // An output pin of a capture device, offering the device's modes.
    internal class StreamPin : Pin, IAMStreamConfig, ISpecifyPropertyPages
    {
        static StreamPin() { Com.Register(); }

        private readonly AMMediaType[] modes;

        internal StreamPin(string name, params AMMediaType[] modes) : base(name, PinDirection.Output)
        {
            this.modes = modes;
            Fixed = modes[0];
        }

        /// <summary>
        /// Only a type equal, format bytes included, to one of the listed modes is taken. An
        /// already connected pin keeps its old type here, whereas a real device's pin would try to
        /// reconnect with the new format.
        /// </summary>
        public int SetFormat(AMMediaType pmt)
        {
            AMMediaType mode = Array.Find(modes, m => Media.Same(m, pmt));
            if (mode == null)
            {
                return Com.E_INVALIDARG;
            }
            Fixed = mode;
            return 0;
        }

        public int GetNumberOfCapabilities(out int piCount, out int piSize)
        {
            piCount = modes.Length;
            piSize = Marshal.SizeOf(Media.Caps(modes[0]));
            return 0;
        }

        /// <summary>
        /// An index past the last mode throws here instead of returning a failure HRESULT as the
        /// real interface does.
        /// </summary>
        public int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC)
        {
            ppmt = new AMMediaType();
            Media.Copy(modes[iIndex], ppmt);
            Marshal.StructureToPtr(Media.Caps(modes[iIndex]), pSCC, false);
            return 0;
        }

        public int GetPages(out DsCAUUID pPages)
        {
            return PropertyPages.Get(PropertyPages.StreamFormat, out pPages);
        }
    }

    // A filter that passes its input's type on to its outputs; a decoder turns it into RGB24.
    internal class Filter : DsComObject, IBaseFilter
    {
        static Filter() { Com.Register(); }

        private readonly bool decodes;

        internal Filter(bool decodes, params Pin[] pins)
        {
            this.decodes = decodes;
            Pins = new List<Pin>();
            foreach (Pin pin in pins)
            {
                Add(pin);
            }
        }

        internal List<Pin> Pins { get; private set; }

        // The reference that callers hold (Mono's proxy), learnt when the filter joins a graph.
        internal IBaseFilter Self { get; private set; }

        internal void Join(IBaseFilter self)
        {
            Self = self;
        }

        protected void Add(Pin pin)
        {
            pin.Owner = this;
            Pins.Add(pin);
        }

        public int EnumPins(out IEnumPins ppEnum)
        {
            ppEnum = new Enumerator(Pins.ToArray());
            return 0;
        }

        internal virtual AMMediaType OutputType(Pin output)
        {
            if (output.Fixed != null)
            {
                return output.Fixed;
            }
            Pin input = Pins.Find(p => p.Direction == PinDirection.Input);
            if (input == null || input.Type == null)
            {
                return null;
            }
            return decodes ? Media.Rgb(input.Type) : input.Type;
        }

        internal virtual AMMediaType Accept(AMMediaType offered)
        {
            return offered;
        }

        internal virtual void Run() { }

        internal virtual void Stop() { }

        internal virtual void Disconnected() { }
    }

    // A filter with a property page of its own: a capture device's, or the renderer.
    internal class Device : Filter, ISpecifyPropertyPages
    {
        static Device() { Com.Register(); }

        private readonly Guid page;

        internal Device(Guid page, params Pin[] pins) : base(false, pins)
        {
            this.page = page;
        }

        public int GetPages(out DsCAUUID pPages)
        {
            return PropertyPages.Get(page, out pPages);
        }
    }

    internal class Grabber : Filter, ISampleGrabber
    {
        static Grabber() { Com.Register(); }

        private Guid? wanted;
        private ISampleGrabberCB callback;
        private Timer timer;
        private IntPtr frame;

        internal Grabber() : base(false, Devices.In("Input"), Devices.Out("Output")) { }

        /// <summary>
        /// Only the major type is kept. The subtype and format type, which the real Sample Grabber
        /// also matches, are ignored.
        /// </summary>
        public int SetMediaType(AMMediaType pmt)
        {
            wanted = pmt.majorType;
            return 0;
        }

        public int GetConnectedMediaType(AMMediaType pmt)
        {
            return Pins[0].ConnectionMediaType(pmt);
        }

        /// <summary>
        /// WhichMethodToCallback is ignored and BufferCB is always called, whereas the real grabber
        /// calls SampleCB when given 0.
        /// </summary>
        public int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback)
        {
            callback = pCallback;
            return 0;
        }

        // The stand-in's pictures are RGB24 whatever comes in.
        internal override AMMediaType Accept(AMMediaType offered)
        {
            if (wanted.HasValue && wanted.Value != offered.majorType)
            {
                return null;
            }
            return offered.formatType == FormatType.VideoInfo ? Media.Rgb(offered) : offered;
        }

        // While the graph runs, the callback gets a frame at the mode's frame rate.
        internal override void Run()
        {
            AMMediaType type = Pins[0].Type;
            if (callback == null || type == null || timer != null)
            {
                return;
            }
            VideoInfoHeader header = Media.Header(type);
            int length = header.BmiHeader.ImageSize;
            frame = Marshal.AllocCoTaskMem(length);
            Frames.Draw(frame, header.BmiHeader.Width, header.BmiHeader.Height, 3);
            DateTime start = DateTime.Now;
            // Each tick hands the callback the same colour-bar buffer, timed by the wall clock
            // since Run rather than by the stream's sample times.
            timer = new Timer(delegate { callback.BufferCB((DateTime.Now - start).TotalSeconds, frame, length); },
                null, 0, (int)(header.AvgTimePerFrame / 10000));
        }

        internal override void Stop()
        {
            if (timer == null)
            {
                return;
            }
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                timer.Dispose(done);
                done.WaitOne();
            }
            timer = null;
            Marshal.FreeCoTaskMem(frame);
        }
    }

    // The Video Mixing Renderer 9, windowless: it has no window to draw into here.
    internal class Renderer : Device, IVMRFilterConfig9, IVMRWindowlessControl9, IQualProp
    {
        static Renderer() { Com.Register(); }

        private bool running;

        internal Renderer() : base(PropertyPages.Quality, Devices.In("VMR Input0")) { }

        /// <summary>
        /// These setters ignore their arguments and always succeed, since there is no window or
        /// drawing behind them.
        /// </summary>
        public int SetRenderingMode(VMR9Mode Mode) { return 0; }

        public int SetVideoClippingWindow(IntPtr hwnd) { return 0; }

        public int SetAspectRatioMode(VMR9AspectRatioMode AspectRatioMode) { return 0; }

        public int SetVideoPosition(DsRect lpSRCRect, DsRect lpDSTRect) { return 0; }

        public int RepaintVideo(IntPtr hwnd, IntPtr hdc) { return 0; }

        public int GetNativeVideoSize(out int lpWidth, out int lpHeight, out int lpARWidth, out int lpARHeight)
        {
            lpWidth = lpHeight = lpARWidth = lpARHeight = 0;
            if (Pins[0].Type == null)
            {
                return Com.VFW_E_NOT_CONNECTED;
            }
            BitmapInfoHeader header = Media.Header(Pins[0].Type).BmiHeader;
            lpWidth = lpARWidth = header.Width;
            lpHeight = lpARHeight = header.Height;
            return 0;
        }

        // A packed DIB (header and 32-bit pixels) of the current frame.
        public int GetCurrentImage(out IntPtr lpDib)
        {
            lpDib = IntPtr.Zero;
            if (Pins[0].Type == null)
            {
                return Com.VFW_E_NOT_CONNECTED;
            }
            BitmapInfoHeader header = Media.Header(Pins[0].Type).BmiHeader;
            header.BitCount = 32;
            header.ImageSize = header.Width * header.Height * 4;
            int size = Marshal.SizeOf(header);
            lpDib = Marshal.AllocCoTaskMem(size + header.ImageSize);
            Marshal.StructureToPtr(header, lpDib, false);
            Frames.Draw(lpDib + size, header.Width, header.Height, 4);
            return 0;
        }

        public int get_AvgFrameRate(out int piAvgFrameRate)
        {
            // The mode's nominal rate in hundredths of a frame per second, not a measured one:
            // 1000000000 / 333333 gives 3000, that is 30.00 frames per second.
            piAvgFrameRate = running && Pins[0].Type != null ? (int)(1000000000L / Media.Header(Pins[0].Type).AvgTimePerFrame) : 0;
            return 0;
        }

        internal override void Run() { running = true; }

        internal override void Stop() { running = false; }
    }

    // Finds the stream's output once it runs with its input connected; loses it when the input goes.
    internal class Demultiplexer : Filter
    {
        static Demultiplexer() { Com.Register(); }

        internal Demultiplexer() : base(false, Devices.In("Input")) { }

        internal override void Run()
        {
            if (Pins.Count == 1 && Pins[0].Peer != null)
            {
                Add(Devices.Out("Video"));
            }
        }

        internal override void Disconnected()
        {
            if (Pins.Count > 1 && Pins[0].Peer == null)
            {
                Pin output = Pins[1];
                Pins.RemoveAt(1);
                if (output.Peer != null)
                {
                    output.Peer.Disconnect();
                }
            }
        }
    }

    // Dump and File writer: the file is made when the graph runs.
    internal class FileSink : Filter, IFileSinkFilter
    {
        static FileSink() { Com.Register(); }

        private string fileName;

        internal FileSink(string pin) : base(false, Devices.In(pin)) { }

        public int SetFileName(string pszFileName, AMMediaType pmt)
        {
            fileName = pszFileName;
            return 0;
        }

        internal override void Run()
        {
            if (fileName != null)
            {
                // Only an empty file is made, and no samples are ever written to it, unlike the
                // real Dump and File writer filters.
                File.Create(fileName).Dispose();
            }
        }
    }

    internal class FileSource : Filter, IFileSourceFilter
    {
        static FileSource() { Com.Register(); }

        internal FileSource() : base(false) { }

        internal bool Loaded
        {
            get { return Pins.Count > 0; }
        }

        public int Load(string pszFileName, AMMediaType pmt)
        {
            if (!File.Exists(pszFileName))
            {
                return Com.E_FILE_NOT_FOUND;
            }
            // The file's contents and pmt are ignored: any existing file gives one output offering
            // a WAVE stream, whatever the file holds.
            Pin output = Devices.Out("Output");
            output.Fixed = Media.Make(MediaType.Stream, MediaSubType.WAVE, Guid.Empty, null);
            Add(output);
            return 0;
        }
    }

    internal static class Devices
    {
        private const long TimePerFrame = 333333;

        internal static Pin In(string name)
        {
            return new Pin(name, PinDirection.Input);
        }

        internal static Pin Out(string name)
        {
            return new Pin(name, PinDirection.Output);
        }

        // The MonsterX Live camera: MJPEG on its first output, H.264 on its second.
        internal static Filter Camera()
        {
            return new Device(PropertyPages.VideoProcAmp,
                new StreamPin("Capture",
                    Media.Video(MediaSubType.MJPG, 1280, 720, TimePerFrame),
                    Media.Video(MediaSubType.MJPG, 720, 480, TimePerFrame),
                    Media.Video(MediaSubType.MJPG, 320, 192, TimePerFrame)),
                new StreamPin("Capture H.264",
                    Media.Video(MediaSubType.H264, 1280, 720, TimePerFrame),
                    Media.Video(MediaSubType.H264, 720, 480, TimePerFrame)));
        }

        internal static Filter Microphone()
        {
            return new Device(PropertyPages.AudioMixer, new StreamPin("Capture", Media.Wave(2, 44100), Media.Wave(2, 48000), Media.Wave(1, 48000)));
        }
    }

    // The property pages of a filter or pin: the CLSID of its one page, in CoTaskMem that the caller frees.
    internal static class PropertyPages
    {
        internal static readonly Guid VideoProcAmp = new Guid("71F96464-78F3-11D0-A18C-00A0C9118956");
        internal static readonly Guid StreamFormat = new Guid("71F96467-78F3-11D0-A18C-00A0C9118956");
        internal static readonly Guid AudioMixer = new Guid("2CA8CA52-3C3F-11D2-B73D-00C04FB6BD3D");
        internal static readonly Guid Quality = new Guid("418AFB70-F8B8-11CE-AAC6-0020AF0B99A3");

        internal static int Get(Guid page, out DsCAUUID pages)
        {
            byte[] clsid = page.ToByteArray();
            pages = new DsCAUUID { cElems = 1, pElems = Marshal.AllocCoTaskMem(clsid.Length) };
            Marshal.Copy(clsid, 0, pages.pElems, clsid.Length);
            return 0;
        }
    }

    internal static class Media
    {
        internal static AMMediaType Make(Guid major, Guid sub, Guid format, object header)
        {
            AMMediaType mediaType = new AMMediaType { majorType = major, subType = sub, formatType = format };
            if (header != null)
            {
                mediaType.formatSize = Marshal.SizeOf(header);
                mediaType.formatPtr = Marshal.AllocCoTaskMem(mediaType.formatSize);
                Marshal.StructureToPtr(header, mediaType.formatPtr, false);
            }
            return mediaType;
        }

        internal static AMMediaType Video(Guid sub, int width, int height, long timePerFrame)
        {
            VideoInfoHeader header = new VideoInfoHeader
            {
                SrcRect = new DsRect(),
                TargetRect = new DsRect(),
                AvgTimePerFrame = timePerFrame,
                BmiHeader = new BitmapInfoHeader
                {
                    Size = Marshal.SizeOf(typeof(BitmapInfoHeader)),
                    Width = width,
                    Height = height,
                    Planes = 1,
                    BitCount = 24,
                    ImageSize = width * height * 3
                }
            };
            return Make(MediaType.Video, sub, FormatType.VideoInfo, header);
        }

        internal static AMMediaType Wave(short channels, int samplesPerSec)
        {
            WaveFormatEx format = new WaveFormatEx
            {
                wFormatTag = 1,
                nChannels = channels,
                nSamplesPerSec = samplesPerSec,
                nAvgBytesPerSec = samplesPerSec * channels * 2,
                nBlockAlign = (short)(channels * 2),
                wBitsPerSample = 16
            };
            return Make(MediaType.Audio, MediaSubType.PCM, FormatType.WaveEx, format);
        }

        internal static VideoInfoHeader Header(AMMediaType mediaType)
        {
            return (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
        }

        internal static AMMediaType Rgb(AMMediaType mediaType)
        {
            VideoInfoHeader header = Header(mediaType);
            return Video(MediaSubType.RGB24, header.BmiHeader.Width, header.BmiHeader.Height, header.AvgTimePerFrame);
        }

        internal static void Copy(AMMediaType from, AMMediaType to)
        {
            byte[] format = Format(from);
            to.majorType = from.majorType;
            to.subType = from.subType;
            to.formatType = from.formatType;
            to.formatSize = format.Length;
            to.formatPtr = Marshal.AllocCoTaskMem(format.Length);
            Marshal.Copy(format, 0, to.formatPtr, format.Length);
        }

        internal static bool Same(AMMediaType a, AMMediaType b)
        {
            return a.majorType == b.majorType && a.subType == b.subType && a.formatType == b.formatType && Format(a).SequenceEqual(Format(b));
        }

        private static byte[] Format(AMMediaType mediaType)
        {
            byte[] format = new byte[mediaType.formatSize];
            if (format.Length > 0)
            {
                Marshal.Copy(mediaType.formatPtr, format, 0, format.Length);
            }
            return format;
        }

        // The configuration caps of a device's mode.
        internal static object Caps(AMMediaType mode)
        {
            if (mode.formatType == FormatType.VideoInfo)
            {
                VideoInfoHeader header = Header(mode);
                Size size = new Size(header.BmiHeader.Width, header.BmiHeader.Height);
                return new VideoStreamConfigCaps
                {
                    guid = mode.formatType,
                    InputSize = size,
                    MinOutputSize = size,
                    MaxOutputSize = size,
                    MinFrameInterval = header.AvgTimePerFrame,
                    MaxFrameInterval = header.AvgTimePerFrame
                };
            }
            WaveFormatEx format = (WaveFormatEx)Marshal.PtrToStructure(mode.formatPtr, typeof(WaveFormatEx));
            return new AudioStreamConfigCaps
            {
                guid = mode.formatType,
                MinimumChannels = format.nChannels,
                MaximumChannels = format.nChannels,
                MinimumBitsPerSample = format.wBitsPerSample,
                MaximumBitsPerSample = format.wBitsPerSample,
                MinimumSampleFrequency = format.nSamplesPerSec,
                MaximumSampleFrequency = format.nSamplesPerSec
            };
        }
    }

    internal static class Frames
    {
        private static readonly int[] Bars = { 0xFFFFFF, 0xFFFF00, 0x00FFFF, 0x00FF00, 0xFF00FF, 0xFF0000, 0x0000FF, 0x000000 };

        // Colour bars, bottom-up BGR(A) rows.
        internal static void Draw(IntPtr buffer, int width, int height, int bytesPerPixel)
        {
            byte[] row = new byte[width * bytesPerPixel];
            for (int x = 0; x < width; x++)
            {
                int rgb = Bars[x * Bars.Length / width];
                row[x * bytesPerPixel] = (byte)rgb;
                row[x * bytesPerPixel + 1] = (byte)(rgb >> 8);
                row[x * bytesPerPixel + 2] = (byte)(rgb >> 16);
                if (bytesPerPixel == 4)
                {
                    row[x * bytesPerPixel + 3] = 0xFF;
                }
            }
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(row, 0, buffer + y * row.Length, row.Length);
            }
        }
    }
}
