// Stand-in for Interop.WIA, the COM interop assembly of the Windows Image Acquisition 2.0
// automation library (wiaaut.dll). It keeps the shape of the used part of the documented object
// model (DeviceManager, DeviceInfo, Device, Item, Properties, Property, Vector, ImageFile,
// CommonDialog, FormatID); behind it there is one virtual scanner (VirtualScanner.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace WIA
{
    public enum WiaDeviceType
    {
        UnspecifiedDeviceType = 0,
        ScannerDeviceType = 1,
        CameraDeviceType = 2,
        VideoDeviceType = 3
    }

    public enum WiaSubType
    {
        UnspecifiedSubType = 0,
        RangeSubType = 1,
        ListSubType = 2,
        FlagSubType = 3
    }

    /// <summary>
    /// The image format GUIDs of WIA.
    /// </summary>
    public static class FormatID
    {
        public const string wiaFormatBMP = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";
        public const string wiaFormatPNG = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
        public const string wiaFormatGIF = "{B96B3CB0-0728-11D3-9D7B-0000F81EF32E}";
        public const string wiaFormatJPEG = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
        public const string wiaFormatTIFF = "{B96B3CB1-0728-11D3-9D7B-0000F81EF32E}";
    }

    internal static class HResult
    {
        public const int WIA_ERROR_PAPER_EMPTY = unchecked((int)0x80210003);
        public const int WIA_S_NO_DEVICE_AVAILABLE = unchecked((int)0x80210015);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_ACCESSDENIED = unchecked((int)0x80070005);
        public const int ERROR_FILE_EXISTS = unchecked((int)0x80070050);

        public static COMException Error(int hr, string message)
        {
            return new COMException(message, hr);
        }
    }

    public class DeviceManager
    {
        /// <summary>
        /// The devices present now: the virtual scanner.
        /// </summary>
        public DeviceInfos DeviceInfos
        {
            get { return new DeviceInfos(new[] { new DeviceInfo() }); }
        }
    }

    public class DeviceInfos : IEnumerable
    {
        private readonly DeviceInfo[] _items;

        internal DeviceInfos(DeviceInfo[] items)
        {
            _items = items;
        }

        public int Count
        {
            get { return _items.Length; }
        }

        /// <summary>
        /// A 1-based position or a DeviceID.
        /// </summary>
        public DeviceInfo this[object index]
        {
            get
            {
                if (index is string id)
                {
                    var found = _items.FirstOrDefault(i => string.Equals(i.DeviceID, id, StringComparison.OrdinalIgnoreCase));
                    if (found == null)
                        throw HResult.Error(HResult.WIA_S_NO_DEVICE_AVAILABLE, "No WIA device with id " + id);
                    return found;
                }
                int n = Convert.ToInt32(index);
                if (n < 1 || n > _items.Length)
                    throw HResult.Error(HResult.E_INVALIDARG, "Device index out of range");
                return _items[n - 1];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class DeviceInfo
    {
        internal DeviceInfo()
        {
            Properties = VirtualScanner.CreateInfoProperties();
        }

        public string DeviceID
        {
            get { return VirtualScanner.Id; }
        }

        public WiaDeviceType Type
        {
            get { return WiaDeviceType.ScannerDeviceType; }
        }

        public Properties Properties { get; }

        public Device Connect()
        {
            return new VirtualScanner(DeviceID).Device;
        }
    }

    public class Device
    {
        internal Device(string deviceId, Properties properties, Item item)
        {
            DeviceID = deviceId;
            Properties = properties;
            Items = new Items(new[] { item });
        }

        public string DeviceID { get; }

        public WiaDeviceType Type
        {
            get { return WiaDeviceType.ScannerDeviceType; }
        }

        public Properties Properties { get; }

        public Items Items { get; }
    }

    public class Items : IEnumerable
    {
        private readonly Item[] _items;

        internal Items(Item[] items)
        {
            _items = items;
        }

        public int Count
        {
            get { return _items.Length; }
        }

        /// <summary>
        /// 1-based, as in WIA.
        /// </summary>
        public Item this[int index]
        {
            get
            {
                if (index < 1 || index > _items.Length)
                    throw HResult.Error(HResult.E_INVALIDARG, "Item index out of range");
                return _items[index - 1];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class Item
    {
        private readonly VirtualScanner _scanner;

        internal Item(VirtualScanner scanner, Properties properties)
        {
            _scanner = scanner;
            Properties = properties;
        }

        public string ItemID
        {
            get { return _scanner.DeviceId + "\\Root\\Scan"; }
        }

        public Properties Properties { get; }

        /// <summary>
        /// Scans one page with the current properties; the result is an ImageFile.
        /// </summary>
        public object Transfer(string FormatID = WIA.FormatID.wiaFormatBMP)
        {
            return _scanner.Scan(FormatID);
        }
    }

    public class Properties : IEnumerable
    {
        private readonly List<Property> _items = new List<Property>();

        internal Properties(IEnumerable<Property> items)
        {
            _items.AddRange(items);
        }

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// A property id (number) or a property name.
        /// </summary>
        public Property this[object index]
        {
            get
            {
                var found = Find(index);
                if (found == null)
                    throw HResult.Error(HResult.E_INVALIDARG, "No such property: " + index);
                return found;
            }
        }

        public bool Exists(object index)
        {
            return Find(index) != null;
        }

        private Property Find(object index)
        {
            if (index is string name)
                return _items.FirstOrDefault(p => p.Name == name);
            int id = Convert.ToInt32(index);
            return _items.FirstOrDefault(p => p.PropertyID == id);
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class Property
    {
        private object _value;

        internal Property(int id, string name, object value, bool readOnly = false)
        {
            PropertyID = id;
            Name = name;
            _value = value;
            IsReadOnly = readOnly;
            SubType = WiaSubType.UnspecifiedSubType;
        }

        /// <summary>
        /// Called after a value was written through Value (not through SetInternal).
        /// </summary>
        internal Action<Property> Changed;

        public int PropertyID { get; }
        public string Name { get; }
        public bool IsReadOnly { get; }
        public WiaSubType SubType { get; internal set; }
        public int SubTypeMin { get; internal set; }
        public int SubTypeMax { get; internal set; }
        public int SubTypeStep { get; internal set; }
        public object SubTypeDefault { get; internal set; }
        public Vector SubTypeValues { get; internal set; }

        public object Value
        {
            get { return _value; }
            set
            {
                if (IsReadOnly)
                    throw HResult.Error(HResult.E_ACCESSDENIED, "Property " + Name + " is read-only");
                object v = Check(value);
                _value = v;
                Changed?.Invoke(this);
            }
        }

        internal void SetInternal(object value)
        {
            _value = value;
        }

        internal Property Range(int min, int max, int step = 1)
        {
            SubType = WiaSubType.RangeSubType;
            SubTypeMin = min;
            SubTypeMax = max;
            SubTypeStep = step;
            SubTypeDefault = _value;
            return this;
        }

        internal Property List(params int[] values)
        {
            SubType = WiaSubType.ListSubType;
            SubTypeValues = new Vector(values.Cast<object>());
            SubTypeDefault = _value;
            return this;
        }

        internal Property Flags(params int[] values)
        {
            List(values);
            SubType = WiaSubType.FlagSubType;
            return this;
        }

        private object Check(object value)
        {
            if (!(_value is int))
                return value;
            int v;
            try
            {
                v = Convert.ToInt32(value);
            }
            catch (Exception)
            {
                throw HResult.Error(HResult.E_INVALIDARG, "Property " + Name + ": not a number: " + value);
            }
            bool ok;
            switch (SubType)
            {
                case WiaSubType.RangeSubType:
                    ok = v >= SubTypeMin && v <= SubTypeMax;
                    break;
                case WiaSubType.ListSubType:
                    ok = SubTypeValues.Cast<object>().Contains(v);
                    break;
                case WiaSubType.FlagSubType:
                    int all = SubTypeValues.Cast<int>().Aggregate(0, (a, b) => a | b);
                    ok = (v & ~all) == 0;
                    break;
                default:
                    ok = true;
                    break;
            }
            if (!ok)
                throw HResult.Error(HResult.E_INVALIDARG, "Property " + Name + ": value " + v + " is not valid");
            return v;
        }
    }

    public class Vector : IEnumerable
    {
        private readonly IList _items;

        internal Vector(IEnumerable<object> items)
        {
            _items = items.ToList();
        }

        internal Vector(byte[] bytes)
        {
            _items = bytes;
        }

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// 1-based, as in WIA.
        /// </summary>
        public object this[int index]
        {
            get { return _items[index - 1]; }
        }

        /// <summary>
        /// The elements as a byte array (for ImageFile.FileData).
        /// </summary>
        public object BinaryData
        {
            get { return _items as byte[] ?? _items.Cast<object>().Select(Convert.ToByte).ToArray(); }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class ImageFile
    {
        private readonly byte[] _data;

        internal ImageFile(byte[] data, string formatId, string extension, int width, int height, double xres, double yres, int depth)
        {
            _data = data;
            FormatID = formatId;
            FileExtension = extension;
            Width = width;
            Height = height;
            HorizontalResolution = xres;
            VerticalResolution = yres;
            PixelDepth = depth;
        }

        public string FormatID { get; }
        /// <summary>
        /// Without the dot, e.g. "jpg".
        /// </summary>
        public string FileExtension { get; }
        public int Width { get; }
        public int Height { get; }
        public double HorizontalResolution { get; }
        public double VerticalResolution { get; }
        public int PixelDepth { get; }

        public Vector FileData
        {
            get { return new Vector(_data); }
        }

        /// <summary>
        /// Writes the encoded image; like WIA it refuses to overwrite an existing file.
        /// </summary>
        public void SaveFile(string Filename)
        {
            if (File.Exists(Filename))
                throw HResult.Error(HResult.ERROR_FILE_EXISTS, "The file exists: " + Filename);
            File.WriteAllBytes(Filename, _data);
        }
    }

    public class CommonDialog
    {
        /// <summary>
        /// There is no user interface here: the virtual scanner is the only device and is chosen
        /// whether or not AlwaysSelectDevice asks for the dialog.
        /// </summary>
        public Device ShowSelectDevice(WiaDeviceType DeviceType = WiaDeviceType.UnspecifiedDeviceType, bool AlwaysSelectDevice = false, bool CancelError = false)
        {
            // CancelError is never read, because with no dialog nothing can be cancelled. WIA, on
            // a cancel, raises an error when CancelError is set and returns null when it is not.
            var infos = new DeviceManager().DeviceInfos;
            foreach (DeviceInfo info in infos)
            {
                if (DeviceType == WiaDeviceType.UnspecifiedDeviceType || info.Type == DeviceType)
                    return info.Connect();
            }
            throw HResult.Error(HResult.WIA_S_NO_DEVICE_AVAILABLE, "No WIA device of type " + DeviceType);
        }
    }
}
