// Placeholders until the WIA and toast-activation issues land (replaced then).
using System;
using System.Collections.Generic;

namespace Belmeto.Wia
{
    public class NScanner
    {
        public static NScanner Create(string deviceId) => throw new NotImplementedException();
        public static NScanner Create(bool showSelectDialog) => throw new NotImplementedException();
        public Configuration.ScannerSettings Settings { get; set; }
        public WiaImageFormat SaveFormat => throw new NotImplementedException();
        public WiaPropertyCollection ItemProperties => throw new NotImplementedException();
        public event EventHandler<BeforeTransferEventArgs> BeforeTransfer;
        public event EventHandler<EventArgs> ImageProcessing;
        public event EventHandler<BeforeSaveEventArgs> BeforeSave;
        public event EventHandler<ImageSavedEventArgs> ImageSaved;
        public void SaveThumbnail(object image, int size, string path) => throw new NotImplementedException();
        public void Transfer() => throw new NotImplementedException();
        public string WriteRegistryConfig(bool deleteKey, bool writeDefaults) => throw new NotImplementedException();
    }
    public class BeforeTransferEventArgs : EventArgs { public WiaPropertyCollection DeviceProperties { get; } }
    public class BeforeSaveEventArgs : EventArgs { public string FileName { get; set; } }
    public class ImageSavedEventArgs : EventArgs { public object ImageFile { get; } public string FileName { get; } }
    public class WiaPropertyCollection { public WiaProperty this[int id] => throw new NotImplementedException(); }
    public class WiaProperty { public object Value { get; set; } }
    public class WiaImageFormat
    {
        public static WiaImageFormat Jpeg { get; }
        public string Extension { get; }
        public static WiaImageFormat FindByName(string name) => throw new NotImplementedException();
    }
    public enum DocumentSource { Flatbed, Adf, Auto }
    public class WiaError
    {
        public int Code { get; }
        public string Id { get; }
        public string Description { get; }
        public static WiaError CreateCustom(int code, string description) => throw new NotImplementedException();
    }
}

namespace Belmeto.Wia.Configuration
{
    public class ScannerSettings
    {
        public bool Duplex { get; set; }
        public int Resolution { get; set; }
        public WiaImageFormat SaveFormat { get; set; }
        public DocumentSource Source { get; set; }
        public int SlotId { get; set; }
        public void ParsePaperSize(string paperSize) => throw new NotImplementedException();
        public void ParseColorFormat(string colorFormat) => throw new NotImplementedException();
    }
}

namespace Belmeto.Wia.Constants
{
    public static class WiaErrorCodes { public static Dictionary<int, WiaError> CodeMap => throw new NotImplementedException(); }
}

namespace Belmeto.Wia.Api
{
    public class DeviceList : List<DeviceList.Item>
    {
        public class Item { public Item(string id, string name) { } }
    }
    public class ConnectedDeviceInfo
    {
        public static ConnectedDeviceInfo ConnectAndCreate(string deviceId) => throw new NotImplementedException();
        public static ConnectedDeviceInfo CreateFromCache(string deviceId) => throw new NotImplementedException();
        public static ConnectedDeviceInfo CreateFromSimulated(string deviceId, bool legacy) => throw new NotImplementedException();
    }
}
