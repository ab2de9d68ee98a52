using System;
using System.IO;

namespace Belmeto
{
    /// <summary>
    ///     Creates a temp file on construction and deletes it on destruction.
    /// </summary>
    public partial class TempFile : IDisposable
    {
		private bool _disposed;

        /// <summary>
        /// Constructor
        /// </summary>
        /// 
        /// <remarks>
        /// Create a temporary file name for this instance
        /// </remarks>
        public TempFile() : this(Path.GetTempFileName())
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// 
        /// <remarks>
        /// Use the provided filename.
        /// </remarks>
        /// <param name="fileName">Filename to include in temporary file path</param>
        public TempFile(string fileName) : this(fileName, false)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileName">Filename to include in temporary file path</param>
        /// <param name="onlyAdd">Only registers the file without creating it</param>
        public TempFile(string fileName, bool onlyAdd)
        {
            FileName = fileName;

            // Names are compared ignoring case, and the check runs before anything touches the
            // disk.
            if (TempFileList.Find(FileName) != null) throw new Exception(string.Format("Duplicate TempFile {0}", FileName));

            if (!onlyAdd)
            {
                var dir = Path.GetDirectoryName(FileName);
                if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // This creates the file or truncates an existing one to zero length. That includes
                // the file Path.GetTempFileName has already created.
                File.WriteAllText(FileName, string.Empty);
            }
            // Registration happens only after creation succeeded. While listed, the instance stays
            // reachable, so its finalizer cannot run.
            TempFileList.Items.Add(this);
        }

        public TempFile(string prefix, Guid guid, int index, string extension) : this(Path.GetTempPath(), prefix, guid, index, extension)
        {
        }

        /// <summary>
        /// For example, directory "C:\t", filename "a" and extension "pdf" give "C:\t\a.pdf".
        /// </summary>
        public TempFile(string directory, string filename, string extension)
            : this(Path.ChangeExtension(Path.Combine(directory, filename), extension))
        {
        }

		~TempFile()
		{
			Dispose(false);
		}

        public string FileName { get; }

        /// <summary>
        /// Temporary file will be not removed on object deallocation 
        /// </summary>
        public bool Keep { get; set; }

        /// <summary>
        /// Creates an unused temp file with a new extension
        /// </summary>
        /// <returns>Temporary file</returns>
        public static TempFile CreateAndChangeExtension(string extension)
        {
            // Path.GetTempFileName creates a zero-byte file, and the move renames that file. The
            // new name is therefore already taken on disk, which is why only registration follows.
            // File.Move throws if the target already exists.
            var tempFileName         = Path.GetTempFileName();
            var changedExtensionName = Path.ChangeExtension(tempFileName, extension);

            File.Move(tempFileName, changedExtensionName);

            return new TempFile(changedExtensionName, true);
        }

        /// <summary>
        /// Generate a random temporary file name and return it
        /// </summary>
        /// 
        /// <returns>
        /// A string containing a temporary filename
        /// </returns>
        public static string GetFileName()
        {
            // The instance remains in TempFileList.Items, so the file stays on disk until that
            // entry is deleted or disposed.
            return new TempFile().FileName;
        }

        /// <summary>
        /// Deletes this temporary file
        /// </summary>
        public void Delete()
        {
            // Errors are swallowed. If File.Delete throws, the unregister step is skipped and the
            // instance stays listed.
            try
            {
                if (File.Exists(FileName))
                {
                    File.Delete(FileName);
                }
                if (!(TempFileList.Items.IndexOf(this) < 0))
                {
                    TempFileList.Items.Remove(this);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Dispose this object
        /// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

        /// <summary>
        /// Get fileName
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return FileName;
        }

        /// <summary>
        /// _disposed makes repeated calls no-ops. Keep is read at the moment of disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					// dispose managed resources
				}
                // the file stays when Keep is set
                if (!Keep) Delete();
				_disposed = true;
			}
		}
    }
}
