using System;

namespace Belmeto.Wia
{
    public class BeforeTransferEventArgs : EventArgs
    {
        internal BeforeTransferEventArgs(WiaPropertyCollection deviceProperties)
        {
            DeviceProperties = deviceProperties;
        }

        public WiaPropertyCollection DeviceProperties { get; }
    }

    /// <summary>
    /// FileName is null until a handler sets it, and it names where the page is saved.
    /// </summary>
    public class BeforeSaveEventArgs : EventArgs
    {
        /// <summary>
        /// The file the page is saved to; a handler must set it.
        /// </summary>
        public string FileName { get; set; }
    }

    /// <summary>
    /// Carries the image together with the file name it was saved under.
    /// </summary>
    public class ImageSavedEventArgs : EventArgs
    {
        internal ImageSavedEventArgs(WIA.ImageFile imageFile, string fileName)
        {
            ImageFile = imageFile;
            FileName = fileName;
        }

        public WIA.ImageFile ImageFile { get; }

        public string FileName { get; }
    }
}
