// Stand-in for DirectShowLib, the .NET binding of DirectShow (Windows only): the types and members
// that GarveRia and its capture code call, with DirectShowLib's names and signatures.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public enum PinDirection { Input, Output }

    public enum FilterState { Stopped, Paused, Running }

    public enum EventCode { Complete = 1, UserAbort = 2, ErrorAbort = 3 }

    /// <summary>
    /// Only Windowless is declared here. DirectShowLib's VMR9Mode also has Windowed and Renderless.
    /// </summary>
    public enum VMR9Mode { Windowless = 2 }

    /// <summary>
    /// Only None is declared here. DirectShowLib's VMR9AspectRatioMode also has LetterBox.
    /// </summary>
    public enum VMR9AspectRatioMode { None }

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
        public static readonly Guid AMKSAudio = new Guid("6994AD04-93EF-11D0-A3CC-00A0C9223196");
        public static readonly Guid LegacyAmFilterCategory = new Guid("083863F1-70DE-11D0-BD40-00A0C911CE86");
        /// <summary>
        /// These fields, and the internal ones in MediaType, MediaSubType and FormatType, are
        /// internal in this stub. DirectShowLib declares them public.
        /// </summary>
        internal static readonly Guid AMKSCapture = new Guid("65E8773D-8F56-11D0-A3B9-00A0C9223196");
        internal static readonly Guid AudioRendererCategory = new Guid("E0F158E1-CB04-11D0-BD4E-00A0C911CE86");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        internal static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        internal static readonly Guid Stream = new Guid("E436EB83-524F-11CE-9F53-0020AF0BA770");
    }

    public static class MediaSubType
    {
        public static readonly Guid RGB24 = new Guid("E436EB7D-524F-11CE-9F53-0020AF0BA770");
        public static readonly Guid Avi = new Guid("E436EB88-524F-11CE-9F53-0020AF0BA770");
        internal static readonly Guid MJPG = new Guid("47504A4D-0000-0010-8000-00AA00389B71");
        internal static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
        internal static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
        internal static readonly Guid WAVE = new Guid("E436EB8B-524F-11CE-9F53-0020AF0BA770");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589F80-C356-11CE-BF01-00AA0055595A");
        internal static readonly Guid WaveEx = new Guid("05589F81-C356-11CE-BF01-00AA0055595A");
    }

    // The classes of the filters that the code names by CLSID (typeof(...).GUID).
    [ComImport, Guid("CC58E280-8AA1-11D1-B3F1-00AA003761C5")]
    public class SmartTee { }

    [ComImport, Guid("C1F400A0-3F08-11D3-9F0B-006008039E37")]
    public class SampleGrabber { }

    [ComImport, Guid("51B4ABF3-748F-4E3B-A276-C828330E926A")]
    public class VideoMixingRenderer9 { }

    /// <summary>
    /// Unlike DirectShowLib's AMMediaType, this class has no sequential layout. It also lacks the
    /// fixedSizeSamples, temporalCompression, sampleSize and unkPtr fields.
    /// </summary>
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public int formatSize;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class DsRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;

        public static DsRect FromRectangle(Rectangle r)
        {
            return new DsRect { left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom };
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormatEx
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoStreamConfigCaps
    {
        public Guid guid;
        public int VideoStandard;
        public Size InputSize;
        public Size MinCroppingSize;
        public Size MaxCroppingSize;
        public int CropGranularityX;
        public int CropGranularityY;
        public int CropAlignX;
        public int CropAlignY;
        public Size MinOutputSize;
        public Size MaxOutputSize;
        public int OutputGranularityX;
        public int OutputGranularityY;
        public int StretchTapsX;
        public int StretchTapsY;
        public int ShrinkTapsX;
        public int ShrinkTapsY;
        public long MinFrameInterval;
        public long MaxFrameInterval;
        public int MinBitsPerSecond;
        public int MaxBitsPerSecond;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class AudioStreamConfigCaps
    {
        public Guid guid;
        public int MinimumChannels;
        public int MaximumChannels;
        public int ChannelsGranularity;
        public int MinimumBitsPerSample;
        public int MaximumBitsPerSample;
        public int BitsPerSampleGranularity;
        public int MinimumSampleFrequency;
        public int MaximumSampleFrequency;
        public int SampleFrequencyGranularity;
    }

    public struct PinInfo
    {
        public IBaseFilter filter;
        public PinDirection dir;
        public string name;
    }

    public struct DsCAUUID
    {
        public int cElems;
        public IntPtr pElems;
    }

    /// <summary>
    /// These are plain .NET interfaces with no ComImport or Guid attributes, declaring only a few
    /// members. DirectShowLib's are COM interfaces with their full method lists. So
    /// typeof(IBaseFilter).GUID here is a generated GUID, not the DirectShow IBaseFilter interface
    /// ID.
    /// </summary>
    public interface IBaseFilter
    {
        int EnumPins(out IEnumPins ppEnum);
    }

    public interface IPin
    {
        int ConnectedTo(out IPin ppPin);
        int Disconnect();
        int ConnectionMediaType(AMMediaType pmt);
        int QueryPinInfo(out PinInfo pInfo);
    }

    public interface IEnumPins
    {
        int Next(int cPins, IPin[] ppPins, IntPtr pcFetched);
    }

    public interface IEnumFilters
    {
        int Next(int cFilters, IBaseFilter[] ppFilter, IntPtr pcFetched);
    }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int RemoveFilter(IBaseFilter pFilter);
        int EnumFilters(out IEnumFilters ppEnum);
        int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt);
        int Disconnect(IPin ppin);
        int Connect(IPin ppinOut, IPin ppinIn);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
        int SetOutputFileName(Guid pType, string lpstrFile, out IBaseFilter ppbf, out IFileSinkFilter ppSink);
    }

    public interface IMediaControl
    {
        int Run();
        int StopWhenReady();
        int GetState(int msTimeout, out FilterState pfs);
    }

    public interface IMediaEvent
    {
        int WaitForCompletion(int msTimeout, out EventCode pEvCode);
    }

    public interface IQualProp
    {
        int get_AvgFrameRate(out int piAvgFrameRate);
    }

    public interface IVMRFilterConfig9
    {
        int SetRenderingMode(VMR9Mode Mode);
    }

    public interface IVMRWindowlessControl9
    {
        int GetNativeVideoSize(out int lpWidth, out int lpHeight, out int lpARWidth, out int lpARHeight);
        int SetVideoPosition(DsRect lpSRCRect, DsRect lpDSTRect);
        int SetVideoClippingWindow(IntPtr hwnd);
        int RepaintVideo(IntPtr hwnd, IntPtr hdc);
        int SetAspectRatioMode(VMR9AspectRatioMode AspectRatioMode);
        int GetCurrentImage(out IntPtr lpDib);
    }

    public interface IMediaSample { }

    public interface ISampleGrabberCB
    {
        int SampleCB(double SampleTime, IMediaSample pSample);
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    public interface ISampleGrabber
    {
        int SetMediaType(AMMediaType pmt);
        int GetConnectedMediaType(AMMediaType pmt);
        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    public interface IFileSinkFilter
    {
        int SetFileName(string pszFileName, AMMediaType pmt);
    }

    public interface IFileSourceFilter
    {
        int Load(string pszFileName, AMMediaType pmt);
    }

    public interface IAMStreamConfig
    {
        int SetFormat(AMMediaType pmt);
        int GetNumberOfCapabilities(out int piCount, out int piSize);
        int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC);
    }

    public interface ISpecifyPropertyPages
    {
        int GetPages(out DsCAUUID pPages);
    }
}

namespace DirectShowLib.DMO
{
    /// <summary>
    /// Empty in this stub, whereas DirectShowLib's DMOCategory holds the DMO category GUIDs.
    /// </summary>
    public static class DMOCategory { }
}
