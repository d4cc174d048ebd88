/*
 * Static helpers for building and tearing down DirectShow graphs. They find a device in a category
 * by exact path, partial path or friendly name, bind its moniker to an IBaseFilter and add it to
 * the graph. They also connect pins, disconnect or remove every filter, and open the OLE property
 * frame of a filter or pin. Any negative HRESULT becomes an exception through
 * DsError.ThrowExceptionForHR. A filter returned by an Add method is a COM reference that the
 * caller must release.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DirectShowLib;

namespace BriteRo.DirectShow
{
    public static class FilterGraphTools
    {
        /// <summary>
        /// The one object whose pages are shown is passed by ref, acting as a one-element IUnknown
        /// array, and matches the cObjects count of 1 used below.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int OleCreatePropertyFrame(IntPtr hwndOwner, int x, int y, string lpszCaption,
            int cObjects, [MarshalAs(UnmanagedType.Interface)] ref object ppUnk,
            int cPages, IntPtr lpPageClsID, int lcid, int dwReserved, IntPtr lpvReserved);

        #region フィルタの追加

        // "@device:sw:{category}\{clsid}" のフィルタ
        public static IBaseFilter AddFilterFromClsid(IGraphBuilder graph_builder, Guid clsid, string name)
        {
            // ToString("B") gives braced lowercase GUIDs, for example
            // "@device:sw:{083863f1-70de-11d0-bd40-00a0c911ce86}\{…}". The case does not matter,
            // because the path comparison below ignores case.
            string device_path = @"@device:sw:" + FilterCategory.LegacyAmFilterCategory.ToString("B") + @"\" + clsid.ToString("B");
            return AddFilterByDevicePath(graph_builder, device_path, name);
        }

        // device_path の最初の GUID がデバイスのカテゴリ
        public static IBaseFilter AddFilterByDevicePath(IGraphBuilder graph_builder, string device_path, string name)
        {
            // The first braced 36-character GUID in the path is taken as the category. A path with
            // none returns null without enumerating devices.
            Match category = Regex.Match(device_path, @"\{[0-9A-Fa-f-]{36}\}");
            if (!category.Success)
            {
                return null;
            }

            // Only a device whose whole path equals device_path, ignoring case, is accepted.
            DsDevice device = FindDevice(new Guid(category.Value),
                d => string.Equals(d.DevicePath, device_path, StringComparison.OrdinalIgnoreCase));
            return AddDevice(graph_builder, device, name);
        }

        public static IBaseFilter AddFilterByPartialDevicePath(IGraphBuilder graph_builder, Guid category, string part_of_path)
        {
            DsDevice device = FindDevice(category,
                d => d.DevicePath.IndexOf(part_of_path, StringComparison.OrdinalIgnoreCase) >= 0);
            // The device's own friendly name becomes the filter's name in the graph. When nothing
            // matches, AddDevice returns null anyway.
            return AddDevice(graph_builder, device, device == null ? null : device.Name);
        }

        public static IBaseFilter AddFilterByName(IGraphBuilder graph_builder, Guid category, string friendly_name)
        {
            // The name comparison is exact and case-sensitive. With duplicate names, the first
            // device in enumeration order wins.
            DsDevice device = FindDevice(category, d => d.Name == friendly_name);
            return AddDevice(graph_builder, device, friendly_name);
        }

        private static DsDevice FindDevice(Guid category, Predicate<DsDevice> match)
        {
            // Array.Find returns the first match, or null when no device in the category matches.
            return Array.Find(DsDevice.GetDevicesOfCat(category), match);
        }

        private static IBaseFilter AddDevice(IGraphBuilder graph_builder, DsDevice device, string name)
        {
            if (device == null)
            {
                return null;
            }

            object source = null;
            Guid iid = typeof(IBaseFilter).GUID;
            // Binding the moniker creates a new filter instance, requesting the interface whose ID
            // is IBaseFilter's type GUID.
            device.Mon.BindToObject(null, null, ref iid, out source);

            IBaseFilter filter = (IBaseFilter)source;
            int hr = graph_builder.AddFilter(filter, name);
            // When AddFilter fails, the new filter is released before the exception is thrown, so
            // no COM reference is leaked. For a non-negative hr, ThrowExceptionForHR does nothing.
            if (hr < 0)
            {
                Marshal.ReleaseComObject(filter);
            }
            DsError.ThrowExceptionForHR(hr);

            return filter;
        }

        #endregion

        #region 接続

        public static void ConnectFilters(IGraphBuilder graph_builder, IPin source_pin, IPin dest_pin, bool use_intelligent_connect)
        {
            // Connect may insert intermediate filters to reach an agreed format. ConnectDirect
            // with a null media type joins only these two pins, or fails.
            int hr = use_intelligent_connect
                ? graph_builder.Connect(source_pin, dest_pin)
                : graph_builder.ConnectDirect(source_pin, dest_pin, null);
            DsError.ThrowExceptionForHR(hr);
        }

        public static void DisconnectPins(IBaseFilter filter)
        {
            IEnumPins enum_pins;
            int hr = filter.EnumPins(out enum_pins);
            DsError.ThrowExceptionForHR(hr);

            IPin[] pins = new IPin[1];
            // Next returns 0 (S_OK) while it fetches a pin and a non-zero code at the end.
            // IntPtr.Zero for the fetched count is accepted because only one pin is requested.
            while (enum_pins.Next(1, pins, IntPtr.Zero) == 0)
            {
                IPin other;
                // IPin.Disconnect breaks only the side it is called on, so the peer pin and this
                // pin are each disconnected.
                if (pins[0].ConnectedTo(out other) == 0)
                {
                    other.Disconnect();
                    pins[0].Disconnect();
                    Marshal.ReleaseComObject(other);
                }
                // Each fetched pin is released whether or not it was connected.
                Marshal.ReleaseComObject(pins[0]);
            }
            Marshal.ReleaseComObject(enum_pins);
        }

        public static void DisconnectAllPins(IGraphBuilder graph_builder)
        {
            // The filters are collected first, so the graph's filter enumerator is closed before
            // any filter is touched. Each filter is released after its pins are disconnected.
            foreach (IBaseFilter filter in GetFilters(graph_builder))
            {
                DisconnectPins(filter);
                Marshal.ReleaseComObject(filter);
            }
        }

        public static void RemoveAllFilters(IGraphBuilder graph_builder)
        {
            // Removing filters while an IEnumFilters is open would put that enumerator out of
            // sync. GetFilters therefore finishes and releases it before the first RemoveFilter.
            foreach (IBaseFilter filter in GetFilters(graph_builder))
            {
                int hr = graph_builder.RemoveFilter(filter);
                DsError.ThrowExceptionForHR(hr);
                Marshal.ReleaseComObject(filter);
            }
        }

        /// <summary>
        /// The returned list holds references the caller owns and must release one by one.
        /// </summary>
        private static List<IBaseFilter> GetFilters(IGraphBuilder graph_builder)
        {
            IEnumFilters enum_filters;
            int hr = graph_builder.EnumFilters(out enum_filters);
            DsError.ThrowExceptionForHR(hr);

            List<IBaseFilter> filters = new List<IBaseFilter>();
            IBaseFilter[] filter = new IBaseFilter[1];
            while (enum_filters.Next(1, filter, IntPtr.Zero) == 0)
            {
                filters.Add(filter[0]);
            }
            Marshal.ReleaseComObject(enum_filters);

            return filters;
        }

        #endregion

        #region プロパティページ

        // フィルタまたはピン
        public static bool HasPropertyPages(object filter_or_pin)
        {
            // For a COM object the `is` test performs a QueryInterface, so it is true for any
            // filter or pin that exposes ISpecifyPropertyPages.
            return filter_or_pin is ISpecifyPropertyPages;
        }

        public static void ShowFilterPropertyPage(IBaseFilter filter, IntPtr parent_handle)
        {
            ShowPropertyPage(filter, parent_handle);
        }

        public static void ShowFilterPinPropertyPage(IPin pin, IntPtr parent_handle)
        {
            ShowPropertyPage(pin, parent_handle);
        }

        private static void ShowPropertyPage(object filter_or_pin, IntPtr parent_handle)
        {
            ISpecifyPropertyPages pages = filter_or_pin as ISpecifyPropertyPages;
            if (pages == null)
            {
                // An object without property pages is ignored silently rather than throwing.
                return;
            }

            DsCAUUID ca_uuid;
            int hr = pages.GetPages(out ca_uuid);
            DsError.ThrowExceptionForHR(hr);

            try
            {
                // OleCreatePropertyFrame is modal and returns only after the user closes the
                // frame. A null caption and lcid 0 leave the title and language to the system.
                hr = OleCreatePropertyFrame(parent_handle, 0, 0, null, 1, ref filter_or_pin,
                    ca_uuid.cElems, ca_uuid.pElems, 0, 0, IntPtr.Zero);
                DsError.ThrowExceptionForHR(hr);
            }
            finally
            {
                // GetPages allocates the page CLSID array with CoTaskMemAlloc, and the caller must
                // free it. The finally block frees it even when the frame fails.
                Marshal.FreeCoTaskMem(ca_uuid.pElems);
            }
        }

        #endregion
    }
}
