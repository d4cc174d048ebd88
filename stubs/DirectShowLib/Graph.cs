// Stand-in for DirectShow's filter graph manager and capture graph builder (Windows only), as seen
// through DirectShowLib: filters are added, connected, run and stopped; nothing is decoded or shown.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    // The base of every object that the code hands to Marshal.ReleaseComObject. Mono takes an object of
    // a class derived from a [ComImport] class for a COM object once its class registers a creation
    // callback in its own static constructor (Com.Register); it then hands callers a proxy of it.
    [ComImport, Guid("2F96FB00-8725-4404-8BE8-2FB15FF5E893")]
    public class DsComObject { }

    internal static class Com
    {
        internal const int S_FALSE = 1;
        internal const int E_ABORT = unchecked((int)0x80004004);
        internal const int E_INVALIDARG = unchecked((int)0x80070057);
        internal const int E_FILE_NOT_FOUND = unchecked((int)0x80070002);
        internal const int VFW_E_ALREADY_CONNECTED = unchecked((int)0x80040204);
        internal const int VFW_E_INVALID_DIRECTION = unchecked((int)0x80040208);
        internal const int VFW_E_NOT_CONNECTED = unchecked((int)0x80040209);
        internal const int VFW_E_CANNOT_CONNECT = unchecked((int)0x80040217);

        internal static void Register()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(delegate { return Marshal.GetIUnknownForObject(new object()); });
        }
    }

    public class FilterGraph : DsComObject, IGraphBuilder, IMediaControl, IMediaEvent
    {
        static FilterGraph() { Com.Register(); }

        private readonly List<IBaseFilter> filters = new List<IBaseFilter>();
        private FilterState state = FilterState.Stopped;

        /// <summary>
        /// pName is ignored, and only objects of this stub's Filter class can be added.
        /// </summary>
        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            ((Filter)pFilter).Join(pFilter);
            filters.Add(pFilter);
            return 0;
        }

        /// <summary>
        /// Unlike the real graph manager, removing a filter leaves its pins connected.
        /// </summary>
        public int RemoveFilter(IBaseFilter pFilter)
        {
            return filters.Remove(pFilter) ? 0 : Com.E_INVALIDARG;
        }

        public int EnumFilters(out IEnumFilters ppEnum)
        {
            ppEnum = new Enumerator(filters.ToArray());
            return 0;
        }

        /// <summary>
        /// No intermediate filters are ever inserted, so the pins must be able to connect directly,
        /// which the real Connect does not require.
        /// </summary>
        public int Connect(IPin ppinOut, IPin ppinIn)
        {
            return ConnectDirect(ppinOut, ppinIn, null);
        }

        public int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt)
        {
            Pin output = (Pin)ppinOut;
            Pin input = (Pin)ppinIn;
            if (output.Direction != PinDirection.Output || input.Direction != PinDirection.Input)
            {
                return Com.VFW_E_INVALID_DIRECTION;
            }
            if (output.Peer != null || input.Peer != null)
            {
                return Com.VFW_E_ALREADY_CONNECTED;
            }

            AMMediaType offered = output.Owner.OutputType(output);
            AMMediaType type = offered == null ? null : input.Owner.Accept(offered);
            if (type == null)
            {
                return Com.VFW_E_CANNOT_CONNECT;
            }
            output.Attach(ppinIn, type);
            input.Attach(ppinOut, type);
            return 0;
        }

        public int Disconnect(IPin ppin)
        {
            return ppin.Disconnect();
        }

        public int Run()
        {
            foreach (Filter filter in filters)
            {
                filter.Run();
            }
            state = FilterState.Running;
            return 0;
        }

        /// <summary>
        /// Filters are stopped at once, without the pause that the real StopWhenReady goes through
        /// first.
        /// </summary>
        public int StopWhenReady()
        {
            foreach (Filter filter in filters)
            {
                filter.Stop();
            }
            state = FilterState.Stopped;
            return 0;
        }

        public int GetState(int msTimeout, out FilterState pfs)
        {
            pfs = state;
            return 0;
        }

        // A file source plays its file to the end at once.
        public int WaitForCompletion(int msTimeout, out EventCode pEvCode)
        {
            // msTimeout is ignored and the call never blocks.
            bool played = state == FilterState.Running && filters.Exists(f => f is FileSource && ((FileSource)f).Loaded);
            pEvCode = played ? EventCode.Complete : 0;
            return played ? 0 : Com.E_ABORT;
        }
    }

    public class CaptureGraphBuilder2 : DsComObject, ICaptureGraphBuilder2
    {
        static CaptureGraphBuilder2() { Com.Register(); }

        private IGraphBuilder graph;

        public int SetFiltergraph(IGraphBuilder pfg)
        {
            graph = pfg;
            return 0;
        }

        // A multiplexer of the given type writing into the file: "Input 01" -> mux -> file writer.
        public int SetOutputFileName(Guid pType, string lpstrFile, out IBaseFilter ppbf, out IFileSinkFilter ppSink)
        {
            Pin output = Devices.Out("AVI Out");
            output.Fixed = Media.Make(MediaType.Stream, pType, Guid.Empty, null);
            ppbf = new Filter(false, Devices.In("Input 01"), output);
            FileSink writer = new FileSink("in");
            ppSink = writer;
            graph.AddFilter(ppbf, "AVI Mux");
            graph.AddFilter(writer, "File writer");
            writer.SetFileName(lpstrFile, null);
            return graph.ConnectDirect(output, DsFindPin.ByDirection(writer, PinDirection.Input, 0), null);
        }
    }

    internal class Enumerator : DsComObject, IEnumPins, IEnumFilters
    {
        static Enumerator() { Com.Register(); }

        private readonly object[] items;
        private int next;

        internal Enumerator(object[] items)
        {
            this.items = items;
        }

        public int Next(int cPins, IPin[] ppPins, IntPtr pcFetched)
        {
            return Fetch(cPins, ppPins, pcFetched);
        }

        public int Next(int cFilters, IBaseFilter[] ppFilter, IntPtr pcFetched)
        {
            return Fetch(cFilters, ppFilter, pcFetched);
        }

        private int Fetch(int count, object[] into, IntPtr fetched)
        {
            int n = 0;
            while (n < count && next < items.Length)
            {
                into[n++] = items[next++];
            }
            if (fetched != IntPtr.Zero)
            {
                Marshal.WriteInt32(fetched, n);
            }
            return n == count ? 0 : Com.S_FALSE;
        }
    }
}
