// Stand-in for DirectShowLib's helpers and for DirectShow's device enumeration (Windows only): the devices
// of one MonsterX Live and the system filters that GarveRia's capture code builds its graphs from.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatPtr = IntPtr.Zero;
                mediaType.formatSize = 0;
            }
        }

        public static void FreePinInfo(PinInfo pinInfo)
        {
            if (pinInfo.filter != null)
            {
                Marshal.ReleaseComObject(pinInfo.filter);
            }
        }
    }

    public static class DsFindPin
    {
        public static IPin ByName(IBaseFilter vSource, string vPinName)
        {
            // Only this stub's Filter objects work here, since any other IBaseFilter fails the
            // cast, whereas DirectShowLib's helper enumerates the pins through COM.
            return ((Filter)vSource).Pins.Find(p => p.Name == vPinName);
        }

        public static IPin ByDirection(IBaseFilter vSource, PinDirection vDir, int iIndex)
        {
            List<Pin> pins = ((Filter)vSource).Pins.FindAll(p => p.Direction == vDir);
            return iIndex < pins.Count ? pins[iIndex] : null;
        }
    }

    public static class DsToString
    {
        public static string AMMediaTypeToString(AMMediaType pmt)
        {
            return Name(typeof(MediaType), pmt.majorType) + " " + Name(typeof(MediaSubType), pmt.subType) + " " + Name(typeof(FormatType), pmt.formatType);
        }

        private static string Name(Type holder, Guid guid)
        {
            foreach (FieldInfo field in holder.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (guid.Equals(field.GetValue(null)))
                {
                    return field.Name;
                }
            }
            return guid.ToString("B");
        }
    }

    public class DsDevice
    {
        private const string Camera = @"@device:pnp:\\?\usb#vid_3275&pid_8080&mi_00#6&1852fc34&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global";
        private const string Audio = @"@device:pnp:\\?\usb#vid_3275&pid_8080&mi_02#6&1852fc34&0&0002#{6994ad04-93ef-11d0-a3cc-00a0c9223196}\global";

        private static readonly DsDevice[] devices =
        {
            new DsDevice(FilterCategory.VideoInputDevice, "MonsterX-Live video", Camera, Devices.Camera),
            new DsDevice(FilterCategory.AMKSCapture, "MonsterX-Live video", Camera, Devices.Camera),
            new DsDevice(FilterCategory.AMKSAudio, "MonsterX-Live audio", Audio, Devices.Microphone),
            Software("{CC58E280-8AA1-11D1-B3F1-00AA003761C5}", "Smart Tee", () => new Filter(false, Devices.In("Input"), Devices.Out("Capture"), Devices.Out("Preview"))),
            Software("{301056D0-6DFF-11D2-9EEB-006008039E37}", "MJPEG Decompressor", () => new Filter(true, Devices.In("XForm In"), Devices.Out("XForm Out"))),
            Software("{C1F400A0-3F08-11D3-9F0B-006008039E37}", "SampleGrabber", () => new Grabber()),
            Software("{51B4ABF3-748F-4E3B-A276-C828330E926A}", "Video Mixing Renderer 9", () => new Renderer()),
            Software("{668EE184-FD2D-4C72-8E79-439A35B438DE}", "Elecard MPEG Push Demultiplexer", () => new Demultiplexer()),
            Software("{6F513D27-97C3-453C-87FE-B24AE50B1601}", "DivX H.264 Decoder", () => new Filter(true, Devices.In("XForm In"), Devices.Out("XForm Out"))),
            Software("{1643E180-90F5-11CE-97D5-00AA0055595A}", "Color Space Converter", () => new Filter(true, Devices.In("Input"), Devices.Out("XForm Out"))),
            Software("{36A5F770-FE4C-11CE-A8ED-00AA002FEAB5}", "Dump", () => new FileSink("Input")),
            Software("{3C78B8E2-6C4D-11D1-ADE2-0000F8754B99}", "WAV Dest", () => new Filter(false, Devices.In("In"), Devices.Out("Out"))),
            Software("{8596E5F0-0DA5-11D0-BD21-00A0C911CE86}", "File writer", () => new FileSink("in")),
            Software("{D3588AB0-0781-11CE-B03A-0020AF0BA770}", "AVI/WAV File Source", () => new FileSource()),
            new DsDevice(FilterCategory.AudioRendererCategory, "Default DirectSound Device",
                @"@device:cm:{E0F158E1-CB04-11D0-BD4E-00A0C911CE86}\Default DirectSound Device", () => new Filter(false, Devices.In("Audio Input pin (rendered)"))),
        };

        private readonly Guid category;

        private DsDevice(Guid category, string name, string path, Func<Filter> create)
        {
            this.category = category;
            Name = name;
            DevicePath = path;
            Mon = new Moniker(create);
        }

        private static DsDevice Software(string clsid, string name, Func<Filter> create)
        {
            return new DsDevice(FilterCategory.LegacyAmFilterCategory, name, @"@device:sw:{083863F1-70DE-11D0-BD40-00A0C911CE86}\" + clsid, create);
        }

        public string Name { get; private set; }

        public string DevicePath { get; private set; }

        public IMoniker Mon { get; private set; }

        public static DsDevice[] GetDevicesOfCat(Guid FilterCategory)
        {
            // The list is fixed: the same devices are returned whatever hardware is attached, and
            // a category not listed gives an empty array.
            return Array.FindAll(devices, d => d.category == FilterCategory);
        }
    }

    // A device's moniker: binding it creates the device's filter; nothing else is asked of it.
    internal class Moniker : IMoniker
    {
        private readonly Func<Filter> create;

        internal Moniker(Func<Filter> create)
        {
            this.create = create;
        }

        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult)
        {
            // The bind context and riidResult are ignored, and each bind makes a new filter object
            // whatever interface was asked for.
            ppvResult = create();
        }

        /// <summary>
        /// Every member besides BindToObject throws NotSupportedException, whereas a real device
        /// moniker implements them, GetDisplayName included.
        /// </summary>
        public void GetClassID(out Guid pClassID) { throw new NotSupportedException(); }
        public int IsDirty() { throw new NotSupportedException(); }
        public void Load(IStream pStm) { throw new NotSupportedException(); }
        public void Save(IStream pStm, bool fClearDirty) { throw new NotSupportedException(); }
        public void GetSizeMax(out long pcbSize) { throw new NotSupportedException(); }
        public void BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, out object ppvObj) { throw new NotSupportedException(); }
        public void Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced) { throw new NotSupportedException(); }
        public void ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite) { throw new NotSupportedException(); }
        public void Enum(bool fForward, out IEnumMoniker ppenumMoniker) { throw new NotSupportedException(); }
        public int IsEqual(IMoniker pmkOtherMoniker) { throw new NotSupportedException(); }
        public void Hash(out int pdwHash) { throw new NotSupportedException(); }
        public int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning) { throw new NotSupportedException(); }
        public void GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out System.Runtime.InteropServices.ComTypes.FILETIME pFileTime) { throw new NotSupportedException(); }
        public void Inverse(out IMoniker ppmk) { throw new NotSupportedException(); }
        public void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix) { throw new NotSupportedException(); }
        public void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath) { throw new NotSupportedException(); }
        public void GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, out string ppszDisplayName) { throw new NotSupportedException(); }
        public void ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out IMoniker ppmkOut) { throw new NotSupportedException(); }
        public int IsSystemMoniker(out int pdwMksys) { throw new NotSupportedException(); }
    }
}
